/*
 * Turns a failed tool call's error text, and an optional error code, into a recovery action: a
 * hint for the model, an optional command to run automatically, and whether a retry makes sense.
 * Analyze checks three sources in order and returns the first answer it gets: a parameter hint
 * from ToolErrorClassifier, then a fixed table of error codes, then the best-scoring keyword
 * pattern. The keyword patterns are loaded once into a static list from a JSON file next to the
 * assembly. If that file yields no usable pattern, a built-in list is used instead.
 * ExecuteRecovery takes the returned action and, when it names a command, runs it through
 * CommandHandler.Handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    public static class FailureRecovery
    {
        /// <summary>
        /// Failure recovery patterns are loaded from Resources/failure_patterns.json.
        /// </summary>
        private static readonly List<ErrorPattern> _patterns = LoadPatterns();

        /// <summary>
        /// An entry is skipped if it is not a JSON object or has no non-blank hint. recovery_cmd is
        /// kept only when it is a JSON string. should_retry is true only when it is the JSON
        /// boolean true. Keywords are stored exactly as written, but Analyze compares them against
        /// the lowercased error, so keywords in the file should be lowercase.
        /// </summary>
        private static List<ErrorPattern> LoadPatterns()
        {
            try
            {
                // If the assembly location has no directory, the empty string makes this a
                // relative path, which is resolved against the process's current directory.
                var path = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(FailureRecovery).Assembly.Location) ?? "",
                    "Resources",
                    "failure_patterns.json");
                if (File.Exists(path))
                {
                    var root = JObject.Parse(File.ReadAllText(path));
                    var list = new List<ErrorPattern>();
                    foreach (var p in (root["patterns"] as JArray) ?? new JArray())
                    {
                        var o = p as JObject;
                        if (o == null) continue;
                        var hint = o["hint"]?.ToString();
                        if (string.IsNullOrWhiteSpace(hint)) continue;
                        list.Add(new ErrorPattern
                        {
                            KeywordsAny = (o["keywords_any"] as JArray)?.Select(k => k.ToString()).ToArray(),
                            KeywordsAll = (o["keywords_all"] as JArray)?.Select(k => k.ToString()).ToArray(),
                            Hint = hint,
                            RecoveryCommand = o["recovery_cmd"]?.Type == JTokenType.String ? o["recovery_cmd"].ToString() : null,
                            ShouldRetry = o["should_retry"]?.Type == JTokenType.Boolean && o["should_retry"].Value<bool>()
                        });
                    }
                    // A file with zero usable entries, and any exception thrown while reading or
                    // parsing it, both fall through to the built-in patterns below.
                    if (list.Count > 0) return list;
                }
            }
            catch (Exception) { }
            // Fallback: minimal built-ins so recovery still works without the file.
            return new List<ErrorPattern>
            {
                new ErrorPattern { KeywordsAny = new[] { "not found", "does not exist" }, Hint = "Object ID is stale — it may have been consumed by a previous boolean operation (booleans delete inputs and return a new ID). Call get_scene_info to get current IDs.", RecoveryCommand = "get_scene_info", ShouldRetry = true },
                new ErrorPattern { KeywordsAny = new[] { "not closed", "not solid", "open brep" }, Hint = "This operation requires closed solids. Use get_object_info to check isSolid, then cap_planar_holes if needed.", ShouldRetry = true },
                new ErrorPattern { KeywordsAll = new[] { "boolean", "fail" }, Hint = "Boolean failed. Auto-checking both objects with get_object_info to determine cause (not solid? no overlap?).", RecoveryCommand = "get_scene_info", ShouldRetry = true },
                new ErrorPattern { KeywordsAny = new[] { "no active document", "no rhino document" }, Hint = "No document is open. Create one with new_document first.", RecoveryCommand = "new_document", ShouldRetry = true },
                new ErrorPattern { KeywordsAny = new[] { "timeout", "timed out" }, Hint = "The operation took too long. Try simplifying the geometry or breaking it into smaller steps.", ShouldRetry = false },
            };
        }

        /// <summary>
        /// RecoveryCommand is null when nothing should run automatically, and ExecuteRecovery then
        /// does nothing.
        /// </summary>
        public class RecoveryAction
        {
            public string Hint { get; set; }
            public string RecoveryCommand { get; set; }
            public JObject RecoveryParams { get; set; }
            public bool ShouldRetry { get; set; }
        }

        /// <summary>
        /// The loader never sets RecoveryParams, so every pattern keeps the empty object from its
        /// initializer and its command runs with no parameters.
        /// </summary>
        private class ErrorPattern
        {
            public string[] KeywordsAny;
            public string[] KeywordsAll;
            public string Hint;
            public string RecoveryCommand;
            public JObject RecoveryParams = new JObject();
            public bool ShouldRetry;
        }

        /// <summary>
        /// Analyze an error and return a recovery action if applicable.
        /// </summary>
        public static RecoveryAction Analyze(string error, string errorCode = null)
        {
            // Callers must treat null as meaning no recovery is available; it is also returned
            // when no code or pattern matches.
            if (string.IsNullOrEmpty(error)) return null;

            // Parameter name typos / removed params: name the tool's exact current schema.
            var paramHint = ToolErrorClassifier.RecoveryHint(error);
            // A parameter hint wins over the error code and the keywords, and it never asks for a
            // retry or names a command.
            if (paramHint != null)
                return new RecoveryAction { Hint = paramHint, ShouldRetry = false };

            // Check error code first (more accurate than keyword matching)
            if (!string.IsNullOrEmpty(errorCode))
            {
                // A null result here means the code is unknown or deliberately left unmapped, and
                // keyword scoring then decides.
                var codeMatch = AnalyzeByCode(errorCode, error);
                if (codeMatch != null) return codeMatch;
            }

            // Fall back to keyword matching for errors that reach AI without a code
            var lower = error.ToLowerInvariant();
            ErrorPattern bestMatch = null;
            int bestScore = 0;

            // A KeywordsAll pattern scores only if every one of its keywords appears; it then gets
            // 100 plus its keyword count, which lets it outrank any realistic number of
            // KeywordsAny hits. Example: for "Boolean union failed: object not found", the
            // built-in boolean pattern scores 102 and the "not found" pattern scores 1, so the
            // boolean hint wins.
            foreach (var pattern in _patterns)
            {
                int score = 0;
                if (pattern.KeywordsAll != null && pattern.KeywordsAll.Length > 0)
                {
                    if (!pattern.KeywordsAll.All(kw => lower.Contains(kw))) continue;
                    score = 100 + pattern.KeywordsAll.Length;
                }
                if (pattern.KeywordsAny != null && pattern.KeywordsAny.Length > 0)
                {
                    int anyMatch = pattern.KeywordsAny.Count(kw => lower.Contains(kw));
                    // A pattern that already passed its KeywordsAll check is kept even when none
                    // of its KeywordsAny keywords match.
                    if (anyMatch == 0 && score == 0) continue;
                    score += anyMatch;
                }

                // The comparison is strictly greater, so on a tie the pattern that comes earlier
                // in the list wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestMatch = pattern;
                }
            }

            // Reached when no pattern scored above zero.
            if (bestMatch == null) return null;

            return new RecoveryAction
            {
                Hint = bestMatch.Hint,
                RecoveryCommand = bestMatch.RecoveryCommand,
                RecoveryParams = bestMatch.RecoveryParams ?? new JObject(),
                ShouldRetry = bestMatch.ShouldRetry
            };
        }

        /// <summary>
        /// High-confidence recovery mapping based on ToolException error code.
        /// Returns null if the error code doesn't map to a known recovery action,
        /// which falls through to keyword matching.
        /// </summary>
        private static RecoveryAction AnalyzeByCode(string errorCode, string error)
        {
            // The match is an exact, case-sensitive string comparison, so codes must arrive
            // exactly in the upper-case form used below.
            switch (errorCode)
            {
                case "OBJECT_NOT_FOUND":
                    return new RecoveryAction
                    {
                        Hint = "Object ID is stale. Call get_scene_info to get current IDs.",
                        RecoveryCommand = "get_scene_info",
                        RecoveryParams = new JObject(),
                        ShouldRetry = true
                    };

                case "TYPE_MISMATCH":
                    // No auto-recovery — the AI should use different object
                    return new RecoveryAction
                    {
                        Hint = "Wrong object type for this operation. Check with get_object_info.",
                        ShouldRetry = false
                    };

                // Returning null hands these errors to keyword scoring instead of giving one
                // generic hint.
                case "OPERATION_FAILED":
                    // Too varied for blanket hint — let keyword matching determine cause
                    return null;

                case "TIMEOUT":
                    return new RecoveryAction
                    {
                        Hint = "Operation timed out. Try simplifying geometry or breaking into smaller steps.",
                        ShouldRetry = false
                    };

                case "RUNTIME_UNAVAILABLE":
                    return new RecoveryAction
                    {
                        Hint = "Python is unavailable in this Rhino installation. Do not retry execute_python; use named tools or execute_csharp.",
                        ShouldRetry = false
                    };

                case "MISSING_IMPORT":
                    return new RecoveryAction
                    {
                        Hint = "Add the exact import named in the error, then retry once with the corrected script.",
                        ShouldRetry = false
                    };

                case "SANDBOX_VIOLATION":
                    return new RecoveryAction
                    {
                        Hint = "The script uses a blocked capability. Do not bypass the sandbox; use a named Elnerio tool instead.",
                        ShouldRetry = false
                    };

                case "SCRIPT_FAILED":
                    // Too varied for blanket hint
                    return null;

                case "INVALID_PARAMS":
                    return new RecoveryAction
                    {
                        Hint = "Invalid parameters. Check required parameters and value types.",
                        ShouldRetry = false
                    };

                default:
                    return null;
            }
        }

        /// <summary>
        /// Execute the recovery action's command if one is defined.
        /// Returns the recovery message or null.
        /// </summary>
        public static string ExecuteRecovery(RecoveryAction action)
        {
            // This covers both a null action and an action without a command.
            if (action?.RecoveryCommand == null) return null;

            try
            {
                var cmd = new JObject
                {
                    ["command"] = action.RecoveryCommand,
                    ["params"] = action.RecoveryParams ?? new JObject()
                };
                // The command is sent as a JSON string, and the reply is parsed back as JSON.
                var result = CommandHandler.Handle(cmd.ToString(), "direct", false);
                var resultObj = JObject.Parse(result);
                // Only an explicit success of true produces a message, which embeds the JSON text
                // of the result, e.g. "[Auto-recovery via get_scene_info]: {...}". A false or
                // missing flag, an unparsable reply or a thrown exception all end in null, so the
                // caller reports only the original error.
                if (resultObj["success"]?.Value<bool>() == true)
                    return $"[Auto-recovery via {action.RecoveryCommand}]: {resultObj["result"]}";
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException || ex is StackOverflowException))
            {
                // Recovery failed — original error is still reported
            }

            return null;
        }
    }
}
