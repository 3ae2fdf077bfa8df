/*
 * Keeps learned corrections, each pairing a tool and error with a better approach, in a JSON file
 * under the user's application data folder and in a static cache that is loaded on first use.
 * Every public method that reads or changes the list takes the same lock and loads the cache if it
 * is still null. Each change writes the whole list back. Match and MatchByMessage pick the best
 * entries for a tool or for free text, and FormatForContext turns the chosen entries into warning
 * lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// One learned correction; the JsonProperty names, not the C# property names, are the keys on
    /// disk.
    /// </summary>
    public class Correction
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("trigger_tool")]
        public string TriggerTool { get; set; }
        [JsonProperty("trigger_error")]
        public string TriggerError { get; set; }
        [JsonProperty("context")]
        public string Context { get; set; }
        [JsonProperty("wrong_approach")]
        public string WrongApproach { get; set; }
        [JsonProperty("correct_approach")]
        public string CorrectApproach { get; set; }
        /// <summary>
        /// Used for ranking in matching and trimming; AddOrUpdate raises it by one up to 10, and
        /// RecordOutcome lowers it by one down to 1.
        /// </summary>
        [JsonProperty("confidence")]
        public int Confidence { get; set; }
        [JsonProperty("applied_count")]
        public int AppliedCount { get; set; }
        [JsonProperty("succeeded_after_count")]
        public int SucceededAfterCount { get; set; }
        [JsonIgnore]
        public double? EffectivenessRate => AppliedCount > 0 ? (double)SucceededAfterCount / AppliedCount : null;
        [JsonProperty("recovery_steps")]
        public List<string> RecoverySteps { get; set; } = new List<string>();
        [JsonProperty("tags")]
        public List<string> Tags { get; set; } = new List<string>();
    }

    public static class CorrectionStore
    {
        private static readonly string CorrectionsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "corrections.json");

        /// <summary>
        /// Null until the first call loads the file; after that, the file is rewritten from this
        /// list.
        /// </summary>
        private static List<Correction> _cache;
        private static readonly object _lock = new object();

        public static List<Correction> GetAll()
        {
            lock (_lock)
            {
                if (_cache == null)
                    _cache = LoadFromDisk();
                // Returns a new list so callers can filter it outside the lock, but its Correction
                // objects are the same instances held in the cache.
                return new List<Correction>(_cache);
            }
        }

        public static void AddOrUpdate(Correction correction)
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();

                // Duplicates are found by tool, error and correct approach together; when one
                // exists, the incoming object and its Id are discarded.
                var existing = _cache.FirstOrDefault(c =>
                    c.TriggerTool == correction.TriggerTool &&
                    c.TriggerError == correction.TriggerError &&
                    c.CorrectApproach == correction.CorrectApproach);
                if (existing != null)
                {
                    existing.Confidence = Math.Min(10, existing.Confidence + 1);
                }
                else
                {
                    _cache.Add(correction);
                    // Keeps only the 100 highest-confidence entries; the sort is stable, so among
                    // equal confidence the newest entry, appended last, is dropped first.
                    if (_cache.Count > 100)
                        _cache = _cache.OrderByDescending(c => c.Confidence).Take(100).ToList();
                }
                WriteToDisk(_cache);
            }
        }

        /// <summary>
        /// Record whether a correction's approach was followed by a successful next tool call.
        /// </summary>
        public static void RecordOutcome(string correctionId, bool nextToolSucceeded)
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();
                var correction = _cache.FirstOrDefault(c => c.Id == correctionId);
                if (correction == null) return;

                correction.AppliedCount++;
                if (nextToolSucceeded) correction.SucceededAfterCount++;

                // Demote corrections with low success rate after 5+ applications
                if (correction.AppliedCount >= 5 && correction.EffectivenessRate < 0.3)
                {
                    // After 5 or more applications the rate is never null; for example 1 success
                    // in 5 gives 0.2, which is below 0.3, so confidence drops by one, floored at
                    // 1, on each further outcome while the rate stays low.
                    correction.Confidence = Math.Max(1, correction.Confidence - 1);
                }

                WriteToDisk(_cache);
            }
        }

        public static bool Delete(string id)
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();
                int idx = _cache.FindIndex(c => c.Id == id);
                // An unknown id returns false without rewriting the file; only the first entry
                // with that id is removed.
                if (idx < 0) return false;
                _cache.RemoveAt(idx);
                WriteToDisk(_cache);
                return true;
            }
        }

        /// <summary>
        /// Keeps entries whose TriggerTool equals toolName exactly, or whose tags appear
        /// case-insensitively in the error text, then takes the maxResults highest by confidence;
        /// there is no minimum confidence here.
        /// </summary>
        public static List<Correction> Match(string toolName, string error = null, int maxResults = 3)
        {
            var all = GetAll();
            if (all.Count == 0) return new List<Correction>();

            // A null error becomes empty, which turns off tag matching, so only exact tool names
            // match.
            string errorLower = (error ?? "").ToLowerInvariant();

            return all
                .Where(c =>
                {
                    // Tool name match
                    if (c.TriggerTool == toolName) return true;

                    // Tag match against error text
                    if (!string.IsNullOrEmpty(errorLower) && c.Tags != null)
                        if (c.Tags.Any(t => errorLower.Contains(t.ToLowerInvariant())))
                            return true;

                    return false;
                })
                .OrderByDescending(c => c.Confidence)
                .Take(maxResults)
                .ToList();
        }

        /// <summary>
        /// Find corrections relevant to the user's task by matching tags and tool names against the message.
        /// Results are ordered by match score, then by confidence.
        /// </summary>
        public static List<Correction> MatchByMessage(string userMessage, int maxResults = 3)
        {
            if (string.IsNullOrWhiteSpace(userMessage)) return new List<Correction>();
            var all = GetAll();
            if (all.Count == 0) return new List<Correction>();

            var msgLower = userMessage.ToLowerInvariant();

            return all
                .Select(c =>
                {
                    // Each tag found in the message adds 2, and a mentioned tool name adds 1; for
                    // example, tags fillet and edge in "fillet this edge" score 4.
                    int score = 0;
                    // Tag matches against user's task description
                    if (c.Tags != null)
                        foreach (var tag in c.Tags)
                            if (msgLower.Contains(tag.ToLowerInvariant()))
                                score += 2;
                    // Tool name mentioned in task
                    if (!string.IsNullOrEmpty(c.TriggerTool) && msgLower.Contains(c.TriggerTool.ToLowerInvariant()))
                        score += 1;
                    // Entries scoring 0 or with confidence below 3 are filtered out after this.
                    return new { Correction = c, Score = score };
                })
                .Where(x => x.Score > 0 && x.Correction.Confidence >= 3)
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Correction.Confidence)
                .Take(maxResults)
                .Select(x => x.Correction)
                .ToList();
        }

        public static string FormatForContext(List<Correction> corrections)
        {
            if (corrections == null || corrections.Count == 0)
                return "";

            // The header begins with a newline, separating the block from text before it; each
            // correction adds a WARNING line, plus an Avoid line only when WrongApproach is set.
            var lines = new List<string> { "\n[Learned corrections from past errors:]" };
            foreach (var c in corrections)
            {
                lines.Add($"  WARNING for {c.TriggerTool}: {c.CorrectApproach}");
                if (!string.IsNullOrEmpty(c.WrongApproach))
                    lines.Add($"    Avoid: {c.WrongApproach}");
            }
            return string.Join("\n", lines);
        }

        private static List<Correction> LoadFromDisk()
        {
            try
            {
                if (File.Exists(CorrectionsPath))
                {
                    string json = File.ReadAllText(CorrectionsPath);
                    // A missing file, a read error, bad JSON or a JSON null all give an empty
                    // list, so the store starts empty instead of failing.
                    return JsonConvert.DeserializeObject<List<Correction>>(json) ?? new List<Correction>();
                }
            }
            catch (Exception) { }
            return new List<Correction>();
        }

        private static void WriteToDisk(List<Correction> corrections)
        {
            try
            {
                // Any exception while creating the folder, serializing or writing is swallowed, so
                // the cache keeps a change even when the file write fails.
                Directory.CreateDirectory(Path.GetDirectoryName(CorrectionsPath));
                string json = JsonConvert.SerializeObject(corrections, Formatting.Indented);
                {
                    FileUtils.AtomicWrite(CorrectionsPath, json);
                }
            }
            catch (Exception) { }
        }
    }
}
