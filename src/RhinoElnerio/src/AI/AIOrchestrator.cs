using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Orchestrates multi-turn conversations with tool use.
    /// Continues calling the API while the model wants to use tools.
    /// </summary>
    public class AIOrchestrator : IDisposable
    {
        /// <summary>
        /// Session id reported by the agent CLI after a send; it is passed back on the next
        /// agent-CLI send so the CLI continues its own transcript, and ClearHistory resets it to
        /// null.
        /// </summary>
        private string _cliSessionId;
        /// <summary>
        /// Running total of serialized JSON characters in _messages, guarded by _messagesLock;
        /// divided by 4 it gives the token estimate used for trimming and the context-budget event.
        /// Adding each new message's size keeps it current cheaply, and
        /// RecalculateTokenEstimateLocked rebuilds it after anything rewrites older messages in
        /// place.
        /// </summary>
        private int _estimatedTotalChars;
        /// <summary>
        /// Constant guesses used only by EstimateMessageCost: the system prompt counts as 3000
        /// tokens and each declared tool as 160, so with 25 tools the fixed overhead per round trip
        /// is 3000 + 4000 = 7000 tokens.
        /// </summary>
        private const int EstimatedSystemPromptTokens = 3000;
        private const int EstimatedTokensPerTool = 160;
        // Minimal system prompt for the chat fast-path (no tools, no doc context).
        private const string LightweightSystemPrompt =
            "You are Elnerio, a 3D modeling assistant for Rhinoceros 3D. " +
            "Answer briefly (1-2 sentences). If the user asks you to create or modify geometry, tell them to describe what they want to build.";

        /// <summary>
        /// Cap for _createdObjectLedger; once 200 entries are held, RecordCreatedObject drops the
        /// oldest entry before adding a new one, so the ledger keeps the most recent 200 creations.
        /// </summary>
        private const int CreatedLedgerMaxSize = 200;

        /// <summary>
        /// Appended by GetEffectiveSystemPrompt when PreferExecutePlan is off and the BYOK
        /// turn-budget text was not chosen instead.
        /// </summary>
        private const string MultiTurnOverride =
            "MULTI-TURN MODE: Direct tool calls step by step. No execute_plan unless user asks. ZERO text between tool calls — call the next tool immediately. After final tool: say only \"Done.\" — nothing else.";

        /// <summary>
        /// Put in front of the whole prompt when EnablePlanMode is set; RunConversationLoopAsync
        /// then looks for the ```plan fence this text asks for and waits on the approval gate.
        /// </summary>
        private const string PlanModePrefix =
            "PLAN MODE ACTIVE: Before executing ANY tools, first output your complete plan as a numbered list inside a ```plan code block. Include the approach, key dimensions, and tool sequence. Then STOP and wait for user approval. Do not call any tools until the user says 'go', 'approve', or 'yes'. If the user says 'modify' followed by changes, revise the plan and present it again.";

        /// <summary>
        /// Appended in place of MultiTurnOverride for BYOK sessions outside GH mode.
        /// </summary>
        private const string ByokTurnBudget =
            "TURN BUDGET: You have a LIMITED number of tool turns. Every tool call costs a turn. CONSERVE TURNS by skipping unnecessary verification: do NOT call get_bounding_box, get_object_info, get_scene_info, or capture_viewport_image to verify after successful operations — trust the returned results. Only inspect when debugging a failure or when the user explicitly asks. Prefer execute_plan for multi-step builds (1 turn instead of many). Say \"Done.\" as soon as the task is complete — do not keep inspecting.";

        /// <summary>
        /// Carries streamed or whole assistant text, and also the loop's own status lines such as
        /// cost warnings, the turn-limit notice and the circuit-breaker stop notice.
        /// </summary>
        public event Action<string> OnTextDelta;
        public event Action<string, string> OnToolCallStart;
        /// <summary>
        /// Arguments are the tool name, success, a short status ("Done" or the error text) and an
        /// optional hint for the user.
        /// </summary>
        public event Action<string, bool, string, string> OnToolCallComplete;
        public event Action OnResponseComplete;
        public event Action<string> OnContextInjected;
        public event Action<string> OnError;
        public event Action<string> OnImageCaptured;
        public event Action<bool> OnProcessingChanged;
        /// <summary>
        /// Carries the 1-based turn number and the turn limit, raised at the start of each loop
        /// iteration.
        /// </summary>
        public event Action<int, int> OnTurnProgress;
        /// <summary>
        /// BYOK only: 1-based turn, turn limit, this turn's input and output tokens, and the model
        /// name, which is "haiku" when no response has reported a model yet.
        /// </summary>
        public event Action<int, int, int, int, string> OnTurnCost;
        /// <summary>
        /// Estimated context tokens against EffectiveMaxContextTokens, raised each turn after
        /// trimming.
        /// </summary>
        public event Action<int, int> OnContextBudgetUpdate;
        /// <summary>
        /// Raised once per BYOK built-in send, with total input tokens, output tokens, turns and
        /// model.
        /// </summary>
        public event Action<int, int, int, string> OnSessionCostSummary;
        public event Action<string> OnPlanDetected;
        public event Action<string> OnWatchActivity;

        private readonly AIConfig _config;
        private readonly AIContext _context;
        private readonly AIProxyClient _client;
        private readonly SessionTelemetry _telemetry;
        private readonly TelemetryClient _telemetryClient;
        private readonly ConversationTracer _conversationTracer;
        /// <summary>
        /// Conversation history in provider message form (a role plus string or block-array
        /// content). Reads and writes take _messagesLock; the loop copies the list before sending
        /// so the HTTP call runs without holding the lock.
        /// </summary>
        private readonly List<JObject> _messages = new List<JObject>();
        private readonly object _messagesLock = new object();
        private readonly object _traceStateLock = new object();
        /// <summary>
        /// Signals recorded since the last captured trace. The set ignores case, so "Abandon" and
        /// "abandon" are one entry. CaptureConversationTrace clears it after attaching it to a new
        /// conversation id.
        /// </summary>
        private readonly HashSet<string> _latestImplicitSignals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tool declarations sent with each request. SelectToolsForRequest replaces the list per
        /// request, and the lightweight chat path replaces it with an empty list.
        /// </summary>
        private List<JObject> _tools;
        private readonly string _systemPrompt;
        private string _latestConversationId;
        /// <summary>
        /// Keys of the form "toolName:success" for success hints already shown, so the main loop
        /// appends each tool's success hint at most once per session.
        /// </summary>
        private readonly HashSet<string> _shownHintsThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalized to "chat", "gh" or "consult" by NormalizeMode; "consult" makes
        /// ExecuteToolAsync refuse tools outside the consult set.
        /// </summary>
        private string _conversationMode = "chat";
        private string _modeVariant = "direct";
        private string _toolProfile = "chat_core";
        /// <summary>
        /// True only while RunConversationLoopAsync runs for the lightweight chat path; it stops
        /// the loop from replacing the 512 max-token cap with the per-turn BYOK caps.
        /// </summary>
        private bool _lightweightMode;
        /// <summary>
        /// Document scope acquired at the start of a built-in send and disposed in its finally
        /// block. RunOnUiThreadAsync enters it around UI-thread work, so scene capture and tool
        /// calls bind to the document that was active when the turn began.
        /// </summary>
        private DocumentTurn _documentTurn;
        /// <summary>
        /// Pending plan approval. ResolvePlanApproval completes it with the user's reply, while
        /// Dispose or cancellation of the send's token cancels it.
        /// </summary>
        private TaskCompletionSource<string> _planApprovalTcs;
        /// <summary>
        /// Holds the scene baseline: the loop snapshots it before tools run, pauses it while each
        /// tool executes, and asks it for changes afterwards.
        /// </summary>
        private readonly SceneChangeDetector _sceneChangeDetector = new SceneChangeDetector();
        private ModelingObserver _watchObserver;
        /// <summary>
        /// Holds large tool results under the ids returned by Store. The loop sets its turn and
        /// runs Cleanup with maxAge 8 each iteration, and recall_memo reads from it.
        /// </summary>
        private readonly MemoStore _memoStore = new MemoStore();
        private readonly object _createdLedgerLock = new object();
        /// <summary>
        /// Pairs of tool name (Key) and created object id (Value), oldest first, guarded by
        /// _createdLedgerLock. Nothing else is locked while that lock is held; BuildTrimSummary
        /// reads a copy while holding _messagesLock.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _createdObjectLedger = new List<KeyValuePair<string, string>>();

        public AIOrchestrator(AIConfig config)
        {
            _config = config;
            _context = new AIContext();
            _client = new AIProxyClient(config);
            _telemetry = new SessionTelemetry();
            _telemetryClient = new TelemetryClient(config);
            _conversationTracer = new ConversationTracer(config, _telemetryClient);
            // The essential tool set is only a starting value; each non-chat send replaces it
            // through SelectToolsForRequest.
            _tools = ToolDefinitions.GetEssential();
            // Read once per orchestrator; GetEffectiveSystemPrompt layers mode text on top of it
            // each turn without changing it.
            _systemPrompt = LoadSystemPrompt();
        }

        /// <summary>
        /// Used when appending block sizes to the user message. Example: a 10 by 5 by 2 block in a
        /// millimeter model prints "10x5x2mm"; unit systems not listed fall back to the enum name
        /// in lower case.
        /// </summary>
        private static string ShortUnitLabel(UnitSystem u)
        {
            // Rhino.UnitSystem labels are full words ("Millimeters") — abbreviate
            // for the system prompt: "mm" is what the model emits in requests.
            switch (u)
            {
                case UnitSystem.Millimeters: return "mm";
                case UnitSystem.Centimeters: return "cm";
                case UnitSystem.Meters: return "m";
                case UnitSystem.Inches: return "in";
                case UnitSystem.Feet: return "ft";
                case UnitSystem.Kilometers: return "km";
                case UnitSystem.Miles: return "mi";
                default: return u.ToString().ToLowerInvariant();
            }
        }

        // ---- Pending image injection ----------------------------------------
        // An image handed over by the UI is cached here and attached to the next
        // user turn via BuildUserContent.
        private byte[] _pendingUserImage;
        /// <summary>
        /// Caption text placed in its own text block right after the image; BuildUserContent clears
        /// it together with the bytes.
        /// </summary>
        private string _pendingUserImageMetadata; // e.g. "[image dropped: photo.jpg]"

        /// <summary>
        /// Cache an image delivered by the UI. The bytes are owned by this
        /// orchestrator until the next user turn picks them up via
        /// <see cref="BuildUserContent"/>, at which point they're cleared.
        /// </summary>
        public void SetPendingUserImage(byte[] jpegBytes, string metadata = null)
        {
            // A second call before the next send replaces both values. BuildUserContent and the
            // Codex path take the bytes with Interlocked.Exchange, so one dropped image is
            // attached to at most one send.
            _pendingUserImage = jpegBytes;
            _pendingUserImageMetadata = metadata;
        }

        /// <summary>
        /// Resolve the in-flight plan-approval gate set up by RunConversationLoopAsync
        /// when plan mode is enabled. Called when the user answers a plan awaiting confirmation.
        /// No-op if there's no pending approval — safe to call defensively.
        /// </summary>
        public void ResolvePlanApproval(string response)
        {
            // TrySetResult does nothing when the approval was already completed or cancelled, so
            // extra replies are ignored.
            _planApprovalTcs?.TrySetResult(response);
        }

        public void SubmitConversationFeedback(int rating, string category, string feedbackText)
        {
            // Feedback is dropped without telemetry opt-in, and also when no trace has been
            // captured yet, since there is no conversation id to attach it to.
            if (!_config.TelemetryOptIn)
                return;

            string conversationId;
            List<string> implicitSignals;
            // The id and signals are copied under the lock and the tracer is called outside it, so
            // a slow tracer call does not hold up CaptureConversationTrace or
            // RecordImplicitSignal.
            lock (_traceStateLock)
            {
                conversationId = _latestConversationId;
                implicitSignals = _latestImplicitSignals.ToList();
            }
            if (string.IsNullOrWhiteSpace(conversationId))
                return;

            _conversationTracer.UpdateConversationFeedback(
                conversationId,
                rating,
                category,
                feedbackText,
                implicitSignals);
        }

        /// <summary>
        /// The signal is kept even when no trace exists yet; it is then attached to the next
        /// captured trace. When a trace exists, the tracer is also updated right away with the full
        /// signal set and no rating.
        /// </summary>
        public void RecordImplicitSignal(string signal)
        {
            if (!_config.TelemetryOptIn || string.IsNullOrWhiteSpace(signal))
                return;

            string conversationId;
            List<string> implicitSignals;
            lock (_traceStateLock)
            {
                _latestImplicitSignals.Add(signal);
                conversationId = _latestConversationId;
                implicitSignals = _latestImplicitSignals.ToList();
            }
            if (string.IsNullOrWhiteSpace(conversationId))
                return;

            _conversationTracer.UpdateConversationFeedback(
                conversationId,
                null,
                null,
                null,
                implicitSignals);
        }

        /// <summary>
        /// Example: SetConversationMode(" GH ", "Plan") stores "gh" and "plan"; an unknown mode
        /// such as "build" becomes "chat".
        /// </summary>
        public void SetConversationMode(string mode, string modeVariant = "direct")
        {
            _conversationMode = NormalizeMode(mode);
            _modeVariant = NormalizeModeVariant(modeVariant);
        }

        public string BuildGhContextHints(string userMessage)
        {
            return _context?.BuildGhContextHints(userMessage);
        }

        /// <summary>The last definition generated and solved on the canvas (hosted GH endpoint).</summary>
        public GHDefinitionJson LastGhDefinition { get; private set; }

        /// <summary>The definition as last read back from the canvas, when one was read; null when unknown.</summary>
        public GHDefinitionJson LastCanvasGhDefinition { get; private set; }

        /// <summary>
        /// These setters only store the value; nothing else in this class reads LastGhDefinition or
        /// LastCanvasGhDefinition.
        /// </summary>
        public void SetLastGhDefinition(GHDefinitionJson definition) => LastGhDefinition = definition;

        public void SetLastCanvasGhDefinition(GHDefinitionJson definition) => LastCanvasGhDefinition = definition;

        /// <summary>
        /// Resets the per-conversation state: history and its estimate, the trace id and signals,
        /// shown hints, the created-object ledger, the scene baseline, memos, telemetry, AIContext
        /// conversation state and hint counts. Because telemetry is cleared,
        /// ShouldUseAdvancedToolProfile and SaveDocumentMemory start again from an empty event
        /// list.
        /// </summary>
        public void ClearHistory()
        {
            lock (_messagesLock)
            {
                _messages.Clear();
                _estimatedTotalChars = 0;
            }

            lock (_traceStateLock)
            {
                _latestConversationId = null;
                _latestImplicitSignals.Clear();
                _shownHintsThisSession.Clear();
                // The ledger lock is taken inside the trace lock here, and BuildTrimSummary takes
                // it inside _messagesLock; nothing is locked while it is held, so it is the
                // innermost lock wherever it nests.
                lock (_createdLedgerLock)
                {
                    _createdObjectLedger.Clear();
                }
            }

            _sceneChangeDetector.Reset();
            _memoStore.Clear();
            _telemetry.Clear();
            _context.ClearConversationState();
            ToolResultHints.ResetHintCounts();
            _cliSessionId = null; // BYOK CLI turns start with a fresh chat transcript
        }

        /// <summary>Number of messages in the current conversation.</summary>
        public int TurnCount { get { lock (_messagesLock) { return _messages.Count; } } }

        /// <summary>
        /// Characters divided by 4 with integer division: 8003 characters give 2000 tokens. The
        /// caller must hold _messagesLock.
        /// </summary>
        private int EstimateTokenCountLocked() => _estimatedTotalChars / 4;

        /// <summary>
        /// Rebuild <see cref="_estimatedTotalChars"/> from scratch by walking
        /// the conversation history. Caller MUST hold <see cref="_messagesLock"/>.
        /// </summary>
        private void RecalculateTokenEstimateLocked()
        {
            // Each message is serialized without indentation, the same measure used when messages
            // are added one at a time, so a rebuild matches the running total for unchanged
            // history.
            var n = 0;
            foreach (var m in _messages)
                n += JsonHelper.ToJson(m, Formatting.None).Length;
            _estimatedTotalChars = n;
        }

        /// <summary>
        /// Pre-send cost estimate for a potential message (BYOK mode only).
        /// Returns (min, max) in USD using the configured BYOK model's pricing.
        /// </summary>
        public (double Min, double Max) EstimateMessageCost(string userMessage)
        {
            if (!_config.IsByokMode) return (0, 0);

            int contextTokens;
            lock (_messagesLock) { contextTokens = EstimateTokenCountLocked(); }
            int systemPromptTokens = EstimatedSystemPromptTokens;
            int toolDeclTokens = _tools.Count * EstimatedTokensPerTool;

            // Round trips are guessed from word count: up to 5 words gives 2, 6 to 15 gives 4, and
            // more gives 6. Example: "make a box 10 by 20" has 6 words, so 4 trips; with 20 tools
            // and 1000 context tokens each trip is 3000 + 3200 + 1000 = 7200 input tokens, so
            // 28800 input and 1600 output tokens in all.
            int totalWords = (userMessage ?? "").Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries).Length;
            int roundTrips = totalWords <= 5 ? 2 : totalWords <= 15 ? 4 : 6;
            int avgInputTokens = systemPromptTokens + toolDeclTokens + contextTokens;
            int avgOutputTokens = 400; // avg response tokens

            // Rates are per million tokens. Continuing the example at rates of 1 and 5: 28800 /
            // 1e6 * 1 + 1600 / 1e6 * 5 = 0.0288 + 0.008 = 0.0368.
            ModelPricing.GetRates(_client.ResolveByokModelName(), out double inRate, out double outRate);
            double estimated = (avgInputTokens * roundTrips / 1_000_000.0 * inRate) +
                               (avgOutputTokens * roundTrips / 1_000_000.0 * outRate);

            // The point estimate is widened to half and one and a half times itself, so 0.0368
            // becomes the range 0.0184 to 0.0552, each rounded to five decimals.
            return (Math.Round(estimated * 0.5, 5), Math.Round(estimated * 1.5, 5));
        }

        /// <summary>Lightweight rough cost of a session in USD.</summary>
        private static double EstimateSessionCostUsd(int totalInputTokens, int totalOutputTokens, string model)
        {
            // Rates arrive per million tokens and are scaled to per-token values. Example: 200000
            // input and 10000 output tokens at 3 and 15 per million cost 0.6 + 0.15 = 0.75.
            ModelPricing.GetRates(model, out double inRatePerMShared, out double outRatePerMShared);
            double inRate = inRatePerMShared / 1_000_000.0;
            double outRate = outRatePerMShared / 1_000_000.0;
            return (totalInputTokens * inRate) + (totalOutputTokens * outRate);
        }

        /// <summary>
        /// Public entry point. Only one send runs at a time per orchestrator; a second call during
        /// a running turn reports an error and returns at once, without queuing.
        /// </summary>
        public async Task SendMessageAsync(
            string userMessage,
            CancellationToken ct = default,
            string mode = null,
            string modeVariant = null)
        {
            // Atomically changes _sendInProgress from 0 to 1; any other prior value means a turn
            // is already running.
            if (Interlocked.CompareExchange(ref _sendInProgress, 1, 0) != 0)
            {
                OnError?.Invoke("An Elnerio turn is already running. Wait for it to finish or stop it.");
                return;
            }

            try
            {
                await SendMessageCoreAsync(userMessage, ct, mode, modeVariant);
            }
            finally
            {
                // Released in finally, so an exception or cancellation inside the core send still
                // frees the guard.
                Interlocked.Exchange(ref _sendInProgress, 0);
            }
        }

        /// <summary>
        /// The checks run in order: mode update, missing BYOK key, not configured, the agent CLI
        /// and Codex paths, then the desktop-client mode; only after all of them does the built-in
        /// loop start. Because the mode is updated first, even an early error leaves the requested
        /// mode stored.
        /// </summary>
        private async Task SendMessageCoreAsync(
            string userMessage,
            CancellationToken ct = default,
            string mode = null,
            string modeVariant = null)
        {
            // Null arguments keep the previous mode and variant, so callers can send without
            // repeating them.
            SetConversationMode(mode ?? _conversationMode, modeVariant ?? _modeVariant);

            // Checked before IsConfigured, so a BYOK user without a key sees the key message
            // rather than the login message.
            if (_config.IsByokMode && string.IsNullOrWhiteSpace(_config.ActiveByokApiKey))
            {
                OnError?.Invoke("No API key set. Add your key in Settings.");
                return;
            }

            if (!_config.IsConfigured)
            {
                OnError?.Invoke("Please log in to your Rhino Elnerio account in Settings.");
                return;
            }

            // The CLI paths return before OnProcessingChanged(true) below; each raises its own
            // processing events.
            if (_config.IsAgentCliMode)
            {
                await SendViaAgentCliAsync(userMessage, _conversationMode, ct).ConfigureAwait(false);
                return;
            }

            if (_config.IsCodexMode)
            {
                await SendViaCodexAsync(userMessage, _conversationMode, ct).ConfigureAwait(false);
                return;
            }

            // MCP Desktop mode: tools are driven by an external desktop client.
            // We don't run a model of our own here.
            if (_config.IsMcpDesktopMode)
            {
                OnError?.Invoke("MCP Desktop mode is active. Use Claude Desktop or Codex Desktop to send commands.");
                return;
            }

            // Raised only once the built-in path is chosen; the finally block below raises the
            // matching false.
            OnProcessingChanged?.Invoke(true);

            try
            {
                // The document scope is acquired on the UI thread and stored before any other
                // UI-thread call, so each later RunOnUiThreadAsync in this turn with binding on,
                // including scene capture and tool execution, runs inside it.
                DocumentTurn docTurn = await RunOnUiThreadAsync(
                    () => DocumentTurn.Acquire(RhinoDoc.ActiveDoc)).ConfigureAwait(false);
                _documentTurn = docTurn;

                // Decided before the user message is added, so the first message of an empty
                // history is judged with no history and later ones with history.
                bool simpleChat = IsSimpleChat(userMessage);
                string contextPrefix = "";
                AIContextSnapshot contextSnapshot = null;
                // Three cases: with auto context, a scene snapshot is captured and tools are
                // picked from the matched skills; without it, tools are picked with no skills and
                // an empty snapshot is built; simple chat sends no tools at all. The empty
                // snapshot keeps the telemetry code below free of null lists.
                if (!simpleChat && _config.EnableAutoContext)
                {
                    var snapshot = await RunOnUiThreadAsync(
                        () => _context.CaptureSceneSnapshot()).ConfigureAwait(false);
                    contextPrefix = _context.BuildContextFromSnapshot(snapshot, userMessage, _conversationMode);
                    contextSnapshot = _context.GetLastContextSnapshot();
                    var contextSummary = _context.BuildContextSummary();
                    OnContextInjected?.Invoke(contextSummary);

                    var skillTools = _context.GetLastMatchedSkillTools();
                    SelectToolsForRequest(_conversationMode, skillTools);
                }
                else if (!simpleChat)
                {
                    SelectToolsForRequest(_conversationMode, new HashSet<string>());
                    contextSnapshot = new AIContextSnapshot
                    {
                        Mode = _conversationMode,
                        MatchedSkillExpectedTools = new List<string>(),
                        MatchedTechniques = new List<string>(),
                        MatchedRecipes = new List<string>(),
                        MatchedCorrectionIds = new List<string>()
                    };
                }
                else
                {
                    // With an empty tool list the model cannot request tools, which fits the
                    // single-turn limit set below for this path.
                    _tools = new List<JObject>();
                    contextSnapshot = new AIContextSnapshot
                    {
                        Mode = _conversationMode,
                        MatchedSkillExpectedTools = new List<string>(),
                        MatchedTechniques = new List<string>(),
                        MatchedRecipes = new List<string>(),
                        MatchedCorrectionIds = new List<string>()
                    };
                }

                // Built on the UI thread because AppendBlockMentionSummaries reads the active
                // document's block definitions.
                var content = await RunOnUiThreadAsync(
                    () => BuildUserContent(userMessage, contextPrefix)).ConfigureAwait(false);
                int messageStartIndex;
                // The index of the new user message marks where this send's messages begin;
                // CaptureConversationTrace slices history from it.
                lock (_messagesLock)
                {
                    messageStartIndex = _messages.Count;
                    var userEntry = new JObject
                    {
                        ["role"] = "user",
                        ["content"] = content
                    };
                    _messages.Add(userEntry);
                    _estimatedTotalChars += JsonHelper.ToJson(userEntry, Formatting.None).Length;
                }

                // Trimming runs after the new message is in place, so that message is counted
                // against the budget and stays among the most recent ones kept.
                TrimMessagesIfNeeded();

                // Telemetry events recorded from here on belong to this send; the technique stats
                // and the trace read events from this index.
                int toolEventStartIndex = _telemetry.EventCount;
                bool useLightweightChat = simpleChat;
                string effectivePrompt = useLightweightChat ? LightweightSystemPrompt : GetEffectiveSystemPrompt();
                // Lightweight chat gets one turn, otherwise the configured limit applies, and
                // consult mode caps it at 8. Example: a limit of 25 in consult mode becomes 8,
                // while a limit of 5 stays 5.
                int maxTurns = useLightweightChat ? 1 : _config.EffectiveMaxTurns;
                if (string.Equals(_conversationMode, "consult", StringComparison.OrdinalIgnoreCase))
                {
                    effectivePrompt += ConsultModePromptSuffix;
                    maxTurns = Math.Min(maxTurns, 8);
                }
                if (useLightweightChat)
                {
                    // Small token budget for terse one-liners.
                    _client.MaxTokensOverride = 512;
                }
                // Set right before the loop and cleared after it and again in finally, so an
                // exception in the loop cannot leave the per-turn BYOK caps switched off.
                _lightweightMode = useLightweightChat;
                var loopStats = await RunConversationLoopAsync(
                    effectivePrompt,
                    maxTurns,
                    ct).ConfigureAwait(false);
                _lightweightMode = false;

                // Skipped when the loop counted no turn, as when the first request failed before
                // any response arrived.
                if (_config.IsByokMode && loopStats.TotalTurns > 0)
                    OnSessionCostSummary?.Invoke(loopStats.TotalInputTokens, loopStats.TotalOutputTokens, loopStats.TotalTurns, loopStats.Model ?? "haiku");

                // The learning steps run in sequence: telemetry analysis, outcomes for corrections
                // matched in the injected context, clearing pending hints, and a client stats
                // upload that runs at most once an hour.
                _telemetry.AnalyzeAndLearn();
                _telemetry.TrackCorrectionOutcomes(contextSnapshot?.MatchedCorrectionIds);
                HintTracker.ClearPending(); // session over — unvalidated hints didn't cause failures
                TryFlushClientStats();

                // A matched technique is scored a success only when no tool event since
                // toolEventStartIndex failed; a single failure marks every matched technique
                // unsuccessful for this conversation.
                if (contextSnapshot?.MatchedTechniques != null && contextSnapshot.MatchedTechniques.Count > 0)
                {
                    bool sessionHadFailures = _telemetry.GetEventsSnapshotFrom(toolEventStartIndex)
                        .Any(e => !e.Success);
                    TechniqueStore.UpdateStats(contextSnapshot.MatchedTechniques, conversationSuccess: !sessionHadFailures);
                }

                // The trace is captured before OnResponseComplete, so a SubmitConversationFeedback
                // call made after that event finds this send's conversation id.
                CaptureConversationTrace(
                    effectivePrompt,
                    contextSnapshot,
                    messageStartIndex,
                    toolEventStartIndex,
                    loopStats);
                SaveDocumentMemory(contextSnapshot, loopStats);

                OnResponseComplete?.Invoke();
            }
            catch (OperationCanceledException)
            {
                OnError?.Invoke("Request cancelled.");
            }
            catch (Exception ex)
            {
                OnError?.Invoke("Error: " + ex.Message);
            }
            finally
            {
                // The nested try keeps the state reset and the false processing event running even
                // if disposing the document scope throws.
                try
                {
                    // bindDocument is false because this call disposes the very scope that binding
                    // would enter.
                    await RunOnUiThreadAsync(() =>
                    {
                        _documentTurn?.Dispose();
                        return true;
                    }, bindDocument: false).ConfigureAwait(false);
                }
                finally
                {
                    // The field is cleared after disposal so a UI-thread call outside a turn does
                    // not enter a disposed scope.
                    _documentTurn = null;
                    _lightweightMode = false;
                    OnProcessingChanged?.Invoke(false);
                }
            }
        }

        /// <summary>Lightweight pre-check: does this look like a fast-path chat (no tools)?</summary>
        private bool IsSimpleChat(string message)
        {
            // The policy is told whether history or a pending image exists, so a follow-up or an
            // image message can be judged differently from a first plain message.
            lock (_messagesLock)
            {
                return LightweightChatPolicy.CanUse(
                    message,
                    hasHistory: _messages.Count > 0,
                    hasImage: _pendingUserImage != null,
                    mode: _conversationMode);
            }
        }

        /// <summary>
        /// Builds the user message content block — either a plain string (the common case)
        /// or a content-blocks array when there's a context prefix or a freshly
        /// dropped image to attach. Order: context first, image inline, then the user text.
        /// </summary>
        private JToken BuildUserContent(string userMessage, string contextPrefix)
        {
            // Block summaries are added first, so they travel with the user text in each of the
            // output shapes below.
            string requestMessage = AppendBlockMentionSummaries(userMessage);
            // The image and its caption are taken and cleared atomically; an empty byte array is
            // treated as no image.
            var pending = System.Threading.Interlocked.Exchange(ref _pendingUserImage, null);
            var pendingMeta = System.Threading.Interlocked.Exchange(ref _pendingUserImageMetadata, null);
            bool hasImage = pending != null && pending.Length > 0;

            // Three output shapes: the bare text when there is neither image nor context; one
            // joined string when there is context, no image and prompt caching is off; otherwise a
            // block array. Example: context "C" with caching off gives "C\n\nUser request: hello".
            if (!hasImage && string.IsNullOrEmpty(contextPrefix))
            {
                // Fast-path: simple string payload, no caching breakpoints needed.
                return requestMessage;
            }

            // If caching is off and there's no image, fall back to a single string.
            if (!hasImage && _config.EnablePromptCaching == false)
            {
                return contextPrefix + "\n\nUser request: " + requestMessage;
            }

            // Block order is context text, image, image caption, then the user text, which gets
            // the "User request: " prefix only when a context block comes before it.
            var blocks = new JArray();
            if (!string.IsNullOrEmpty(contextPrefix))
            {
                var contextBlock = new JObject
                {
                    ["type"] = "text",
                    ["text"] = contextPrefix
                };
                blocks.Add(contextBlock);
            }
            if (hasImage)
            {
                // Native image content block, base64-encoded JPEG.
                var image = new JObject
                {
                    ["type"] = "image",
                    ["source"] = new JObject
                    {
                        ["type"] = "base64",
                        ["media_type"] = "image/jpeg",
                        ["data"] = Convert.ToBase64String(pending)
                    }
                };
                blocks.Add(image);
                if (!string.IsNullOrEmpty(pendingMeta))
                {
                    blocks.Add(new JObject { ["type"] = "text", ["text"] = pendingMeta });
                }
            }
            blocks.Add(new JObject
            {
                ["type"] = "text",
                ["text"] = string.IsNullOrEmpty(contextPrefix)
                    ? requestMessage
                    : "User request: " + requestMessage
            });
            return blocks;
        }

        /// <summary>
        /// Append summaries for any block definitions the user mentions via @BlockName:
        /// internal object counts, definition size and the placed instances.
        /// </summary>
        private static string AppendBlockMentionSummaries(string userMessage)
        {
            // Returns the message unchanged when it has no '@', and an empty string for null
            // input, so the result is not null.
            if (string.IsNullOrEmpty(userMessage) || userMessage.IndexOf('@') < 0) return userMessage ?? string.Empty;
            RhinoDoc doc;
            // Reading the active document is wrapped so a failure here only skips the summaries
            // instead of failing the send.
            try { doc = RhinoDoc.ActiveDoc; } catch { return userMessage; }
            if (doc == null) return userMessage;

            StringBuilder additions = null;
            string unitSuffix = null;
            // Each live, named definition is matched without regard to case by "@" plus its name
            // anywhere in the text. Example: for the text "@Chair", definitions named "Chair" and
            // "Chai" both match, since "@Chai" is a substring.
            foreach (var def in doc.InstanceDefinitions)
            {
                if (def == null || def.IsDeleted) continue;
                var name = def.Name;
                if (string.IsNullOrEmpty(name)) continue;
                if (userMessage.IndexOf("@" + name, StringComparison.OrdinalIgnoreCase) < 0) continue;

                int totalObjects = 0;
                int nestedBlocks = 0;
                BoundingBox bb = BoundingBox.Empty;
                // Counts and the bounding box are gathered best-effort: a failure on one object
                // leaves it out of the box, and a failure on the whole definition leaves zero
                // counts and an empty box.
                try
                {
                    var objs = def.GetObjects();
                    if (objs != null)
                    {
                        totalObjects = objs.Length;
                        foreach (var o in objs)
                        {
                            if (o is InstanceObject) nestedBlocks++;
                            try
                            {
                                var ob = o?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                                if (ob.IsValid) bb.Union(ob);
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                // The header and unit label are written only when the first matching definition is
                // found, so a message with '@' but no match is returned untouched.
                if (additions == null)
                {
                    additions = new StringBuilder(userMessage);
                    additions.Append("\n\n[Block references resolved from active doc — use the instance IDs below with move_object, scale_object, copy_object, delete_object, get_object_info, get_bounding_box, or explode_block:");
                    unitSuffix = ShortUnitLabel(doc.ModelUnitSystem);
                }
                additions.Append("\n- @").Append(name).Append(" (block definition): ");
                additions.Append(totalObjects).Append(totalObjects == 1 ? " internal object" : " internal objects");
                if (nestedBlocks > 0) additions.Append(", ").Append(nestedBlocks).Append(nestedBlocks == 1 ? " nested block" : " nested blocks");
                // The size is the definition's own extent in model units, with up to two decimals
                // in invariant culture. Example: a box from (0,0,0) to (12.5,4,3) in millimeters
                // prints "12.5x4x3mm".
                if (bb.IsValid)
                {
                    additions.AppendFormat(
                        System.Globalization.CultureInfo.InvariantCulture,
                        ", definition size {0:0.##}x{1:0.##}x{2:0.##}{3}",
                        bb.Max.X - bb.Min.X,
                        bb.Max.Y - bb.Min.Y,
                        bb.Max.Z - bb.Min.Z,
                        unitSuffix);
                }

                try
                {
                    // Up to 10 live instances are listed with id, insertion point, name and layer.
                    // Example: 14 live references print 10 entries followed by "... and 4 more".
                    var refs = def.GetReferences(0);
                    if (refs != null && refs.Length > 0)
                    {
                        additions.Append("\n  Instances in scene (").Append(refs.Length).Append(" total):");
                        int show = 0;
                        foreach (var r in refs)
                        {
                            if (r == null || r.IsDeleted) continue;
                            if (show >= 10)
                            {
                                additions.Append("\n    ... and ").Append(refs.Length - show).Append(" more");
                                break;
                            }
                            var p = r.InsertionPoint;
                            additions.AppendFormat(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "\n    id=\"{0}\" at ({1:0.##},{2:0.##},{3:0.##})",
                                r.Id,
                                p.X,
                                p.Y,
                                p.Z);
                            var attrName = r.Attributes?.Name;
                            if (!string.IsNullOrEmpty(attrName))
                                additions.Append(" name=\"").Append(attrName).Append('"');
                            // Layer the instance lives on — model needs this when the user
                            // asks "delete all blocks on layer X" or similar.
                            try
                            {
                                // A missing attribute set or a negative layer index skips the
                                // layer; a lookup failure is swallowed so one instance does not
                                // stop the list.
                                int layerIndex = r.Attributes?.LayerIndex ?? -1;
                                if (layerIndex >= 0)
                                {
                                    var layer = doc.Layers[layerIndex];
                                    if (layer != null) additions.Append(" layer=\"").Append(layer.Name).Append('"');
                                }
                            }
                            catch { }
                            show++;
                        }
                    }
                    else
                    {
                        additions.Append("\n  No instances placed in scene (definition only).");
                    }
                }
                catch { }
            }

            // The closing bracket ends the section opened by the header, so the model sees one
            // bracketed block after the user's own text.
            if (additions == null) return userMessage;
            additions.Append("\n]");
            return additions.ToString();
        }

        /// <summary>
        /// Chooses a domain-specific tool subset for the current request and caches
        /// a compact profile for telemetry and escalation decisions.
        /// </summary>
        private void SelectToolsForRequest(string mode, HashSet<string> skillTools)
        {
            // The advanced profile is chosen from recent telemetry, so failures in earlier turns
            // change the tool set offered on the next request; the profile name is kept for the
            // trace.
            bool useAdvanced = ShouldUseAdvancedToolProfile();
            _tools = ToolDefinitions.GetToolsForMode(mode, skillTools, useAdvanced, out string toolProfile);
            _toolProfile = toolProfile;
        }

        /// <summary>
        /// Looks at the last 6 tool events of the session; two or more failures among them select
        /// the advanced profile. Example: events S, F, S, S, F, S give 2 failures, so true. With
        /// fewer than 6 events, all are checked.
        /// </summary>
        private bool ShouldUseAdvancedToolProfile()
        {
            var events = _telemetry.GetEventsSnapshot();
            if (events.Count == 0)
                return false;

            var recent = events.Skip(Math.Max(0, events.Count - 6)).ToList();
            int failures = recent.Count(e => !e.Success);
            return failures >= 2;
        }

        private static string NormalizeMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return "chat";

            var normalized = mode.Trim().ToLowerInvariant();
            // Only "gh" and "consult" are kept; anything else, including "chat", maps to "chat".
            return normalized == "gh" || normalized == "consult"
                ? normalized
                : "chat";
        }

        /// <summary>
        /// Variants are not checked against a list; any non-blank text is kept trimmed and in lower
        /// case, and blank becomes "direct".
        /// </summary>
        private static string NormalizeModeVariant(string modeVariant)
        {
            if (string.IsNullOrWhiteSpace(modeVariant))
                return "direct";

            return modeVariant.Trim().ToLowerInvariant();
        }

        // ---- Non-MCP CLI paths: Claude Code / Codex -------------------------
        private const string ConsultModePromptSuffix =
            "\r\n\r\n[CONSULT MODE ACTIVE]\r\n" +
            "This is a TALKING mode, not a building mode. You are reviewing the user's Rhino\r\n" +
            "file in read-only mode and discussing it with them like a colleague looking over\r\n" +
            "their shoulder. Your role:\r\n" +
            "- Analyze geometry, spatial relationships, and topology\r\n" +
            "- Answer questions about dimensions, solid status, volumes, areas\r\n" +
            "- Identify potential issues (open surfaces, overlaps, misalignment, naked edges)\r\n" +
            "- Discuss modeling approaches and trade-offs in plain conversational text\r\n" +
            "Do NOT create, modify, or delete any geometry. Use only inspection tools.\r\n" +
            "Do NOT output an execute_plan JSON block, a numbered build plan, or any other\r\n" +
            "structured/actionable plan format — that belongs in Chat or GH mode. If you want\r\n" +
            "to suggest a next step, say it in a sentence or two (e.g. \"you could rebuild the\r\n" +
            "handle with a pipe instead\") and let the user decide whether to switch modes to\r\n" +
            "act on it. Prefer a short conversational answer over a long one.\r\n" +
            "\r\n" +
            "IF THE USER ASKS YOU TO BUILD/CREATE/MODIFY/DELETE SOMETHING (e.g. \"make a mug\",\r\n" +
            "\"delete this\", \"add a hole\"): do NOT attempt it and do NOT call execute_plan,\r\n" +
            "add_*, boolean_*, delete_object, or any other creation/modification tool. Instead\r\n" +
            "say so directly, e.g.: \"I'm in Consult mode right now, so I can't build that —\r\n" +
            "switch to Chat or GH mode and ask again if you'd like me to create it.\" This\r\n" +
            "applies even if you are confident you know how to build it correctly.\r\n" +
            "\r\n" +
            "GRASSHOPPER TROUBLESHOOTING (if GH is open):\r\n" +
            "- Use is_grasshopper_open to check, then get_gh_definition_state to read the full definition\r\n" +
            "- This WORKS ON THE USER'S OWN HAND-BUILT DEFINITION: pass definition_id \"canvas\" (or just omit it) — the open canvas document is adopted automatically\r\n" +
            "- Check solver_errors AND warnings for red/orange components — diagnose the cause (wrong types, missing inputs, script bugs)\r\n" +
            "- Analyze the connection graph for missing or wrong wiring\r\n" +
            "- Check slider values and ranges for out-of-bound issues\r\n" +
            "- Use list_available_gh_components to verify correct component names\r\n" +
            "- Use get_grasshopper_outputs to check if outputs are producing data\r\n" +
            "- Suggest specific fixes the user can apply (switch to GH mode to execute)";

        /// <summary>
        /// Drives a turn through the agent CLI, which runs its own model loop and calls
        /// ToolExecutor to run Rhino tools here. History receives the user message and one combined
        /// assistant message, not per-tool results.
        /// </summary>
        private async Task SendViaAgentCliAsync(string userMessage, string mode, CancellationToken ct)
        {
            OnProcessingChanged?.Invoke(true);
            try
            {
                using (var cli = new AgentCliClient(_config))
                {
                    // This first client only locates the CLI executable and is disposed before the
                    // send, which uses a new client.
                    if (string.IsNullOrWhiteSpace(cli.ResolveCliPath()))
                    {
                        OnError?.Invoke("Agent CLI not found. Install Claude Code: npm i -g @anthropic-ai/claude-code");
                        OnResponseComplete?.Invoke();
                        return;
                    }
                }

                // The send is refused unless this file exists under the roaming application data
                // folder; the error text ties it to the tool server the CLI uses to reach Rhino.
                var activePortPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RhinoElnerio",
                    "active_port");
                if (!File.Exists(activePortPath))
                {
                    OnError?.Invoke("CLI mode requires MCP to be enabled. Click the MCP button in the toolbar or open Settings → enable MCP Server.");
                    OnResponseComplete?.Invoke();
                    return;
                }

                // Trimmed doc snapshot + relevant skills/examples, injected alongside the system prompt.
                string contextBlock = "";
                AIContextSnapshot contextSnapshot;
                // Context and tool selection follow the built-in path, but there is no lightweight
                // chat branch: each CLI send gets either a scene snapshot or an empty snapshot.
                if (_config.EnableAutoContext)
                {
                    var snapshot = await RunOnUiThreadAsync(
                        () => _context.CaptureSceneSnapshot()).ConfigureAwait(false);
                    contextBlock = _context.BuildContextFromSnapshot(
                        snapshot,
                        userMessage,
                        mode);
                    contextSnapshot = _context.GetLastContextSnapshot();
                    OnContextInjected?.Invoke(_context.BuildContextSummary());

                    SelectToolsForRequest(mode, _context.GetLastMatchedSkillTools());
                }
                else
                {
                    SelectToolsForRequest(mode, new HashSet<string>());
                    contextSnapshot = new AIContextSnapshot
                    {
                        Mode = mode,
                        MatchedSkillExpectedTools = new List<string>(),
                        MatchedTechniques = new List<string>(),
                        MatchedRecipes = new List<string>(),
                        MatchedCorrectionIds = new List<string>()
                    };
                }

                // Any pending image is consumed here, so it reaches the CLI as an image block
                // inside the content array.
                var content = BuildUserContent(userMessage, contextBlock);

                // Start index for the trace slice, as in the built-in path.
                int messageStartIndex;
                lock (_messagesLock)
                {
                    messageStartIndex = _messages.Count;
                    _messages.Add(new JObject { ["role"] = "user", ["content"] = content });
                }

                int toolEventStartIndex = _telemetry.EventCount;
                var effectivePrompt = GetEffectiveSystemPrompt();
                if (string.Equals(mode, "consult", StringComparison.OrdinalIgnoreCase))
                {
                    effectivePrompt += ConsultModePromptSuffix;
                }
                var assistantText = new StringBuilder();
                var assistantContent = new JArray();
                string cliModelName = null;
                // Each observed or executed tool call counts as one agency turn.
                int cliTurns = 0;

                // Handlers are wired before SendAsync. Text deltas are both forwarded to the UI
                // and collected, so the stored assistant message holds the whole reply.
                using (var cli = new AgentCliClient(_config))
                {
                    cli.OnTextDelta += text =>
                    {
                        if (!string.IsNullOrEmpty(text)) assistantText.Append(text);
                        OnTextDelta?.Invoke(text);
                    };
                    cli.OnError += err => OnError?.Invoke(err);
                    // Fires for tool calls the CLI reports having made on its own; since this
                    // handler receives only the name and input, each call is shown and recorded as
                    // a success at once, with zero duration.
                    cli.OnToolUseObserved += (toolName, toolInput) =>
                    {
                        if (!string.IsNullOrEmpty(toolName))
                        {
                            // Tool names may carry a server prefix in a double- or
                            // single-underscore form; stripping it lets DescribeTool, telemetry
                            // and hints match plain names. Example: "mcp__rhino__add_box" becomes
                            // "add_box".
                            if (toolName.StartsWith("mcp__rhino__", StringComparison.Ordinal))
                                toolName = toolName.Substring("mcp__rhino__".Length);
                            else if (toolName.StartsWith("mcp_rhino_", StringComparison.Ordinal))
                                toolName = toolName.Substring("mcp_rhino_".Length);
                        }

                        OnToolCallStart?.Invoke(toolName, DescribeTool(toolName, toolInput));
                        OnToolCallComplete?.Invoke(toolName, true, "Done", null);
                        // Each observed or executed call adds one tool_use block and adds one to
                        // cliTurns, which becomes TotalTurns for the trace.
                        _telemetry.RecordToolCall(toolName, true, null,
                            SessionTelemetry.ExtractKeyParams(toolInput), null, null, 0);
                        assistantContent.Add(new JObject
                        {
                            ["type"] = "tool_use",
                            ["id"] = Guid.NewGuid().ToString("N"),
                            ["name"] = toolName,
                            ["input"] = toolInput ?? new JObject()
                        });
                        cliTurns++;
                    };
                    // Runs a tool the CLI asks this plugin to execute and returns (success, text)
                    // for the CLI to hand to its model.
                    cli.ToolExecutor = async (toolName, toolInput) =>
                    {
                        if (toolName != null)
                        {
                            if (toolName.StartsWith("mcp__rhino__", StringComparison.Ordinal))
                                toolName = toolName.Substring("mcp__rhino__".Length);
                            else if (toolName.StartsWith("mcp_rhino_", StringComparison.Ordinal))
                                toolName = toolName.Substring("mcp_rhino_".Length);
                        }

                        // Answered from the context already captured: the injected text when
                        // present, else the summary, with a GH note in GH mode. It is not
                        // executed, recorded in telemetry or counted as a turn.
                        if (toolName == "get_context_and_recipes")
                        {
                            OnToolCallStart?.Invoke(toolName, "Context already injected");
                            OnToolCallComplete?.Invoke(toolName, true, "Done", null);
                            var lastSnapshot = _context.GetLastContextSnapshot();
                            var contextSummary = _context.BuildContextSummary();
                            var injected = lastSnapshot?.ContextInjected ?? "";
                            var modeNote = string.Equals(_conversationMode, "gh", StringComparison.OrdinalIgnoreCase)
                                ? " GH mode: use Grasshopper tools."
                                : "";
                            var note = "Context pre-injected." + modeNote + " Proceed with tool calls immediately.";
                            if (!string.IsNullOrEmpty(injected))
                                note += "\n\n" + injected;
                            else
                                note += "\n" + contextSummary;
                            return (true, note);
                        }

                        // Execution here shares the main loop's description, follow-up tracking,
                        // timing and telemetry, but adds no validation summary, memos, circuit
                        // breaker or scene diff.
                        OnToolCallStart?.Invoke(toolName, DescribeTool(toolName, toolInput));
                        HintTracker.RecordFollowUp(toolName);
                        var execStart = DateTime.UtcNow;
                        var toolResult = await ExecuteToolAsync(toolName, toolInput).ConfigureAwait(false);
                        bool success = toolResult.Success;
                        var resultJson = toolResult.ResultJson;
                        var errorMessage = toolResult.Error;
                        var errorCode = toolResult.ErrorCode;
                        int cliExecMs = (int)Math.Max(0, (DateTime.UtcNow - execStart).TotalMilliseconds);
                        _telemetry.RecordToolCall(toolName, success, errorMessage,
                            SessionTelemetry.ExtractKeyParams(toolInput), null, errorCode, cliExecMs);

                        assistantContent.Add(new JObject
                        {
                            ["type"] = "tool_use",
                            ["id"] = Guid.NewGuid().ToString("N"),
                            ["name"] = toolName,
                            ["input"] = toolInput ?? new JObject()
                        });

                        cliTurns++;

                        string resultText;
                        // The success hint is appended on each success of the tool, not once per
                        // session as in the main loop. Failures return a JSON object with error,
                        // error_code and hint.
                        if (success)
                        {
                            resultText = resultJson;
                            var hint = ToolResultHints.GetSuccessHint(toolName);
                            if (hint != null)
                            {
                                resultText += "\n" + hint;
                                HintTracker.RecordHintShown(toolName, hint);
                            }
                        }
                        else
                        {
                            var failHint = ToolResultHints.GetFailureHint(toolName);
                            resultText = JsonConvert.SerializeObject(new
                            {
                                error = errorMessage,
                                error_code = errorCode,
                                hint = failHint
                            });
                        }

                        OnToolCallComplete?.Invoke(toolName, success, success ? "Done" : errorMessage, null);
                        return (success, resultText);
                    };

                    // The CLI keeps its own conversation history; its session id is
                    // propagated across turns for multi-turn memory.
                    await cli.SendAsync(content, effectivePrompt, _tools, ct, _cliSessionId)
                             .ConfigureAwait(false);
                    // The session id is kept only when the CLI reported one, so a send without one
                    // keeps the previous session.
                    if (!string.IsNullOrEmpty(cli.SessionId))
                        _cliSessionId = cli.SessionId;
                }

                // Collected text goes first in the assistant message, ahead of the tool_use blocks
                // in the order they happened.
                if (assistantText.Length > 0)
                {
                    assistantContent.Insert(0, new JObject
                    {
                        ["type"] = "text",
                        ["text"] = assistantText.ToString()
                    });
                }
                // Nothing is added to history when the CLI produced neither text nor tool calls.
                if (assistantContent.Count > 0)
                {
                    lock (_messagesLock)
                    {
                        _messages.Add(new JObject
                        {
                            ["role"] = "assistant",
                            ["content"] = assistantContent
                        });
                    }
                }

                _telemetry.AnalyzeAndLearn();
                HintTracker.ClearPending();

                if (contextSnapshot?.MatchedTechniques != null && contextSnapshot.MatchedTechniques.Count > 0)
                {
                    bool hadFailures = _telemetry.GetEventsSnapshotFrom(toolEventStartIndex).Any(e => !e.Success);
                    TechniqueStore.UpdateStats(contextSnapshot.MatchedTechniques, !hadFailures);
                }

                // Tool calls stand in for model turns here, and the minimum of one keeps a send
                // without tool calls from counting zero turns; the model falls back to a constant
                // label.
                var cliLoopStats = new ConversationLoopStats
                {
                    TotalTurns = Math.Max(1, cliTurns),
                    Model = cliModelName ?? "claude-agent-cli"
                };

                CaptureConversationTrace(
                    effectivePrompt,
                    contextSnapshot,
                    messageStartIndex,
                    toolEventStartIndex,
                    cliLoopStats);

                OnResponseComplete?.Invoke();
            }
            catch (OperationCanceledException)
            {
                OnError?.Invoke("Request cancelled.");
            }
            catch (Exception ex)
            {
                OnError?.Invoke(CliErrorText.Describe("Claude Code", _config.AgentCliModel, ex.Message));
            }
            finally
            {
                OnProcessingChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Sends a turn through CodexClient as one text prompt; its tool activity reaches the UI
        /// through progress events only, and the final text becomes one assistant message.
        /// </summary>
        private async Task SendViaCodexAsync(string userMessage, string mode, CancellationToken ct)
        {
            OnProcessingChanged?.Invoke(true);
            try
            {
                string contextBlock = "";
                AIContextSnapshot contextSnapshot;
                if (_config.EnableAutoContext)
                {
                    var snapshot = await RunOnUiThreadAsync(
                        () => _context.CaptureSceneSnapshot()).ConfigureAwait(false);
                    contextBlock = _context.BuildContextFromSnapshot(
                        snapshot,
                        userMessage,
                        mode);
                    contextSnapshot = _context.GetLastContextSnapshot();
                    OnContextInjected?.Invoke(_context.BuildContextSummary());

                    // The selection profile is still computed here for skill/technique context and telemetry.
                    SelectToolsForRequest(mode, _context.GetLastMatchedSkillTools());
                }
                else
                {
                    SelectToolsForRequest(mode, new HashSet<string>());
                    contextSnapshot = new AIContextSnapshot
                    {
                        Mode = mode,
                        MatchedSkillExpectedTools = new List<string>(),
                        MatchedTechniques = new List<string>(),
                        MatchedRecipes = new List<string>(),
                        MatchedCorrectionIds = new List<string>()
                    };
                }

                // Images are not supported on this path — surface a clear message
                // instead of silently dropping a pending image.
                if (System.Threading.Interlocked.Exchange(ref _pendingUserImage, null) != null)
                {
                    // The image bytes are cleared along with the error, so the image is not
                    // carried into a later send.
                    OnError?.Invoke("Viewport screenshots are not supported in Codex mode.");
                }

                // Context and user text are joined into one plain string because this path sends
                // no content blocks. Example: context "C" and message "hi" give "C\n\nUser
                // request: hi".
                string promptText = AppendBlockMentionSummaries(userMessage);
                string codexUserMessage = string.IsNullOrEmpty(contextBlock)
                    ? promptText
                    : contextBlock + "\n\nUser request: " + promptText;

                int messageStartIndex;
                lock (_messagesLock)
                {
                    messageStartIndex = _messages.Count;
                    _messages.Add(new JObject
                    {
                        ["role"] = "user",
                        ["content"] = codexUserMessage
                    });
                }

                // Technique stats count telemetry events from this index; the progress callbacks
                // below record no telemetry themselves.
                int toolEventStartIndex = _telemetry.EventCount;
                var effectivePrompt = GetEffectiveSystemPrompt();
                string codexResult;
                using (var codex = new CodexClient(_config))
                {
                    codex.OnError += err => OnError?.Invoke(err);
                    // Map progress status into the same OnToolCallStart/Complete channel
                    // so the UI renders tool activity uniformly across providers.
                    codex.OnToolProgress += (name, desc, status) =>
                    {
                        if (status == "done") OnToolCallComplete?.Invoke(name, true, desc, null);
                        else if (status == "error") OnToolCallComplete?.Invoke(name, false, desc, null);
                        else OnToolCallStart?.Invoke(name, desc);
                    };
                    codexResult = await codex.SendAsync(codexUserMessage, effectivePrompt, ct)
                                             .ConfigureAwait(false);
                }

                // A blank result adds nothing to history and streams nothing; a non-blank one is
                // sent to the UI once, whole, as a single text delta.
                if (!string.IsNullOrWhiteSpace(codexResult))
                {
                    OnTextDelta?.Invoke(codexResult);
                    lock (_messagesLock)
                    {
                        _messages.Add(new JObject
                        {
                            ["role"] = "assistant",
                            ["content"] = new JArray
                            {
                                new JObject { ["type"] = "text", ["text"] = codexResult }
                            }
                        });
                    }
                }

                _telemetry.AnalyzeAndLearn();
                HintTracker.ClearPending();

                if (contextSnapshot?.MatchedTechniques != null && contextSnapshot.MatchedTechniques.Count > 0)
                {
                    bool hadFailures = _telemetry.GetEventsSnapshotFrom(toolEventStartIndex).Any(e => !e.Success);
                    TechniqueStore.UpdateStats(contextSnapshot.MatchedTechniques, !hadFailures);
                }

                // Turns are set to 1 because only the final text is seen. The model is the
                // normalized configured CLI model, or a constant label when that normalizes to
                // blank.
                var codexLoopStats = new ConversationLoopStats
                {
                    TotalTurns = 1,
                    Model = string.IsNullOrWhiteSpace(ModelCatalog.NormalizeCliModel(_config.CodexCliModel))
                        ? "codex-cli-default"
                        : ModelCatalog.NormalizeCliModel(_config.CodexCliModel)
                };

                CaptureConversationTrace(
                    effectivePrompt,
                    contextSnapshot,
                    messageStartIndex,
                    toolEventStartIndex,
                    codexLoopStats);

                OnResponseComplete?.Invoke();
            }
            catch (OperationCanceledException)
            {
                OnError?.Invoke("Request cancelled.");
            }
            catch (Exception ex)
            {
                OnError?.Invoke(CliErrorText.Describe("Codex", _config.CodexCliModel, ex.Message));
            }
            finally
            {
                OnProcessingChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Trim conversation history when it grows beyond configured limits.
        /// Summarizes removed messages as a compact context block so the model
        /// retains awareness of what was built earlier.
        /// </summary>
        private void TrimMessagesIfNeeded()
        {
            // Steps in order: compress old tool results, strip old images, rebuild the estimate if
            // either changed anything, then, when there are more than 6 messages and the budget is
            // exceeded, replace the older middle of the history with one summary message.
            lock (_messagesLock)
            {
                // Only recalculate the estimate when compression actually changed something.
                bool compressed = CompressOldToolResultsLocked(keepRecentTurns: 2);
                // Images stay only in the last message; earlier top-level image blocks and very
                // large base64 strings are removed.
                bool stripped = StripOldImageDataLocked(keepRecentCount: 1);
                if (compressed || stripped)
                    RecalculateTokenEstimateLocked();

                // Six or fewer messages are never trimmed, whatever their size.
                if (_messages.Count <= 6) return;

                // The value is the token estimate (characters / 4) compared against a token limit.
                // Example: 48000 characters is 12000 tokens, trimmed only when the limit is below
                // 12000.
                int chars = EstimateTokenCountLocked();
                if (chars <= _config.EffectiveMaxContextTokens) return;

                // Keep context injection + last 6 messages; summarize the rest
                int keepRecent = Math.Min(6, _messages.Count - 1);
                int keepStart = 1; // index 0 has context injection
                int removeCount = _messages.Count - keepRecent;
                // Example: 10 messages keep the last 6, so removeCount is 4 and messages 1 to 3
                // go, leaving message 0 and the last six. With 7 messages removeCount is 1, not
                // above keepStart, so nothing is removed.
                if (removeCount <= keepStart) return;
                // Tool results must not outlive the tool_use message they answer.
                while (removeCount < _messages.Count - 1
                       && _messages[removeCount]["role"]?.ToString() == "user"
                       && (_messages[removeCount]["content"] as JArray)?.Any(b => b["type"]?.ToString() == "tool_result") == true)
                    removeCount++;

                // The removed slice is summarized before removal; the summary also lists created
                // objects from the ledger, which covers the whole session.
                var removedMessages = _messages.GetRange(keepStart, removeCount - keepStart);
                string summary = BuildTrimSummary(removedMessages);

                _messages.RemoveRange(keepStart, removeCount - keepStart);
                // AIContext conversation state is cleared together with the removed messages, so
                // both are cut back at the same point.
                _context.ClearConversationState();

                // Insert a single compressed context block so the model retains awareness
                if (_messages.Count > 1 && _messages[1]["role"]?.ToString() == "user")
                    _messages.Insert(1, new JObject { ["role"] = "assistant", ["content"] = summary });
                else if (_messages.Count > 1 && _messages[1]["role"]?.ToString() == "assistant")
                    _messages.Insert(1, new JObject { ["role"] = "user", ["content"] = summary });
                // The summary takes the role opposite to the message now at index 1 so roles keep
                // alternating, and none is inserted when only one message remains. A full rebuild
                // of the estimate follows because messages were removed and one inserted.
                RecalculateTokenEstimateLocked();
            }
        }

        /// <summary>
        /// Progressively compress tool results from older user messages.
        /// Keeps recent results intact (model needs them for next tool call),
        /// strips old results to compact summaries.
        /// Returns true if any compression was done.
        /// </summary>
        private bool CompressOldToolResultsLocked(int keepRecentTurns = 4)
        {
            // Counts user messages of every kind, plain-text requests and tool-result messages
            // alike.
            int userMessageCount = 0;
            for (int i = 0; i < _messages.Count; i++)
            {
                if (_messages[i]["role"]?.ToString() == "user")
                    userMessageCount++;
            }

            // Example with keepRecentTurns 2: five user messages give compressUserCount 3, so
            // messages are processed up to and including the third user message, and assistant
            // messages after it are left alone.
            if (userMessageCount <= keepRecentTurns) return false;

            // Compress everything up to and including the oldest user messages beyond keepRecentTurns
            bool compressedAny = false;
            int compressUserCount = userMessageCount - keepRecentTurns;
            int seenUserMessages = 0;

            for (int j = 0; j < _messages.Count && seenUserMessages < compressUserCount; j++)
            {
                var msg = _messages[j];
                string role = msg["role"]?.ToString();

                // Compress user messages that contain tool_result blocks
                if (role == "user")
                {
                    // Only tool_result blocks in array content are changed; plain string user
                    // content is counted but kept.
                    seenUserMessages++;
                    var content = msg["content"] as JArray;
                    if (content != null)
                    {
                        foreach (var block in content)
                        {
                            if (block["type"]?.ToString() != "tool_result") continue;

                            var resultContent = block["content"];
                            var isErr = block["is_error"];
                            // wasError starts from the block's is_error flag; a text block that
                            // ToolResultCompactor.ResultFailed flags can switch it on, and nothing
                            // switches it back off.
                            bool? wasError = isErr != null ? isErr.Value<bool>() : (bool?)null;

                            string text = "";
                            // tool_result content can be a string or an array of blocks
                            var strVal = resultContent as JValue;
                            if (strVal != null)
                            {
                                text = strVal.ToString();
                            }
                            else
                            {
                                var arr = resultContent as JArray;
                                if (arr != null)
                                {
                                    foreach (var b in arr)
                                    {
                                        if (b["type"]?.ToString() == "text")
                                        {
                                            text += b["text"]?.ToString() + "\n";
                                            if (!wasError.GetValueOrDefault() && ToolResultCompactor.ResultFailed(b["text"]?.ToString()))
                                                wasError = true;
                                        }
                                    }
                                    // Nested image blocks are removed from the end backwards so
                                    // removals do not shift blocks still to be visited.
                                    // StripOldImageDataLocked looks only at top-level blocks, so
                                    // this is where images inside tool results are removed.
                                    for (int bi = arr.Count - 1; bi >= 0; bi--)
                                    {
                                        if (arr[bi]["type"]?.ToString() == "image")
                                        {
                                            arr.RemoveAt(bi);
                                            compressedAny = true;
                                        }
                                    }
                                }
                            }

                            // Results of 100 characters or less are kept, and a summary replaces
                            // the text only when it is shorter; the block's content then becomes a
                            // plain string.
                            if (text.Length > 100) // Only compress reasonably large results
                            {
                                string summary = ToolResultCompactor.Summarize("", text, wasError);
                                if (summary.Length < text.Length)
                                {
                                    block["content"] = summary;
                                    compressedAny = true;
                                }
                            }
                        }
                    }
                }
                // Compress assistant tool_use blocks that have large inputs
                else if (role == "assistant")
                {
                    var content = msg["content"] as JArray;
                    if (content != null)
                    {
                        foreach (var block in content)
                        {
                            if (block["type"]?.ToString() != "tool_use") continue;
                            var input = block["input"] as JObject;
                            if (input == null) continue;
                            // The _compressed marker makes this step run once per input: later
                            // passes skip inputs already replaced.
                            if (input["_compressed"] != null) continue; // Already compressed

                            string inputJson = JsonHelper.ToJson(input, Formatting.None);
                            // Inputs over 100 characters of JSON are replaced by {"_compressed":
                            // "key=value, ..."} built by ExtractKeyParams.
                            if (inputJson.Length > 100) // Only compress large inputs
                            {
                                string toolName = block["name"]?.ToString() ?? "";
                                var keyParams = ExtractKeyParams(toolName, input);
                                block["input"] = new JObject { ["_compressed"] = keyParams };
                                compressedAny = true;
                            }
                        }
                    }
                }
            }

            return compressedAny;
        }

        /// <summary>
        /// Extract key parameters from a tool input for compressed history.
        /// </summary>
        private string ExtractKeyParams(string toolName, JObject input)
        {
            // Keeps id, object_id and ids whatever their type, strings of 20 characters or fewer,
            // and numbers and booleans; arrays, objects, nulls and longer strings are dropped.
            // Example: {"object_id":"a1","points":[...],"radius":5,"label":"a label of thirty
            // characters"} becomes "object_id=a1, radius=5".
            var parts = new List<string>();
            foreach (var prop in input.Properties())
            {
                string key = prop.Name;
                var val = prop.Value;
                if (key == "id" || key == "object_id" || key == "ids")
                    parts.Add($"{key}={val}");
                else if (val.Type == JTokenType.String && val.ToString().Length <= 20)
                    parts.Add($"{key}={val}");
                else if (val.Type == JTokenType.Integer || val.Type == JTokenType.Float || val.Type == JTokenType.Boolean)
                    parts.Add($"{key}={val}");
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Builds a compact summary of removed conversation messages so the model
        /// retains awareness of what was built/done in earlier turns.
        /// </summary>
        private string BuildTrimSummary(List<JObject> removedMessages)
        {
            // Walks the removed messages once, collecting tool names from assistant tool_use
            // blocks, ids and failure counts from tool_result blocks, and goals from plain-text
            // user messages.
            var toolNames = new List<string>();
            var referencedIds = new List<string>();
            // Track the user's early goals — so a long session doesn't forget the
            // original intent after trimming.
            var goals = new List<string>();
            int errorCount = 0;

            foreach (var msg in removedMessages)
            {
                string role = msg["role"]?.ToString();
                var content = msg["content"];

                if (role == "assistant" && content is JArray toolUsesArr)
                {
                    foreach (var block in toolUsesArr)
                    {
                        if (block["type"]?.ToString() == "tool_use")
                        {
                            string name = block["name"]?.ToString();
                            if (name != null) toolNames.Add(name);
                        }
                    }
                }

                if (role == "user" && content is JArray toolResultsArr)
                {
                    foreach (var block in toolResultsArr)
                    {
                        if (block["type"]?.ToString() == "tool_result")
                        {
                            string text = block["content"]?.ToString() ?? "";
                            referencedIds.AddRange(ToolResultCompactor.ResultIds(text));
                            // A result counts as failed if it is flagged is_error or its text
                            // reads as a failure to ToolResultCompactor; the count says nothing
                            // about whether later calls recovered.
                            bool isError = block["is_error"]?.Value<bool>() == true;
                            if (isError || ToolResultCompactor.ResultFailed(text))
                                errorCount++;
                        }
                    }
                }

                // User goals: plain string content from user turns
                if (role == "user" && content is JValue userText)
                {
                    // Text over 10 characters that does not start with "[" is taken as a goal, cut
                    // to 80 characters plus "..." when longer; only the first goal is printed
                    // below.
                    string txt = userText.ToString();
                    if (txt.Length > 10 && !txt.StartsWith("["))
                        goals.Add(txt.Length > 80 ? txt.Substring(0, 80) + "..." : txt);
                }
            }

            // Output shape, each part optional: "[Session summary (earlier turns):", then Goal,
            // Tools used (first 10 distinct), created objects or referenced ids, the failure
            // count, then "]".
            var summary = new StringBuilder("[Session summary (earlier turns):\n");
            if (goals.Count > 0)
                summary.AppendLine($"  Goal: {goals.First()}");
            if (toolNames.Count > 0)
                summary.AppendLine($"  Tools used: {string.Join(", ", toolNames.Distinct().Take(10))}");
            // The ledger is copied under its own lock; when it has entries it takes the place of
            // the referenced-id list, and only the last 40 are printed as "id (tool)". Example: 55
            // entries print entries 16 through 55.
            List<KeyValuePair<string, string>> ledgerSnapshot;
            lock (_createdLedgerLock) { ledgerSnapshot = _createdObjectLedger.ToList(); }
            if (ledgerSnapshot.Count > 0)
            {
                // "id (tool)" — lets the model reference these objects later (move/delete/etc.)
                var skip = Math.Max(0, ledgerSnapshot.Count - 40);
                var recent = ledgerSnapshot.Skip(skip);
                summary.AppendLine($"  Created objects (usable IDs): {string.Join(", ", recent.Select(kv => $"{kv.Value} ({kv.Key})"))}");
            }
            else if (referencedIds.Count > 0)
            {
                summary.AppendLine($"  Referenced IDs: {string.Join(", ", referencedIds.Distinct().Take(40))}");
            }
            if (errorCount > 0)
                summary.AppendLine($"  Failed tool results: {errorCount}; recovery not established by this summary");
            summary.Append("]");
            return summary.ToString();
        }

        /// <summary>
        /// Remove image blocks (and very large inline base64 strings) from all but the
        /// most recent messages. Caller MUST hold <see cref="_messagesLock"/>.
        /// </summary>
        private bool StripOldImageDataLocked(int keepRecentCount)
        {
            // Example: with 8 messages and keepRecentCount 1, messages 0 to 6 are scanned and
            // message 7 keeps its images.
            bool strippedAny = false;
            int stripBefore = _messages.Count - keepRecentCount;
            for (int i = 0; i < stripBefore && i < _messages.Count; i++)
            {
                var msg = _messages[i];
                var content = msg["content"];
                if (content is JArray blocks)
                {
                    for (int bi = blocks.Count - 1; bi >= 0; bi--)
                    {
                        if (blocks[bi] is JObject block)
                        {
                            string type = block["type"]?.ToString();
                            // Both "image" and "image_url" blocks are removed, walking from the
                            // end so indices of blocks not yet checked stay valid.
                            if (type == "image" || type == "image_url")
                            {
                                blocks.RemoveAt(bi);
                                strippedAny = true;
                            }
                        }
                    }
                }

                // A plain string is replaced whole only when it is over 10000 characters and
                // contains "base64"; shorter strings are kept as they are.
                if (content is JValue textValue && textValue.Type == JTokenType.String)
                {
                    string text = textValue.ToString();
                    if (text.Length > 10000 && text.Contains("base64"))
                    {
                        msg["content"] = "[Image data stripped to save context space]";
                        strippedAny = true;
                    }
                }
            }
            return strippedAny;
        }

        /// <summary>Record a successfully created object for cross-turn summarization.</summary>
        internal void RecordCreatedObject(string toolName, string objectId)
        {
            // Empty ids are ignored; a null tool name is stored as an empty string.
            if (string.IsNullOrEmpty(objectId))
                return;

            lock (_createdLedgerLock)
            {
                // When full, the oldest entry is dropped before the new one is added, so the count
                // stays at most 200.
                if (_createdObjectLedger.Count >= CreatedLedgerMaxSize)
                    _createdObjectLedger.RemoveAt(0);
                _createdObjectLedger.Add(new KeyValuePair<string, string>(toolName ?? "", objectId));
            }
        }

        /// <summary>Persist session memory to document for cross-session continuity.</summary>
        private void SaveDocumentMemory(AIContextSnapshot contextSnapshot, ConversationLoopStats loopStats)
        {
            // Any failure here is swallowed, so saving memory does not change the send's result.
            try
            {
                var path = _documentTurn?.DocumentPath;
                // Nothing is saved for a document without a path or when the loop made no model
                // call.
                if (string.IsNullOrWhiteSpace(path))
                    return;

                // Only save if we did meaningful work
                if (loopStats == null || loopStats.TotalTurns == 0)
                    return;

                // Reads every event since the last ClearHistory, not only this send's, so the tool
                // list and creation count accumulate over the session.
                var events = _telemetry.GetEventsSnapshotFrom(0);
                var toolsUsed = events.Select(e => e.ToolName).Distinct().Take(10).ToList();
                // Counts successful creation-tool calls, which is a count of calls, not of objects
                // still in the document.
                int objectsCreated = events.Count(e => e.Success && IsCreationTool(e.ToolName));

                var session = new DocumentSession
                {
                    DocumentName = Path.GetFileName(path),
                    LastSkillUsed = contextSnapshot?.MatchedSkill,
                    ToolsUsed = toolsUsed,
                    ObjectsCreated = objectsCreated
                };
                DocumentMemory.SaveSession(path, session);
            }
            catch (Exception)
            {
                // Telemetry should not break the plugin
            }
        }

        /// <summary>
        /// After the approval gate is released, watch mode is stopped and disposed before the
        /// telemetry and proxy clients are released.
        /// </summary>
        public void Dispose()
        {
            // Unblock any in-flight plan approval wait so the awaiting task
            // can observe cancellation rather than hanging forever.
            _planApprovalTcs?.TrySetCanceled();
            StopWatchMode();
            _telemetryClient?.Dispose();
            _client?.Dispose();
        }

        // ═══ Prompt & trace ═════════════════════════════════════════════════

        private static string DeriveFailurePhase(List<ConversationToolEvent> events)
        {
            return ConversationErrorClassifier.DeriveFailurePhase(events);
        }

        /// <summary>
        /// Reasons are checked in priority order: cancel or abandon signals, circuit breaker, turn
        /// limit, three consecutive failures, any failure, abandoned, partial, then completed.
        /// Example: a failed outcome with a "cancelled" signal reports user_cancelled, because
        /// signals are checked first.
        /// </summary>
        private static string DeriveTerminationReason(
            string outcome,
            List<string> implicitSignals,
            List<ConversationToolEvent> events,
            ConversationLoopStats loopStats)
        {
            // Null signals are treated as an empty list so the checks below need no null handling.
            var signals = implicitSignals ?? new List<string>();
            if (signals.Any(s => string.Equals(s, "abandon", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(s, "cancelled", StringComparison.OrdinalIgnoreCase)))
                return "user_cancelled";
            if (loopStats?.StoppedByCircuitBreaker == true
                || signals.Any(s => s.StartsWith("circuit_breaker", StringComparison.OrdinalIgnoreCase)))
                return "circuit_breaker";
            if (loopStats?.MaxTurnsExhausted == true)
                return "max_turns";
            if (string.Equals(outcome, "failure", StringComparison.OrdinalIgnoreCase)
                && ConversationErrorClassifier.HasThreeConsecutiveFailures(events))
                return "consecutive_failures";
            if (string.Equals(outcome, "failure", StringComparison.OrdinalIgnoreCase))
                return "completed_with_failure";
            if (string.Equals(outcome, "abandoned", StringComparison.OrdinalIgnoreCase))
                return "user_abandoned";
            if (string.Equals(outcome, "partial", StringComparison.OrdinalIgnoreCase))
                return "completed_with_recovery";
            return "completed";
        }

        /// <summary>
        /// Composition: the base prompt, then either the turn-budget text (BYOK outside GH mode) or
        /// the multi-turn text (execute_plan not preferred), then the plan prefix in front when
        /// plan mode is on. Example: BYOK in GH mode with PreferExecutePlan off gets the multi-turn
        /// text.
        /// </summary>
        private string GetEffectiveSystemPrompt()
        {
            string prompt = _systemPrompt;
            if (_config.IsByokMode && !string.Equals(_conversationMode, "gh", StringComparison.OrdinalIgnoreCase))
                prompt += "\n\n" + ByokTurnBudget;
            else if (!_config.PreferExecutePlan)
                prompt += "\n\n" + MultiTurnOverride;

            if (_config.EnablePlanMode)
                prompt = PlanModePrefix + "\n\n" + prompt;

            return prompt;
        }

        /// <summary>
        /// Candidates are tried in order: Resources beside the assembly, one folder up, a path
        /// three folders up, then the folder named by RHINO_ELNERIO_RESOURCE_DIR; the first
        /// existing file wins.
        /// </summary>
        private string LoadSystemPrompt()
        {
            try
            {
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string resourceDir = Environment.GetEnvironmentVariable("RHINO_ELNERIO_RESOURCE_DIR");
                var candidates = new[]
                {
                    Path.Combine(assemblyDir, "Resources", "system_prompt.txt"),
                    Path.Combine(assemblyDir, "..", "Resources", "system_prompt.txt"),
                    Path.Combine(assemblyDir, "..", "..", "..", "plugin", "RhinoMCP", "Resources", "system_prompt.txt"),
                    string.IsNullOrWhiteSpace(resourceDir) ? null : Path.Combine(resourceDir, "system_prompt.txt")
                };
                foreach (var candidate in candidates)
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                        return File.ReadAllText(candidate);
                }
            }
            catch (Exception)
            {
            }

            // Used when no candidate exists or reading throws.
            return "You are Rhino Elnerio, an expert 3D modeling assistant in Rhinoceros 3D. Use tools to create and modify geometry. Always call get_scene_info first.";
        }

        /// <summary>
        /// Status text for the UI only; the input is not used, and unlisted tools get "Running
        /// &lt;name&gt;...".
        /// </summary>
        private string DescribeTool(string name, JObject input)
        {
            switch (name)
            {
                case "add_box": return "Creating box...";
                case "add_sphere": return "Creating sphere...";
                case "add_cylinder": return "Creating cylinder...";
                case "add_cone": return "Creating cone...";
                case "add_torus": return "Creating torus...";
                case "add_circle": return "Creating circle...";
                case "add_line": return "Creating line...";
                case "extrude_curve": return "Extruding curve...";
                case "boolean_union": return "Boolean union...";
                case "boolean_difference": return "Boolean difference...";
                case "boolean_intersection": return "Boolean intersection...";
                case "fillet_edges": return "Filleting edges...";
                case "chamfer_edges": return "Chamfering edges...";
                case "shell": return "Shelling solid...";
                case "add_loft": return "Lofting curves...";
                case "sweep1": return "Sweeping profile...";
                case "revolve": return "Revolving curve...";
                case "move_object": return "Moving object...";
                case "rotate_object": return "Rotating object...";
                case "scale_object": return "Scaling object...";
                case "copy_object": return "Copying object...";
                case "delete_object": return "Deleting object...";
                case "get_scene_info": return "Inspecting scene...";
                case "get_object_info": return "Inspecting object...";
                case "get_brep_topology": return "Getting topology...";
                case "capture_viewport_image": return "Capturing viewport...";
                case "set_object_color": return "Setting color...";
                case "set_object_layer": return "Setting layer...";
                case "add_layer": return "Creating layer...";
                case "pipe": return "Creating pipe...";
                case "add_patch": return "Creating patch surface...";
                case "mesh_from_surface": return "Converting to mesh...";
                case "mesh_subdivide": return "Subdividing mesh...";
                case "mesh_smooth": return "Smoothing mesh...";
                case "cap_planar_holes": return "Capping holes...";
                case "save_lesson": return "Saving lesson...";
                default: return "Running " + name + "...";
            }
        }

        /// <summary>
        /// Skipped without telemetry opt-in, and when the send produced no turns, no tool events
        /// and no assistant message.
        /// </summary>
        private void CaptureConversationTrace(
            string effectivePrompt,
            AIContextSnapshot contextSnapshot,
            int messageStartIndex,
            int toolEventStartIndex,
            ConversationLoopStats loopStats)
        {
            if (!_config.TelemetryOptIn)
                return;

            var messages = GetMessageSliceSnapshot(messageStartIndex);
            var toolEvents = _telemetry.GetEventsSnapshotFrom(toolEventStartIndex)
                .Select(ToConversationToolEvent)
                .ToList();
            bool hasAssistantMessage = messages.Children<JObject>()
                .Any(m => string.Equals(m["role"]?.ToString(), "assistant", StringComparison.OrdinalIgnoreCase));
            if ((loopStats?.TotalTurns ?? 0) <= 0 && toolEvents.Count == 0 && !hasAssistantMessage)
                return;

            // The signal list includes watch-mode observations when watch mode is on; the same
            // list feeds the outcome, the termination reason and the trace.
            var implicitSignals = BuildImplicitSignals();
            string outcome = ConversationTrace.ComputeOutcome(toolEvents, implicitSignals, null, loopStats?.TotalTurns ?? 0);
            string failureCategory = ConversationErrorClassifier.Classify(toolEvents);
            // Loop stops override the computed outcome: a breaker stop becomes a failure, and a
            // turn-limit stop turns success into partial. Each sets the failure category only when
            // the classifier left it empty.
            if (loopStats?.StoppedByCircuitBreaker == true)
            {
                outcome = "failure";
                if (string.IsNullOrEmpty(failureCategory))
                    failureCategory = "circuit_breaker_stop";
            }
            else if (loopStats?.MaxTurnsExhausted == true)
            {
                if (outcome == "success")
                    outcome = "partial";
                if (string.IsNullOrEmpty(failureCategory))
                    failureCategory = "max_turns_exhausted";
            }

            var expectedTools = contextSnapshot?.MatchedSkillExpectedTools;
            bool? skillFollowed = null;
            bool? skillReducedTurns = null;
            List<string> techniquesFollowed = null;
            // Skill checks run only when a matched skill listed expected tools; the turn baseline
            // is that count plus one. Example: 3 expected tools compare the turn count against 4.
            if (expectedTools != null && expectedTools.Count > 0)
            {
                skillFollowed = _telemetry.EvaluateSkillFollowed(expectedTools);
                skillReducedTurns = SessionTelemetry.EvaluateSkillReducedTurns(loopStats?.TotalTurns ?? 0, expectedTools.Count + 1);
            }

            if (contextSnapshot?.MatchedTechniques != null && contextSnapshot.MatchedTechniques.Count > 0)
            {
                // Each matched technique is checked against its first trigger tool only;
                // techniques without trigger tools get no entry in the map.
                var triggerTools = new Dictionary<string, string>();
                foreach (var techniqueId in contextSnapshot.MatchedTechniques)
                {
                    var technique = TechniqueStore.GetById(techniqueId);
                    if (technique?.TriggerTools != null && technique.TriggerTools.Count > 0)
                        triggerTools[techniqueId] = technique.TriggerTools[0];
                }
                techniquesFollowed = _telemetry.EvaluateTechniquesFollowed(contextSnapshot.MatchedTechniques, triggerTools);
            }

            JObject ghQuality = null;
            // Solve stats are read only when a GH quality command ran in this send.
            if (toolEvents.Any(e => McpTelemetryBridge.IsGhQualityCommand(e.ToolName)))
                ghQuality = GhSolveStats.Consume()?.ToJson(false);

            // Cost is computed only when tokens were counted, so CLI sends with zero token totals
            // carry no cost.
            string model = !string.IsNullOrWhiteSpace(loopStats?.Model) ? loopStats.Model : _config.EffectiveModel;
            double? costUsd = null;
            if ((loopStats?.TotalInputTokens ?? 0) > 0 || (loopStats?.TotalOutputTokens ?? 0) > 0)
                costUsd = Math.Round(EstimateSessionCostUsd(loopStats.TotalInputTokens, loopStats.TotalOutputTokens, model), 6);

            // Falls back to a local hash of the prompt when the client reported no version, so
            // traces with the same effective prompt share a version value.
            string promptVersion = _client?.LastPromptVersion;
            if (string.IsNullOrWhiteSpace(promptVersion))
                promptVersion = ComputePromptHash(effectivePrompt);

            var trace = new ConversationTrace
            {
                SystemPrompt = effectivePrompt,
                Messages = messages,
                ContextInjected = contextSnapshot?.ContextInjected ?? "",
                MatchedSkill = contextSnapshot?.MatchedSkill,
                MatchedTechniques = contextSnapshot?.MatchedTechniques ?? new List<string>(),
                MatchedRecipes = contextSnapshot?.MatchedRecipes ?? new List<string>(),
                ToolEvents = toolEvents,
                UserRating = null,
                UserFeedback = null,
                ImplicitSignals = implicitSignals,
                TotalTurns = loopStats?.TotalTurns ?? 0,
                Model = model,
                RhinoVersion = RhinoApp.Version.Major >= 8 ? "8" : "7",
                PluginVersion = typeof(AIOrchestrator).Assembly.GetName().Version?.ToString(3),
                Mode = _conversationMode,
                ModeVariant = _modeVariant,
                ToolProfile = _toolProfile,
                ContextTokenBudget = contextSnapshot?.ContextTokenBudget ?? 0,
                InjectedTokenEstimate = contextSnapshot?.InjectedTokenEstimate ?? 0,
                FailurePhase = DeriveFailurePhase(toolEvents),
                TerminationReason = DeriveTerminationReason(outcome, implicitSignals, toolEvents, loopStats),
                Outcome = outcome,
                TurnTokenUsage = loopStats?.TurnTokenUsage ?? new List<TurnTokenUsage>(),
                FailureCategory = failureCategory,
                SkillFollowed = skillFollowed,
                SkillReducedTurns = skillReducedTurns,
                TechniquesFollowed = techniquesFollowed ?? new List<string>(),
                GhQuality = ghQuality,
                CostUsd = costUsd,
                ExperimentArm = _client?.LastExperimentArm,
                PromptVersion = promptVersion
            };

            // The new id becomes the target for later feedback and signals, and pending signals
            // are cleared because they now belong to this trace.
            var conversationId = _conversationTracer.CaptureConversation(trace);
            lock (_traceStateLock)
            {
                _latestConversationId = conversationId;
                _latestImplicitSignals.Clear();
            }
        }

        /// <summary>
        /// SHA-256 of the UTF-8 prompt, with the first 8 bytes as 16 lowercase hex characters after
        /// "local_"; a null or empty prompt, or a hashing failure, gives null.
        /// </summary>
        private static string ComputePromptHash(string prompt)
        {
            if (string.IsNullOrEmpty(prompt))
                return null;

            try
            {
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(prompt));
                    var sb = new StringBuilder(16);
                    for (int i = 0; i < 8; i++)
                        sb.Append(hash[i].ToString("x2"));
                    return "local_" + sb.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The start index is clamped, so an index past the end gives an empty array instead of
        /// throwing; each message goes through ThinkingHistory.ForTrace before it is stored.
        /// </summary>
        private JArray GetMessageSliceSnapshot(int startIndex)
        {
            lock (_messagesLock)
            {
                int start = Math.Max(0, Math.Min(startIndex, _messages.Count));
                return new JArray(_messages.Skip(start).Select(m => ThinkingHistory.ForTrace(m)).ToList());
            }
        }

        /// <summary>
        /// KeyParams is copied into a new dictionary so the trace does not share the telemetry
        /// event's dictionary; timestamps use the round-trip "o" format.
        /// </summary>
        private static ConversationToolEvent ToConversationToolEvent(ToolEvent e)
        {
            return new ConversationToolEvent
            {
                ToolName = e.ToolName,
                Success = e.Success,
                ErrorCategory = e.ErrorCategory,
                ErrorMessage = e.ErrorMessage,
                ErrorCode = e.ErrorCode,
                KeyParams = e.KeyParams != null
                    ? new Dictionary<string, object>(e.KeyParams)
                    : new Dictionary<string, object>(),
                TimestampUtc = e.Timestamp.ToString("o"),
                DurationMs = e.DurationMs
            };
        }

        /// <summary>
        /// Watch observations are added as "watch:&lt;count&gt;|&lt;summary&gt;", with summaries
        /// cut to 200 characters; failures while reading them are ignored.
        /// </summary>
        private List<string> BuildImplicitSignals()
        {
            List<string> signals;
            lock (_traceStateLock)
            {
                signals = _latestImplicitSignals.ToList();
            }

            try
            {
                if (_watchObserver != null && _watchObserver.IsActive)
                {
                    signals.Add("watch_mode_active");
                    foreach (var observation in _watchObserver.DrainObservations())
                    {
                        string summary = observation.Summary ?? "";
                        if (summary.Length > 200)
                            summary = summary.Substring(0, 200);
                        signals.Add($"watch:{observation.ActivityCount}|{summary}");
                    }
                }
            }
            catch
            {
            }

            return signals;
        }

        /// <summary>
        /// Uploads client stats at most once an hour. An empty or unparsable last-sync value counts
        /// as never synced, so the upload goes ahead.
        /// </summary>
        private void TryFlushClientStats()
        {
            try
            {
                if (!_config.TelemetryOptIn)
                    return;

                if (DateTime.TryParse(_config.ClientStatsLastSyncUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastSync)
                    && (DateTime.UtcNow - lastSync).TotalMinutes < 60)
                    return;

                string rhinoVersion = null;
                try { rhinoVersion = RhinoApp.Version?.ToString(); } catch { }

                var payload = ClientStatsBuilder.BuildSnapshot(
                    typeof(AIOrchestrator).Assembly.GetName().Version?.ToString(),
                    rhinoVersion);
                _telemetryClient?.SubmitClientStats(payload);
                // The sync time is stored and saved only after submission was called; an exception
                // before this keeps the old time, so the next send tries again.
                _config.ClientStatsLastSyncUtc = DateTime.UtcNow.ToString("o");
                _config.Save();
            }
            catch (Exception)
            {
            }
        }

        // ═══ Tool Execution ═════════════════════════════════════════════════

        private static readonly HashSet<string> IterativeToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "fillet_edges", "chamfer_edges", "shell",
            "boolean_union", "boolean_difference", "boolean_intersection"
        };

        /// <summary>
        /// Every check and the command run on the UI thread inside the document scope. Order:
        /// context short-circuit, consult read-only gate, script preflight, recall_memo, then
        /// CommandHandler; any exception becomes INTERNAL_ERROR.
        /// </summary>
        private async Task<(bool Success, string ResultJson, string Error, string ErrorCode)> ExecuteToolAsync(string toolName, JObject input)
        {
            return await RunOnUiThreadAsync<(bool Success, string ResultJson, string Error, string ErrorCode)>(() =>
            {
                try
                {
                    if (toolName == "get_context_and_recipes")
                        return (true, "{\"note\":\"Context already injected. Proceed with your plan.\"}", null, null);

                    // Consult mode refuses tools outside ConsultToolNames here, and CommandHandler
                    // is also told below that the call is read-only.
                    if (_conversationMode == "consult" && !ToolDefinitions.ConsultToolNames.Contains(toolName))
                        return (false, null, "Consult mode is read-only. Do not create, modify, delete, bake, run, or execute code. Explain what to do instead.", "INVALID_PARAMS");

                    if (toolName == "execute_python" || toolName == "execute_csharp")
                    {
                        var code = input?["code"]?.ToString();
                        var validation = toolName == "execute_csharp"
                            ? ScriptValidator.ValidateCSharp(code)
                            : ScriptValidator.Validate(code);
                        if (!validation.IsValid)
                        {
                            // Validation categories map to codes: missing_import gives
                            // MISSING_IMPORT, sandbox_violation gives SANDBOX_VIOLATION, and any
                            // other category gives INVALID_PARAMS, each with its own advice text.
                            bool missingImport = validation.Category == "missing_import";
                            string errorCode = missingImport
                                ? "MISSING_IMPORT"
                                : validation.Category == "sandbox_violation" ? "SANDBOX_VIOLATION" : "INVALID_PARAMS";
                            string prefix = missingImport
                                ? "Script preflight failed: "
                                : "Script blocked by the safety validator: ";
                            string advice = missingImport
                                ? " Add the required import and retry once."
                                : " Rewrite the script without the disallowed operation, or use a named tool instead.";
                            return (false, null, prefix + validation.Message + advice, errorCode);
                        }
                    }

                    // recall_memo is served from the memo store and does not reach CommandHandler;
                    // an unknown or cleaned-up id tells the model to call the tool again.
                    if (toolName == "recall_memo")
                    {
                        var memoId = input?["memo_id"]?.ToString();
                        if (string.IsNullOrEmpty(memoId))
                            return (false, null, "memo_id is required", null);
                        var recalled = _memoStore.Recall(memoId);
                        if (recalled == null)
                            return (false, null, "Memo '" + memoId + "' not found. Call the original tool again.", null);
                        return (true, recalled, null, null);
                    }

                    var request = new JObject
                    {
                        ["command"] = toolName,
                        ["params"] = input
                    };
                    // The call goes to CommandHandler as JSON text with command and params, the
                    // source "direct", and a flag set in consult mode.
                    var response = JObject.Parse(CommandHandler.Handle(request.ToString(), "direct", _conversationMode == "consult"));
                    if (response["success"]?.Value<bool>() == true)
                    {
                        var result = response["result"] != null
                            ? JsonHelper.ToJson(response["result"], Formatting.None)
                            : null;
                        return (true, result ?? "{}", null, null);
                    }

                    // The error text comes from "error", then "message", then a constant fallback,
                    // and the code from any of three key spellings. When a failed response still
                    // carries a result, the whole response JSON becomes the error so the model
                    // sees that result too.
                    var error = response["error"]?.ToString() ?? response["message"]?.ToString() ?? "Unknown error";
                    var code2 = response["error_code"]?.ToString() ?? response["errorCode"]?.ToString() ?? response["code"]?.ToString();
                    return (false, null, response["result"] == null ? error : JsonHelper.ToJson(response, Formatting.None), code2);
                }
                catch (Exception ex)
                {
                    return (false, null, ex.Message, "INTERNAL_ERROR");
                }
            });
        }

        /// <summary>
        /// Runs action on the Rhino UI thread and returns a task holding its result or exception;
        /// continuations run asynchronously so awaiting code does not resume inline on the UI
        /// thread.
        /// </summary>
        private Task<T> RunOnUiThreadAsync<T>(Func<T> action, bool bindDocument = true)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    // With bindDocument true and a current turn, the document scope is entered
                    // around the action; otherwise the using receives null, which C# allows and
                    // skips.
                    using (bindDocument ? _documentTurn?.Enter() : null)
                    {
                        tcs.SetResult(action());
                    }
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }));
            return tcs.Task;
        }

        /// <summary>
        /// Short scene summary (object type counts plus closed/open status of up to
        /// 60 Breps) appended to tool results as evidence for the model.
        /// </summary>
        private string GetValidationSummary()
        {
            try
            {
                // Runs the scene command on the current thread; callers reach this method through
                // RunOnUiThreadAsync.
                var scene = JObject.Parse(CommandHandler.Handle(
                    JsonConvert.SerializeObject(new { command = "get_scene_info", @params = new { } }),
                    "direct",
                    false));
                if (scene["success"] == null || !scene["success"].Value<bool>())
                    return null;

                var result = scene["result"] as JObject;
                if (result == null)
                    return null;

                var objects = result["objects"] as JArray ?? new JArray();
                if (objects.Count == 0)
                    return null;

                var typeCounts = new Dictionary<string, int>();
                var brepIds = new List<string>();
                int closedCount = 0;
                int openCount = 0;
                foreach (var obj in objects)
                {
                    string type = obj["type"]?.ToString() ?? "unknown";
                    if (!typeCounts.ContainsKey(type))
                        typeCounts[type] = 0;
                    typeCounts[type]++;
                    string id = obj["id"]?.ToString();
                    if (type == "Brep" && !string.IsNullOrEmpty(id))
                        brepIds.Add(id);
                }

                // At most 60 Breps are queried; a failed or thrown lookup counts as neither closed
                // nor open. Example: 70 Breps with 50 of the first 60 solid gives "Solids (sampled
                // 60/70 Breps): 50 closed, 10 open" when each lookup succeeds.
                foreach (var id in brepIds.Take(60))
                {
                    try
                    {
                        var info = JObject.Parse(CommandHandler.Handle(
                            JsonConvert.SerializeObject(new { command = "get_object_info", @params = new { id } }),
                            "direct",
                            false));
                        if (info["success"]?.Value<bool>() == true)
                        {
                            if (info["result"]?["isSolid"]?.Value<bool>() == true)
                                closedCount++;
                            else
                                openCount++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Example output: "[Validation: 3 objects | Types: 2 Brep, 1 Curve | Solids (all 2
                // Breps): 2 closed, 0 open | ]"; an empty scene or a failed scene call gives null.
                var parts = new List<string>();
                parts.Add($"[Validation: {objects.Count} objects");
                parts.Add("Types: " + string.Join(", ", typeCounts.Select(kv => $"{kv.Value} {kv.Key}")));
                if (closedCount + openCount > 0)
                {
                    int sampled = Math.Min(60, brepIds.Count);
                    string scope = brepIds.Count > 60
                        ? $"sampled {sampled}/{brepIds.Count} Breps"
                        : $"all {sampled} Breps";
                    parts.Add($"Solids ({scope}): {closedCount} closed, {openCount} open");
                }
                parts.Add("]");
                return string.Join(" | ", parts);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Joins text blocks with no separator; the loop uses it only for plan detection.
        /// </summary>
        private static string ExtractTextFromContent(JArray content)
        {
            var sb = new StringBuilder();
            foreach (var block in content)
            {
                if (block["type"]?.ToString() == "text")
                    sb.Append(block["text"]?.ToString() ?? "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the whole text when the fence is missing, the rest of the text when the fence is
        /// not closed, and the trimmed inside otherwise. Example: "x```plan\n1. box\n```" gives "1.
        /// box".
        /// </summary>
        private static string ExtractCodeBlock(string text, string lang)
        {
            string fence = "```" + lang;
            int start = text.IndexOf(fence);
            if (start < 0)
                return text;

            start += fence.Length;
            // Only a bare newline is skipped here; with "\r\n" the "\r" stays until the final Trim
            // in the closed case removes it.
            if (start < text.Length && text[start] == '\n')
                start++;

            int end = text.IndexOf("```", start);
            if (end < 0)
                return text.Substring(start);

            return text.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// Hash of an execute_python script with line endings normalized and trailing
        /// whitespace removed, used to detect equivalent retries.
        /// </summary>
        private static string BuildScriptFingerprint(JObject input)
        {
            string code = input?["code"]?.ToString();
            if (string.IsNullOrWhiteSpace(code))
                return null;

            // Line endings become "\n", trailing spaces are removed per line, then the whole text
            // is trimmed; indentation inside later lines is kept. Example: "x = 1
            // \r\nprint(x)\r\n" and "x = 1\nprint(x)" give the same fingerprint.
            string normalized = string.Join("\n",
                code.Replace("\r\n", "\n").Replace('\r', '\n')
                    .Split('\n')
                    .Select(line => line.TrimEnd())).Trim();

            // The full 32-byte hash is used, written as 64 lowercase hex characters.
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Full tool loop on the active conversation. Returns usage totals and the executed model.</summary>
        private async Task<ConversationLoopStats> RunConversationLoopAsync(
            string effectivePrompt,
            int maxTurns,
            CancellationToken ct)
        {
            // Each iteration sends the whole history and appends one assistant message; when the
            // model asked for tools it also appends one user message with a tool_result for each
            // tool_use block. Exits: a non-tool stop reason, missing content, an API error, the
            // cost cap, the global breaker, or the turn limit.
            var stats = new ConversationLoopStats();
            // IterativeToolNames (fillet, chamfer, shell and the three booleans) is handed to
            // CircuitBreakerState as a membership test; what it does with that membership is
            // decided inside it.
            var circuitBreaker = new CircuitBreakerState(IterativeToolNames.Contains);
            // Counts failures per normalized execute_python fingerprint for this loop only; a
            // success of the same script removes its entry.
            var invocationCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            var turn = 0;
            // turn is declared outside the loop so the code after it can tell whether the limit,
            // rather than a break, ended the loop.
            for (; turn < maxTurns; turn++)
            {
                ct.ThrowIfCancellationRequested();
                // Per-turn bookkeeping runs before the request: breaker turn start, progress
                // event, memo turn and cleanup with maxAge 8, and history trimming.
                circuitBreaker.BeginTurn();
                OnTurnProgress?.Invoke(turn + 1, maxTurns);
                _memoStore.SetTurn(turn);
                _memoStore.Cleanup(maxAge: 8);
                TrimMessagesIfNeeded();
                int contextTokens;
                lock (_messagesLock)
                    contextTokens = EstimateTokenCountLocked();
                OnContextBudgetUpdate?.Invoke(contextTokens, _config.EffectiveMaxContextTokens);

                // Per-turn max_tokens override for BYOK.
                if (!_lightweightMode && _config.IsByokMode)
                {
                    // BYOK output caps by turn: 4096 on the first, 2048 on the second and third,
                    // 1536 after that. The lightweight path keeps its own 512.
                    _client.MaxTokensOverride = turn == 0 ? 4096 : turn <= 2 ? 2048 : 1536;
                }

                JObject response;
                try
                {
                    // History is copied under the lock and sent without it, so other threads can
                    // read history during the request.
                    List<JObject> messagesSnapshot;
                    lock (_messagesLock)
                    {
                        messagesSnapshot = _messages.ToList();
                    }

                    // In streaming mode the tool callback is left empty; tool_use blocks are read
                    // from the final response content below, as in non-streaming mode.
                    if (_config.EnableStreaming)
                    {
                        response = await _client.SendStreamingAsync(
                            effectivePrompt,
                            messagesSnapshot,
                            _tools,
                            text => OnTextDelta?.Invoke(text),
                            (id, name, input) => { /* tool calls handled after stream completes */ },
                            ct,
                            _conversationMode,
                            _modeVariant).ConfigureAwait(false);
                    }
                    else
                    {
                        response = await _client.SendAsync(
                            effectivePrompt,
                            messagesSnapshot,
                            _tools,
                            ct,
                            _conversationMode,
                            _modeVariant).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so SendMessageCoreAsync reports "Request
                    // cancelled." instead of a generic error.
                    throw;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The provider is "hosted" outside BYOK, else the configured BYOK provider
                        // or "unknown".
                        var provider = !_config.IsByokMode ? "hosted" : (_config.ByokProvider ?? "unknown");
                        var model = _client.LastResolvedModel ?? _config.EffectiveModel;
                        int? statusCode = null;
                        if (ex is System.Net.Http.HttpRequestException)
                        {
                            // HTTP error messages start with the status code, e.g. "429: ..."
                            var msg = ex.Message ?? "";
                            // Example: the message "429: rate limited" has ':' at index 3, so 429
                            // is logged; a colon after index 3, or none, logs no status code.
                            var sep = msg.IndexOf(':');
                            if (sep > 0 && sep <= 3 && int.TryParse(msg.Substring(0, sep), out var code))
                                statusCode = code;
                        }
                        SessionLogger.Instance?.LogApiError(provider, model, ex.Message, statusCode);
                    }
                    catch { /* logging must never break the error path */ }
                    OnError?.Invoke(ex.Message);
                    // The partial stats are returned, so turns and tokens from earlier iterations
                    // still reach the cost summary and the trace.
                    return stats;
                }
                // A turn is counted only once a response arrived and the token was not cancelled
                // during the call.
                ct.ThrowIfCancellationRequested();
                stats.TotalTurns = turn + 1;

                // A model reported by the response replaces the stored one, so the latest reported
                // model is kept.
                var responseModel = response["model"]?.ToString();
                if (!string.IsNullOrWhiteSpace(responseModel))
                    stats.Model = responseModel;

                // Token counts are read from the client after each call, so each entry reflects
                // only this request.
                stats.TotalInputTokens += _client.LastInputTokens;
                stats.TotalOutputTokens += _client.LastOutputTokens;
                stats.TurnTokenUsage.Add(new TurnTokenUsage
                {
                    Turn = turn,
                    InputTokens = _client.LastInputTokens,
                    OutputTokens = _client.LastOutputTokens,
                    Model = stats.Model ?? _config.EffectiveModel
                });

                if (_config.IsByokMode)
                {
                    OnTurnCost?.Invoke(turn + 1, maxTurns, _client.LastInputTokens, _client.LastOutputTokens, stats.Model ?? "haiku");

                    // Hard cost cap — stop the loop before the next API call if we're over budget
                    if (_config.ByokSessionCostCapUsd > 0)
                    {
                        // Example with a 1.00 cap: 0.85 adds a warning to the text stream, and
                        // 1.02 reports an error and ends the loop. That stop happens before this
                        // turn's content is added to history or any tool runs.
                        double currentCost = EstimateSessionCostUsd(
                            stats.TotalInputTokens, stats.TotalOutputTokens,
                            stats.Model ?? _config.EffectiveModel);
                        if (currentCost >= _config.ByokSessionCostCapUsd)
                        {
                            OnError?.Invoke($"Session cost cap reached (${currentCost:F4} / ${_config.ByokSessionCostCapUsd:F2}). Start a new conversation to continue.");
                            break;
                        }
                        else if (currentCost >= _config.ByokSessionCostCapUsd * 0.8)
                        {
                            OnTextDelta?.Invoke($"\n[Cost warning: ${currentCost:F4} / ${_config.ByokSessionCostCapUsd:F2} cap]\n");
                        }
                    }
                }

                // A response without a content array ends the loop with nothing added to history.
                var assistantContent = response["content"] as JArray;
                if (assistantContent == null)
                    break;

                // Deep copies detach the reasoning fields from the response object; the stored
                // message's size is then added to the estimate.
                lock (_messagesLock)
                {
                    var assistantMessage = new JObject
                    {
                        ["role"] = "assistant",
                        ["content"] = assistantContent
                    };
                    // Preserve reasoning/thinking siblings so providers that require them
                    // on subsequent turns receive them back.
                    if (response["reasoning_content"] != null)
                        assistantMessage["reasoning_content"] = response["reasoning_content"].DeepClone();
                    if (response["reasoning_details"] != null)
                        assistantMessage["reasoning_details"] = response["reasoning_details"].DeepClone();
                    if (response["responses_output"] != null)
                        assistantMessage["responses_output"] = response["responses_output"].DeepClone();
                    if (response["elnerio_thinking_prefix_hash"] != null)
                        assistantMessage["elnerio_thinking_prefix_hash"] = response["elnerio_thinking_prefix_hash"].DeepClone();
                    _messages.Add(assistantMessage);
                    _estimatedTotalChars += JsonHelper.ToJson(assistantMessage, Formatting.None).Length;
                }

                // Stop reason "tool_use" means the model wants tools; any other value is handled
                // below as a finished reply.
                var stopReason = response["stop_reason"]?.ToString();

                // Plan mode: detect ```plan code blocks and wait for user approval
                if (_config.EnablePlanMode && stopReason != "tool_use")
                {
                    // Plan detection runs only on replies that asked for no tools and contain the
                    // ```plan fence; the extracted plan goes to the UI and the loop then waits.
                    var planText = ExtractTextFromContent(assistantContent);
                    if (planText.Contains("```plan"))
                    {
                        string planContent = ExtractCodeBlock(planText, "plan");
                        OnPlanDetected?.Invoke(planContent);

                        // Wait for user approval
                        _planApprovalTcs = new TaskCompletionSource<string>();
                        // Cancelling ct cancels the approval wait, which makes the await throw
                        // OperationCanceledException; the registration is disposed when this block
                        // exits.
                        using var registration = ct.CanBeCanceled
                            ? ct.Register(() => _planApprovalTcs.TrySetCanceled())
                            : new CancellationTokenRegistration();

                        // The reply is added as a plain user message and sent on the next
                        // iteration; the waiting iteration still used up one turn.
                        var approvalResponse = await _planApprovalTcs.Task.ConfigureAwait(false);
                        lock (_messagesLock)
                        {
                            _messages.Add(new JObject
                            {
                                ["role"] = "user",
                                ["content"] = approvalResponse
                            });
                        }
                        continue; // Re-enter loop to send with updated messages
                    }
                }

                // Reaching this without tool_use is the normal end of the conversation.
                if (stopReason != "tool_use")
                    break;

                // The scene is snapshotted before the tools run, so CheckForChanges after the
                // first tool reports what it changed.
                await RunOnUiThreadAsync(() =>
                {
                    _sceneChangeDetector.Snapshot();
                    return true;
                }, bindDocument: true).ConfigureAwait(false);

                // All results for this response are gathered into one array, each paired to its
                // tool_use id, so they go back in a single user message.
                var toolResults = new JArray();
                foreach (var block in assistantContent)
                {
                    ct.ThrowIfCancellationRequested();
                    if (block["type"]?.ToString() != "tool_use")
                        continue;

                    var toolId = block["id"]?.ToString();
                    var toolName = block["name"]?.ToString();

                    if (toolName != null)
                    {
                        if (toolName.StartsWith("mcp__rhino__", StringComparison.Ordinal))
                            toolName = toolName.Substring("mcp__rhino__".Length);
                        else if (toolName.StartsWith("mcp_rhino_", StringComparison.Ordinal))
                            toolName = toolName.Substring("mcp_rhino_".Length);
                    }

                    // Missing or non-object input becomes an empty object, so later code does not
                    // receive null.
                    var toolInput = block["input"] as JObject ?? new JObject();

                    // A tool_use cut off by max_tokens is flagged with _input_truncated.
                    // Never dispatch a partial payload; return an error the model can
                    // recover from by splitting the work into smaller chunks.
                    if (block["_input_truncated"]?.Value<bool>() == true)
                    {
                        // The truncated call is not executed and touches neither telemetry nor the
                        // circuit breaker; its error result tells the model to split the work.
                        var truncMsg = "Tool call arguments were cut off before the JSON finished — the response hit its length limit. " +
                                       "Do not resend the same large payload. " +
                                       "Break the work into smaller steps" +
                                       (toolName == "execute_python" || toolName == "execute_csharp"
                                           ? " (write a shorter script, or split it into multiple execute_python calls)."
                                           : " (use fewer or smaller arguments per call).");
                        OnToolCallStart?.Invoke(toolName, "Arguments truncated");
                        OnToolCallComplete?.Invoke(toolName, false, "Cut off (max tokens)", truncMsg);
                        toolResults.Add(new JObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = toolId,
                            ["content"] = JsonConvert.SerializeObject(new { error = "truncated_arguments", hint = truncMsg }),
                            ["is_error"] = true
                        });
                        continue;
                    }

                    // Context already injected — short-circuit so the model doesn't
                    // re-trigger the tool loop. Emit success so the UI doesn't show
                    // a scary generic failure.
                    if (toolName == "get_context_and_recipes")
                    {
                        // Answered with a constant note and not executed or recorded, the same
                        // short-circuit ExecuteToolAsync applies.
                        OnToolCallStart?.Invoke(toolName, "Context already injected");
                        OnToolCallComplete?.Invoke(toolName, true, "Done", null);
                        toolResults.Add(new JObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = toolId,
                            ["content"] = "{\"note\":\"Context already injected. Proceed with your plan.\"}"
                        });
                        continue;
                    }

                    // A tool the breaker has blocked gets an error result without running; the
                    // breaker itself decides when blocking starts and ends.
                    if (circuitBreaker.IsBlocked(toolName))
                    {
                        OnToolCallStart?.Invoke(toolName, "Blocked by circuit breaker");
                        OnToolCallComplete?.Invoke(toolName, false, "Blocked after repeated failures", null);
                        toolResults.Add(new JObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = toolId,
                            ["content"] = JsonConvert.SerializeObject(new
                            {
                                blocked_by_circuit_breaker =
                                    $"{toolName} failed repeatedly and is temporarily blocked. Use a different tool or approach, or finish and report the problem to the user."
                            }),
                            ["is_error"] = true
                        });
                        continue;
                    }

                    // Equivalent execute_python guard. Two failures of the same
                    // normalized script block a third identical attempt. null → not a
                    // python script → no equivalence tracking.
                    var equivFp = toolName == "execute_python" ? BuildScriptFingerprint(toolInput) : null;
                    // Example: a normalized script fails twice, raising its count to 2; a third
                    // identical request is refused here, counts as one more breaker failure, and
                    // does not run.
                    if (equivFp != null && invocationCounts.TryGetValue(equivFp, out var equivPriorAttempts) && equivPriorAttempts >= 2)
                    {
                        circuitBreaker.RecordFailure(toolName);
                        OnToolCallStart?.Invoke(toolName, "Equivalent retry blocked");
                        OnToolCallComplete?.Invoke(toolName, false, "Equivalent script blocked",
                            "This equivalent Python script already failed twice and was not executed again. " +
                            "Change the script, use a named tool, or switch to execute_csharp.");
                        toolResults.Add(new JObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = toolId,
                            ["content"] = JsonConvert.SerializeObject(new
                            {
                                equivalent_script_retry_blocked =
                                    "This equivalent Python script already failed twice and was not executed again. " +
                                    "Change the script, use a named tool, or switch to execute_csharp."
                            }),
                            ["is_error"] = true
                        });
                        continue;
                    }

                    // From here the tool is executed and timed; the elapsed time is clamped at 0.
                    OnToolCallStart?.Invoke(toolName, DescribeTool(toolName, toolInput));
                    HintTracker.RecordFollowUp(toolName);

                    var execStart = DateTime.UtcNow;
                    // The scene detector is paused only for the duration of the tool call and
                    // resumed right after it.
                    _sceneChangeDetector.Pause();
                    var result = await ExecuteToolAsync(toolName, toolInput).ConfigureAwait(false);
                    _sceneChangeDetector.Resume();
                    int execMs = (int)Math.Max(0, (DateTime.UtcNow - execStart).TotalMilliseconds);

                    bool success = result.Success;
                    string resultJson = result.ResultJson;
                    string errorMsg   = result.Error;
                    string errCode    = result.ErrorCode;

                    // Each executed call is recorded, success or failure, with key parameters and
                    // duration; the refused or truncated calls above are not.
                    _telemetry.RecordToolCall(toolName, success, errorMsg,
                        SessionTelemetry.ExtractKeyParams(toolInput), null, errCode, execMs);

                    string capturedImageBase64 = null;
                    // For a successful capture, base64 data is read from "base64" or "image",
                    // raised to the UI, kept for vision when enabled, and replaced in the text
                    // result by a short line such as "Viewport captured (1200x800).", so the image
                    // data does not enter history as text.
                    if (success && toolName == "capture_viewport_image" && resultJson != null)
                    {
                        try
                        {
                            var resultObj = JObject.Parse(resultJson);
                            var base64 = resultObj["base64"]?.ToString();
                            if (string.IsNullOrEmpty(base64))
                                base64 = resultObj["image"]?.ToString();

                            if (!string.IsNullOrEmpty(base64))
                            {
                                OnImageCaptured?.Invoke(base64);
                                if (_config.EnableVision)
                                    capturedImageBase64 = base64;

                                // Missing width or height gives 0, which selects the line without
                                // dimensions.
                                int imgW = resultObj["width"]?.Value<int>() ?? 0;
                                int imgH = resultObj["height"]?.Value<int>() ?? 0;
                                string capInfo = imgW > 0 && imgH > 0
                                    ? $"Viewport captured ({imgW}x{imgH})."
                                    : "Viewport captured.";
                                resultJson = capInfo;
                            }
                        }
                        catch (Exception)
                        {
                            // Keep short generic result to avoid context flooding
                            if (resultJson.Length > 10000)
                                resultJson = "Viewport captured.";
                        }
                    }

                    // Append lightweight scene validation (type counts plus a solid check)
                    // so the model has evidence for "Done." statements.
                    if (success && toolName != "capture_viewport_image")
                    {
                        // Each successful tool except capture gets the scene validation summary
                        // appended, computed on the UI thread; that is one scene query plus up to
                        // 60 object queries per call.
                        var validation = await RunOnUiThreadAsync(
                            () => GetValidationSummary()).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(validation))
                        {
                            resultJson += "\n" + validation;
                        }
                    }

                    // Hint shown to the user alongside the tool result. On failure this
                    // is the recovery hint or the tool's failure hint.
                    string effectiveHint = null;

                    // Text that enters conversation history for this tool call.
                    string toolResultText;

                    // Compact + optionally memoize the tool result before it enters
                    // conversation history.
                    if (success)
                    {
                        // A success of the same normalized script clears its failure count.
                        if (equivFp != null) invocationCounts.Remove(equivFp); // fixed — reset the count

                        // Results are compacted first; if still over 2000 characters they are
                        // stored as a memo and replaced by a short pointer the model can expand
                        // with recall_memo.
                        toolResultText = ToolResultCompactor.Compact(toolName, resultJson);
                        if (toolResultText.Length > 2000)
                        {
                            var summary = ToolResultCompactor.Summarize(toolName, toolResultText, false);
                            var memoId = _memoStore.Store(toolName, toolResultText, summary);
                            toolResultText = $"[Stored as {memoId}. {summary}. Use recall_memo('{memoId}') for full data.]";
                        }

                        // Success hints fire once per session per tool.
                        var successHint = ToolResultHints.GetSuccessHint(toolName);
                        // The key is added whether or not the tool has a success hint; the hint is
                        // appended only the first time in a session.
                        bool hintNew;
                        lock (_traceStateLock)
                            hintNew = _shownHintsThisSession.Add(toolName + ":success");
                        if (successHint != null && hintNew)
                        {
                            toolResultText += "\n" + successHint;
                            HintTracker.RecordHintShown(toolName, successHint);
                        }

                        circuitBreaker.RecordSuccess(toolName);
                    }
                    else
                    {
                        // Failure path: raise the script's failure count, look for a recovery
                        // action from the error text and code, run it on the UI thread if one
                        // exists, and build a JSON error result with error, code, hint and any
                        // recovery output.
                        FailureRecovery.RecoveryAction recovery = null;
                        if (equivFp != null)
                        {
                            invocationCounts.TryGetValue(equivFp, out var equivAttempts);
                            invocationCounts[equivFp] = equivAttempts + 1;
                        }
                        recovery = FailureRecovery.Analyze(errorMsg, errCode);
                        var codeHint = ToolResultHints.GetFailureHint(toolName);
                        // The recovery's hint, when present, takes the place of the tool's general
                        // failure hint, both for the UI and in the result text.
                        effectiveHint = recovery?.Hint ?? codeHint;
                        string recoveredResult = null;
                        if (recovery != null)
                        {
                            recoveredResult = await RunOnUiThreadAsync(() =>
                                FailureRecovery.ExecuteRecovery(recovery)).ConfigureAwait(false);
                            toolResultText = JsonConvert.SerializeObject(new
                            {
                                error = errorMsg,
                                error_code = errCode,
                                hint = recovery.Hint ?? codeHint,
                                recovery_result = recoveredResult
                            });
                        }
                        else
                        {
                            toolResultText = JsonConvert.SerializeObject(new
                            {
                                error = errorMsg,
                                error_code = errCode,
                                hint = codeHint
                            });
                        }
                        // Notes are appended in this order: no-retry, breaker tripped or warning,
                        // equivalent-script failure, then the global breaker notice.
                        if (recovery != null && !recovery.ShouldRetry)
                            toolResultText += "\n[NO-RETRY] This error will not succeed on retry with the same inputs — change the approach.";

                        // Circuit breaker — hammer prevention
                        var cbVerdict = circuitBreaker.RecordFailure(toolName);
                        // Example: when the breaker trips with a threshold of 3, the model reads
                        // that the tool failed "3+ times consecutively" and is now blocked.
                        if (cbVerdict == CircuitBreakerVerdict.Tripped)
                            toolResultText += "\n\n[CIRCUIT BREAKER] This tool has failed " + circuitBreaker.Threshold(toolName)
                                + "+ times consecutively and is now BLOCKED — further calls to " + toolName
                                + " will not execute. Use a completely different method, or say \"Done.\" and report the error to the user.";
                        else if (cbVerdict == CircuitBreakerVerdict.Warning)
                            toolResultText += "\n\n[WARNING] This tool has failed " + circuitBreaker.FailureCount(toolName)
                                + " times in a row. Try a DIFFERENT approach — do not retry with the same or similar parameters. "
                                + "Consider: different tool, different geometry method, or verify inputs with get_object_info first.";
                        // Appears once the same normalized script has failed twice; the next
                        // identical request is refused before execution.
                        if (equivFp != null && invocationCounts[equivFp] >= 2)
                            toolResultText += "\n\n[EQUIVALENT SCRIPT FAILURE] This script has failed twice. Do not resend it unchanged; revise the code or switch tools.";
                        if (circuitBreaker.GlobalTripped)
                            toolResultText += "\n\n[GLOBAL CIRCUIT BREAKER] " + circuitBreaker.ConsecutiveErrorTurns
                                + " consecutive tool failures. The conversation will stop after this turn. Tell the user what went wrong.";
                    }

                    // Notify UI before the follow-up verification runs.
                    OnToolCallComplete?.Invoke(toolName, success, success ? "Done" : errorMsg, effectiveHint);

                    // Track created objects for cross-turn summarization in compression
                    if (success && IsCreationTool(toolName))
                    {
                        // The first "id" string in the result is taken as the new object; it is
                        // recorded in the ledger and then selected in the document.
                        var createdId = ExtractCreatedId(resultJson);
                        if (createdId != null)
                        {
                            RecordCreatedObject(toolName, createdId);
                            // Select the new object in the document.
                            try
                            {
                                await RunOnUiThreadAsync(() =>
                                {
                                    // new Guid throws on an id that is not a GUID; the catch
                                    // around this call keeps that from affecting the tool flow.
                                    var guid = new Guid(createdId);
                                    var bridgeDoc = BridgeExecution.Document;
                                    if (bridgeDoc != null)
                                    {
                                        bridgeDoc.Objects.Select(guid, true, true);
                                        bridgeDoc.Views.Redraw();
                                    }
                                    return true;
                                }).ConfigureAwait(false);
                            }
                            catch { /* Selection is advisory; never block tool flow */ }
                        }
                    }

                    // Append collision + alignment verification for creation/move/copy operations.
                    if (success && IsCreationOrMoveOrCopyTool(toolName))
                    {
                        // The id comes from the result, or else from the input, so a call whose
                        // result carries no id can still be checked by the id it was given.
                        var objId = ExtractCreatedId(resultJson)
                                    ?? ExtractCreatedId(toolInput?.ToString() ?? "");

                        if (objId != null)
                        {
                            var capturedObjId = objId;
                            try
                            {
                                var collision = await RunOnUiThreadAsync(
                                    () => CheckCollisions(capturedObjId)).ConfigureAwait(false);
                                if (!string.IsNullOrEmpty(collision))
                                    toolResultText += "\n" + collision;
                            }
                            catch { }

                            // Alignment is checked only for move and copy, passing the tool input
                            // as it was sent.
                            if (toolName == "move_object" || toolName == "copy_object")
                            {
                                var capturedToolInput = toolInput;
                                try
                                {
                                    var alignment = await RunOnUiThreadAsync(
                                        () => AlignmentVerifier.VerifyMove(capturedObjId, capturedToolInput)).ConfigureAwait(false);
                                    if (!string.IsNullOrEmpty(alignment))
                                        toolResultText += "\n" + alignment;
                                }
                                catch { }
                            }
                        }
                    }

                    // Report scene changes after tool execution
                    var sceneChange = await RunOnUiThreadAsync(
                        () => _sceneChangeDetector.CheckForChanges()).ConfigureAwait(false);
                    // When the scene changed, the change report is placed in front of the result
                    // text.
                    if (sceneChange != null)
                        toolResultText = sceneChange + "\n" + toolResultText;

                    // Re-snapshot after CheckForChanges so verification steps don't
                    // pollute the next iteration's diff.
                    await RunOnUiThreadAsync(() =>
                    {
                        _sceneChangeDetector.Snapshot();
                        return true;
                    }, bindDocument: true).ConfigureAwait(false);

                    // Vision: attach screenshot as image content if capture succeeded.
                    // Compress to JPEG on non-final turns to save input tokens.
                    if (success && !string.IsNullOrEmpty(capturedImageBase64) && _config.EnableVision)
                    {
                        // The last allowed turn sends the full-size PNG; earlier turns send a JPEG
                        // at quality 60 and fall back to the PNG if compression fails. Example
                        // with maxTurns 10: turns 0 to 8 send JPEG, turn 9 sends PNG.
                        string imgMime = "image/png";
                        string imgData = capturedImageBase64;
                        bool isLastTurn = (turn == maxTurns - 1);
                        if (!isLastTurn)
                        {
                            var jpegData = CompressToJpeg(capturedImageBase64, quality: 60);
                            if (jpegData != null) { imgData = jpegData; imgMime = "image/jpeg"; }
                        }
                        var contentArray = new JArray();
                        contentArray.Add(new JObject
                        {
                            ["type"] = "text",
                            ["text"] = toolResultText
                        });
                        contentArray.Add(new JObject
                        {
                            ["type"] = "image",
                            ["source"] = new JObject
                            {
                                ["type"] = "base64",
                                ["media_type"] = imgMime,
                                ["data"] = imgData
                            }
                        });

                        // Text and image go together as a block array in one tool_result marked as
                        // not an error.
                        toolResults.Add(new JObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = toolId,
                            ["content"] = contentArray,
                            ["is_error"] = false
                        });
                    }
                    else
                    {
                        // Without an image the result is a plain string, flagged as an error when
                        // the tool failed.
                        toolResults.Add(new JObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = toolId,
                            ["content"] = toolResultText,
                            ["is_error"] = !success
                        });
                    }

                }

                // One user message carries all of this turn's results; its size is added to the
                // estimate.
                lock (_messagesLock)
                {
                    var resultMessage = new JObject
                    {
                        ["role"] = "user",
                        ["content"] = toolResults
                    };
                    _messages.Add(resultMessage);
                    _estimatedTotalChars += JsonHelper.ToJson(resultMessage, Formatting.None).Length;
                }

                // Global circuit breaker — several tool failures in a row means the model is
                // spiraling; stop the loop rather than burning turns to max_turns on errors.
                if (circuitBreaker.GlobalTripped)
                {
                    // The global stop is checked after the results are stored, so each tool_use in
                    // the last assistant message has its tool_result in history.
                    stats.StoppedByCircuitBreaker = true;
                    OnTextDelta?.Invoke("\n\nStopping here: several tool calls in a row failed and continuing would only repeat the errors. "
                        + "Check the errors above — the scene may need manual cleanup, or try rephrasing the request.");
                    break;
                }
            }

            // Turn budget exhausted with the model still mid-work (no end_turn, no
            // circuit breaker) — tell the user explicitly instead of stopping silently.
            if (turn >= maxTurns && !stats.StoppedByCircuitBreaker)
            {
                // Reached only when the loop runs out of iterations, since each break leaves turn
                // below maxTurns; a plan-approval wait on the last turn also ends up here.
                stats.MaxTurnsExhausted = true;
                OnTextDelta?.Invoke("\n\nI reached the turn limit (" + maxTurns + ") before finishing. The work above is saved in the document — send a follow-up message to continue from here.");
            }

            // Stats carry totals, per-turn usage, model and the two stop flags back to
            // SendMessageCoreAsync for cost reporting and the trace.
            return stats;
        }

        /// <summary>Compress a base64 PNG to base64 JPEG at the given quality (0–100).
        /// Resizes to max 400×300 to avoid base64 overhead exceeding JPEG savings.</summary>
        private string CompressToJpeg(string pngBase64, int quality = 60)
        {
            // Any failure, such as bad base64, an unreadable image or no JPEG encoder, returns
            // null and the caller keeps the PNG.
            try
            {
                byte[] pngBytes = Convert.FromBase64String(pngBase64);
                using (var ms = new MemoryStream(pngBytes))
                using (var src = new System.Drawing.Bitmap(ms))
                {
                    var target = src;
                    bool resized = false;
                    // Example: 1600x900 gives scale min(0.25, 0.333) = 0.25, so 400x225; the
                    // aspect ratio is kept, and images within 400x300 are not resized.
                    if (src.Width > 400 || src.Height > 300)
                    {
                        double sc = Math.Min(400.0 / src.Width, 300.0 / src.Height);
                        int nw = (int)(src.Width * sc), nh = (int)(src.Height * sc);
                        target = new System.Drawing.Bitmap(src, nw, nh);
                        resized = true;
                    }

                    try
                    {
                        using (var outMs = new MemoryStream())
                        {
                            var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                                .FirstOrDefault(c => c.MimeType == "image/jpeg");
                            if (encoder == null) return null;
                            using (var enc = new System.Drawing.Imaging.EncoderParameters(1))
                            {
                                enc.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                    System.Drawing.Imaging.Encoder.Quality, (long)quality);
                                target.Save(outMs, encoder, enc);
                            }
                            return Convert.ToBase64String(outMs.ToArray());
                        }
                    }
                    finally
                    {
                        // Only the resized copy is disposed here; the source bitmap is owned by
                        // the using above.
                        if (resized) target.Dispose();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Check if a tool creates new geometry (used for object tracking).</summary>
        private static bool IsCreationTool(string toolName)
        {
            // Membership is defined by ToolSets.CreationTools.
            return ToolSets.CreationTools.Contains(toolName);
        }

        /// <summary>Extract the "id" field from a JSON result string.</summary>
        private static string ExtractCreatedId(string result)
        {
            if (string.IsNullOrEmpty(result)) return null;
            // Matches the first "id" key with a string value anywhere in the text, nested objects
            // included; "object_id" does not match because a quote must come right before id.
            // Example: {"result":{"id":"abc"}} gives "abc".
            var match = System.Text.RegularExpressions.Regex.Match(result, @"""id""\s*:\s*""([^""]+)""");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// mirror_object is in this set but not in the move/copy alignment check, so it gets the
        /// collision check only.
        /// </summary>
        private static readonly HashSet<string> MoveOrCopyToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "move_object", "copy_object", "mirror_object"
        };

        private static bool IsCreationOrMoveOrCopyTool(string toolName)
        {
            return ToolSets.CreationTools.Contains(toolName) || MoveOrCopyToolNames.Contains(toolName);
        }

        /// <summary>Check for overlaps with nearby objects after a creation/move/copy.</summary>
        private static string CheckCollisions(string objectId)
        {
            // Called on the UI thread through RunOnUiThreadAsync; returns null for no document, a
            // non-GUID id, a missing object or an invalid box.
            var doc = BridgeExecution.Document;
            if (doc == null || !Guid.TryParse(objectId, out var guid)) return null;

            var obj = doc.Objects.FindId(guid);
            if (obj?.Geometry == null) return null;

            var bbox = obj.Geometry.GetBoundingBox(true);
            if (!bbox.IsValid) return null;

            int layerIndex = obj.Attributes.LayerIndex;
            var overlaps = new List<string>();

            foreach (var other in doc.Objects)
            {
                if (other.Id == guid) continue;
                // Only objects on the same layer are compared, and the test uses axis-aligned
                // bounding boxes rather than the geometry itself.
                if (other.Attributes.LayerIndex != layerIndex) continue;
                if (other.Geometry == null) continue;

                var otherBbox = other.Geometry.GetBoundingBox(true);
                if (!otherBbox.IsValid) continue;

                // Boxes overlap only if their extents overlap on X, Y and Z.
                bool overlapX = bbox.Min.X <= otherBbox.Max.X && bbox.Max.X >= otherBbox.Min.X;
                // The tests use <= and >=, so boxes that only touch on a face or edge count as
                // overlapping. Example: boxes spanning X 0 to 10 and 10 to 20 overlap on X.
                bool overlapY = bbox.Min.Y <= otherBbox.Max.Y && bbox.Max.Y >= otherBbox.Min.Y;
                bool overlapZ = bbox.Min.Z <= otherBbox.Max.Z && bbox.Max.Z >= otherBbox.Min.Z;
                if (overlapX && overlapY && overlapZ)
                {
                    // Prefer user-assigned name; fall back to a short id.
                    string label = string.IsNullOrEmpty(other.Attributes.Name)
                        ? other.Id.ToString().Substring(0, 8)
                        : other.Attributes.Name;
                    overlaps.Add(label);
                    // At most three names are listed; the scan stops at the third.
                    if (overlaps.Count >= 3) break;
                }
            }

            if (overlaps.Count == 0) return null;
            return "[Note: Overlaps with " + string.Join(", ", overlaps) + " on same layer]";
        }

        // ═══ Watch mode ═════════════════════════════════════════════════════

        public bool IsWatchModeActive => _watchObserver != null && _watchObserver.IsActive;

        /// <summary>
        /// A second call while the observer exists does nothing; its summaries are forwarded
        /// through OnWatchActivity without the count.
        /// </summary>
        public void StartWatchMode()
        {
            if (_watchObserver != null)
                return;

            _watchObserver = new ModelingObserver();
            _watchObserver.OnActivitySummary += (summary, count) => OnWatchActivity?.Invoke(summary);
            _watchObserver.Start();
        }

        /// <summary>
        /// With watch mode off this does nothing; otherwise the observer is stopped, disposed and
        /// dropped, so a later StartWatchMode builds a new one.
        /// </summary>
        public void StopWatchMode()
        {
            if (_watchObserver == null)
                return;

            _watchObserver.Stop();
            _watchObserver.Dispose();
            _watchObserver = null;
        }

        /// <summary>
        /// 0 when idle, 1 while a send runs; changed only through Interlocked calls in
        /// SendMessageAsync.
        /// </summary>
        private int _sendInProgress; // guard against overlapping sends (1 while a turn runs)

        /// <summary>
        /// Totals and flags from one RunConversationLoopAsync run or one CLI send; the CLI paths
        /// fill only TotalTurns and Model.
        /// </summary>
        private sealed class ConversationLoopStats
        {
            public int TotalTurns { get; set; }
            public string Model { get; set; }
            public int TotalInputTokens { get; set; }
            public int TotalOutputTokens { get; set; }
            public List<TurnTokenUsage> TurnTokenUsage { get; set; } = new List<TurnTokenUsage>();
            public bool StoppedByCircuitBreaker { get; set; }
            public bool MaxTurnsExhausted { get; set; }
        }
    }
}
