using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RhinoElnerio.AI;

/// <summary>
/// Dimensions the user keeps choosing (learned from repeated tool parameters) and per-skill parameter
/// preferences, kept in %APPDATA%/RhinoElnerio/preferences.json.
/// </summary>
public static class PreferenceStore
{
    public sealed class DimensionPreference
    {
        [JsonProperty("preferred")] public double Preferred { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("sample_count")] public int SampleCount { get; set; }
        /// <summary>How many times the value was confirmed; 3 or more is trusted.</summary>
        [JsonProperty("confidence")] public int Confidence { get; set; }
    }

    public sealed class Preferences
    {
        [JsonProperty("dimensions")] public Dictionary<string, DimensionPreference> Dimensions { get; set; } = new Dictionary<string, DimensionPreference>(StringComparer.OrdinalIgnoreCase);
        [JsonProperty("skill_param_overrides")] public Dictionary<string, double> SkillParamOverrides { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    private static readonly object Gate = new object();
    private static Preferences _cache;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio", "preferences.json");

    private static Preferences Load()
    {
        if (_cache != null) return _cache;
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonConvert.DeserializeObject<Preferences>(File.ReadAllText(FilePath));
                if (loaded != null)
                {
                    _cache = new Preferences
                    {
                        Dimensions = new Dictionary<string, DimensionPreference>(loaded.Dimensions ?? new Dictionary<string, DimensionPreference>(), StringComparer.OrdinalIgnoreCase),
                        SkillParamOverrides = new Dictionary<string, double>(loaded.SkillParamOverrides ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase)
                    };
                }
            }
        }
        catch { }
        return _cache ??= new Preferences();
    }

    /// <summary>A copy of the stored preferences.</summary>
    public static Preferences GetAll()
    {
        lock (Gate)
            return JsonConvert.DeserializeObject<Preferences>(JsonConvert.SerializeObject(Load()));
    }

    /// <summary>Records a learned value: a value close to the stored one raises its confidence, another replaces it.</summary>
    public static void UpdateDimension(string name, double value, string unit, int samples)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        lock (Gate)
        {
            var prefs = Load();
            if (prefs.Dimensions.TryGetValue(name, out var pref) && pref.Unit == unit
                && Math.Abs(pref.Preferred - value) <= 0.1 * Math.Max(Math.Abs(pref.Preferred), 0.001))
            {
                pref.Preferred = (pref.Preferred * pref.SampleCount + value * samples) / Math.Max(1, pref.SampleCount + samples);
                pref.SampleCount += samples;
                pref.Confidence++;
            }
            else
            {
                prefs.Dimensions[name] = new DimensionPreference { Preferred = value, Unit = unit, SampleCount = samples, Confidence = 1 };
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                FileUtils.AtomicWrite(FilePath, JsonConvert.SerializeObject(prefs, Formatting.Indented));
            }
            catch { }
        }
    }

    /// <summary>The trusted dimensions as context lines for the model; empty when there are none.</summary>
    public static string FormatForContext()
    {
        var trusted = GetAll().Dimensions.Where(d => d.Value.Confidence >= 3).ToList();
        if (trusted.Count == 0) return "";
        return "User's preferred dimensions:\n" + string.Join("\n",
            trusted.Select(d => $"- {d.Key}: {Math.Round(d.Value.Preferred, 1)} {d.Value.Unit} ({d.Value.SampleCount} samples)"));
    }
}
