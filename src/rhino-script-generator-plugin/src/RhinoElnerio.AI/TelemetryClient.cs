/*
 * Sends opt-in, anonymized telemetry rows as JSON POSTs to a Supabase REST endpoint, and asks a
 * separately configured backend to delete an installation's data. Each public Submit method checks
 * opt-in and configuration, builds a JObject row and starts PostToSupabaseAsync without awaiting
 * it. PostToSupabaseAsync serializes the row once and calls TryPostAsync; a retryable failure goes
 * onto a bounded in-memory queue, which a 30-second timer drains through FlushRetryQueueAsync with
 * growing backoff. Send counters, the queue and the static last-error fields are shared by caller
 * threads and timer callbacks, guarded by Interlocked and _queueLock. After Dispose, CanSend is
 * false, so queued work is dropped and no new request starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Owns one HttpClient with a 10-second timeout and, optionally, the retry timer. Dispose stops
    /// the timer and empties the queue.
    /// </summary>
    public class TelemetryClient : IDisposable
    {
        /// <summary>
        /// Used for both the Supabase posts and the delete call; Dispose leaves it open.
        /// </summary>
        private readonly HttpClient _http;
        private readonly AIConfig _config;
        /// <summary>
        /// Guards _retryQueue for enqueue, flush, Dispose and GetQueueStats, so Pending reflects
        /// the list at one moment.
        /// </summary>
        private readonly object _queueLock = new object();
        /// <summary>
        /// Kept oldest first: EnqueueRetry appends, and at the cap it evicts index 0.
        /// </summary>
        private readonly List<PendingTelemetryRequest> _retryQueue = new List<PendingTelemetryRequest>();
        /// <summary>
        /// Null when the internal constructor is called with startRetryTimer false; queued retries
        /// are then never flushed.
        /// </summary>
        private readonly Timer _retryTimer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so overlapping timer ticks never run two flushes at
        /// once.
        /// </summary>
        private int _flushInProgress;
        /// <summary>
        /// Set from 0 to 1 by Dispose and read with Volatile.Read in CanSend.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Counts only requests that reached SendAsync, retries included, so one record can add
        /// several attempts.
        /// </summary>
        private int _attemptedSends;
        private int _successfulSends;
        private int _failedSends;

        /// <summary>
        /// When the queue is full, the oldest entry is dropped to make room.
        /// </summary>
        private const int RetryQueueMaxSize = 200;
        /// <summary>
        /// Queued entries carry attempts 1 to 5, so a row is sent at most six times: once directly
        /// and five times from the queue.
        /// </summary>
        private const int MaxRetryAttempts = 5;

        // Last non-success telemetry outcome, surfaced by the Telemetry
        // Diagnostics panel. Plain strings/nullables - read by the UI after a
        // background send, so no cross-thread object aliasing concerns.
        private static string _lastSendError;
        /// <summary>
        /// Static, so every instance writes the same pair and the last failure from any instance
        /// wins.
        /// </summary>
        private static DateTime? _lastSendErrorUtc;

        public static string LastSendError => _lastSendError;
        public static DateTime? LastSendErrorUtc => _lastSendErrorUtc;

        /// <summary>
        /// Suppressed means opted out or disposed and touches no counter; RetryableFailure is
        /// queued; PermanentFailure is dropped.
        /// </summary>
        private enum SendResult
        {
            Success,
            Suppressed,
            RetryableFailure,
            PermanentFailure
        }

        /// <summary>
        /// Production path: default handler, with the retry timer running.
        /// </summary>
        public TelemetryClient(AIConfig config)
            : this(config, null, startRetryTimer: true)
        {
        }

        /// <summary>
        /// A non-null handler replaces the HttpClient transport; startRetryTimer false creates no
        /// timer.
        /// </summary>
        internal TelemetryClient(AIConfig config, HttpMessageHandler handler, bool startRetryTimer)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            _http.Timeout = TimeSpan.FromSeconds(10);
            if (startRetryTimer)
            {
                // The task is discarded; the first tick is 30 s after construction, then every 30
                // s.
                _retryTimer = new Timer(_ => _ = FlushRetryQueueAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Opt-in is read from config on every check, so turning it off at runtime suppresses later
        /// sends and clears the queue at the next enqueue or flush.
        /// </summary>
        private bool CanSend => _config.TelemetryOptIn && Volatile.Read(ref _disposed) == 0;

        /// <summary>True once the Supabase project ref + anon key have been
        /// filled in. Until then every telemetry POST is skipped so builds
        /// never send data to a placeholder host.</summary>
        private static bool SupabaseConfigured =>
            !string.IsNullOrWhiteSpace(AIConfig.SupabaseUrl) &&
            !AIConfig.SupabaseUrl.Contains("supabase.example") &&
            !string.IsNullOrWhiteSpace(AIConfig.SupabaseAnonKey) &&
            !AIConfig.SupabaseAnonKey.Contains("YOUR_SUPABASE_ANON_KEY");

        /// <summary>
        /// Returns a snapshot; the counters keep changing after it is taken.
        /// </summary>
        public TelemetryQueueStats GetQueueStats()
        {
            lock (_queueLock)
            {
                return new TelemetryQueueStats
                {
                    Attempted = _attemptedSends,
                    Sent = _successfulSends,
                    Failed = _failedSends,
                    Pending = _retryQueue.Count,
                    LastError = _lastSendError,
                    LastErrorUtc = _lastSendErrorUtc
                };
            }
        }

        /// <summary>
        /// Returns before any network I/O, so a failure shows only in the stats and in
        /// LastSendError.
        /// </summary>
        public void Submit(TelemetryRecord record)
        {
            if (!_config.TelemetryOptIn || record == null) return;
            if (!SupabaseConfigured) return;  // Supabase placeholder — skip silently

            // Legacy record shaped as a conversation_traces row; the
            // execution_result maps onto tool_calls/success_rate.
            var payload = BuildLegacyTraceEntry(record);
            _ = PostToSupabaseAsync("conversation_traces", payload);
        }

        /// <summary>
        /// Writes a standalone row whose id is "rating_" plus the first 16 of the 32 hex digits of
        /// a fresh GUID, so it is not linked to any conversation.
        /// </summary>
        public void SubmitRating(int rating, string comment = null)
        {
            if (!_config.TelemetryOptIn) return;
            if (!SupabaseConfigured) return;  // Supabase placeholder — skip silently

            var payload = new JObject
            {
                ["conversation_id"] = "rating_" + Guid.NewGuid()
                    .ToString("N").Substring(0, 16),
                ["installation_hash"] = _config.GetInstallationHash(),
                ["messages"] = new JArray(),
                ["rating"] = rating,
                ["feedback_text"] = TraceAnonymizer.AnonymizePrompt(comment),
                ["tool_events"] = new JArray(),
                ["total_turns"] = 0,
                ["mode"] = "chat",
                ["mode_variant"] = "rating_update",
                ["model"] = "rating_update",
                ["plugin_version"] = GetPluginVersion()
            };

            _ = PostToSupabaseAsync("conversation_traces", payload);
        }

        /// <summary>
        /// Row contents come from BuildConversationTraceEntry; delivery is the same fire-and-forget
        /// path as Submit.
        /// </summary>
        public void SubmitConversationTrace(ConversationTrace trace)
        {
            if (!_config.TelemetryOptIn || trace == null) return;
            if (!SupabaseConfigured) return;

            var payload = BuildConversationTraceEntry(trace);
            _ = PostToSupabaseAsync("conversation_traces", payload);
        }

        /// <summary>
        /// Record a user rating + optional feedback against an anonymous conversation.
        /// </summary>
        public void SubmitConversationRating(
            string conversationId, int? rating, string feedbackCategory,
            string feedbackText, List<string> implicitSignals)
        {
            if (!_config.TelemetryOptIn) return;
            if (string.IsNullOrWhiteSpace(conversationId)) return;
            if (!SupabaseConfigured) return;

            // The "_rating" suffix keeps this row apart from the trace row, e.g. id "abc" becomes
            // "abc_rating". A null signal list becomes an empty array and blank signals are
            // removed.
            var payload = new JObject
            {
                ["conversation_id"] = conversationId + "_" + "rating",
                ["installation_hash"] = _config.GetInstallationHash(),
                ["messages"] = new JArray(),
                ["rating"] = rating,
                ["feedback_category"] = feedbackCategory,
                ["feedback_text"] = TraceAnonymizer.AnonymizePrompt(feedbackText),
                ["implicit_signals"] = new JArray((implicitSignals ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()),
                ["tool_events"] = new JArray(),
                ["total_turns"] = 0,
                ["mode"] = "chat",
                ["mode_variant"] = "conversation_rating",
                ["model"] = "rating_update",
                ["plugin_version"] = GetPluginVersion()
            };

            _ = PostToSupabaseAsync("conversation_traces", payload);
        }

        /// <summary>
        /// The payload is serialized whole with JToken.FromObject and sent with no anonymization in
        /// this method.
        /// </summary>
        public void SubmitClientStats(ClientStatsPayload payload)
        {
            if (!_config.TelemetryOptIn || payload == null) return;
            if (!SupabaseConfigured) return;

            var row = new JObject
            {
                ["installation_hash"] = _config.GetInstallationHash(),
                ["payload"] = JToken.FromObject(payload)
            };
            _ = PostToSupabaseAsync("client_stats", row);
        }

        /// <summary>
        /// Sends the delete to the configured backend, not to Supabase. The hash goes both in the
        /// path and in an X-Installation-Hash header. Invalid configuration, HTTP errors, timeouts
        /// and unreachable hosts all come back as a failed result rather than an exception.
        /// </summary>
        public async Task<TelemetryDeleteResult> DeleteMyTelemetryAsync()
        {
            var hash = _config.GetInstallationHash();
            Uri uri;
            try
            {
                uri = BuildTelemetryDeleteUri(_config.ProxyUrl, hash);
            }
            catch (Exception ex)
            {
                return new TelemetryDeleteResult
                {
                    Success = false,
                    Error = "No valid telemetry deletion service is configured. " + ex.Message
                };
            }

            using var request = new HttpRequestMessage(HttpMethod.Delete, uri);
            request.Headers.TryAddWithoutValidation("X-Installation-Hash", hash);
            try
            {
                using var response = await _http.SendAsync(request).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return new TelemetryDeleteResult
                    {
                        Success = false,
                        Error = $"The configured deletion service returned HTTP {(int)response.StatusCode}. " +
                                "You can send a private deletion request instead."
                    };
                }

                int deleted = 0;
                // A body that is not JSON, or that has no records_deleted field, leaves the count
                // at 0, yet the result still reports success.
                try { deleted = JObject.Parse(body).Value<int?>("records_deleted") ?? 0; } catch (JsonException) { }
                return new TelemetryDeleteResult { Success = true, RecordsDeleted = deleted };
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 10-second timeout as a TaskCanceledException.
                return new TelemetryDeleteResult
                {
                    Success = false,
                    Error = "The telemetry deletion service timed out. You can send a private deletion request instead."
                };
            }
            catch (HttpRequestException)
            {
                return new TelemetryDeleteResult
                {
                    Success = false,
                    Error = "The telemetry deletion service could not be reached. " +
                            "You can send a private deletion request instead."
                };
            }
        }

        /// <summary>
        /// Accepts HTTPS, or HTTP only on a loopback host. Everything from the first "/v1/" onward
        /// is cut from the path, so ".../api/v1/chat" becomes
        /// "/api/v1/telemetry/anonymous/&lt;hash&gt;". Without "/v1/", trailing slashes are
        /// trimmed, so a bare host's "/" becomes "" and gives
        /// "/v1/telemetry/anonymous/&lt;hash&gt;". Query and fragment are cleared.
        /// </summary>
        private static Uri BuildTelemetryDeleteUri(string proxyUrl, string installationHash)
        {
            if (string.IsNullOrWhiteSpace(proxyUrl) ||
                !Uri.TryCreate(proxyUrl, UriKind.Absolute, out var baseUri) ||
                (baseUri.Scheme != Uri.UriSchemeHttps &&
                 !(baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback)))
            {
                throw new InvalidOperationException(
                    "Set a valid HTTPS backend URL (or an HTTP loopback URL for local development) in Settings.");
            }

            var combinedPath = baseUri.AbsolutePath ?? string.Empty;
            var apiSegment = combinedPath.IndexOf("/v1/", StringComparison.OrdinalIgnoreCase);
            var basePath = apiSegment >= 0
                ? combinedPath.Substring(0, apiSegment)
                : combinedPath.TrimEnd('/');
            var builder = new UriBuilder(baseUri)
            {
                Path = basePath + "/v1/telemetry/anonymous/" + installationHash,
                Query = string.Empty,
                Fragment = string.Empty
            };
            return builder.Uri;
        }

        /// <summary>
        /// The script body is never sent: only a redaction marker, or "" when there is no script.
        /// The conversation_id is "legacy:" plus the hash, so all legacy rows from one installation
        /// share it. Os and RetryCount are not read.
        /// </summary>
        private JObject BuildLegacyTraceEntry(TelemetryRecord record)
        {
            var assistantContent = new JArray
            {
                new JObject
                {
                    ["type"] = "tool_use",
                    ["name"] = "generate_script",
                    ["input"] = new JObject
                    {
                        ["script"] = string.IsNullOrEmpty(record.Script) ? "" : "[SCRIPT_REDACTED]",
                        ["mode"] = record.Mode ?? "script"
                    }
                }
            };

            return new JObject
            {
                ["conversation_id"] = "legacy:" + _config.GetInstallationHash(),
                ["installation_hash"] = _config.GetInstallationHash(),
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "user", ["content"] = TraceAnonymizer.AnonymizePrompt(record.Prompt ?? "") },
                    new JObject { ["role"] = "assistant", ["content"] = assistantContent }
                },
                ["rating"] = record.Rating,
                ["feedback_text"] = TraceAnonymizer.AnonymizePrompt(record.RatingComment),
                ["tool_events"] = new JArray(),
                ["tool_calls"] = 1,
                ["success_rate"] = record.ExecutionResult == "success" ? 1.0 : 0.0,
                ["total_turns"] = 1,
                ["model"] = record.Model,
                ["mode"] = record.Mode ?? "script",
                ["mode_variant"] = "direct",
                ["tool_profile"] = "legacy_endpoint",
                ["rhino_version"] = record.RhinoVersion,
                ["plugin_version"] = GetPluginVersion(),
                ["termination_reason"] =
                    record.ExecutionResult == "success" ? "completed" : "completed_with_failure"
            };
        }

        /// <summary>
        /// Builds one row per conversation. Free text in messages, error messages, key params and
        /// feedback passes through TraceAnonymizer first. Zero or negative token counts, empty
        /// token usage and empty followed-technique lists are sent as JSON null.
        /// </summary>
        private JObject BuildConversationTraceEntry(ConversationTrace trace)
        {
            var toolEvents = new JArray();
            foreach (var evt in trace.ToolEvents ?? new List<ConversationToolEvent>())
            {
                var evtRow = new JObject
                {
                    ["tool_name"] = evt.ToolName,
                    ["success"] = evt.Success,
                    ["error_category"] = evt.ErrorCategory,
                    ["error_message"] = TraceAnonymizer.AnonymizePrompt(evt.ErrorMessage),
                    ["error_code"] = evt.ErrorCode,
                    ["duration_ms"] = evt.DurationMs
                };
                // key_params is added only when there are entries, so rows without params have no
                // key at all.
                if (evt.KeyParams != null && evt.KeyParams.Count > 0)
                {
                    evtRow["key_params"] = TraceAnonymizer.AnonymizeKeyParams(JObject.FromObject(evt.KeyParams));
                }
                toolEvents.Add(evtRow);
            }

            var toolCalls = (trace.ToolEvents ?? new List<ConversationToolEvent>()).Count;
            var successes = (trace.ToolEvents ?? new List<ConversationToolEvent>()).Count(e => e.Success);
            // Example: 3 events with 2 successes gives 0.6667 after rounding to four places; a
            // trace with no tool events counts as fully successful (1.0).
            var successRate = toolCalls > 0 ? Math.Round((double)successes / toolCalls, 4) : 1.0;

            var turnTokenUsage = new JArray();
            foreach (var t in trace.TurnTokenUsage ?? new List<TurnTokenUsage>())
            {
                turnTokenUsage.Add(new JObject
                {
                    ["turn"] = t.Turn,
                    ["input_tokens"] = t.InputTokens,
                    ["output_tokens"] = t.OutputTokens,
                    ["model"] = t.Model
                });
            }

            return new JObject
            {
                ["conversation_id"] = trace.ConversationId,
                ["installation_hash"] = _config.GetInstallationHash(),
                ["messages"] = TraceAnonymizer.AnonymizeMessages(trace.Messages),
                ["rating"] = trace.UserRating,
                ["feedback_category"] = trace.UserFeedback?.Category,
                ["feedback_text"] = TraceAnonymizer.AnonymizePrompt(trace.UserFeedback?.Text),
                ["implicit_signals"] = new JArray((trace.ImplicitSignals ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()),
                ["matched_skill"] = trace.MatchedSkill,
                ["matched_techniques"] = new JArray((trace.MatchedTechniques ?? new List<string>()).ToArray()),
                ["matched_recipes"] = new JArray((trace.MatchedRecipes ?? new List<string>()).ToArray()),
                ["tool_events"] = toolEvents,
                ["tool_calls"] = toolCalls,
                ["success_rate"] = successRate,
                ["total_turns"] = trace.TotalTurns,
                ["model"] = trace.Model,
                ["mode"] = trace.Mode ?? "chat",
                ["mode_variant"] = trace.ModeVariant ?? "direct",
                ["tool_profile"] = trace.ToolProfile,
                ["context_token_budget"] = trace.ContextTokenBudget > 0 ? (int?)trace.ContextTokenBudget : null,
                ["injected_token_estimate"] = trace.InjectedTokenEstimate > 0 ? (int?)trace.InjectedTokenEstimate : null,
                ["failure_phase"] = trace.FailurePhase,
                ["rhino_version"] = trace.RhinoVersion,
                ["plugin_version"] = string.IsNullOrWhiteSpace(trace.PluginVersion)
                    ? GetPluginVersion()
                    : trace.PluginVersion,
                ["termination_reason"] = trace.TerminationReason,
                ["outcome"] = trace.Outcome,
                ["turn_token_usage"] = turnTokenUsage.Count > 0 ? turnTokenUsage : null,
                ["failure_category"] = trace.FailureCategory,
                ["skill_followed"] = trace.SkillFollowed,
                ["skill_reduced_turns"] = trace.SkillReducedTurns,
                ["techniques_followed"] = trace.TechniquesFollowed != null && trace.TechniquesFollowed.Count > 0
                    ? new JArray(trace.TechniquesFollowed.ToArray()) : null,
                ["gh_quality"] = trace.GhQuality,
                ["cost_usd"] = trace.CostUsd,
                ["experiment_arm"] = trace.ExperimentArm,
                ["prompt_version_hash"] = trace.PromptVersion
            };
        }

        private static string GetPluginVersion()
        {
            var version = typeof(TelemetryClient).Assembly.GetName().Version;
            return version?.ToString(3) ?? "unknown";
        }

        /// <summary>
        /// Serializes once, so every retry resends exactly the same text. Only a retryable first
        /// failure is queued, at attempt 1.
        /// </summary>
        private async Task PostToSupabaseAsync(string table, JObject row)
        {
            var json = JsonHelper.ToJson(row, Formatting.None);
            var result = await TryPostAsync(table, json).ConfigureAwait(false);
            if (result == SendResult.RetryableFailure)
            {
                EnqueueRetry(table, json, attempt: 1);
            }
        }

        /// <summary>
        /// Never throws: any exception, including timeouts and network errors, counts as a failed,
        /// retryable send. CanSend is checked again just before counting and sending, so a Dispose
        /// while the request is built still stops it.
        /// </summary>
        private async Task<SendResult> TryPostAsync(string table, string json)
        {
            if (!CanSend) return SendResult.Suppressed;
            try
            {
                // Trailing slashes are trimmed, so a configured URL ending in "/" still gives
                // "<url>/rest/v1/<table>".
                var endpoint = AIConfig.SupabaseUrl.TrimEnd('/') + "/rest/v1/" + table;
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Supabase's REST API reads the anon key from both the apikey header and the
                // bearer token; "return=minimal" asks for no row echo in the response.
                request.Headers.TryAddWithoutValidation("apikey", AIConfig.SupabaseAnonKey);
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {AIConfig.SupabaseAnonKey}");
                request.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
                if (!CanSend) return SendResult.Suppressed;
                Interlocked.Increment(ref _attemptedSends);

                using var response = await _http.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    Interlocked.Increment(ref _successfulSends);
                    // Runs inside the try, so it must not throw; it swallows its own errors, and
                    // an exception here would otherwise count a delivered row as failed and queue
                    // it again.
                    RecordSuccessfulSync();
                    return SendResult.Success;
                }

                Interlocked.Increment(ref _failedSends);

                // Record the actual failure so the diagnostics panel can show why a
                // send failed (e.g. 401 "Invalid API key", 404 missing table, 403
                // RLS) instead of just a counter. The Supabase body is read only on
                // this failure path, and only first 300 chars are kept.
                {
                    var status = (int)response.StatusCode;
                    string body = string.Empty;
                    try { body = await response.Content.ReadAsStringAsync().ConfigureAwait(false); }
                    catch { /* ignore - status code alone is still useful */ }
                    RecordSendError(table, status, body);
                }

                // Only 408, 429 and any 5xx are retried; every other non-success status, e.g. 400
                // or 401, is final.
                return response.StatusCode == System.Net.HttpStatusCode.RequestTimeout
                       || response.StatusCode == (System.Net.HttpStatusCode)429
                       || (int)response.StatusCode >= 500
                    ? SendResult.RetryableFailure
                    : SendResult.PermanentFailure;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _failedSends);
                // Status 0 marks a failure with no HTTP response; RecordSendError then omits the
                // "HTTP" part.
                RecordSendError(table, 0, ex.Message);
                return SendResult.RetryableFailure;
            }
        }

        /// <summary>
        /// Capture a human-readable description of the last telemetry send
        /// failure for the diagnostics panel. Message is kept to 300 chars so
        /// a Supabase HTML error payload doesn't blow up the UI.
        /// </summary>
        private static void RecordSendError(string table, int status, string detail)
        {
            // Example: status 404 on client_stats gives "client_stats: HTTP 404 " plus the trimmed
            // body; status 0 gives "client_stats: " plus the exception message.
            var trimmed = (detail ?? string.Empty).Trim();
            if (trimmed.Length > 300) trimmed = trimmed.Substring(0, 300);
            _lastSendError = status > 0
                ? $"{table}: HTTP {status} {trimmed}"
                : $"{table}: {trimmed}";
            _lastSendErrorUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Runs under _queueLock. If sending is no longer allowed, the whole queue is emptied, not
        /// only the new item skipped.
        /// </summary>
        private void EnqueueRetry(string table, string json, int attempt)
        {
            lock (_queueLock)
            {
                if (!CanSend)
                {
                    _retryQueue.Clear();
                    return;
                }
                // At 200 entries the oldest is removed before the add, so the count never exceeds
                // 200.
                if (_retryQueue.Count >= RetryQueueMaxSize)
                {
                    _retryQueue.RemoveAt(0); // drop oldest
                }

                _retryQueue.Add(new PendingTelemetryRequest
                {
                    EndpointSuffix = table,
                    JsonPayload = json,
                    Anonymous = true,
                    Attempt = attempt,
                    NextAttemptUtc = ComputeNextRetryUtc(attempt)
                });
            }
        }

        /// <summary>
        /// Attempts 1 to 4 give 5, 20, 45 and 80 s, and attempt 5 gives 125 s, capped to 120.
        /// Values below 1 count as 1. The real send waits for the first timer tick after this time.
        /// </summary>
        private static DateTime ComputeNextRetryUtc(int attempt)
        {
            // 5s, 20s, 45s, 80s, 120s (capped)
            int safeAttempt = Math.Max(1, attempt);
            int seconds = Math.Min(120, 5 * safeAttempt * safeAttempt);
            return DateTime.UtcNow.AddSeconds(seconds);
        }

        /// <summary>
        /// Removes due entries under the lock, then sends them one by one outside it, so slow
        /// network calls never block EnqueueRetry or GetQueueStats. Entries not yet due stay
        /// queued.
        /// </summary>
        private async Task FlushRetryQueueAsync()
        {
            // A tick that arrives during a long flush is skipped, not deferred.
            if (Interlocked.Exchange(ref _flushInProgress, 1) == 1) return;

            try
            {
                List<PendingTelemetryRequest> due;
                lock (_queueLock)
                {
                    if (!CanSend)
                    {
                        _retryQueue.Clear();
                        return;
                    }
                    var now = DateTime.UtcNow;
                    due = _retryQueue.Where(r => r.NextAttemptUtc <= now).ToList();
                    // Early returns inside the try still run the finally, which resets the flag.
                    if (due.Count == 0) return;

                    foreach (var item in due)
                    {
                        _retryQueue.Remove(item);
                    }
                }

                foreach (var item in due)
                {
                    var result = await TryPostAsync(item.EndpointSuffix, item.JsonPayload).ConfigureAwait(false);
                    // A retryable failure is queued again with the next attempt number and a fresh
                    // backoff. Success, a permanent failure, suppression, or reaching attempt 5
                    // discards the entry.
                    if (result == SendResult.RetryableFailure && item.Attempt + 1 <= MaxRetryAttempts)
                    {
                        EnqueueRetry(item.EndpointSuffix, item.JsonPayload, item.Attempt + 1);
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _flushInProgress, 0);
            }
        }

        /// <summary>
        /// Static, so all instances serialize the read, compare and set of the shared config
        /// timestamp.
        /// </summary>
        private static readonly object SyncStampLock = new object();

        /// <summary>
        /// Saves the timestamp in round-trip "o" format, so the invariant-culture parse reads it
        /// back. A missing or unparsable stamp forces a write. Save runs outside the lock.
        /// </summary>
        private void RecordSuccessfulSync()
        {
            // Debounce the save so a burst of successful posts doesn't rewrite
            // the config on every record.
            try
            {
                var now = DateTime.UtcNow;
                bool shouldSave = false;
                lock (SyncStampLock)
                {
                    // Example: a last sync 10 s ago skips the save; one 45 s ago updates the stamp
                    // and saves.
                    if (!DateTime.TryParse(_config.TelemetryLastSyncUtc, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var last) ||
                        (now - last).TotalSeconds >= 30)
                    {
                        _config.TelemetryLastSyncUtc = now.ToString("o");
                        shouldSave = true;
                    }
                }
                if (shouldSave) _config.Save();
            }
            catch { /* best-effort */ }
        }

        public void Dispose()
        {
            // Set first, so a flush or enqueue running concurrently sees CanSend false and empties
            // the queue instead of refilling it.
            Interlocked.Exchange(ref _disposed, 1);
            lock (_queueLock)
            {
                _retryQueue.Clear();
            }
            _retryTimer?.Dispose();
            // _http stays open: a send already under way (callers dispose right after a fire-and-forget
            // Submit) still finishes, and CanSend keeps any new one from starting.
        }
    }

    /// <summary>
    /// Legacy row for a single prompt and script. The JSON names apply only when Newtonsoft
    /// serializes the object; BuildLegacyTraceEntry reads the properties directly.
    /// </summary>
    public class TelemetryRecord
    {
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("script")]
        public string Script { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("execution_result")]
        public string ExecutionResult { get; set; }

        [JsonProperty("rating")]
        public int? Rating { get; set; }

        [JsonProperty("rating_comment")]
        public string RatingComment { get; set; }

        [JsonProperty("rhino_version")]
        public string RhinoVersion { get; set; }

        [JsonProperty("os")]
        public string Os { get; set; }

        [JsonProperty("retry_count")]
        public int RetryCount { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }
    }

    /// <summary>
    /// Plain snapshot built by GetQueueStats. The counters are totals since construction, while
    /// Pending is the queue size at that moment.
    /// </summary>
    public class TelemetryQueueStats
    {
        public int Attempted { get; set; }
        public int Sent { get; set; }
        public int Failed { get; set; }
        public int Pending { get; set; }
        /// <summary>Description of the most recent non-success send, or null if
        /// every send so far has succeeded.</summary>
        public string LastError { get; set; }
        public DateTime? LastErrorUtc { get; set; }
    }

    /// <summary>
    /// EndpointSuffix is the table name appended after "/rest/v1/", and JsonPayload is the exact
    /// serialized row to resend.
    /// </summary>
    internal class PendingTelemetryRequest
    {
        public string EndpointSuffix { get; set; }
        public string JsonPayload { get; set; }
        public bool Anonymous { get; set; }
        public int Attempt { get; set; }
        /// <summary>
        /// Compared with DateTime.UtcNow at each flush; the entry is sent once this time has
        /// passed.
        /// </summary>
        public DateTime NextAttemptUtc { get; set; }
    }

    /// <summary>
    /// Snake_case JSON shape matching the rating fields that SubmitConversationRating writes.
    /// </summary>
    public class ConversationRatingUpdate
    {
        [JsonProperty("conversation_id")]
        public string ConversationId { get; set; }

        [JsonProperty("rating")]
        public int? Rating { get; set; }

        [JsonProperty("feedback_category")]
        public string FeedbackCategory { get; set; }

        [JsonProperty("feedback_text")]
        public string FeedbackText { get; set; }

        [JsonProperty("implicit_signals")]
        public List<string> ImplicitSignals { get; set; }
    }
}
