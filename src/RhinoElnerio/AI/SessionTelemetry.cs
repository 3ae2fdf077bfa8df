using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RhinoElnerio.AI;

/// <summary>
/// Tracks tool call outcomes per session and detects corrections,
/// preferences, and failure patterns automatically.
/// Feeds data to CorrectionStore, PreferenceStore, and SkillTracker.
/// </summary>
public class SessionTelemetry
{
    private readonly List<ToolEvent> _events = new();
    private readonly object _lock = new();

    /// <summary>Record a tool call event.</summary>
    public void RecordToolCall(string toolName, bool success, string error,
        Dictionary<string, object> keyParams, string skillMatched = null,
        string errorCode = null, int durationMs = 0)
    {
        lock (_lock)
        {
            _events.Add(new ToolEvent
            {
                ToolName = toolName,
                Success = success,
                ErrorCategory = CategorizeError(error),
                ErrorMessage = error,
                ErrorCode = errorCode,
                KeyParams = keyParams ?? new Dictionary<string, object>(),
                Timestamp = DateTime.UtcNow,
                SkillMatched = skillMatched,
                DurationMs = durationMs
            });
        }
    }

    /// <summary>
    /// Analyze session events and extract learnable patterns.
    /// </summary>
    public void AnalyzeAndLearn()
    {
        List<ToolEvent> events;
        lock (_lock)
        {
            if (_events.Count == 0) return;
            events = new List<ToolEvent>(_events);
        }

        try
        {
            // 1. Detect corrections: failure → recovery sequences
            DetectCorrections(events);

            // 2. Detect preferences from repeated parameter patterns
            DetectPreferences(events);

            // 3. Update skill execution stats
            UpdateSkillStats(events);

            // 4. Auto-capture failure→fix→success patterns in real time
            AutoCaptureAnalyzer.AnalyzeSession(events);

            // 5. Promote qualifying auto-captured patterns
            AutoCaptureAnalyzer.PromoteQualifyingPatterns();
        }
        catch (Exception)
        {
            // Fire-and-forget telemetry analysis
        }
    }

    /// <summary>
    /// Track correction outcomes: for each injected correction, check whether
    /// the trigger tool succeeded or failed THIS session.
    /// </summary>
    public void TrackCorrectionOutcomes(List<string> injectedCorrectionIds)
    {
        if (injectedCorrectionIds == null || injectedCorrectionIds.Count == 0) return;

        try
        {
            List<ToolEvent> events;
            lock (_lock)
            {
                events = new List<ToolEvent>(_events);
            }

            if (events.Count == 0) return;

            var correctionsSnapshot = CorrectionStore.GetAll();

            foreach (var corrId in injectedCorrectionIds)
            {
                var correction = correctionsSnapshot.Find(c => c.Id == corrId);
                if (correction == null) continue;

                var toolEvents = events.Where(e =>
                    string.Equals(e.ToolName, correction.TriggerTool, StringComparison.OrdinalIgnoreCase)
                ).ToList();

                if (toolEvents.Count == 0) continue; // Trigger tool wasn't used this session

                bool helped = toolEvents.Any(e => e.Success);
                CorrectionStore.RecordOutcome(corrId, helped);
            }
        }
        catch (Exception)
        {
            // Fire-and-forget tracking — never crash the session
        }
    }

    /// <summary>Clear events for the current session.</summary>
    public void Clear()
    {
        lock (_lock) { _events.Clear(); }
    }

    /// <summary>Number of events recorded this session.</summary>
    public int EventCount { get { lock (_lock) return _events.Count; } }

    /// <summary>Snapshot of all events recorded this session (clones for safe reading).</summary>
    public List<ToolEvent> GetEventsSnapshot()
    {
        lock (_lock)
        {
            return _events.Select(CloneEvent).ToList();
        }
    }

    /// <summary>Snapshot of events from a specific index onward (for single-exchange analysis).</summary>
    public List<ToolEvent> GetEventsSnapshotFrom(int startIndex)
    {
        lock (_lock)
        {
            if (startIndex < 0) startIndex = 0;
            if (startIndex >= _events.Count) return new List<ToolEvent>();
            return _events.Skip(startIndex).Select(CloneEvent).ToList();
        }
    }

    // ── Private analysis methods ──

