/*
 * Keeps per-skill tallies of runs, successful runs, failure categories and parameter overrides in
 * an in-memory dictionary that is loaded from a JSON file in the user's application data folder
 * and mirrored back to it. The cache is filled from disk on first use, and all access goes through
 * one lock. Each recording call changes the cached entry and then rewrites the whole file. Readers
 * get a copy of the dictionary, but the stats objects inside it are the same ones the cache holds.
 * FormatWarnings turns the tallies into bracketed warning lines for the caller to prepend to skill
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Tracks per-skill execution statistics and surfaces them as soft warnings
    /// in skill results. Persisted to {ApplicationData}/RhinoElnerio/skill_stats.json
    /// </summary>
    public static class SkillTracker
    {
        /// <summary>
        /// Fixed when the type initializes; the file holds one JSON object keyed by skill id.
        /// </summary>
        private static readonly string StatsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "skill_stats.json");

        /// <summary>
        /// One lock covers the lazy load, each mutation and the disk write that follows it, so
        /// concurrent recorders cannot interleave their updates.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until first access; after the first load the file is not read again, so outside
        /// edits to it are not seen while the process runs.
        /// </summary>
        private static Dictionary<string, SkillExecutionStats> _cache;

        /// <summary>Get all stats (cached, falls back to disk).</summary>
        public static Dictionary<string, SkillExecutionStats> GetAll()
        {
            lock (_lock)
            {
                if (_cache == null)
                    _cache = LoadFromDisk();
                // Only the dictionary is copied, so callers can't add or remove skills in the
                // cache, but changing a returned SkillExecutionStats changes the cached one
                // without persisting it.
                return new Dictionary<string, SkillExecutionStats>(_cache);
            }
        }

        /// <summary>Get stats for a specific skill.</summary>
        public static SkillExecutionStats GetStats(string skillId)
        {
            var all = GetAll();
            // Returns null for a skill with no recorded runs; a null skillId makes TryGetValue
            // throw.
            return all.TryGetValue(skillId, out var stats) ? stats : null;
        }

        /// <summary>Record a skill execution outcome.</summary>
        public static void RecordExecution(string skillId, bool success,
            int toolCallCount, int failureCount, List<string> errorCategories)
        {
            lock (_lock)
            {
                if (_cache == null)
                    _cache = LoadFromDisk();

                // The first record for a skill creates a zeroed entry.
                if (!_cache.TryGetValue(skillId, out var stats))
                {
                    stats = new SkillExecutionStats();
                    _cache[skillId] = stats;
                }

                stats.TotalRuns++;
                // SessionTelemetry.UpdateSkillStats passes success only when none of that skill's
                // events failed.
                if (success) stats.SuccessfulRuns++;
                // A null list counts as empty, and repeats each count: ["not_solid", "not_solid"]
                // adds 2 to not_solid.
                foreach (var ec in errorCategories ?? new List<string>())
                {
                    if (!stats.CommonFailures.ContainsKey(ec))
                        stats.CommonFailures[ec] = 0;
                    stats.CommonFailures[ec]++;
                }
                // Round-trip ISO 8601 text in UTC.
                stats.LastRun = DateTime.UtcNow.ToString("o");

                WriteToDisk(_cache);
            }
        }

        /// <summary>Record a parameter override observation.</summary>
        public static void RecordParamOverride(string skillId, string paramName, double value)
        {
            lock (_lock)
            {
                if (_cache == null)
                    _cache = LoadFromDisk();

                if (!_cache.TryGetValue(skillId, out var stats))
                {
                    stats = new SkillExecutionStats();
                    _cache[skillId] = stats;
                }

                // A null name is stored under the empty key, and a later value for the same name
                // replaces the earlier one.
                stats.ParameterOverrides[paramName ?? ""] = value;
                WriteToDisk(_cache);
            }
        }

        /// <summary>
        /// Format stats as a human-readable warning string for prepending to skill results.
        /// Returns null if no noteworthy patterns exist.
        /// </summary>
        public static string FormatWarnings(string skillId)
        {
            var stats = GetStats(skillId);
            if (stats == null) return null;

            var parts = new List<string>();

            foreach (var kv in stats.CommonFailures)
            {
                // Only categories seen three or more times across all runs produce a warning.
                if (kv.Value >= 3)
                {
                    var fix = GetFixHint(kv.Key);
                    parts.Add($"[WARNING: {kv.Key} has occurred {kv.Value} times. {fix}]");
                }
            }

            if (stats.TotalRuns >= 3)
            {
                // For example, 2 successes in 4 runs gives 50, so the note reads "50% success rate
                // (2/4 runs)"; 3 of 4 gives 75 and no note.
                double sr = (double)stats.SuccessfulRuns / stats.TotalRuns * 100;
                if (sr < 70)
                    parts.Add($"[NOTE: This skill has a {sr:F0}% success rate ({stats.SuccessfulRuns}/{stats.TotalRuns} runs)]");
            }

            // Null rather than an empty string when nothing is noteworthy, so callers can skip
            // prepending.
            return parts.Count > 0 ? string.Join("\n", parts) : null;
        }

        private static string GetFixHint(string errorCategory)
        {
            // Matching is exact and case-sensitive against the category strings that
            // SessionTelemetry.CategorizeError produces; anything else gets the generic hint.
            switch (errorCategory)
            {
                case "not_solid":
                    return "Common fix: Call cap_planar_holes to ensure the object is a closed solid.";
                case "boolean_failed":
                    return "Common fix: Verify objects overlap and are closed solids with get_object_info.";
                case "fillet_failed":
                    return "Common fix: Start with a smaller radius (1-2mm) and increase.";
                case "id_not_found":
                    return "Common fix: Call get_scene_info to refresh object IDs.";
                case "invalid_edge":
                    return "Common fix: Call get_brep_topology to find valid edge indices.";
                default:
                    return "Check error details and adjust approach.";
            }
        }

        // ── Persistence ──

        private static Dictionary<string, SkillExecutionStats> LoadFromDisk()
        {
            try
            {
                // A missing file yields an empty tally.
                if (File.Exists(StatsPath))
                {
                    var json = File.ReadAllText(StatsPath);
                    // A file containing JSON null deserializes to null, hence the fallback.
                    return JsonConvert.DeserializeObject<Dictionary<string, SkillExecutionStats>>(json)
                        ?? new Dictionary<string, SkillExecutionStats>();
                }
            }
            catch (Exception)
            {
                // Return empty on corruption
            }
            return new Dictionary<string, SkillExecutionStats>();
        }

        private static void WriteToDisk(Dictionary<string, SkillExecutionStats> stats)
        {
            try
            {
                // Creates the folder on every write, so a deleted folder is recreated.
                Directory.CreateDirectory(Path.GetDirectoryName(StatsPath));
                var json = JsonConvert.SerializeObject(stats, Formatting.Indented);
                FileUtils.AtomicWrite(StatsPath, json);
            }
            catch (Exception)
            {
                // Best-effort
            }
        }
    }

    /// <summary>
    /// The JsonProperty names fix the field names on disk; changing one means existing files no
    /// longer fill that property.
    /// </summary>
    public class SkillExecutionStats
    {
        [JsonProperty("total_runs")]
        public int TotalRuns { get; set; }

        [JsonProperty("successful_runs")]
        public int SuccessfulRuns { get; set; }

        [JsonProperty("common_failures")]
        public Dictionary<string, int> CommonFailures { get; set; } = new Dictionary<string, int>();

        [JsonProperty("parameter_overrides")]
        public Dictionary<string, double> ParameterOverrides { get; set; } = new Dictionary<string, double>();

        [JsonProperty("last_run")]
        public string LastRun { get; set; }
    }
}
