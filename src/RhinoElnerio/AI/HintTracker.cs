using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Tracks whether the model acts on the next-step hints appended to tool results:
    /// a hint shown after a tool is "followed" when the next tool call is one the hint names,
    /// else "ignored" (and the tool actually chosen is counted).
    /// Persisted to {ApplicationData}/RhinoElnerio/hint_stats.json
    /// </summary>
    public static class HintTracker
    {
        private static readonly string StatsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "hint_stats.json");

        private static readonly object _lock = new object();
        private static Dictionary<string, HintStats> _cache;
        private static string _pendingTool;
        private static string _pendingHint;

        /// <summary>Get all stats, keyed by the tool whose result carried the hint.</summary>
        public static Dictionary<string, HintStats> GetAll()
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();
                return new Dictionary<string, HintStats>(_cache);
            }
        }

        public static void RecordHintShown(string toolName, string hint)
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();
                Stats(toolName).TotalShown++;
                _pendingTool = toolName;
                _pendingHint = hint ?? "";
                WriteToDisk(_cache);
            }
        }

        /// <summary>Called before each tool call: settles the pending hint, if any.</summary>
        public static void RecordFollowUp(string toolName)
        {
            lock (_lock)
            {
                if (_pendingTool == null || string.IsNullOrEmpty(toolName)) return;
                var stats = Stats(_pendingTool);
                if (_pendingHint.IndexOf(toolName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    stats.Followed++;
                }
                else
                {
                    stats.Ignored++;
                    stats.ActualFollowUps.TryGetValue(toolName, out int n);
                    stats.ActualFollowUps[toolName] = n + 1;
                }
                _pendingTool = null;
                _pendingHint = null;
                WriteToDisk(_cache);
            }
        }

        /// <summary>Drops the pending hint without counting it (the session ended).</summary>
        public static void ClearPending()
        {
            lock (_lock)
            {
                _pendingTool = null;
                _pendingHint = null;
            }
        }

        private static HintStats Stats(string toolName)
        {
            if (!_cache.TryGetValue(toolName, out var stats))
            {
                stats = new HintStats();
                _cache[toolName] = stats;
            }
            return stats;
        }

        private static Dictionary<string, HintStats> LoadFromDisk()
        {
            try
            {
                if (File.Exists(StatsPath))
                    return JsonConvert.DeserializeObject<Dictionary<string, HintStats>>(File.ReadAllText(StatsPath))
                        ?? new Dictionary<string, HintStats>();
            }
            catch { }
            return new Dictionary<string, HintStats>();
        }

        private static void WriteToDisk(Dictionary<string, HintStats> stats)
        {
            try { FileUtils.AtomicWrite(StatsPath, JsonConvert.SerializeObject(stats, Formatting.Indented)); }
            catch { }
        }
    }

    public class HintStats
    {
        [JsonProperty("total_shown")] public int TotalShown { get; set; }
        [JsonProperty("followed")] public int Followed { get; set; }
        [JsonProperty("ignored")] public int Ignored { get; set; }
        [JsonProperty("actual_follow_ups")] public Dictionary<string, int> ActualFollowUps { get; set; } = new Dictionary<string, int>();

        [JsonIgnore]
        public double FollowRate => Followed + Ignored == 0 ? 0 : (double)Followed / (Followed + Ignored);
    }
}