    private void DetectCorrections(List<ToolEvent> events)
    {
        // Look for: failure → ... → success sequences of the same tool
        for (int i = 0; i < events.Count - 1; i++)
        {
            var failure = events[i];
            if (failure.Success) continue;

            // Look ahead for a success of the same tool within next 5 events
            int limit = Math.Min(i + 6, events.Count);
            for (int j = i + 1; j < limit; j++)
            {
                if (events[j].ToolName != failure.ToolName) continue;
                if (!events[j].Success) continue;

                // Found failure → success gap. Extract the tools used between them.
                var recoverySteps = new List<string>();
                var tags = new HashSet<string> { failure.ToolName };
                for (int k = i + 1; k < j; k++)
                {
                    if (events[k].Success)
                    {
                        recoverySteps.Add(events[k].ToolName);
                        tags.Add(events[k].ToolName);
                    }
                }

                if (recoverySteps.Count == 0) break;

                var recovery = string.Join(" → ", recoverySteps);
                var correction = new Correction
                {
                    Id = $"corr_{System.Guid.NewGuid():N}".Substring(0, 12),
                    TriggerTool = failure.ToolName,
                    TriggerError = failure.ErrorCategory ?? "unknown",
                    Context = $"{failure.ToolName} failed, recovered via {recovery}",
                    WrongApproach = $"Called {failure.ToolName} without {recoverySteps[0]} first",
                    CorrectApproach = recoverySteps.Count == 1
                        ? $"Call {recoverySteps[0]} before {failure.ToolName}"
                        : $"Recovery chain: {recovery} before retrying {failure.ToolName}",
                    RecoverySteps = recoverySteps,
                    Tags = tags.ToList(),
                    Confidence = Math.Min(recoverySteps.Count + 1, 4)
                };

                CorrectionStore.AddOrUpdate(correction);
                break; // Only one correction per failure→success pair
            }
        }
    }

    private void DetectPreferences(List<ToolEvent> events)
    {
        // Look for parameter values (dimensions, sizes) that repeat consistently
        // across successful calls of the same tool
        var paramHistory = new Dictionary<string, List<double>>();

        foreach (var evt in events.Where(e => e.Success))
        {
            foreach (var kvp in evt.KeyParams)
            {
                if (!TryGetNumeric(kvp.Value, out double numVal)) continue;

                string key = $"{evt.ToolName}.{kvp.Key}";
                if (!paramHistory.ContainsKey(key))
                    paramHistory[key] = new List<double>();
                paramHistory[key].Add(numVal);
            }
        }

        // Promote values that appear 3+ times with low variance
        foreach (var kvp in paramHistory)
        {
            if (kvp.Value.Count < 3) continue;

            double avg = kvp.Value.Average();
            double stdDev = Math.Sqrt(kvp.Value.Average(v => Math.Pow(v - avg, 2)));

            // Only promote if consistent (coefficient of variation <= 0.3)
            if (stdDev / Math.Max(Math.Abs(avg), 0.001) > 0.3) continue;

            var dimName = kvp.Key.Split('.');
            string category = dimName.Length > 1 ? dimName[1] : kvp.Key;

            PreferenceStore.UpdateDimension(category, avg, "mm", kvp.Value.Count);
        }
    }

    private void UpdateSkillStats(List<ToolEvent> events)
    {
        // Group by matched skill
        foreach (var group in events
            .Where(e => !string.IsNullOrEmpty(e.SkillMatched))
            .GroupBy(e => e.SkillMatched))
        {
            string skillId = group.Key;
            int total = group.Count();
            int failures = group.Count(e => !e.Success);
            bool success = failures == 0;

            var errorCats = group.Where(e => !e.Success)
                .Select(e => e.ErrorCategory ?? "unknown")
                .ToList();

            SkillTracker.RecordExecution(skillId, success, total, failures, errorCats);
        }
    }

    /// <summary>
    /// Evaluate whether the session followed a matched skill's expected tool chain.
    /// Checks if ≥80% of the skill's expected tools appear among successful tool events.
    /// </summary>
    public bool EvaluateSkillFollowed(List<string> skillExpectedTools)
    {
        if (skillExpectedTools == null || skillExpectedTools.Count == 0) return false;

        List<ToolEvent> events;
        lock (_lock) { events = new List<ToolEvent>(_events); }
        if (events.Count == 0) return false;

        var successfulTools = new HashSet<string>(
            events.Where(e => e.Success).Select(e => e.ToolName),
            StringComparer.OrdinalIgnoreCase);

        int matched = 0;
        foreach (var expected in skillExpectedTools)
        {
            if (successfulTools.Contains(expected))
                matched++;
        }

        return (double)matched / skillExpectedTools.Count >= 0.8;
    }

