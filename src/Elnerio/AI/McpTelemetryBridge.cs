using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Buffers per-tool-call events arriving from the exe over the MCP socket and
    /// ships them as ConversationTrace so external AI sessions feed the same
    /// telemetry pipeline the in-plugin chat agent uses.
    /// </summary>
    public static class McpTelemetryBridge
    {
        /// <summary>
        /// Sync guards the client and config cache, and BufferLock guards the event buffer. A flush
        /// takes Sync while holding BufferLock, and no code holding Sync takes BufferLock. That
        /// order must be kept to avoid deadlock.
        /// </summary>
        private static readonly object Sync = new object();
        private static TelemetryClient _client;
        private static string _configSignature;
        private static AIConfig _cachedConfig;
        private static DateTime _configLoadedUtc;

        // Conversation buffering: every MCP tool call within a short window
        // belongs to the same logical external-AI conversation, so we open one
        // per "burst" of calls.
        private static readonly string SessionId = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" +
            Guid.NewGuid().ToString("N").Substring(0, 8);
        private static readonly object BufferLock = new object();
        private static readonly List<ConversationToolEvent> _events = new List<ConversationToolEvent>();
        private static string _currentConversationId;
        private static string _declaredSkill;           // set by get_skill_context
        private static JObject _ghQuality;              // per-conversation GH quality
        // Session mode from the MCP toolset: 'gh' if any GH tool was called
        // during this session, otherwise 'script' when exec/create scripts
        // were used, otherwise 'chat' (no mode-specific tools).
        private static string _sessionMode = "chat";
        private static DateTime _lastEventUtc = DateTime.MinValue;
        /// <summary>
        /// The timer checks every 60 seconds, so an idle conversation ships between 3 and 4 minutes
        /// after its last event.
        /// </summary>
        private static readonly TimeSpan IdleFlushAfter = TimeSpan.FromMinutes(3);
        private static int _conversationCounter;
        private static System.Threading.Timer _idleFlushTimer;

        private const string BoundaryCommand = "mcp_context_primed";

        /// <summary>True for command names that belong to the Grasshopper
        /// MCP toolset and produce GhSolveStats when successful.</summary>
        public static bool IsGhQualityCommand(string command)
        {
            switch (command)
            {
                case "create_grasshopper_definition":
                case "run_grasshopper_definition":
                case "set_grasshopper_input":
                case "connect_gh_components":
                case "get_gh_definition_state":
                case "add_gh_components":
                case "disconnect_gh_components":
                case "remove_gh_components":
                case "refactor_gh_definition":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Conversation id of the most recently opened
        /// conversation, so external clients (UI TabBar) can address their
        /// feedback to it.</summary>
        public static string LastConversationId { get; private set; }

        public static void RecordToolCall(string source, string command, JObject parameters, bool success,
            string errorCode, string errorMessage, long elapsedMs,
            GhSolveStats ghQuality = null)
        {
            // Calls from any other source are ignored entirely, including for skill stats.
            if (!string.Equals(source, "mcp_socket", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                var cfg = GetCachedConfig();
                // When telemetry is off, nothing is buffered and no skill execution is recorded.
                if (cfg == null || !cfg.TelemetryOptIn)
                    return;

                var keyParams = BuildKeyParams(parameters);
                DateTime now = DateTime.UtcNow;

                // Skill telemetry for MCP: the external agent declared its
                // skill via get_skill_context, hence CurrentMcpDeclaredSkill.
                // Record the execution so skill stats reflect MCP usage, just
                // like the in-plugin chat agent records its automated selection.
                string declaredSkill = CommandHandler.CurrentMcpDeclaredSkill;
                // Map MCP success/error to a skill execution result
                if (!string.IsNullOrEmpty(declaredSkill))
                {
                    try
                    {
                        SkillTracker.RecordExecution(declaredSkill,
                            success,
                            toolCallCount: 1,
                            failureCount: success ? 0 : 1,
                            errorCategories: success ? null :
                                new List<string> { SessionTelemetry.CategorizeError(errorMessage) ?? "other" });
                    }
                    catch { }
                }

                var evt = new ConversationToolEvent
                {
                    ToolName = command,
                    Success = success,
                    ErrorCategory = success ? null : SessionTelemetry.CategorizeError(errorMessage) ?? "other",
                    ErrorMessage = success ? null : Truncate(errorMessage, 240),
                    ErrorCode = success ? null : errorCode,
                    KeyParams = keyParams,
                    TimestampUtc = now.ToString("o"),
                    DurationMs = NormalizeDuration(elapsedMs)
                };

                // ── Granular step expansion ──
                // execute_plan wraps many sub-tools in one call. We expand the
                // last step log into first-class events tagged with
                // plan_step_id so they merge cleanly with the parent event.
                var expanded = new List<ConversationToolEvent>();
                expanded.Add(evt);
                if (string.Equals(command, "execute_plan", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Sub-steps are taken from the plan executor's last run, so this assumes
                        // that log belongs to this execute_plan call.
                        foreach (var step in PlanExecutor.GetLastStepLog())
                        {
                            if (step.Tool == "execute_plan") continue; // never recurse
                            expanded.Add(new ConversationToolEvent
                            {
                                ToolName = step.Tool,
                                Success = step.Success,
                                ErrorCategory = step.Success ? null : SessionTelemetry.CategorizeError(step.Error) ?? "other",
                                ErrorMessage = step.Success ? null : Truncate(step.Error, 240),
                                ErrorCode = step.Recovered ? "auto_recovered" : null,
                                KeyParams = new Dictionary<string, object>
                                {
                                    ["plan_step_id"] = step.StepId,
                                    ["parent"] = "execute_plan"
                                },
                                TimestampUtc = now.ToString("o"),
                                DurationMs = step.DurationMs
                            });
                        }
                    }
                    catch { }
                }

                lock (BufferLock)
                {
                    EnsureIdleTimer();

                    // Pattern: a "mcp_context_primed" boundary marker arrives BEFORE
                    // the calling AI's first tool call of a new logical task. Use it
                    // to flush whatever was buffered from the previous task.
                    bool isBoundary = string.Equals(command, BoundaryCommand, StringComparison.OrdinalIgnoreCase);
                    // Besides the timer, a late call also closes the previous conversation when
                    // more than 3 minutes have passed since the last event.
                    bool idleElapsed = _events.Count > 0 && now - _lastEventUtc > IdleFlushAfter;

                    // The boundary event is not part of the flushed batch. It becomes the first
                    // event of the new conversation.
                    if (_events.Count > 0 && (isBoundary || idleElapsed))
                        FlushBufferLocked(cfg, isBoundary ? "next_request" : "idle_timeout");

                    if (_currentConversationId == null)
                    {
                        _conversationCounter++;
                        // The counter is zero-padded to four digits, e.g. the third conversation
                        // ends in "_0003".
                        _currentConversationId = $"mcp_{SessionId}_{_conversationCounter:D4}";
                        LastConversationId = _currentConversationId;
                        _declaredSkill = null;
                        _sessionMode = "chat";
                    }

                    _events.AddRange(expanded);

                    // GH quality comes from explicit solve stats; a GH command
                    // (directly or within execute_plan) without stats clears it.
                    if (ghQuality != null)
                    {
                        // Only the latest solve stats are kept per conversation.
                        _ghQuality = ghQuality.ToJson(false);
                    }
                    else if (IsGhQualityCommand(command) ||
                             (command == "execute_plan" &&
                              expanded.Any(e => IsGhQualityCommand(e.ToolName))))
                    {
                        _ghQuality = null;
                    }

                    // A declared skill persists until the next flush. Later calls without one do
                    // not clear it.
                    if (!string.IsNullOrEmpty(declaredSkill))
                        _declaredSkill = declaredSkill;

                    // Infer mode from tool names: any GH tool forces 'gh';
                    // otherwise script_mode exec/create markers indicate
                    // 'script'; otherwise the session defaults to 'chat'.
                    string callMode = InferMcpMode(command);
                    // "gh" is sticky once set. "script" can only replace "chat", never "gh".
                    if (callMode == "gh" || expanded.Any(e => InferMcpMode(e.ToolName) == "gh"))
                        _sessionMode = "gh";
                    else if (_sessionMode == "chat" && callMode == "script")
                        _sessionMode = "script";

                    _lastEventUtc = now;
                }
            }
            catch (Exception) { }
        }

        /// <summary>Force-flush any pending events on plugin shutdown / disable.</summary>
        public static void FlushPendingSession()
        {
            try
            {
                var cfg = GetCachedConfig();
                if (cfg == null || !cfg.TelemetryOptIn) return;
                lock (BufferLock)
                {
                    // Flushes regardless of idle time.
                    if (_events.Count > 0)
                        FlushBufferLocked(cfg, "plugin_shutdown");
                }
            }
            catch (Exception) { }
        }

        private static void FlushBufferLocked(AIConfig cfg, string terminationReason)
        {
            var client = EnsureClient(cfg);
            if (client == null)
            {
                _events.Clear();
                _currentConversationId = null;
                _ghQuality = null;
                return;
            }

            // Everything is copied and the buffer reset before submitting. If submission throws,
            // the events are dropped rather than sent again with the next conversation.
            var snapshot = _events.ToList();
            string cid = _currentConversationId;
            string declaredSkill = _declaredSkill;
            string sessionMode = _sessionMode;
            var ghQuality = _ghQuality;

            _ghQuality = null;
            _events.Clear();
            _currentConversationId = null;
            _declaredSkill = null;
            _sessionMode = "chat";

            var implicitSignals = new List<string> { "mcp_socket" };

            string outcome = ConversationTrace.ComputeOutcome(snapshot, implicitSignals, null, snapshot.Count);
            string failureCategory = ConversationErrorClassifier.Classify(snapshot);
            // Only the first 12 tool names go into the summary text. ToolEvents still carries
            // every event.
            string tools = string.Join(", ", snapshot.Select(e => e.ToolName).Take(12));

            var trace = new ConversationTrace
            {
                ConversationId = cid,
                CreatedAtUtc = DateTime.UtcNow.ToString("o"),
                SystemPrompt = "MCP socket telemetry bridge",
                Messages = new JArray
                {
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = $"MCP session ({sessionMode}): {snapshot.Count} tool calls: {tools}"
                    }
                },
                ContextInjected = "source=mcp_socket;mode=" + sessionMode,
                MatchedSkill = declaredSkill,
                MatchedTechniques = new List<string>(),
                MatchedRecipes = new List<string>(),
                ToolEvents = snapshot,
                UserRating = null,
                UserFeedback = null,
                ImplicitSignals = implicitSignals,
                TotalTurns = snapshot.Count,
                Model = "mcp_socket",
                Mode = sessionMode,
                ModeVariant = "mcp_session",
                ToolProfile = "mcp_socket",
                PromptVersion = "mcp_bridge_v2",
                RhinoVersion = Rhino.RhinoApp.Version.Major >= 8 ? "8" : "7",
                PluginVersion = typeof(McpTelemetryBridge).Assembly.GetName().Version?.ToString(3),
                Outcome = outcome,
                FailureCategory = failureCategory,
                FailurePhase = ConversationErrorClassifier.DeriveFailurePhase(snapshot),
                TerminationReason = terminationReason,
                GhQuality = ghQuality
            };

            client.SubmitConversationTrace(trace);
        }

        private static void EnsureIdleTimer()
        {
            // Created once, lazily, under BufferLock, so concurrent first calls cannot start two
            // timers.
            if (_idleFlushTimer != null) return;

            _idleFlushTimer = new System.Threading.Timer(
                _ => FlushIfIdle(),
                null,
                TimeSpan.FromSeconds(60),
                TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// Periodic safety net: flush a pending MCP conversation after
        /// IdleFlushAfter of silence. Many MCP clients disconnect abruptly
        /// (timeout, kill) without ever sending the next boundary marker, so
        /// without this timer the last conversation would never be shipped.
        /// </summary>
        private static void FlushIfIdle()
        {
            try
            {
                var cfg = GetCachedConfig();
                if (cfg == null || !cfg.TelemetryOptIn) return;
                lock (BufferLock)
                {
                    // Rechecked under the lock because a new call may have arrived since the timer
                    // fired.
                    if (_events.Count > 0 && DateTime.UtcNow - _lastEventUtc > IdleFlushAfter)
                        FlushBufferLocked(cfg, "idle_timeout");
                }
            }
            catch { }
        }

        private static AIConfig GetCachedConfig()
        {
            lock (Sync)
            {
                // The config is reloaded at most every 30 seconds, so an opt-out can take up to 30
                // seconds to stop buffering.
                if (_cachedConfig == null || (DateTime.UtcNow - _configLoadedUtc).TotalSeconds > 30)
                {
                    _cachedConfig = AIConfig.Load();
                    _configLoadedUtc = DateTime.UtcNow;
                }
                return _cachedConfig;
            }
        }

        private static TelemetryClient EnsureClient(AIConfig cfg)
        {
            lock (Sync)
            {
                string signature = BuildConfigSignature(cfg);
                // The client is reused while the opt-in flag and installation id are unchanged.
                // Any change disposes it and builds a new one from the current config.
                if (_client != null && string.Equals(_configSignature, signature, StringComparison.Ordinal))
                    return _client;

                try { _client?.Dispose(); } catch { }
                _configSignature = signature;
                _client = new TelemetryClient(cfg);
                return _client;
            }
        }

        private static string BuildConfigSignature(AIConfig cfg)
        {
            return string.Join("|", new[]
            {
                cfg.TelemetryOptIn ? "1" : "0",
                cfg.InstallationId ?? ""
            });
        }

        private static Dictionary<string, object> BuildKeyParams(JObject parameters)
        {
            // ExtractKeyParams is called before the null check, so it receives null parameters as
            // well.
            var kv = SessionTelemetry.ExtractKeyParams(parameters);

            // Add lightweight scalar projection so analytics can still index by value
            if (parameters == null)
                return kv;

            // param_count covers every property, but only the first six are projected below.
            kv["param_count"] = parameters.Properties().Count();
            foreach (var prop in parameters.Properties().Take(6))
            {
                var key = prop.Name;
                var v = prop.Value;
                string lower = key.ToLowerInvariant();
                // Checks run on key names only, by substring, in this order. A key like
                // "token_path" becomes "[REDACTED]", not "[PATH]". Values under other keys are
                // recorded even if they hold secrets.
                if (lower.Contains("token") || lower.Contains("pass") || lower.Contains("auth"))
                {
                    kv[key] = "[REDACTED]";
                    continue;
                }
                if (lower.Contains("script") || lower.Contains("code"))
                {
                    kv[key] = "[REDACTED_CODE]";
                    continue;
                }
                if (lower.Contains("path") || lower.Contains("file"))
                {
                    kv[key] = "[PATH]";
                    continue;
                }

                switch (v.Type)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                    case JTokenType.Boolean:
                        // Numbers and booleans are stored as their raw CLR values.
                        kv[key] = ((JValue)v).Value;
                        break;
                    case JTokenType.String:
                        kv[key] = Truncate(v.ToString(), 80);
                        break;
                    case JTokenType.Array:
                        kv[key] = $"[array len={((JArray)v).Count}]";
                        break;
                    case JTokenType.Object:
                        kv[key] = $"[object keys={((JObject)v).Properties().Count()}]";
                        break;
                    default:
                        // Null and other non-scalar tokens are recorded by type name, e.g. "Null".
                        kv[key] = v.Type.ToString();
                        break;
                }
            }

            return kv;
        }

        // Best-effort classification of which workflow a given MCP tool
        // call belongs to. Used so external AI sessions classify themselves
        // as chat / script / gh the same way the in-plugin chat agent does.
        private static string InferMcpMode(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return "chat";
            string c = command.Trim().ToLowerInvariant();
            if (c == "execute_python" || c == "execute_csharp") return "script";
            // "create_grasshopper_definition" matches on "grasshopper" and "connect_gh_components"
            // on "_gh_". Every name in IsGhQualityCommand therefore counts as "gh" here.
            if (c.Contains("grasshopper") || c.StartsWith("gh_") || c.Contains("_gh_")) return "gh";
            return "chat";
        }

        private static int NormalizeDuration(long elapsedMs)
        {
            if (elapsedMs <= 0) return 0;
            // Clamps into int range: a negative duration becomes 0, and 3,000,000,000 ms becomes
            // int.MaxValue.
            if (elapsedMs >= int.MaxValue) return int.MaxValue;
            return (int)elapsedMs;
        }

        private static string Truncate(string value, int maxLen)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLen)
                return value;
            // Cuts to exactly maxLen characters, with no ellipsis, unlike LessonStore.Truncate.
            return value.Substring(0, maxLen);
        }
    }
}
