/*
 * Creates the AI orchestrator off the UI thread and connects its events to whichever chat surface
 * is active: the native Eto UI or the WebView UI. It also dispatches WebView bridge URLs to panel
 * actions and sends user messages through routing and validation gates to the orchestrator.
 * Orchestrator events arrive as lambdas stored in fields, so the same delegates can be removed
 * when an orchestrator is swapped or the panel is disposed. Those handlers lock the shared
 * `_currentResponse` and `_displayMessages` buffers and push UI work through RunOnUi, which drops
 * work once the panel is disposed. `_isProcessing`, `_suppressResponseCallbacks` and
 * `_awaitingConversationRating` are shared flags that link the send path, the event handlers and
 * the bridge actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        /// <summary>
        /// Builds a new AIOrchestrator on a thread-pool task, then installs it on the UI thread.
        /// Each call cancels any earlier init that is still running, so only the latest result is
        /// installed. On the first call (no orchestrator yet) input is locked and a status line is
        /// shown. On a re-init the existing orchestrator keeps serving until its replacement is
        /// ready.
        /// </summary>
        private void InitializeOrchestrator()
        {
            // The earlier init's UI callback checks the token it captured, so cancelling here
            // makes that callback dispose its orchestrator instead of installing it over this one.
            _orchestratorInitCts?.Cancel();
            _orchestratorInitCts?.Dispose();
            _orchestratorInitCts = new CancellationTokenSource();
            var initToken = _orchestratorInitCts.Token;

            // This is captured before the task starts, so both UI-thread branches know whether
            // this call locked input (first init) or left the UI alone (re-init).
            bool hadOrchestrator = _orchestrator != null;

            if (!hadOrchestrator)
            {
                DebugLog("InitializeOrchestrator: setting initial UI state (queued if WebView not ready)...");
                _isProcessing = true;
                SetInputEnabled(false);
                ShowSystemMessageUi("Initializing Elnerio...");
                DebugLog("InitializeOrchestrator: initial UI state set OK");
            }

            // The token given to Task.Run only stops the delegate from starting if it is already
            // cancelled. It cannot abort a constructor that is running, which is why cancellation
            // is checked again inside the UI callback.
            _orchestratorInitTask = Task.Run(() =>
            {
                AIOrchestrator? newOrchestrator = null;
                System.Exception? initError = null;

                // The exception is captured instead of thrown, so every outcome is reported back
                // through RunOnUi rather than being lost in an unobserved task.
                try
                {
                    newOrchestrator = new AIOrchestrator(_config);
                }
                catch (System.Exception ex)
                {
                    initError = ex;
                }

                RunOnUi(() =>
                {
                    // If the panel is gone or a newer init has superseded this one, nothing will
                    // own this orchestrator, so it is disposed here.
                    if (_isDisposed || initToken.IsCancellationRequested)
                    {
                        newOrchestrator?.Dispose();
                        return;
                    }

                    // On failure any previous orchestrator stays installed and wired. Input is
                    // restored and an error shown only on a first init, because a re-init never
                    // disabled input.
                    if (initError != null || newOrchestrator == null)
                    {
                        RhinoApp.WriteLine("[Rhino Elnerio] Orchestrator init error: " + (initError?.Message ?? "Unknown error"));

                        if (!hadOrchestrator)
                        {
                            _isProcessing = false;
                            SetInputEnabled(true);
                            ShowError("Elnerio initialization failed. Open Settings and verify your account, then retry.");
                        }
                        return;
                    }

                    // Order matters. Unwire must run before Wire, because Wire overwrites the
                    // handler fields and UnwireOrchestratorEvents can only remove the delegates
                    // those fields still hold. The old instance is disposed last, after it can no
                    // longer call into the panel.
                    var previousOrchestrator = _orchestrator;
                    UnwireOrchestratorEvents(previousOrchestrator);
                    _orchestrator = newOrchestrator;
                    // The new orchestrator starts in the panel's current mode with the "direct"
                    // variant, matching the default variant used by HandleUserMessageAsync.
                    _orchestrator.SetConversationMode(_currentMode, "direct");
                    WireOrchestratorEvents(_orchestrator);
                    previousOrchestrator?.Dispose();

                    if (!hadOrchestrator)
                    {
                        _isProcessing = false;
                        SetInputEnabled(true);
                        ShowSystemMessageUi("Elnerio ready.");
                    }
                });
            }, initToken);
        }

        /// <summary>
        /// The rates are treated as cost per million tokens by the turn-cost and session-summary
        /// handlers below.
        /// </summary>
        private static void GetDisplayModelRates(string? modelName, out double inputRate, out double outputRate)
        {
            ModelPricing.GetRates(modelName, out inputRate, out outputRate);
        }

        /// <summary>
        /// Creates one lambda per orchestrator event, keeps each in a field so
        /// UnwireOrchestratorEvents can remove the exact same instance, and subscribes them all at
        /// the end. `_suppressResponseCallbacks` is checked both when the event fires and again
        /// inside the queued UI action, because a cancel can set it between the two.
        /// </summary>
        private void WireOrchestratorEvents(AIOrchestrator orchestrator)
        {
            _onTextDeltaHandler = text =>
            {
                if (_suppressResponseCallbacks)
                    return;

                // The empty-buffer test is done under the same lock as the append. The delta that
                // finds the buffer empty opens the assistant bubble before its text is appended.
                // The buffer is cleared at the start of each request in HandleUserMessageAsync.
                bool isFirstDelta;
                lock (_currentResponse)
                {
                    isFirstDelta = _currentResponse.Length == 0;
                    _currentResponse.Append(text);
                }

                RunOnUi(() =>
                {
                    if (_suppressResponseCallbacks)
                        return;

                    // The native UI does not stream. It prints the whole accumulated
                    // `_currentResponse` once, in the response-complete handler.
                    if (_useNativeUi)
                        return;

                    if (isFirstDelta)
                    {
                        HideThinkingUi();
                        ExecuteJs("startAssistantMessage()");
                    }
                    AppendAssistantText(text);
                });
            };

            _onToolCallStartHandler = (name, desc) =>
            {
                if (_suppressResponseCallbacks)
                    return;

                RunOnUi(() =>
                {
                    if (_suppressResponseCallbacks)
                        return;

                    HideThinkingUi();
                    ShowToolIndicator(name, desc, "running");
                });

                // Each tool start adds a "running" tool record to display history. The completion
                // handler later finds that record by tool name.
                lock (_displayMessagesLock)
                {
                    _displayMessages.Add(new ChatMessage
                    {
                        Role = "tool",
                        Name = name,
                        Text = desc,
                        Status = "running"
                    });
                }
            };

            _onToolCallCompleteHandler = (name, success, summary, hint) =>
            {
                if (_suppressResponseCallbacks)
                    return;

                // In consult mode, a successful GH inspection tool sets a flag. The
                // processing-changed handler reads it when the request ends to suggest a mode
                // switch, and resets it when the next request starts.
                if (_currentMode == "consult" && success && IsGhInspectionTool(name))
                {
                    _consultUsedGhTools = true;
                }

                // This counts every completed tool call, failed or not. Only successful creation
                // or modification tools set the flag that later decides whether a rating prompt
                // appears.
                _currentResponseToolCount++;
                if (success && IsCreationOrModificationTool(name))
                    _currentResponseHadCreationTool = true;

                var status = success ? "done" : "error";
                RunOnUi(() =>
                {
                    if (_suppressResponseCallbacks)
                        return;

                    ShowToolIndicator(name, summary, status, hint);
                });

                // Update the stored tool message status
                lock (_displayMessagesLock)
                {
                    // Searches newest first and updates only the most recent tool record with this
                    // name. If no record matches, display history is left unchanged.
                    for (int i = _displayMessages.Count - 1; i >= 0; i--)
                    {
                        if (_displayMessages[i].Role == "tool" && _displayMessages[i].Name == name)
                        {
                            _displayMessages[i].Status = status;
                            _displayMessages[i].Text = summary;
                            break;
                        }
                    }
                }

                // Record implicit undo signal for telemetry
                if (success && string.Equals(name, "undo", StringComparison.OrdinalIgnoreCase))
                    _orchestrator?.RecordImplicitSignal("undo");
            };

            _onResponseCompleteHandler = () =>
            {
                if (_suppressResponseCallbacks)
                    return;

                // Computed once, before queuing, so the UI action and the later
                // `_awaitingConversationRating` assignment use the same value. A rating is shown
                // only in chat mode, after a creation or modification tool succeeded during this
                // response.
                bool showRating = _currentMode == "chat" && _currentResponseHadCreationTool;
                RunOnUi(() =>
                {
                    if (_suppressResponseCallbacks)
                        return;

                    if (_useNativeUi)
                    {
                        HideThinkingUi();
                        if (_currentResponse.Length > 0)
                            AppendNativeLine("Elnerio: " + _currentResponse.ToString());
                        if (showRating)
                            ShowNativeResponseRating();
                    }
                    else
                    {
                        FinalizeAssistantMessage();
                        if (showRating)
                        {
                            // The JS function gets telemetry opt-in as a literal true or false. A
                            // null config counts as opted out.
                            bool telemetryOn = _config != null && _config.TelemetryOptIn;
                            ExecuteJs("showResponseRating(" + (telemetryOn ? "true" : "false") + ")");
                        }
                    }
                });

                // Only responses with text are stored, saved and allowed to arm the rating window.
                // A response made only of tool calls leaves `_awaitingConversationRating` and the
                // completion time unchanged.
                if (_currentResponse.Length > 0)
                {
                    lock (_displayMessagesLock)
                    {
                        _displayMessages.Add(new ChatMessage
                        {
                            Role = "assistant",
                            Text = _currentResponse.ToString()
                        });

                        // Keep display history bounded
                        if (_displayMessages.Count > MaxDisplayMessages)
                        {
                            // The oldest entries are dropped from the front. For example, if the
                            // list is three over MaxDisplayMessages, RemoveRange(0, 3) drops the
                            // three oldest messages.
                            _displayMessages.RemoveRange(0, _displayMessages.Count - MaxDisplayMessages);
                        }
                    }
                    SaveCurrentChat();
                    // The completion time starts the three-minute window in which the next send
                    // counts as a "rephrase" implicit signal, both in RouteAndSendUserMessageAsync
                    // and in HandleUserMessageAsync.
                    _awaitingConversationRating = showRating;
                    _lastConversationCompletedUtc = DateTime.UtcNow;
                }
            };

            _onErrorHandler = error =>
            {
                // While responses are suppressed after a cancel, every error is dropped, including
                // the "Request cancelled." message. Nothing is shown or stored.
                if (_suppressResponseCallbacks && string.Equals(error, "Request cancelled.", StringComparison.OrdinalIgnoreCase))
                    return;

                if (_suppressResponseCallbacks)
                    return;

                RunOnUi(() =>
                {
                    if (_suppressResponseCallbacks)
                        return;

                    HideThinkingUi();
                    ShowError(error);
                });

                // Errors are kept in display history as "error" records and the chat is saved, the
                // same way assistant replies are.
                lock (_displayMessagesLock)
                {
                    _displayMessages.Add(new ChatMessage
                    {
                        Role = "error",
                        Text = error
                    });
                }
                SaveCurrentChat();
            };

            // Unlike the response handlers, the image, context, plan and watch handlers do not
            // check `_suppressResponseCallbacks`, so they still reach the UI during a
            // cancellation.
            _onImageCapturedHandler = base64 =>
            {
                RunOnUi(() =>
                {
                    ShowImage(base64);
                });
            };

            _onContextInjectedHandler = summary =>
            {
                RunOnUi(() =>
                {
                    // JsonEncode turns the summary into a quoted, escaped JS string literal, so
                    // any text arrives as one argument to the page function.
                    ExecuteJs("showContextBar(" + JsonEncode(summary) + ")");
                });
            };

            _onPlanDetectedHandler = planText =>
            {
                RunOnUi(() =>
                {
                    ShowPlanApprovalUi(planText);
                });
            };

            _onWatchActivityHandler = summary =>
            {
                RunOnUi(() =>
                {
                    ExecuteJs("showWatchActivity(" + JsonEncode(summary) + ")");
                });
            };

            // When processing ends after a cancellation was requested, both flags are reset. Until
            // then, streamed output from the cancelled request is ignored by the other handlers.
            _onProcessingChangedHandler = processing =>
            {
                if (!processing && _awaitingCancellation)
                {
                    _awaitingCancellation = false;
                    _suppressResponseCallbacks = false;
                }

                // Reset at the start of each request, so the consult-mode switch suggestion
                // reflects only the tools used in this request.
                if (processing)
                {
                    _consultUsedGhTools = false;
                }

                // Set directly rather than on the UI thread, so the `_isProcessing` guard in
                // HandleUserMessageAsync sees the change at once.
                _isProcessing = processing;

                RunOnUi(() =>
                {
                    SetInputEnabled(!processing);
                    if (!processing && !_useNativeUi)
                        ExecuteJs("dismissPlanApproval()");
                    if (!processing)
                    {
                        HideThinkingUi();
                        UpdateNativeStopButtonText(null);

                        if (_currentMode == "consult" && _consultUsedGhTools)
                        {
                            ShowModeSwitchSuggestionUi();
                        }
                    }
                });
            };

            // Shows turn progress on the native stop button, for example "Stop (2/8)". The
            // processing-changed handler resets the button text when the request ends.
            _onTurnProgressHandler = (current, max) =>
            {
                RunOnUi(() =>
                {
                    UpdateNativeStopButtonText($"Stop ({current}/{max})");
                });
            };

            // The native UI computes the cost here. With illustrative rates of 3 (input) and 15
            // (output) per million tokens, 10,000 input and 2,000 output tokens give 0.03 + 0.03 =
            // 0.06, shown as "$0.0600". That amount is also added to `_sessionCostUsd`. The
            // WebView path passes raw token counts to showTurnCost instead, substituting "haiku"
            // when the model name is null.
            _onTurnCostHandler = (turn, maxTurns, inputTokens, outputTokens, modelName) =>
            {
                RunOnUi(() =>
                {
                    if (_useNativeUi)
                    {
                        GetDisplayModelRates(modelName, out var inputRate, out var outputRate);
                        double turnCost = (inputTokens * inputRate / 1_000_000) + (outputTokens * outputRate / 1_000_000);
                        _sessionCostUsd += turnCost;
                        AppendNativeLine($"[Turn {turn}/{maxTurns} | ${turnCost:F4} (session: ${_sessionCostUsd:F4})]");
                    }
                    else
                    {
                        ExecuteJs($"showTurnCost({turn},{maxTurns},{inputTokens},{outputTokens},'{modelName ?? "haiku"}')");
                    }
                });
            };

            _onContextBudgetUpdateHandler = (usedTokens, maxTokens) =>
            {
                RunOnUi(() =>
                {
                    if (_useNativeUi)
                        return;
                    ExecuteJs($"updateContextBar({usedTokens},{maxTokens})");
                });
            };

            // Uses the same per-million formula as the turn handler, applied to session totals.
            // The "#,0" format adds group separators from the current culture, so 1234567 prints
            // as "1,234,567" in an English culture.
            _onSessionCostSummaryHandler = (totalInput, totalOutput, turns, modelName) =>
            {
                RunOnUi(() =>
                {
                    GetDisplayModelRates(modelName, out var inputRate, out var outputRate);
                    double totalCost = (totalInput * inputRate / 1_000_000) + (totalOutput * outputRate / 1_000_000);
                    string summary = $"Session: {turns} turns | ${totalCost:F4} | {totalInput:#,0} in / {totalOutput:#,0} out";
                    if (_useNativeUi)
                    {
                        AppendNativeLine("[" + summary + "]");
                    }
                    else
                    {
                        ExecuteJs("showSystemMessage(" + JsonEncode(summary) + ")");
                    }
                });
            };

            // Subscription happens only after every handler field is assigned, so
            // UnwireOrchestratorEvents can later remove all of them.
            orchestrator.OnTextDelta += _onTextDeltaHandler;
            orchestrator.OnToolCallStart += _onToolCallStartHandler;
            orchestrator.OnToolCallComplete += _onToolCallCompleteHandler;
            orchestrator.OnResponseComplete += _onResponseCompleteHandler;
            orchestrator.OnError += _onErrorHandler;
            orchestrator.OnImageCaptured += _onImageCapturedHandler;
            orchestrator.OnContextInjected += _onContextInjectedHandler;
            orchestrator.OnPlanDetected += _onPlanDetectedHandler;
            orchestrator.OnWatchActivity += _onWatchActivityHandler;
            orchestrator.OnProcessingChanged += _onProcessingChangedHandler;
            orchestrator.OnTurnProgress += _onTurnProgressHandler;
            orchestrator.OnTurnCost += _onTurnCostHandler;
            orchestrator.OnContextBudgetUpdate += _onContextBudgetUpdateHandler;
            orchestrator.OnSessionCostSummary += _onSessionCostSummaryHandler;
        }

        /// <summary>
        /// Removes each stored delegate from the given orchestrator. Null fields, which exist
        /// before the first wiring, are skipped. A null orchestrator is a no-op.
        /// </summary>
        private void UnwireOrchestratorEvents(AIOrchestrator? orchestrator)
        {
            if (orchestrator == null)
                return;

            if (_onTextDeltaHandler != null)
                orchestrator.OnTextDelta -= _onTextDeltaHandler;
            if (_onToolCallStartHandler != null)
                orchestrator.OnToolCallStart -= _onToolCallStartHandler;
            if (_onToolCallCompleteHandler != null)
                orchestrator.OnToolCallComplete -= _onToolCallCompleteHandler;
            if (_onResponseCompleteHandler != null)
                orchestrator.OnResponseComplete -= _onResponseCompleteHandler;
            if (_onErrorHandler != null)
                orchestrator.OnError -= _onErrorHandler;
            if (_onImageCapturedHandler != null)
                orchestrator.OnImageCaptured -= _onImageCapturedHandler;
            if (_onContextInjectedHandler != null)
                orchestrator.OnContextInjected -= _onContextInjectedHandler;
            if (_onPlanDetectedHandler != null)
                orchestrator.OnPlanDetected -= _onPlanDetectedHandler;
            if (_onWatchActivityHandler != null)
                orchestrator.OnWatchActivity -= _onWatchActivityHandler;
            if (_onProcessingChangedHandler != null)
                orchestrator.OnProcessingChanged -= _onProcessingChangedHandler;
            if (_onTurnProgressHandler != null)
                orchestrator.OnTurnProgress -= _onTurnProgressHandler;
            if (_onTurnCostHandler != null)
                orchestrator.OnTurnCost -= _onTurnCostHandler;
            if (_onContextBudgetUpdateHandler != null)
                orchestrator.OnContextBudgetUpdate -= _onContextBudgetUpdateHandler;
            if (_onSessionCostSummaryHandler != null)
                orchestrator.OnSessionCostSummary -= _onSessionCostSummaryHandler;
        }

        /// <summary>
        /// Appends a timestamped line to webview_debug.log in a RhinoElnerio folder under the
        /// roaming application-data directory. Once the file exceeds 500,000 bytes it is deleted
        /// before writing, so the log starts over. Every exception is swallowed, so logging never
        /// throws into its caller.
        /// </summary>
        private static void DebugLog(string msg)
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RhinoElnerio");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var logPath = Path.Combine(dir, "webview_debug.log");
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 500_000) File.Delete(logPath);
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>True when the configured chat theme is a "light-family" theme.
        /// </summary>
        private bool IsLightThemeConfigured()
            => RhinoElnerio.AI.ChatThemes.IsLight(GetThemeKey());

        /// <summary>
        /// A null config passes a null theme name to ChatThemes.Normalize. IsLightThemeConfigured
        /// and ApplyConfiguredTheme both use the normalized key.
        /// </summary>
        private string GetThemeKey() => RhinoElnerio.AI.ChatThemes.Normalize(_config?.ChatTheme);

        /// <summary>Paint the panel's native background + push the theme into whichever UI is active.
        /// The native UI takes it via SetNativeTheme; the WebView UI takes it via JS.
        /// </summary>
        private void ApplyConfiguredTheme()
        {
            var key = GetThemeKey();
            // The panel background is painted in both branches, before the theme is handed to the
            // native UI or the page.
            BackgroundColor = ThemePanelColor(key);
            if (_useNativeUi)
            {
                SetNativeTheme(key);
                return;
            }
            // The guard makes the call a no-op on a page that does not define window.setTheme.
            ExecuteJs($"if (window.setTheme) window.setTheme({JsonEncode(key)});");
        }

        private static string JsonEncode(string text)
        {
            return JsonConvert.SerializeObject(text);
        }

        /// <summary>
        /// A name counts as creating or modifying when it starts with "add_" or matches the list
        /// below; both checks ignore case. For example, "Add_Box" and "MOVE_OBJECT" return true,
        /// while "get_layers" and null return false. The result decides whether a rating prompt
        /// follows the response.
        /// </summary>
        private static bool IsCreationOrModificationTool(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            if (name.StartsWith("add_", StringComparison.OrdinalIgnoreCase))
                return true;

            switch (name.ToLowerInvariant())
            {
                case "extrude_curve":
                case "boolean_union":
                case "chamfer_edges":
                case "mirror_object":
                case "rotate_object":
                case "delete_object":
                case "revolve":
                case "explode":
                case "loft_curves":
                case "copy_object":
                case "move_object":
                case "sweep1":
                case "pipe":
                case "join":
                case "boolean_difference":
                case "boolean_intersection":
                case "fillet_edges":
                case "scale_object":
                case "execute_plan":
                case "execute_tool":
                case "shell":
                case "cap_planar_holes":
                case "execute_python":
                case "run_rhino_command":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Queues the action asynchronously on the Eto UI thread. Disposal is checked both when
        /// queuing and when the action runs, because the panel can be disposed in between. If there
        /// is no Application instance, the action is silently dropped.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (_isDisposed)
                return;

            Application.Instance?.AsyncInvoke(() =>
            {
                if (_isDisposed)
                    return;
                action();
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The thinking indicator is hidden while the page still exists, before
                // `_isDisposed` is set (which makes queued UI work a no-op).
                if (_uiReady && !_useNativeUi)
                    ExecuteJs("hideThinking()");

                // Stop loading icon animation before teardown.
                _loadingIconActive = false;
                _loadingIconMoving = false;

                // Set early, so any RunOnUi work queued by handlers during the rest of teardown
                // does nothing.
                _isDisposed = true;
                // The static `s_active` is cleared only if it still points to this panel, so a
                // newer panel's registration is not erased.
                if (ReferenceEquals(s_active, this))
                    s_active = null;
                DisposeShell();
                try { _settingsDialog?.Close(); } catch { }
                _settingsDialog = null;
                _isSettingsDialogOpen = false;

                // The chat is saved before the active request and orchestrator are cancelled and
                // disposed.
                SaveCurrentChat();

                _cts?.Cancel();
                _orchestratorInitCts?.Cancel();
                _orchestratorInitCts?.Dispose();
                _watchdogTimer?.Dispose();
                _loadingIconTimer?.Stop();
                _loadingIconTimer?.Dispose();
                _panelResizeTimer?.Dispose();
                _webViewRepaintTimer?.Dispose();
                if (_chromeResizeHandler != null)
                {
                    SizeChanged -= _chromeResizeHandler;
                    _chromeResizeHandler = null;
                }
                _chromeResizeTimer?.Dispose();
                _chromeResizeTimer = null;
                UninstallForegroundHook();
                StopEscapePoller();
                // The orchestrator is unwired before it is disposed, so nothing it raises during
                // disposal reaches this panel.
                UnwireOrchestratorEvents(_orchestrator);
                _orchestrator?.Dispose();
                _writeBehindQueue?.Dispose();
                _ghClient?.Dispose();
                _telemetryClient?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void HandleBridgeMessage(string url)
        {
            // Parse rhinoaurox://action/data
            var parts = url.Replace("rhinoaurox://", "").TrimEnd('/').Split(new[] { '/' }, 2);
            var action = parts[0];
            var data = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]).TrimEnd('/') : "";

            switch (action)
            {
                // The page has loaded. The watchdog and crash guard file are cleared, JS queued
                // before now is flushed, and then the page is brought in line with the panel's
                // state: mode, GH sub-mode, model, shell, theme, safe mode, access mode and
                // toolbar.
                case "ready":
                    _uiReady = true;
                    _watchdogTimer?.Dispose();
                    _watchdogTimer = null;
                    DebugLog("Ready signal received -- clearing crash guard");
                    try { if (!string.IsNullOrEmpty(_guardPath)) File.Delete(_guardPath); } catch { }
                    FlushPendingJs();
                    try { _webView?.Focus(); } catch { }
                    if (_configLoadFailed)
                        ExecuteJs("showSystemMessage('Settings were reset due to a config error. You may need to re-enter your API key in Settings.')");
                    // Mode and GH sub-mode are pushed only when they differ from "chat" and
                    // "visual".
                    if (_currentMode != "chat")
                        ExecuteJs($"setMode('{_currentMode}')");
                    if (_ghSubMode != "visual")
                        ExecuteJs($"setGhSubMode('{_ghSubMode}')");
                    SyncModelSelectorUi();
                    RefreshShellUi();
                    ApplyConfiguredTheme();
                    if (_config != null && !_config.ScriptExecutionEnabled)
                        ExecuteJs("setSafeMode(true)");
                    RefreshAccessModeIndicator();
                    RefreshAdminToolbarStateUi();
                    break;

                case "send":
                    // The send pipeline runs in this order: the MCP feedback shortcut, the
                    // Grasshopper check for GH mode, the MCP relay, and finally normal routing.
                    // The routing task is started without being awaited.
                    if (!TryHandleMcpFeedbackShortcut(data))
                    {
                        if (!EnsureGrasshopperOpenForCurrentMode())
                            break;
                        if (TryHandleMcpRelaySend(data))
                            break;
                        _ = RouteAndSendUserMessageAsync(data);
                    }
                    break;

                case "clear":
                    // Clearing while a rating is pending records an "abandon" signal. The current
                    // chat is saved before `_activeChatId` is dropped, so the old conversation is
                    // stored first.
                    if (_awaitingConversationRating)
                        _orchestrator?.RecordImplicitSignal("abandon");
                    _awaitingConversationRating = false;
                    if (_useNativeUi)
                        HideNativeResponseRating();
                    SaveCurrentChat();
                    _activeChatId = null;
                    _chatGeneration++;
                    _orchestrator?.ClearHistory();
                    lock (_displayMessagesLock)
                    {
                        _displayMessages.Clear();
                    }
                    ClearGHDefinitionState();
                    ClearChatUi();
                    break;

                case "settings":
                    ShowSettings();
                    break;

                case "stop":
                    CancelActiveRequest("Request stopped.");
                    break;

                case "learn":
                    if (_useNativeUi)
                    {
                        ShowSystemMessageUi("Learn panel is only available in full UI mode.");
                        break;
                    }
                    ShowLearnPanel();
                    break;

                case "deletelesson":
                    DeleteLesson(data);
                    break;

                case "history":
                    if (_useNativeUi)
                    {
                        ShowSystemMessageUi("History panel is only available in full UI mode.");
                        break;
                    }
                    ShowHistory();
                    break;

                case "loadchat":
                    LoadChat(data);
                    break;

                case "deletechat":
                    DeleteChat(data);
                    break;

                case "approve":
                    ResolvePlanDecision(PlanApprovalDialog.Choice.Approve, null);
                    break;

                case "modify":
                    ResolvePlanDecision(PlanApprovalDialog.Choice.Modify, data);
                    break;

                case "cancelplan":
                    ResolvePlanDecision(PlanApprovalDialog.Choice.Cancel, null);
                    break;

                case "mcp":
                    if (_config != null && _config.AdvancedToolsEnabled)
                        ToggleMcpFromToolbar();
                    else
                        ShowSystemMessageUi("Advanced tools are disabled. Enable them in Settings.");
                    break;

                case "configure-claude-desktop":
                    ConfigureDesktopApp("claude-desktop");
                    break;
                case "configure-claude-code":
                    ConfigureDesktopApp("claude-code");
                    break;
                case "configure-codex":
                    ConfigureDesktopApp("codex");
                    break;
                case "setaccessmode":
                    SetAccessModeFromPanel(data);
                    break;
                case "setcliagent":
                    SetCliAgentFromPanel(data);
                    break;
                case "local-mcp-retry":
                    StartDesktopServer();
                    break;
                case "setbyokprovider":
                    SetByokProviderFromPanel(data);
                    break;
                case "desktop-start":
                case "mcp-start":
                    StartDesktopServer();
                    break;
                case "mcp-stop":
                case "desktop-stop":
                    StopDesktopServer();
                    break;
                case "copy-mcp-settings":
                    CopyMcpConnectionSettings();
                    break;
                case "shell-recheck":
                    RecheckShell();
                    break;
                case "watch":
                    if (_config != null && _config.AdvancedToolsEnabled)
                        ToggleWatchFromToolbar();
                    else
                        ShowSystemMessageUi("Advanced tools are disabled. Enable them in Settings.");
                    break;

                case "setmodel":
                    ApplyModelChoice(data);
                    break;

                case "setmode":
                    if (!string.IsNullOrEmpty(data))
                        SetMode(data);
                    break;

                case "setghsubmode":
                    if (!string.IsNullOrEmpty(data))
                        SetGhSubModeFromUi(data);
                    break;

                // Capture viewport for attach-as-image
                case "capture-attach":
                    CaptureViewportForAttach();
                    break;
                case "clear-vp-attach":
                    _pendingViewportImage = null;
                    _pendingViewportMetadata = null;
                    break;

                // Get available blocks for the GH Blocks panel
                case "get-blocks":
                    PopulateBlocksPanel();
                    break;

                // Toggle between Rhino and GH modes
                case "togglemode":
                    ToggleGhMode();
                    break;

                // Detailed MCP feedback with structured rating + optional comment
                // stars|reason|comment (comment may be empty)
                case "rate-detailed":
                    // The data is "stars|reason|comment", split into at most three parts, so a '|'
                    // inside the comment stays in the comment. For example, "2||great" gives
                    // rating 2, an empty reason and comment "great". A non-numeric star value does
                    // nothing.
                    var rateParts = (data ?? "").Split(new[] { '|' }, 3);
                    if (rateParts.Length >= 1 && int.TryParse(rateParts[0], out var detailedRating))
                    {
                        var reason = rateParts.Length > 1 ? rateParts[1] : "";
                        var comment = rateParts.Length > 2 ? rateParts[2] : "";
                        // A pending MCP conversation ID takes priority. The rating goes through a
                        // one-off TelemetryClient (only when opted in), the ID is cleared whether
                        // or not the submit succeeds, and the orchestrator feedback path is
                        // skipped.
                        if (!string.IsNullOrEmpty(_pendingMcpFeedbackConversationId))
                        {
                            try
                            {
                                if (_config != null && _config.TelemetryOptIn)
                                {
                                    using var feedbackClient = new TelemetryClient(_config);
                                    feedbackClient.SubmitConversationRating(
                                        _pendingMcpFeedbackConversationId,
                                        detailedRating,
                                        string.IsNullOrEmpty(reason)
                                            ? (detailedRating == 2 ? "mcp_good" : detailedRating == 0 ? "mcp_bad" : "mcp_ok")
                                            : reason,
                                        string.IsNullOrWhiteSpace(comment) ? null : comment,
                                        new List<string> { "mcp_chat_ui_rating" });
                                    ExecuteJs("showToast('MCP feedback recorded. Thanks!')");
                                }
                                else
                                {
                                    ExecuteJs("showToast('Thanks! Enable telemetry in Settings to share feedback.')");
                                }
                            }
                            catch { }
                            _pendingMcpFeedbackConversationId = null;
                            break;
                        }

                        // Without a pending MCP ID, the feedback goes to the orchestrator and the
                        // rating window is closed.
                        _orchestrator?.SubmitConversationFeedback(detailedRating, reason, comment);
                        _awaitingConversationRating = false;
                        ExecuteJs(_config != null && _config.TelemetryOptIn
                            ? "showToast('Feedback saved. Thanks!')"
                            : "showToast('Thanks! Enable telemetry in Settings to share feedback.')");
                    }
                    break;

                case "ratescript":
                    // The shared telemetry client is created on first use. The thank-you toast is
                    // shown even when the data is not a number.
                    if (int.TryParse(data, out var rating))
                    {
                        if (_telemetryClient == null) _telemetryClient = new TelemetryClient(_config);
                        _telemetryClient.SubmitRating(rating);
                    }
                    ExecuteJs(_config != null && _config.TelemetryOptIn
                        ? "showToast('Thanks for your feedback!')"
                        : "showToast('Thanks! Enable telemetry in Settings to share feedback.')");
                    break;

                case "solvegh":
                    SolveGHDefinition();
                    break;

                case "copygh":
                    // Copies `_lastGHDefinition` to the clipboard as indented JSON. Nothing
                    // happens when it is null, and clipboard or serialization errors are
                    // swallowed.
                    try { if (_lastGHDefinition != null) { var cb = new Clipboard(); cb.Text = Newtonsoft.Json.JsonConvert.SerializeObject(_lastGHDefinition, Newtonsoft.Json.Formatting.Indented); ExecuteJs("showToast('Definition JSON copied to clipboard')"); } } catch { }
                    break;
            }
        }

        /// <summary>
        /// Only GH mode is checked; other modes pass. ActiveCanvas is read by reflection, and a
        /// null canvas, a missing property or any exception all count as Grasshopper not being
        /// open.
        /// </summary>
        private bool EnsureGrasshopperOpenForCurrentMode()
        {
            if (_currentMode != "gh")
                return true;

            var grasshopperOpen = false;
            try
            {
                grasshopperOpen = typeof(Instances).GetProperty("ActiveCanvas")?.GetValue(null) != null;
            }
            catch
            {
            }

            if (!grasshopperOpen)
            {
                ShowError("Grasshopper is not open. Run the _Grasshopper command in Rhino first, then retry.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the shell state and the Local CLI MCP requirement, records a possible "rephrase"
        /// signal, and prefixes the mode handoff. It then routes the message to the GH handler or
        /// to a chat turn.
        /// </summary>
        private async Task RouteAndSendUserMessageAsync(string data)
        {
            if (CurrentShellMode() == ShellModeChoose)
            {
                ShowSystemMessageUi("Choose BYOK or Local CLI to chat in Elnerio.");
                RefreshShellUi();
                return;
            }

            // For agent CLI or Codex mode it first tries to auto-start MCP. The message is then
            // refused unless the plugin reports a running server with a known port.
            if (_config.IsAgentCliMode || _config.IsCodexMode)
            {
                EnsureLocalModeMcpAutoStarted(false);
                var plugin = RhinoElnerioPlugin.Instance;
                if (plugin == null || !plugin.IsMcpServerRunning || !plugin.ActiveMcpPort.HasValue)
                {
                    HideThinkingUi();
                    ShowSystemMessageUi("MCP is off for this Rhino window. Click Start MCP before sending a Local CLI request.");
                    RefreshShellUi();
                    return;
                }
            }

            if (_awaitingConversationRating)
            {
                // A send within three minutes of a response that armed the rating records
                // "rephrase" and disarms it. After three minutes the flag is left for
                // HandleUserMessageAsync to clear.
                if ((DateTime.UtcNow - _lastConversationCompletedUtc).TotalMinutes <= 3)
                {
                    _orchestrator?.RecordImplicitSignal("rephrase");
                    _awaitingConversationRating = false;
                }
            }

            // Prefix the user's typed message with the mode handoff body.
            var effectiveData = InjectModeHandoff(data);

            // `byokMode` is true only when none of the BYOK, agent CLI or Codex modes is active.
            // GH messages then go to HandleGHModeMessageAsync; otherwise they become a chat turn
            // with a GH prefix.
            var byokMode = !(_config.IsByokMode || _config.IsAgentCliMode || _config.IsCodexMode);
            if (_currentMode == "gh" && byokMode)
            {
                await HandleGHModeMessageAsync(effectiveData);
            }
            else if (_currentMode == "gh" && !byokMode)
            {
                // BYOK/CLI on Grasshopper: scripted strategy in Scripted sub-mode or for algorithmic requests.
                var useScriptedHint = _ghSubMode == "scripted" || IsAlgorithmicGhPrompt(effectiveData);
                // The scripted strategy applies in the "scripted" sub-mode or when the prompt
                // looks algorithmic. The notice appears only when the strategy was chosen from the
                // prompt rather than from the sub-mode.
                if (useScriptedHint && _ghSubMode != "scripted")
                    ShowSystemMessageUi("Using scripted strategy (algorithmic request).");
                // A blank message gets no prefix, so it stays blank and HandleUserMessageAsync
                // still rejects it.
                var ghPrefix = string.IsNullOrWhiteSpace(effectiveData) ? "" : useScriptedHint ? ByokGhScriptedPrefix : ByokGhModePrefix;
                await HandleUserMessageAsync(ghPrefix + effectiveData, "gh", useScriptedHint ? "gh_scripted_via_chat" : "gh_via_chat");
            }
            else
            {
                // All other modes -> chat turn
                await HandleUserMessageAsync(effectiveData, _currentMode == "consult" ? "consult" : "chat", "direct");
            }
        }

        /// <summary>
        /// Runs the guards in order: blank input or a busy request, CanStartNewRequest, quick
        /// replies, a missing orchestrator, config validation and the Local CLI runtime. Only then
        /// does it record the message, lock input and stream the request through the orchestrator.
        /// </summary>
        private async Task HandleUserMessageAsync(string message, string? traceMode = null, string modeVariant = "direct")
        {
            if (string.IsNullOrWhiteSpace(message) || _isProcessing)
                return;

            if (!CanStartNewRequest())
                return;

            // Strip all mode prefixes before displaying
            var displayText = StripModePrefix(message);

            // A quick reply is answered locally without the orchestrator. It never sets
            // `_isProcessing` and does not touch the rating state.
            var quickReply = TryGetQuickReply(message);
            if (quickReply != null)
            {
                ShowUserMessageUi(displayText);
                ShowAssistantMessageUi(quickReply);
                lock (_displayMessagesLock)
                {
                    _displayMessages.Add(new ChatMessage { Role = "user", Text = displayText });
                    _displayMessages.Add(new ChatMessage { Role = "assistant", Text = quickReply });
                }
                SaveCurrentChat();
                return;
            }

            if (_orchestrator == null)
            {
                // An init task that is still running means "still starting". A finished task with
                // no orchestrator means init failed.
                if (_orchestratorInitTask != null && !_orchestratorInitTask.IsCompleted)
                    ShowSystemMessageUi("Elnerio is still starting. Please retry in a moment.");
                else
                    ShowError("Elnerio failed to initialize. Check Rhino command line for errors, then restart Rhino.");
                return;
            }

            if (_config != null)
            {
                // Validate returns a problem description, or null when the config is usable.
                string configIssue = _config.Validate();
                if (configIssue != null)
                {
                    ShowError($"{configIssue} Open Settings to fix this.");
                    return;
                }
            }

            if (_config?.IsAgentCliMode == true && !SettingsDialog.EnsureLocalCliRuntimeFor(this))
                return;

            // This repeats the three-minute "rephrase" check for callers that bypass
            // RouteAndSendUserMessageAsync. The flag is then cleared whatever the elapsed time.
            if (_awaitingConversationRating)
            {
                if ((DateTime.UtcNow - _lastConversationCompletedUtc).TotalMinutes <= 3)
                    _orchestrator.RecordImplicitSignal("rephrase");
            }
            _awaitingConversationRating = false;
            if (_useNativeUi)
                RunOnUi(() => HideNativeResponseRating());
            if (_useNativeUi)
                RunOnUi(() => HideNativeSuggestions());

            // The user message is recorded and saved before the request starts, so it stays in
            // history even if the request fails.
            lock (_displayMessagesLock)
            {
                _displayMessages.Add(new ChatMessage { Role = "user", Text = displayText });
            }
            SaveCurrentChat();
            ShowUserMessageUi(displayText);
            ShowThinkingUi();

            // Set before the first await, so a second send arriving during this request is
            // rejected by the guard at the top. The processing-changed handler resets it when the
            // orchestrator finishes.
            _isProcessing = true;
            SetInputEnabled(false);

            // Keep keyboard focus on the native input after send.
            if (_useNativeUi)
                _nativeInput?.Focus();

            // Resets the per-response state that the delta, tool and completion handlers build up.
            // The empty buffer is what makes the next delta open a new assistant bubble.
            _currentResponse.Clear();
            _currentResponseToolCount = 0;
            _currentResponseHadCreationTool = false;

            // If the user captured a viewport image, send it with the next prompt
            if (_pendingViewportImage != null)
            {
                // A captured viewport image is handed over once and then cleared, so it goes with
                // this prompt only.
                _orchestrator.SetPendingUserImage(_pendingViewportImage, _pendingViewportMetadata);
                _pendingViewportImage = null;
                _pendingViewportMetadata = null;
            }

            var token = BeginRequestCancellationToken();
            // With no trace mode given, GH and consult keep their own names and every other mode
            // becomes "chat". For example, a null traceMode in consult mode gives "consult".
            var effectiveMode = string.IsNullOrWhiteSpace(traceMode)
                ? (_currentMode == "gh" || _currentMode == "consult" ? _currentMode : "chat")
                : traceMode!;
            await _orchestrator.SendMessageAsync(message, token, effectiveMode, modeVariant);
        }
    }
}
