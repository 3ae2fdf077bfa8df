/*
 * Records each conversation as one JSON line, appended to a file for each UTC day under the user's
 * application-data folder, and later rewrites that line when feedback arrives. CaptureConversation
 * fills in a missing id, the creation time and a prompt hash, appends the trace under a lock,
 * remembers which file it went to, and then passes the trace to the telemetry client.
 * UpdateConversationFeedback finds the file, either from that map or by scanning the day files
 * newest first, merges rating, feedback and signals into the matching line, and replaces the whole
 * file through a temporary copy. Both methods do nothing unless the config's telemetry opt-in is
 * set. ComputeOutcome turns tool results, signals and rating into one of four outcome labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    public class ConversationTracer
    {
        private readonly AIConfig _config;
        private readonly TelemetryClient _telemetryClient;
        /// <summary>
        /// One lock guards the trace files and the id-to-path map, so an append cannot land between
        /// a feedback rewrite's read and its replace, which would drop that append. It only covers
        /// callers that share this instance.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Maps a conversation id to the day file it was written to. It is wiped wholesale once it
        /// passes 100 entries, so a lookup that misses falls back to the directory scan in
        /// ResolveTraceFilePath.
        /// </summary>
        private readonly Dictionary<string, string> _tracePathByConversation = new Dictionary<string, string>();

        public ConversationTracer(AIConfig config, TelemetryClient telemetryClient)
        {
            _config = config;
            _telemetryClient = telemetryClient;
        }

        public string CaptureConversation(ConversationTrace trace)
        {
            // When opted out or given no trace, nothing is written and the caller gets null
            // instead of an id.
            if (!_config.TelemetryOptIn || trace == null)
                return null;

            // A generated id is "conv_" plus the first 16 hex digits of a GUID, 21 characters in
            // all.
            if (string.IsNullOrWhiteSpace(trace.ConversationId))
                trace.ConversationId = "conv_" + Guid.NewGuid().ToString("N").Substring(0, 16);

            // The creation time is always overwritten with the round-trip "o" format, even if the
            // caller set one.
            trace.CreatedAtUtc = DateTime.UtcNow.ToString("o");

            // The default prompt version is the SHA-256 hex of the system prompt, with null hashed
            // as an empty string, so identical prompts get the same version.
            if (string.IsNullOrWhiteSpace(trace.PromptVersion))
                trace.PromptVersion = ComputeSha256(trace.SystemPrompt ?? "");

            // The file is chosen by the UTC date at capture. A conversation rated after UTC
            // midnight is still found in the earlier day's file through the map or the scan.
            string tracePath = GetTraceFilePath(DateTime.UtcNow);
            // Formatting.None keeps the whole trace on one line, which the line-by-line reading in
            // the update and resolve methods depends on.
            string traceJson = JsonConvert.SerializeObject(trace, Formatting.None);

            lock (_lock)
            {
                string directory = Path.GetDirectoryName(tracePath);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                File.AppendAllText(tracePath, traceJson + Environment.NewLine, Encoding.UTF8);

                // The clear runs when the count is 101, before the next id is added, so the map
                // never holds more than 101 entries.
                if (_tracePathByConversation.Count > 100)
                    _tracePathByConversation.Clear();

                _tracePathByConversation[trace.ConversationId] = tracePath;
            }

            // Telemetry is sent outside the lock and only after the local append succeeded. It is
            // skipped when no client was given.
            _telemetryClient?.SubmitConversationTrace(trace);
            return trace.ConversationId;
        }

        public void UpdateConversationFeedback(string conversationId, int? rating, string feedbackCategory, string feedbackText, List<string> implicitSignals)
        {
            if (!_config.TelemetryOptIn || string.IsNullOrWhiteSpace(conversationId))
                return;

            lock (_lock)
            {
                // The lookup runs inside the lock because it may add to the shared map.
                string filePath = ResolveTraceFilePath(conversationId);
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    return;

                var allLines = File.ReadAllLines(filePath).ToList();
                // The scan walks from the end, so if an id appears more than once, only its most
                // recently appended line is updated.
                for (int i = allLines.Count - 1; i >= 0; i--)
                {
                    if (string.IsNullOrWhiteSpace(allLines[i]))
                        continue;

                    JObject doc;
                    try
                    {
                        doc = JObject.Parse(allLines[i]);
                    }
                    catch (Exception)
                    {
                        // Lines that fail to parse are left unchanged and written back as they
                        // were.
                        continue;
                    }

                    string id = doc["conversation_id"]?.ToString();
                    if (!string.Equals(id, conversationId, StringComparison.Ordinal))
                        continue;

                    // A null rating leaves any stored rating as it is instead of clearing it.
                    if (rating.HasValue)
                        doc["user_rating"] = rating.Value;

                    if (!string.IsNullOrWhiteSpace(feedbackCategory) || !string.IsNullOrWhiteSpace(feedbackText))
                    {
                        // Existing feedback is merged field by field. A call with only a category
                        // keeps text stored earlier, and the reverse.
                        var feedback = doc["user_feedback"] as JObject ?? new JObject();
                        if (!string.IsNullOrWhiteSpace(feedbackCategory))
                            feedback["category"] = feedbackCategory;
                        if (!string.IsNullOrWhiteSpace(feedbackText))
                            feedback["text"] = feedbackText;
                        doc["user_feedback"] = feedback;
                    }

                    if (implicitSignals != null && implicitSignals.Count > 0)
                    {
                        // Signals are merged as a case-insensitive set and stored sorted. For
                        // example, stored ["rephrase"] plus new ["Rephrase","abandon"] gives
                        // ["abandon","rephrase"], and the stored spelling wins because it entered
                        // the set first.
                        var existing = (doc["implicit_signals"] as JArray ?? new JArray())
                            .Select(x => x?.ToString())
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                        foreach (var s in implicitSignals.Where(s => !string.IsNullOrWhiteSpace(s)))
                            existing.Add(s);

                        doc["implicit_signals"] = new JArray(existing.OrderBy(x => x));
                    }

                    // Only this one line changes, but the whole file is rewritten through a
                    // temporary copy, and the loop stops after the first match.
                    allLines[i] = JsonHelper.ToJson(doc, Formatting.None);
                    AtomicWriteAllLines(filePath, allLines);
                    break;
                }
            }

            // This runs even when no line matched the id. It is skipped only when no file could be
            // resolved, because of the early return above.
            _telemetryClient?.SubmitConversationRating(conversationId, rating, feedbackCategory, feedbackText, implicitSignals ?? new List<string>());
        }

        private static string GetTraceFilePath(DateTime utcNow)
        {
            // This gives ApplicationData/RhinoElnerio/traces/yyyyMMdd.jsonl, one file for each UTC
            // day.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fileName = utcNow.ToString("yyyyMMdd") + ".jsonl";
            return Path.Combine(root, "RhinoElnerio", "traces", fileName);
        }

        private string ResolveTraceFilePath(string conversationId)
        {
            // A cached path is returned without checking that the file still exists. The caller
            // checks that.
            if (_tracePathByConversation.TryGetValue(conversationId, out var path))
                return path;

            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string mainDir = Path.Combine(root, "RhinoElnerio", "traces");
            if (!Directory.Exists(mainDir))
                return null;

            // Sorting full paths in descending order puts the newest day first, because the file
            // names are yyyyMMdd dates.
            var files = Directory.GetFiles(mainDir, "*.jsonl").OrderByDescending(p => p);
            foreach (var file in files)
            {
                try
                {
                    foreach (var line in File.ReadLines(file))
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // A malformed line throws into the catch below and abandons the rest of
                        // that file, so an id after a bad line in the same file is not found
                        // there.
                        var doc = JObject.Parse(line);
                        if (string.Equals(doc["conversation_id"]?.ToString(), conversationId, StringComparison.Ordinal))
                        {
                            // A hit is cached so the next feedback for this id skips the scan.
                            _tracePathByConversation[conversationId] = file;
                            return file;
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two for each of the 32 hash bytes.
        /// </summary>
        private static string ComputeSha256(string input)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input ?? "");
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static void AtomicWriteAllLines(string path, IEnumerable<string> lines)
        {
            string directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Target path must include a directory.", nameof(path));

            Directory.CreateDirectory(directory);
            // The temporary file sits beside the target so it is on the same volume for the
            // replace or move.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllLines(tempPath, lines, Encoding.UTF8);

            // File.Replace needs an existing destination, so a missing target is moved into place
            // instead.
            if (File.Exists(path))
                File.Replace(tempPath, path, null);
            else
                File.Move(tempPath, path);
        }
    }

    public class ConversationTrace
    {
        /// <summary>
        /// The JSON names conversation_id, user_rating, user_feedback and implicit_signals are the
        /// keys UpdateConversationFeedback edits in the raw JSON, so renaming them breaks feedback
        /// updates.
        /// </summary>
        [JsonProperty("conversation_id")]
        public string ConversationId { get; set; }
        [JsonProperty("created_at_utc")]
        public string CreatedAtUtc { get; set; }
        [JsonProperty("system_prompt")]
        public string SystemPrompt { get; set; }
        [JsonProperty("messages")]
        public JArray Messages { get; set; }
        [JsonProperty("context_injected")]
        public string ContextInjected { get; set; }
        [JsonProperty("matched_skill")]
        public string MatchedSkill { get; set; }
        [JsonProperty("matched_techniques")]
        public List<string> MatchedTechniques { get; set; }
        [JsonProperty("matched_recipes")]
        public List<string> MatchedRecipes { get; set; }
        [JsonProperty("tool_events")]
        public List<ConversationToolEvent> ToolEvents { get; set; }
        [JsonProperty("user_rating")]
        public int? UserRating { get; set; }
        [JsonProperty("user_feedback")]
        public ConversationFeedback UserFeedback { get; set; }
        [JsonProperty("implicit_signals")]
        public List<string> ImplicitSignals { get; set; }
        [JsonProperty("total_turns")]
        public int TotalTurns { get; set; }
        [JsonProperty("model")]
        public string Model { get; set; }
        [JsonProperty("mode")]
        public string Mode { get; set; }
        [JsonProperty("mode_variant")]
        public string ModeVariant { get; set; }
        [JsonProperty("tool_profile")]
        public string ToolProfile { get; set; }
        [JsonProperty("context_token_budget")]
        public int ContextTokenBudget { get; set; }
        [JsonProperty("injected_token_estimate")]
        public int InjectedTokenEstimate { get; set; }
        [JsonProperty("failure_phase")]
        public string FailurePhase { get; set; }
        [JsonProperty("prompt_version")]
        public string PromptVersion { get; set; }
        [JsonProperty("rhino_version")]
        public string RhinoVersion { get; set; }
        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; }
        [JsonProperty("termination_reason")]
        public string TerminationReason { get; set; }
        [JsonProperty("outcome")]
        public string Outcome { get; set; }
        [JsonProperty("turn_token_usage")]
        public List<TurnTokenUsage> TurnTokenUsage { get; set; }
        [JsonProperty("failure_category")]
        public string FailureCategory { get; set; }
        [JsonProperty("skill_followed")]
        public bool? SkillFollowed { get; set; }
        [JsonProperty("skill_reduced_turns")]
        public bool? SkillReducedTurns { get; set; }
        [JsonProperty("techniques_followed")]
        public List<string> TechniquesFollowed { get; set; }
        [JsonProperty("cost_usd")]
        public double? CostUsd { get; set; }
        [JsonProperty("experiment_arm")]
        public string ExperimentArm { get; set; }
        [JsonProperty("gh_quality")]
        public JObject GhQuality { get; set; }

        /// <summary>
        /// The checks run in order of precedence: abandonment, a rating of zero or below, a
        /// circuit-breaker signal, three failed tools in a row, then success or partial.
        /// </summary>
        public static string ComputeOutcome(
            List<ConversationToolEvent> toolEvents,
            List<string> implicitSignals,
            int? userRating,
            int totalTurns)
        {
            var signals = implicitSignals ?? new List<string>();
            var events = toolEvents ?? new List<ConversationToolEvent>();

            // An exact "abandon" or "cancelled" signal, in any case, wins over everything else,
            // even a good rating.
            bool abandoned = signals.Any(s =>
                string.Equals(s, "abandon", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s, "cancelled", StringComparison.OrdinalIgnoreCase));
            if (abandoned)
                return "abandoned";

            bool explicitlyBad = userRating.HasValue && userRating.Value <= 0;
            if (explicitlyBad)
                return "failure";

            // This is a prefix match, so any signal starting with "circuit_breaker" counts.
            bool circuitBreaker = signals.Any(s =>
                s.StartsWith("circuit_breaker", StringComparison.OrdinalIgnoreCase));
            if (circuitBreaker)
                return "failure";

            if (events.Count > 0)
            {
                // Only an unbroken run of failures counts. fail,fail,ok,fail,fail never reaches
                // three, while fail,fail,fail returns at once.
                int consecutiveFailures = 0;
                foreach (var toolEvent in events)
                {
                    if (!toolEvent.Success)
                    {
                        consecutiveFailures++;
                        if (consecutiveFailures >= 3)
                            return "failure";
                    }
                    else
                    {
                        consecutiveFailures = 0;
                    }
                }
            }

            // By this point a rating below 1 has already returned. A lone tool failure or any
            // "rephrase" signal is what makes the result "partial".
            bool allToolsSucceeded = events.Count == 0 || events.All(e => e.Success);
            bool noRephrase = !signals.Any(s => string.Equals(s, "rephrase", StringComparison.OrdinalIgnoreCase));
            bool ratingOk = !userRating.HasValue || userRating.Value >= 1;

            if (allToolsSucceeded && noRephrase && ratingOk)
                return "success";

            return "partial";
        }
    }

    /// <summary>
    /// Token counts for one turn of a conversation, stored in the trace's turn_token_usage list.
    /// </summary>
    public class TurnTokenUsage
    {
        [JsonProperty("turn")]
        public int Turn { get; set; }
        [JsonProperty("input_tokens")]
        public int InputTokens { get; set; }
        [JsonProperty("output_tokens")]
        public int OutputTokens { get; set; }
        [JsonProperty("model")]
        public string Model { get; set; }
    }

    /// <summary>
    /// Matches the user_feedback object that UpdateConversationFeedback merges in the raw JSON.
    /// </summary>
    public class ConversationFeedback
    {
        [JsonProperty("category")]
        public string Category { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class ConversationToolEvent
    {
        [JsonProperty("tool_name")]
        public string ToolName { get; set; }
        /// <summary>
        /// ComputeOutcome reads only this field: three false values in a row mean failure, and any
        /// false value rules out success.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("error_category")]
        public string ErrorCategory { get; set; }
        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }
        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }
        [JsonProperty("key_params")]
        public Dictionary<string, object> KeyParams { get; set; }
        [JsonProperty("timestamp_utc")]
        public string TimestampUtc { get; set; }
        [JsonProperty("duration_ms")]
        public int DurationMs { get; set; }
    }
}