    /// <summary>
    /// Identifies which techniques from a skill's technique chain were actually followed.
    /// A technique is "followed" if its key_tool succeeded.
    /// </summary>
    /// <param name="matchedTechniqueIds">Technique IDs the skill declared</param>
    /// <param name="techniqueTriggerTools">Dict of technique_id → key tool name</param>
    /// <returns>List of technique IDs whose trigger tool was used successfully</returns>
    public List<string> EvaluateTechniquesFollowed(
        List<string> matchedTechniqueIds,
        Dictionary<string, string> techniqueTriggerTools)
    {
        if (matchedTechniqueIds == null || techniqueTriggerTools == null)
            return new List<string>();

        List<ToolEvent> events;
        lock (_lock) { events = new List<ToolEvent>(_events); }

        var successfulTools = new HashSet<string>(
            events.Where(e => e.Success).Select(e => e.ToolName),
            StringComparer.OrdinalIgnoreCase);

        var followed = new List<string>();
        foreach (var techId in matchedTechniqueIds)
        {
            if (techniqueTriggerTools.TryGetValue(techId, out var tool) &&
                successfulTools.Contains(tool))
            {
                followed.Add(techId);
            }
        }
        return followed;
    }

    /// <summary>
    /// Evaluate whether a skill-guided task reduced the number of AI turns needed
    /// compared to the skill's typical turn count.
    /// </summary>
    public static bool EvaluateSkillReducedTurns(int actualTurns, int skillTypicalTurns)
    {
        return skillTypicalTurns > 0 && actualTurns < skillTypicalTurns;
    }

    /// <summary>Expose error categorization for external callers.</summary>
    internal static string CategorizeError(string error)
    {
        return ToolErrorClassifier.Classify(error);
    }


    private static bool TryGetNumeric(object value, out double result)
    {
        result = 0;
        if (value == null) return false;
        if (value is double d) { result = d; return true; }
        if (value is int i) { result = i; return true; }
        if (value is long l) { result = l; return true; }
        if (value is float f) { result = f; return true; }
        if (value is decimal dec) { result = (double)dec; return true; }
        if (double.TryParse(value.ToString(), out result)) return true;
        return false;
    }

    private static ToolEvent CloneEvent(ToolEvent e) => new ToolEvent
    {
        ToolName = e.ToolName,
        Success = e.Success,
        ErrorCategory = e.ErrorCategory,
        ErrorMessage = e.ErrorMessage,
        ErrorCode = e.ErrorCode,
        KeyParams = e.KeyParams != null
            ? new Dictionary<string, object>(e.KeyParams)
            : new Dictionary<string, object>(),
        Timestamp = e.Timestamp,
        SkillMatched = e.SkillMatched,
        DurationMs = e.DurationMs
    };

    /// <summary>
    /// Extract key parameters from a tool call input for preference detection.
    /// </summary>
    public static Dictionary<string, object> ExtractKeyParams(Newtonsoft.Json.Linq.JObject input)
    {
        var result = new Dictionary<string, object>();
        if (input == null) return result;

        // Numerical dimension keywords
        var dimensionKeywords = new HashSet<string>
        {
            "radius", "height", "width", "length", "depth", "thickness",
            "diameter", "distance", "offset", "angle", "taper",
            "wall_thickness", "fillet_radius", "chamfer_distance",
            "inner_radius", "outer_radius", "count", "segments"
        };

        foreach (var prop in input.Properties())
        {
            if (dimensionKeywords.Contains(prop.Name.ToLowerInvariant()))
            {
                var val = prop.Value;
                if (val.Type == Newtonsoft.Json.Linq.JTokenType.Integer ||
                    val.Type == Newtonsoft.Json.Linq.JTokenType.Float)
                {
                    result[prop.Name] = val.ToObject<double>();
                }
            }
        }

        return result;
    }
}

public class ToolEvent
{
    public string ToolName { get; set; }
    public bool Success { get; set; }
    public string ErrorCategory { get; set; }
    public string ErrorMessage { get; set; }
    public string ErrorCode { get; set; }
    public Dictionary<string, object> KeyParams { get; set; }
    public DateTime Timestamp { get; set; }
    public string SkillMatched { get; set; }
    public int DurationMs { get; set; }
}
