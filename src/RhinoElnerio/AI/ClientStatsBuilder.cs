/*
 * Gathers read-only usage statistics from six stores into one ClientStatsPayload: hints, skills,
 * corrections, lessons, techniques and preferences. Each store is read inside its own try block
 * with an empty catch. An exception in one section never stops the later ones, but entries that
 * section added before throwing stay in the payload. Corrections and lessons are capped by count
 * in the order their stores return them. Techniques that have never run are left out.
 */
using System;
using System.Collections.Generic;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Builds a snapshot of this client's behavioral data for the MCP
    /// <c>session_summary</c> tool.  Strictly read-only: loads from the same
    /// stores the chat UI already uses, aggregates, and never contacts a
    /// cloud service or transmits anything off the machine — the snapshot
    /// only becomes visible if the model calls a tool to fetch it.
    /// </summary>
    internal static class ClientStatsBuilder
    {
        /// <summary>
        /// Applied separately from the lesson cap below. Each cap is checked before an entry is
        /// added, so a section holds at most this many entries.
        /// </summary>
        private const int MaxCorrectionSummaries = 50;
        private const int MaxLessonSummaries = 30;

        /// <param name="pluginVersion">RhinoElnerio plugin version (e.g. "1.0.5.0").</param>
        /// <param name="rhinoVersion">Rhino host version (e.g. "7.30").</param>
        public static ClientStatsPayload BuildSnapshot(string pluginVersion, string rhinoVersion)
        {
            var payload = new ClientStatsPayload
            {
                PluginVersion = pluginVersion,
                RhinoVersion = rhinoVersion
            };

            // Entries are written straight into payload.HintStats as the loop goes, so a failure
            // partway through keeps the hints already added.
            try
            {
                foreach (var kv in HintTracker.GetAll())
                {
                    // follow_rate is rounded to four places; for example 0.666666 becomes 0.6667.
                    var entry = new Dictionary<string, object>
                    {
                        ["total_shown"] = kv.Value.TotalShown,
                        ["followed"] = kv.Value.Followed,
                        ["ignored"] = kv.Value.Ignored,
                        ["follow_rate"] = Math.Round(kv.Value.FollowRate, 4)
                    };
                    // Which tool the model chose when it did NOT act on a hint.
                    // Only serialized when non-empty so the common case stays compact.
                    if (kv.Value.ActualFollowUps != null && kv.Value.ActualFollowUps.Count > 0)
                        entry["actual_follow_ups"] = kv.Value.ActualFollowUps;
                    payload.HintStats[kv.Key] = entry;
                }
            }
            catch { /* best-effort */ }

            try
            {
                foreach (var kv in SkillTracker.GetAll())
                {
                    payload.SkillStats[kv.Key] = new Dictionary<string, object>
                    {
                        ["total_runs"] = kv.Value.TotalRuns,
                        ["successful_runs"] = kv.Value.SuccessfulRuns,
                        ["common_failures"] = kv.Value.CommonFailures
                    };
                }
            }
            catch { }

            try
            {
                // Counts only entries actually added, so it matches the length of
                // CorrectionSummaries for this call.
                int count = 0;
                foreach (var c in CorrectionStore.GetAll())
                {
                    // With 60 stored corrections, the 51st pass breaks here and leaves exactly 50
                    // summaries.
                    if (count >= MaxCorrectionSummaries) break;
                    var entry = new Dictionary<string, object>
                    {
                        ["trigger_tool"] = c.TriggerTool,
                        ["trigger_error"] = c.TriggerError,
                        ["confidence"] = c.Confidence,
                        ["tags"] = c.Tags,
                        ["applied_count"] = c.AppliedCount,
                        ["succeeded_after_count"] = c.SucceededAfterCount
                    };
                    // effectiveness_rate is written only when the store has a value, so readers
                    // must treat the key as optional.
                    if (c.EffectivenessRate.HasValue)
                        entry["effectiveness_rate"] = Math.Round(c.EffectivenessRate.Value, 4);
                    payload.CorrectionSummaries.Add(entry);
                    count++;
                }
            }
            catch { }

            try
            {
                int count = 0;
                foreach (var l in LessonStore.GetAll())
                {
                    if (count >= MaxLessonSummaries) break;
                    // Null lesson fields are replaced with defaults: "tip" for category, an empty
                    // string for trigger and created_at, and an empty array for tags. The snapshot
                    // therefore never carries nulls for these fields.
                    payload.LessonSummaries.Add(new Dictionary<string, object>
                    {
                        ["category"] = l.Category ?? "tip",
                        ["trigger"] = l.Trigger ?? "",
                        ["tags"] = l.Tags ?? Array.Empty<string>(),
                        ["used_count"] = l.UsedCount,
                        ["created_at"] = l.CreatedAt ?? ""
                    });
                    count++;
                }
            }
            catch { }

            try
            {
                foreach (var t in TechniqueStore.GetAll())
                {
                    // A technique with zero successes and zero failures gets no key at all, so
                    // absence means never used, not a lookup failure.
                    if (t.SuccessCount > 0 || t.FailureCount > 0)
                    {
                        payload.TechniqueStats[t.Id] = new Dictionary<string, object>
                        {
                            ["success_count"] = t.SuccessCount,
                            ["failure_count"] = t.FailureCount
                        };
                    }
                }
            }
            catch { }

            try
            {
                var prefs = PreferenceStore.GetAll();
                // When PreferenceStore returns null, or a result with no Dimensions, the
                // "dimensions" key is never set.
                if (prefs?.Dimensions != null)
                {
                    // The dimensions map is filled completely before it is attached, so an
                    // exception partway through leaves PreferenceSummaries without "dimensions"
                    // rather than holding a partial map.
                    var dims = new Dictionary<string, object>();
                    foreach (var kv in prefs.Dimensions)
                    {
                        dims[kv.Key] = new Dictionary<string, object>
                        {
                            ["preferred"] = kv.Value.Preferred,
                            ["unit"] = kv.Value.Unit,
                            ["sample_count"] = kv.Value.SampleCount
                        };
                    }
                    payload.PreferenceSummaries["dimensions"] = dims;
                }
            }
            catch { }

            // Returned even when every section failed; in that case only the two version strings
            // are set.
            return payload;
        }
    }
}
