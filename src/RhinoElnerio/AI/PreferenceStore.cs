/*
 * Keeps dimension preferences in a lazily loaded cache, guarded by one lock and mirrored to a JSON
 * file under ApplicationData. UpdateDimension folds one session's value into a sample-weighted
 * mean and writes the whole cache back. GetAll returns a deep copy made by a JSON round trip, so
 * callers cannot change the cache. FormatForContext turns dimensions updated at least three times
 * into one line. Read and write errors are swallowed, so a missing or unreadable file gives empty
 * preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Learned user preferences (dimensions the user keeps choosing, per-skill parameter values).
    /// Fed by SessionTelemetry; read by AIContext and ClientStatsBuilder.
    /// Persisted to {ApplicationData}/RhinoElnerio/preferences.json
    /// </summary>
    public static class PreferenceStore
    {
        private static readonly string PrefsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "preferences.json");

        private static readonly object _lock = new object();
        private static UserPreferences _cache;

        /// <summary>Get a copy of all preferences (cached, falls back to disk).</summary>
        public static UserPreferences GetAll()
        {
            lock (_lock)
            {
                if (_cache == null)
                    _cache = LoadFromDisk();
                // Serializing and deserializing yields an independent copy of the cache.
                return JsonConvert.DeserializeObject<UserPreferences>(JsonConvert.SerializeObject(_cache));
            }
        }

        /// <summary>Fold one session's consistent value for a dimension into the preference.</summary>
        public static void UpdateDimension(string name, double value, string unit, int sampleCount)
        {
            lock (_lock)
            {
                if (_cache == null)
                    _cache = LoadFromDisk();

                if (!_cache.Dimensions.TryGetValue(name, out var dim))
                {
                    dim = new DimensionPreference();
                    _cache.Dimensions[name] = dim;
                }

                // A sampleCount below 1 counts as 1. For example, Preferred 100 over 4 samples
                // plus value 120 with 1 sample gives (400 + 120) / 5 = 104 and SampleCount 5.
                int total = dim.SampleCount + Math.Max(1, sampleCount);
                dim.Preferred = (dim.Preferred * dim.SampleCount + value * Math.Max(1, sampleCount)) / total;
                dim.SampleCount = total;
                dim.Unit = unit;
                // Confidence counts calls, not samples; FormatForContext needs at least 3.
                dim.Confidence++;

                // Writing inside the lock keeps the file in step with the order of cache updates.
                WriteToDisk(_cache);
            }
        }

        /// <summary>Preferences confirmed in 3+ sessions, as a context line for the AI; null when none.</summary>
        public static string FormatForContext()
        {
            var confident = GetAll().Dimensions.Where(kv => kv.Value.Confidence >= 3).ToList();
            if (confident.Count == 0) return null;
            return "User preferences: " + string.Join(", ",
                confident.Select(kv => $"{kv.Key}={Math.Round(kv.Value.Preferred, 1)}{kv.Value.Unit}"));
        }

        private static UserPreferences LoadFromDisk()
        {
            try
            {
                if (File.Exists(PrefsPath))
                    return JsonConvert.DeserializeObject<UserPreferences>(File.ReadAllText(PrefsPath)) ?? new UserPreferences();
            }
            catch { }
            return new UserPreferences();
        }

        private static void WriteToDisk(UserPreferences prefs)
        {
            try
            {
                FileUtils.AtomicWrite(PrefsPath, JsonConvert.SerializeObject(prefs, Formatting.Indented));
            }
            catch { }
        }
    }

    public class UserPreferences
    {
        [JsonProperty("dimensions")]
        public Dictionary<string, DimensionPreference> Dimensions { get; set; } = new Dictionary<string, DimensionPreference>();

        [JsonProperty("skill_param_overrides")]
        public Dictionary<string, double> SkillParamOverrides { get; set; } = new Dictionary<string, double>();
    }

    public class DimensionPreference
    {
        [JsonProperty("preferred")] public double Preferred { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("sample_count")] public int SampleCount { get; set; }
        [JsonProperty("confidence")] public int Confidence { get; set; }
    }
}
