/*
 * Finds recurring patterns in lists of ToolEvent records and turns the strongest into Correction
 * entries in CorrectionStore. It looks for three kinds: a failed call that later succeeds after
 * other successful calls, pairs of successful tools that run close together, and numeric
 * parameters whose averages differ between successful and failed calls. Every public method takes
 * one shared lock, loads the JSON store into the static cache on first use, works on that cache
 * and writes the whole store back through a temp-file swap. AnalyzeSession adds or bumps patterns,
 * PromoteQualifyingPatterns promotes a few per UTC day, DecayStalePatterns thins patterns not seen
 * lately, and GetStats counts them. Exceptions in any public method are swallowed, so callers get
 * nothing, zero or an empty stats object instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Analyzes raw tool events to detect patterns worth promoting to corrections.
    /// Pure C#, no RhinoCommon dependency.
    /// </summary>
    public static class AutoCaptureAnalyzer
    {
        /// <summary>
        /// The store lives under the user's ApplicationData folder in a RhinoElnerio subfolder;
        /// WriteToDisk creates that folder when it is missing.
        /// </summary>
        private static readonly string PatternStorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "auto_patterns.json");

        /// <summary>
        /// Null until EnsureLoaded first runs and never reset afterwards, so after the first load
        /// the file is only written, never re-read, for the rest of the process.
        /// </summary>
        private static PatternStore _cache;
        /// <summary>
        /// Guards both _cache and the file; the private helpers assume their caller already holds
        /// it.
        /// </summary>
        private static readonly object _lock = new object();

        private const int MaxPatterns = 200;
        /// <summary>
        /// Counted from PromotedDate on patterns still in the store, compared by UTC calendar date.
        /// </summary>
        private const int MaxPromotionsPerDay = 5;
        private const float MinPromotionConfidence = 0.8f;
        private const int MinPromotionOccurrences = 3;
        /// <summary>
        /// Because MinPromotionConfidence is 0.8, any candidate that passes that check also passes
        /// this one.
        /// </summary>
        private const float NeverPromoteBelow = 0.3f;
        /// <summary>
        /// Measured from LastSeen; only AnalyzeSession moves LastSeen forward.
        /// </summary>
        private const int DecayAfterDays = 30;
        /// <summary>
        /// Compared against SuccessCount, not Confidence: a stale pattern left with fewer than 2
        /// successes is removed.
        /// </summary>
        private const int DeleteBelowConfidencePoints = 2;

        /// <summary>
        /// Scan a session's tool events for recurring patterns.
        /// Detects: recovery sequences, tool ordering, parameter choices.
        /// </summary>
        public static void AnalyzeSession(List<ToolEvent> events)
        {
            // Fewer than two events cannot hold a failure-then-retry or a pair, so nothing is
            // loaded or written.
            if (events == null || events.Count < 2) return;

            lock (_lock)
            {
                try
                {
                    EnsureLoaded();

                    // All three detectors pass wasSuccessful true, so for patterns they record
                    // SuccessCount equals OccurrenceCount and Confidence stays 1 until decay
                    // lowers SuccessCount.
                    DetectRecoveryPatterns(events);
                    DetectOrderingPatterns(events);
                    DetectParameterPatterns(events);

                    // Trimming before the write keeps the file at or under MaxPatterns entries.
                    EnforceCapacity();
                    WriteToDisk();
                }
                catch (Exception)
                {
                    // Non-critical - swallow
                }
            }
        }

        /// <summary>
        /// Promote patterns that meet confidence and occurrence thresholds.
        /// Returns number of promotions made.
        /// </summary>
        public static int PromoteQualifyingPatterns()
        {
            lock (_lock)
            {
                try
                {
                    EnsureLoaded();

                    int promoted;
                    int remaining;

                    var today = DateTime.UtcNow.Date;
                    var promotedToday = _cache.Patterns.Count(p =>
                        p.Promoted && p.PromotedDate.HasValue && p.PromotedDate.Value.Date == today);

                    // Example: three patterns already promoted today gives remaining 2, so at most
                    // two candidates are taken below.
                    remaining = MaxPromotionsPerDay - promotedToday;
                    if (remaining <= 0) return 0;

                    // Candidates must be unpromoted, seen at least three times and at confidence
                    // 0.8 or more; the highest confidence goes first, then the most occurrences.
                    var candidates = _cache.Patterns
                        .Where(p => !p.Promoted
                            && p.OccurrenceCount >= MinPromotionOccurrences
                            && p.Confidence >= MinPromotionConfidence
                            && p.Confidence >= NeverPromoteBelow)
                        .OrderByDescending(p => p.Confidence)
                        .ThenByDescending(p => p.OccurrenceCount)
                        .Take(remaining)
                        .ToList();

                    promoted = 0;
                    foreach (var pattern in candidates)
                    {
                        var correction = PatternToCorrection(pattern);
                        // A null result comes only from an unknown Type; that pattern stays
                        // unpromoted, still used up one of the remaining slots, and is picked
                        // again on a later call.
                        if (correction != null)
                        {
                            CorrectionStore.AddOrUpdate(correction);
                            // Setting Promoted keeps the pattern out of later candidate lists, and
                            // PromotedDate makes it count against the daily cap.
                            pattern.Promoted = true;
                            pattern.PromotedDate = DateTime.UtcNow;
                            promoted++;
                        }
                    }

                    // The store is written only when something changed.
                    if (promoted > 0)
                        WriteToDisk();

                    return promoted;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Decay patterns not seen in 30 days. Delete patterns below confidence threshold.
        /// </summary>
        public static void DecayStalePatterns()
        {
            lock (_lock)
            {
                try
                {
                    EnsureLoaded();

                    var now = DateTime.UtcNow;
                    bool changed = false;
                    var toRemove = new List<string>();

                    foreach (var pattern in _cache.Patterns)
                    {
                        var daysSinceLastSeen = (now - pattern.LastSeen).TotalDays;
                        if (daysSinceLastSeen >= DecayAfterDays)
                        {
                            // Example: last seen 44 days ago gives (44 - 30) / 7 = 2, plus 1, so 3
                            // is subtracted; at exactly 30 days 1 is subtracted. LastSeen is not
                            // moved here, so each later call subtracts again.
                            var weeksStale = (int)((daysSinceLastSeen - DecayAfterDays) / 7) + 1;
                            if (pattern.SuccessCount > 0)
                            {
                                pattern.SuccessCount = Math.Max(0, pattern.SuccessCount - weeksStale);
                                changed = true;
                            }

                            // Also catches stale patterns that already had 0 or 1 successes; e.g.
                            // SuccessCount 4 minus 3 leaves 1, so the pattern is removed.
                            if (pattern.SuccessCount < DeleteBelowConfidencePoints)
                            {
                                toRemove.Add(pattern.Id);
                                changed = true;
                            }
                        }
                    }

                    // Removal waits until after the loop because the list cannot change while
                    // foreach walks it.
                    if (toRemove.Count > 0)
                    {
                        _cache.Patterns.RemoveAll(p => toRemove.Contains(p.Id));
                    }

                    if (changed)
                        WriteToDisk();
                }
                catch (Exception)
                {
                    // Non-critical
                }
            }
        }

        /// <summary>Get summary stats for the diagnostics panel.</summary>
        public static AutoCaptureStats GetStats()
        {
            lock (_lock)
            {
                try
                {
                    EnsureLoaded();
                    // Counts are recomputed from the cache on each call; nothing here is stored.
                    return new AutoCaptureStats
                    {
                        TotalPatterns = _cache.Patterns.Count,
                        PromotedPatterns = _cache.Patterns.Count(p => p.Promoted),
                        RecoveryPatterns = _cache.Patterns.Count(p => p.Type == "recovery"),
                        OrderingPatterns = _cache.Patterns.Count(p => p.Type == "ordering"),
                        ParameterPatterns = _cache.Patterns.Count(p => p.Type == "parameter"),
                        HighConfidenceCount = _cache.Patterns.Count(p => p.Confidence >= MinPromotionConfidence),
                        PromotionsToday = _cache.Patterns.Count(p =>
                            p.Promoted && p.PromotedDate.HasValue && p.PromotedDate.Value.Date == DateTime.UtcNow.Date),
                    };
                }
                catch (Exception)
                {
                    // Any failure shows as a stats object with every count at zero.
                    return new AutoCaptureStats();
                }
            }
        }

        // ── Recovery Pattern Detection ────────────────────────────────────

        private static void DetectRecoveryPatterns(List<ToolEvent> events)
        {
            // The last event is skipped as a failure candidate because a retry must come after it.
            for (int i = 0; i < events.Count - 1; i++)
            {
                var failure = events[i];
                // Only failures that carry an error category can start a recovery pattern.
                if (failure.Success || string.IsNullOrEmpty(failure.ErrorCategory)) continue;

                // Look ahead for recovery success
                for (int j = i + 1; j < Math.Min(i + 6, events.Count); j++)
                {
                    // The look-ahead covers at most the next five events and needs a later
                    // successful call of the same tool.
                    if (events[j].ToolName != failure.ToolName) continue;
                    if (!events[j].Success) continue;

                    // Found: failure then same tool success
                    var bridgingTools = new List<string>();
                    // Bridging tools are the successful calls between the failure and the retry,
                    // of any tool; failed calls in between are left out.
                    for (int k = i + 1; k < j; k++)
                    {
                        if (events[k].Success) bridgingTools.Add(events[k].ToolName);
                    }

                    // The nearest successful retry decides: if nothing succeeded between it and
                    // the failure, this failure yields no pattern even if a later retry would
                    // have.
                    if (bridgingTools.Count == 0) break; // No bridging tools, not a meaningful recovery

                    // Only the first bridging tool is in the Id. Example: A fails with "timeout",
                    // then B ok, C ok, A ok gives Id recovery_A_timeout_B and action "B -> C"; a
                    // later "B -> D" bumps the same pattern and the stored action stays "B -> C".
                    var patternId = $"recovery_{failure.ToolName}_{failure.ErrorCategory}_{bridgingTools[0]}";
                    var recoveryAction = string.Join(" -> ", bridgingTools);

                    RecordPatternOccurrence(
                        patternId: patternId,
                        type: "recovery",
                        triggerTool: failure.ToolName,
                        triggerError: failure.ErrorCategory,
                        recoveryTool: bridgingTools[0],
                        recoveryAction: recoveryAction,
                        wasSuccessful: true
                    );

                    break; // Take nearest recovery only
                }
            }
        }

        // ── Ordering Pattern Detection ────────────────────────────────────

        private static void DetectOrderingPatterns(List<ToolEvent> events)
        {
            // Failed events are dropped first, so the window below counts successful calls only.
            var successfulTools = events.Where(e => e.Success).Select(e => e.ToolName).ToList();
            if (successfulTools.Count < 2) return;

            // Track consecutive pairs within 3-event window
            var pairSeen = new HashSet<string>();
            for (int i = 0; i < successfulTools.Count - 1; i++)
            {
                // Each tool is paired with each of the next three successful tools. Example: A, B,
                // A, C records A_B, A_C, B_A and B_C; A_A is skipped and the second A_C is a
                // duplicate.
                for (int j = i + 1; j < Math.Min(i + 4, successfulTools.Count); j++)
                {
                    var first = successfulTools[i];
                    var second = successfulTools[j];
                    if (first == second) continue;

                    var pairKey = first + "_" + second;
                    // Each pair counts at most once per AnalyzeSession call, so OccurrenceCount
                    // counts sessions containing the pair rather than repeats within one.
                    if (pairSeen.Contains(pairKey)) continue;
                    pairSeen.Add(pairKey);

                    RecordPatternOccurrence(
                        patternId: "ordering_" + first + "_" + second,
                        type: "ordering",
                        triggerTool: first,
                        triggerError: null,
                        recoveryTool: second,
                        recoveryAction: first + " before " + second,
                        wasSuccessful: true
                    );
                }
            }
        }

        // ── Parameter Pattern Detection ───────────────────────────────────

        private static void DetectParameterPatterns(List<ToolEvent> events)
        {
            // Find tool calls with key_params where success varies by param range
            var toolsWithParams = events.Where(e => e.KeyParams != null && e.KeyParams.Count > 0);
            // Grouped per tool, among events whose KeyParams has at least one entry.
            foreach (var group in toolsWithParams.GroupBy(e => e.ToolName))
            {
                var calls = group.ToList();
                var successes = calls.Where(e => e.Success).ToList();
                var failures = calls.Where(e => !e.Success).ToList();

                // A tool needs both successful and failed calls to compare.
                if (successes.Count == 0 || failures.Count == 0) continue;

                // Check each param key for numeric ranges
                var paramKeys = calls.SelectMany(e => e.KeyParams.Keys).Distinct();
                foreach (var paramKey in paramKeys)
                {
                    var successValues = new List<double>();
                    var failValues = new List<double>();

                    foreach (var call in successes)
                    {
                        // Missing keys and values that are not numeric are skipped rather than
                        // counted as zero.
                        if (call.KeyParams.TryGetValue(paramKey, out var val) && TryGetNumeric(val, out var d))
                            successValues.Add(d);
                    }
                    foreach (var call in failures)
                    {
                        if (call.KeyParams.TryGetValue(paramKey, out var val) && TryGetNumeric(val, out var d))
                            failValues.Add(d);
                    }

                    if (successValues.Count == 0 || failValues.Count == 0) continue;

                    var avgSuccess = successValues.Average();
                    var avgFail = failValues.Average();
                    var scale = Math.Max(Math.Abs(avgSuccess), Math.Abs(avgFail));
                    // Both averages near zero are skipped, which also keeps the division below
                    // from dividing by zero.
                    if (scale < 0.001) continue;
                    // Relative gap of the averages. Example: success average 2, failure average 10
                    // gives scale 10 and separation 0.8, so it is recorded as "x<=2 succeeds,
                    // x>=10 fails".
                    var separation = Math.Abs(avgSuccess - avgFail) / scale;

                    if (separation < 0.3) continue; // Not distinct enough

                    // One pattern per tool and key, so the range text is fixed at the first
                    // sighting and later sightings only add counts.
                    var patternId = "parameter_" + group.Key + "_" + paramKey;
                    var recoveryAction = avgSuccess < avgFail
                        ? $"{paramKey}<={Math.Round(avgSuccess, 2)} succeeds, {paramKey}>={Math.Round(avgFail, 2)} fails"
                        : $"{paramKey}>={Math.Round(avgSuccess, 2)} succeeds, {paramKey}<={Math.Round(avgFail, 2)} fails";

                    RecordPatternOccurrence(
                        patternId: patternId,
                        type: "parameter",
                        triggerTool: group.Key,
                        triggerError: "parameter_" + paramKey,
                        recoveryTool: null,
                        recoveryAction: recoveryAction,
                        wasSuccessful: true
                    );
                }
            }
        }

        // ── Pattern Persistence Helpers ───────────────────────────────────

        private static void RecordPatternOccurrence(
            string patternId, string type,
            string triggerTool, string triggerError,
            string recoveryTool, string recoveryAction,
            bool wasSuccessful)
        {
            // Lookup is by Id, a linear scan of the cache.
            var existing = _cache.Patterns.FirstOrDefault(p => p.Id == patternId);
            if (existing != null)
            {
                // An existing pattern only gains counts and a new LastSeen; its tools and action
                // text keep their first values.
                existing.OccurrenceCount++;
                if (wasSuccessful) existing.SuccessCount++;
                existing.LastSeen = DateTime.UtcNow;
            }
            else
            {
                _cache.Patterns.Add(new CandidatePattern
                {
                    Id = patternId,
                    Type = type,
                    TriggerTool = triggerTool,
                    TriggerError = triggerError,
                    RecoveryTool = recoveryTool,
                    RecoveryAction = recoveryAction,
                    OccurrenceCount = 1,
                    SuccessCount = wasSuccessful ? 1 : 0,
                    FirstSeen = DateTime.UtcNow,
                    LastSeen = DateTime.UtcNow,
                    Promoted = false,
                });
            }
        }

        /// <summary>
        /// Confidence becomes a 0 to 10 integer by truncation, e.g. 0.85 gives 8 and 1.0 gives 10.
        /// The returned Id is "auto_" plus the pattern Id.
        /// </summary>
        private static Correction PatternToCorrection(CandidatePattern pattern)
        {
            switch (pattern.Type)
            {
                case "recovery":
                    return new Correction
                    {
                        Id = "auto_" + pattern.Id,
                        TriggerTool = pattern.TriggerTool,
                        TriggerError = pattern.TriggerError ?? "unknown",
                        Context = $"Auto-captured: {pattern.TriggerTool} fails with {pattern.TriggerError}, " +
                                  $"recovered via {pattern.RecoveryAction} " +
                                  $"({pattern.SuccessCount}/{pattern.OccurrenceCount} times)",
                        WrongApproach = $"Called {pattern.TriggerTool} without {pattern.RecoveryTool} first",
                        CorrectApproach = $"Call {pattern.RecoveryTool} before {pattern.TriggerTool} " +
                                          $"when {pattern.TriggerError} error occurs",
                        RecoverySteps = pattern.RecoveryTool != null ? new List<string> { pattern.RecoveryTool } : new List<string>(),
                        Tags = new List<string> { pattern.TriggerTool, pattern.RecoveryTool ?? pattern.Type },
                        Confidence = Math.Min(10, (int)(pattern.Confidence * 10)),
                    };

                // The pattern stores the earlier tool in TriggerTool and the later one in
                // RecoveryTool, so the correction is triggered by the later tool and lists the
                // earlier one as its step.
                case "ordering":
                    return new Correction
                    {
                        Id = "auto_" + pattern.Id,
                        TriggerTool = pattern.RecoveryTool,
                        TriggerError = "ordering",
                        Context = $"Auto-captured: {pattern.RecoveryAction} " +
                                  $"({pattern.SuccessCount}/{pattern.OccurrenceCount} sessions)",
                        WrongApproach = $"Called {pattern.RecoveryTool} without calling {pattern.TriggerTool} first",
                        CorrectApproach = "Call " + pattern.TriggerTool + " before " + pattern.RecoveryTool,
                        RecoverySteps = new List<string> { pattern.TriggerTool },
                        Tags = new List<string> { pattern.TriggerTool, pattern.RecoveryTool ?? pattern.Type },
                        Confidence = Math.Min(10, (int)(pattern.Confidence * 10)),
                    };

                // The correct approach is the stored range text, e.g. "x<=2 succeeds, x>=10
                // fails".
                case "parameter":
                    return new Correction
                    {
                        Id = "auto_" + pattern.Id,
                        TriggerTool = pattern.TriggerTool,
                        TriggerError = pattern.TriggerError ?? "parameter_out_of_range",
                        Context = $"Auto-captured parameter pattern for {pattern.TriggerTool}: {pattern.RecoveryAction} " +
                                  $"({pattern.SuccessCount}/{pattern.OccurrenceCount} times)",
                        WrongApproach = "Using out-of-range parameter for " + pattern.TriggerTool,
                        CorrectApproach = pattern.RecoveryAction,
                        RecoverySteps = new List<string>(),
                        Tags = new List<string> { pattern.TriggerTool },
                        Confidence = Math.Min(10, (int)(pattern.Confidence * 10)),
                    };

                default:
                    return null;
            }
        }

        /// <summary>
        /// Over the cap, promoted patterns are kept first, then higher confidence, then more
        /// occurrences; the rest are dropped. Example: 205 patterns become the top 200 in that
        /// order.
        /// </summary>
        private static void EnforceCapacity()
        {
            if (_cache.Patterns.Count <= MaxPatterns) return;

            _cache.Patterns = _cache.Patterns
                .OrderByDescending(p => p.Promoted ? 1 : 0)
                .ThenByDescending(p => p.Confidence)
                .ThenByDescending(p => p.OccurrenceCount)
                .Take(MaxPatterns)
                .ToList();
        }

        private static void EnsureLoaded()
        {
            if (_cache == null)
                _cache = LoadFromDisk();
        }

        /// <summary>
        /// A missing, unreadable or unparsable file, or one holding JSON null, yields an empty
        /// store; the next write replaces the file.
        /// </summary>
        private static PatternStore LoadFromDisk()
        {
            try
            {
                if (File.Exists(PatternStorePath))
                {
                    var json = File.ReadAllText(PatternStorePath);
                    return JsonConvert.DeserializeObject<PatternStore>(json) ?? new PatternStore();
                }
            }
            catch (Exception) { /* Corrupt or missing - start fresh */ }
            return new PatternStore();
        }

        /// <summary>
        /// Write failures leave the in-memory cache as it is, so it may run ahead of the file until
        /// a later write succeeds.
        /// </summary>
        private static void WriteToDisk()
        {
            try
            {
                var dir = Path.GetDirectoryName(PatternStorePath);
                Directory.CreateDirectory(dir);
                var json = JsonConvert.SerializeObject(_cache, Formatting.Indented);
                AtomicWrite(PatternStorePath, json);
            }
            catch (Exception) { /* Non-critical */ }
        }

        /// <summary>
        /// The full content goes to a .tmp file first and is then swapped in, so the store path
        /// never holds a half-written file. File.Replace needs an existing destination, hence
        /// File.Move for the first write.
        /// </summary>
        private static void AtomicWrite(string path, string content)
        {
            var tmpPath = path + ".tmp";
            File.WriteAllText(tmpPath, content);
            if (File.Exists(path))
                File.Replace(tmpPath, path, null);
            else
                File.Move(tmpPath, path);
        }

        /// <summary>
        /// Boxed numeric types convert directly; anything else is parsed from its ToString text
        /// using the current culture's number format, so the string "2.5" can count.
        /// </summary>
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
    }
}
