/*
 * Runs the chat panel's Grasshopper mode and its access-mode and app-setup controls. A prompt goes
 * through HandleGHModeMessageAsync. It collects a scene summary and context hints, asks the
 * Grasshopper client for a definition, validates it and passes it to SolveGHDefinition, which
 * builds it on the canvas on Rhino's UI thread. If a build fails or shows problems, one repair
 * round runs through AttemptGHRepairAsync, limited by _ghRepairAttempted, and its result is solved
 * again. The remaining methods change auth mode, CLI agent, BYOK provider and MCP server state in
 * the shared config. A background setup check fills _appSetupCache and _cliPathCache, which the
 * panel-side lookups only read.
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
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        /// <summary>
        /// Handles one Grasshopper prompt from start to finish. The guard returns leave all state
        /// untouched. Once past them, the finally block always clears _isProcessing and re-enables
        /// input, whichever way the request ends.
        /// </summary>
        private async Task HandleGHModeMessageAsync(string prompt)
        {
            // Blank prompts, a request already in progress, or a refusal from CanStartNewRequest
            // drop the prompt before anything is recorded or shown.
            if (string.IsNullOrWhiteSpace(prompt)) return;
            if (_isProcessing) return;
            if (!CanStartNewRequest()) return;

            if (_config != null)
            {
                // Validate returns a message when the configuration is unusable and null when it
                // is fine; a null _config skips validation altogether.
                string? validationError = _config.Validate();
                if (validationError != null)
                {
                    ShowError(validationError + " Open Settings to fix this.");
                    return;
                }
            }
            // The token is passed into GenerateDefinitionAsync. Cancellation surfaces as
            // OperationCanceledException, which only hides the thinking indicator and shows no
            // error.
            CancellationToken cancellationToken = BeginRequestCancellationToken();

            _isProcessing = true;
            SetInputEnabled(false);
            // The prompt is kept for telemetry and for the repair prompt. Resetting the flag gives
            // each new prompt its own single automatic repair attempt.
            _lastGHPrompt = prompt;
            _ghRepairAttempted = false;
            // Scripted when the sub-mode is scripted, else scripted when IsAlgorithmicGhPrompt
            // matches, else null. The value goes to the client as-is and picks the telemetry
            // variant: "hosted_gh_scripted" only for "scripted".
            _lastGhStrategy = _ghSubMode == "scripted" ? "scripted" : IsAlgorithmicGhPrompt(prompt) ? "scripted" : null;
            if (_lastGhStrategy == "scripted" && _ghSubMode != "scripted")
            {
                ShowSystemMessageUi("Using scripted strategy (algorithmic request).");
            }

            // Taken under the lock because ModeSwitchReasons and other code read this list from
            // other paths.
            lock (_displayMessagesLock)
            {
                _displayMessages.Add(new ChatMessage { Role = "user", Text = prompt });
            }
            // JsonEncode yields a complete string literal, so quotes and newlines in the prompt
            // stay inside the single argument of addUserMessage.
            string addUserJs = "addUserMessage(" + JsonEncode(prompt) + ")";
            ExecuteJs(addUserJs);

            ShowThinkingUi();
            // The first progress message appears at once; the timer below steps through the rest.
            UpdateThinkingLabel(_ghProgressMessages[0]);

            int progressIndex = 1;
            // Message k appears after the sum of the first k delays: message 1 at 5 s, 2 at 12 s,
            // 3 at 20 s, 4 at 30 s, 5 at 45 s, 6 at 60 s, 7 at 90 s. Later messages come 15 s
            // apart. The timer goes idle after the last message.
            int[] progressDelays = { 5000, 7000, 8000, 10000, 15000, 15000, 30000 };
            Timer? progressTimer = null;
            // This is a one-shot timer that reschedules itself from its callback, so each step can
            // have its own delay. progressTimer is assigned long before the first 5 s tick. The
            // catch covers the finally block disposing the timer while a callback is still
            // running.
            progressTimer = new Timer(_ =>
            {
                if (progressIndex < _ghProgressMessages.Length)
                {
                    // The message is copied into a local before the index advances, so the queued
                    // UI closure shows the message chosen here.
                    string msg = _ghProgressMessages[progressIndex];
                    RunOnUi(() => UpdateThinkingLabel(msg));
                    int delay = progressIndex < progressDelays.Length ? progressDelays[progressIndex] : 15000;
                    progressIndex++;
                    try { progressTimer?.Change(delay, Timeout.Infinite); }
                    catch (ObjectDisposedException) { }
                }
            }, null, progressDelays[0], Timeout.Infinite);

            try
            {
                // The client is created lazily from _config on first use and kept for later
                // prompts and repairs.
                if (_ghClient == null)
                {
                    _ghClient = new AIGrasshopperClient(_config);
                }

                string ghModel = "8";
                string? rhinoScene = null;
                try
                {
                    // Asks the same command dispatcher for get_scene_info. A parse error, a false
                    // success or a missing result leaves rhinoScene null, and generation goes
                    // ahead without a scene summary.
                    string sceneJson = CommandHandler.Handle(
                        JsonConvert.SerializeObject(new { command = "get_scene_info", @params = new { } }),
                        "direct", false);
                    JObject sceneResp = JObject.Parse(sceneJson);
                    if ((sceneResp["success"]?.Value<bool>() ?? false) && sceneResp["result"] is JObject sceneResult)
                    {
                        JArray objects = sceneResult["objects"] as JArray ?? new JArray();
                        // Missing units default to Millimeters. mm_scale is whatever
                        // AIContext.GetMmScaleForUnits returns for that name, so 3 objects in
                        // Meters read "[Scene: 3 objects, units=Meters, mm_scale=…]".
                        string units = sceneResult["units"]?.ToString() ?? "Millimeters";
                        double scale = AIContext.GetMmScaleForUnits(units);
                        rhinoScene = objects.Count == 0
                            ? $"[Scene: empty document, units={units}, mm_scale={scale}]"
                            : $"[Scene: {objects.Count} objects, units={units}, mm_scale={scale}]";
                    }
                }
                catch { }

                // The last stored definition is sent as context, so follow-up prompts build on it.
                // It is null only before any definition has passed validation.
                var prev = _lastGHDefinition != null ? new
                {
                    components = _lastGHDefinition.Components,
                    connections = _lastGHDefinition.Connections,
                    values = _lastGHDefinition.Values
                } : null;

                string? gHints = null;
                // Hints are optional: a missing orchestrator or any exception from it passes null.
                try { gHints = _orchestrator?.BuildGhContextHints(prompt); }
                catch { }

                GHDefinitionResponse result = await _ghClient.GenerateDefinitionAsync(prompt, prev, ghModel, cancellationToken, rhinoScene, _lastGhStrategy, gHints);

                // These early returns still run the finally block, which restores input.
                if (result == null || result.Definition == null)
                {
                    RunOnUi(() =>
                    {
                        HideThinkingUi();
                        ShowError("Server returned an empty definition response. Please try again.");
                    });
                    return;
                }

                // Validated before touching the canvas. An invalid result is reported and not
                // stored, so _lastGHDefinition keeps the previous definition for the next
                // follow-up.
                var validation = GHDefinitionValidator.Validate(result.Definition);
                if (!validation.IsValid)
                {
                    string errMsg = "Definition validation failed:\n" + string.Join("\n", validation.Errors);
                    RunOnUi(() =>
                    {
                        HideThinkingUi();
                        ShowError(errMsg);
                    });
                    return;
                }

                // The new definition is stored as unsolved; SolveGHDefinition refuses to rebuild
                // while the flag is true.
                _lastGHDefinition = result.Definition;
                _lastGHDefinitionSolved = false;

                // All on the UI thread, in order: show the preview, build it on the canvas, then
                // append the assistant message and save the chat.
                RunOnUi(() =>
                {
                    HideThinkingUi();
                    string explEsc = JsonEncode(result.Explanation ?? "");
                    // Components and connections are serialized to JSON text and then encoded
                    // again, so the script receives them as string arguments. Null connections are
                    // sent as an empty list.
                    string compJson = JsonEncode(JsonConvert.SerializeObject(result.Definition.Components));
                    string connJson = JsonEncode(JsonConvert.SerializeObject(result.Definition.Connections ?? new List<GHConnectionDef>()));
                    ExecuteJs($"showGHPreview({explEsc}, {compJson}, {connJson})");
                    SolveGHDefinition();
                    lock (_displayMessagesLock)
                    {
                        _displayMessages.Add(new ChatMessage { Role = "assistant", Text = result.Explanation });
                    }
                    SaveCurrentChat();
                });
            }
            catch (GHGenerationException ex)
            {
                RunOnUi(() =>
                {
                    HideThinkingUi();
                    ShowError(ex.Message);
                });
            }
            catch (OperationCanceledException)
            {
                RunOnUi(() => HideThinkingUi());
            }
            catch (Exception ex)
            {
                RunOnUi(() =>
                {
                    HideThinkingUi();
                    ShowError("GH definition generation failed: " + ex.Message);
                });
            }
            finally
            {
                // The timer is disposed first so no further label updates get queued.
                // HideThinkingUi is queued again here, so the indicator clears on every exit path,
                // including the validation returns.
                progressTimer?.Dispose();
                _isProcessing = false;
                RunOnUi(() =>
                {
                    HideThinkingUi();
                    SetInputEnabled(true);
                });
            }
        }

        /// <summary>
        /// Builds _lastGHDefinition onto the Grasshopper canvas through GHJsonToGh. The build runs
        /// inside Rhino's UI-thread invoke. The method then either starts the one automatic repair
        /// or reports success or failure in the preview, telemetry and orchestrator.
        /// </summary>
        private void SolveGHDefinition()
        {
            DebugLog("SolveGHDefinition: entered");
            if (_lastGHDefinition == null)
            {
                DebugLog("SolveGHDefinition: _lastGHDefinition is null");
                ShowError("No Grasshopper definition to solve. Generate a definition first.");
                return;
            }

            // Prevents building the same definition twice; every new or repaired definition resets
            // the flag to false before its solve.
            if (_lastGHDefinitionSolved)
            {
                DebugLog("SolveGHDefinition: definition already solved");
                ExecuteJs("showToast('Definition already solved on canvas.')");
                return;
            }

            DebugLog($"SolveGHDefinition: definition has {_lastGHDefinition.Components?.Count ?? 0} components");
            ExecuteJs("showToast('Solving on canvas...')");

            // The converter, quality checks, telemetry and hook registration all run inside this
            // UI-thread callback.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    DebugLog("SolveGHDefinition: inside InvokeOnUiThread");
                    var converter = new GHJsonToGh(_lastGHDefinition);
                    var result = converter.Execute();
                    DebugLog($"SolveGHDefinition: result.Success={result.Success}, Trace={(result.Trace != null ? string.Join(",", result.Trace) : "null")}");

                    // Quality stats are only evaluated after a successful build; after a failed
                    // build stats stays null.
                    GhQualityStats stats = null;
                    if (result.Success)
                        stats = SystemDrawingBitmapHelper.EvaluateCanvasQuality(converter);

                    List<string> solverErrors = SystemDrawingBitmapHelper.CollectSolverErrors(converter);
                    bool hasSolverErrors = solverErrors.Count > 0;
                    // Repair is needed on any of: build failure, any solver error, or stats
                    // showing base-geometry failures or disconnected components. For example, a
                    // successful build with 2 disconnected components and no errors still needs
                    // repair.
                    bool needsRepair = !result.Success || hasSolverErrors
                        || (stats != null && (stats.BaseGeometryFailures > 0 || stats.DisconnectedComponents > 0));

                    // Only one repair per prompt: the flag is set before the repair is queued.
                    // When the repaired definition is solved, this branch is skipped and control
                    // falls through to the reporting below.
                    if (needsRepair && !_ghRepairAttempted && _ghClient != null && _lastGHDefinition != null)
                    {
                        GhSolveStats.Consume();
                        // The outcome is "failure" when the build failed, otherwise "partial". The
                        // summary is the build trace, or else the solver errors, joined with "; "
                        // and cut to 240 characters. Math.Min keeps shorter strings whole, so a
                        // 300-character join sends its first 240.
                        SubmitGhSolveTrace(result.Success ? (hasSolverErrors ? "partial" : "partial") : "failure",
                            !result.Success ? string.Join("; ", result.Trace ?? new List<string>()).Substring(0, Math.Min(string.Join("; ", result.Trace ?? new List<string>()).Length, 240))
                            : hasSolverErrors ? string.Join("; ", solverErrors).Substring(0, Math.Min(string.Join("; ", solverErrors).Length, 240)) : null);
                        _ghRepairAttempted = true;
                        // The repair runs off the UI thread. Returning skips reporting, which then
                        // happens when the repaired definition is solved.
                        _ = Task.Run(() => AttemptGHRepairAsync(solverErrors));
                        return;
                    }

                    if (result.Success)
                    {
                        // Marked solved first, so a later solve request shows the "already solved"
                        // toast instead of rebuilding.
                        _lastGHDefinitionSolved = true;
                        string solveMsg = $"Solved: {string.Join(", ", result.Trace)}";
                        // Warnings go after an em dash. At most four solver errors are listed,
                        // plus " ..." when there are more, then the disconnected count.
                        // Base-geometry failures are listed only when there were no solver errors.
                        // Example: 6 errors and 1 disconnected component gives four errors with "
                        // ...", then "; 1 component(s) not connected to the final geometry".
                        if (hasSolverErrors || (stats != null && (stats.BaseGeometryFailures > 0 || stats.DisconnectedComponents > 0)))
                        {
                            var parts = new List<string>();
                            if (hasSolverErrors) parts.Add(string.Join("; ", solverErrors.Take(4)) + (solverErrors.Count > 4 ? " ..." : ""));
                            if (stats != null && stats.DisconnectedComponents > 0)
                                parts.Add($"{stats.DisconnectedComponents} component(s) not connected to the final geometry");
                            if (stats != null && stats.BaseGeometryFailures > 0 && !hasSolverErrors)
                                parts.Add($"{stats.BaseGeometryFailures} component(s) had no geometry");
                            solveMsg += $" — {string.Join("; ", parts)}";
                        }
                        SubmitGhSolveTrace("success", null);
                        SetGhPreviewSolveStatus(JsonEncode(solveMsg));
                        ExecuteJs($"showToast('Solved on canvas.')");
                        // Single quotes are escaped because the message is spliced into a
                        // single-quoted script literal; other characters are passed unchanged.
                        CommandHandler.SetStatusBarHook(m => RunOnUi(() => ExecuteJs($"showStatusBar('{m.Replace("'", "\\'")}')")));
                        // The preview is hidden on any answer. Only an approval with a modified
                        // value sends that value's text on as a new chat message through
                        // HandleUserMessageAsync.
                        CommandHandler.SetAcceptHook((approved, modified) =>
                        {
                            RunOnUi(() => ExecuteJs("hideGHPreview()"));
                            if (approved && modified.HasValue)
                                RunOnUi(() => _ = HandleUserMessageAsync("I've made adjustments: " + modified.Value.ToString()));
                        });
                        // The orchestrator gets this definition as the latest generated one, and
                        // its canvas-read definition is cleared. The vision follow-up runs without
                        // being awaited.
                        _orchestrator?.SetLastGhDefinition(_lastGHDefinition);
                        _orchestrator?.SetLastCanvasGhDefinition(null);
                        _ = HandleGHVisionAfterBuild();
                    }
                    else
                    {
                        // Reached when the build failed and the repair guard above did not apply.
                        // The whole trace is shown and sent; SubmitGhSolveTrace caps the stored
                        // message at 240 characters.
                        string failMsg = "Solve failed: " + string.Join("; ", result.Trace ?? new List<string>());
                        ExecuteJs($"showGHSolveError({JsonEncode(failMsg)})");
                        SubmitGhSolveTrace("failure", string.Join("; ", result.Trace ?? new List<string>()));
                        if (!_ghRepairAttempted && _ghClient != null && _lastGHDefinition != null)
                        {
                            _ghRepairAttempted = true;
                            _ = Task.Run(() => AttemptGHRepairAsync(CollectGhSolverErrors()));
                        }
                    }
                    DebugLog("SolveGHDefinition: showGHSolveError JS executed");
                }
                catch (Exception ex)
                {
                    // Exceptions from the build are logged and shown in the preview. This path
                    // sends no telemetry and starts no repair.
                    DebugLog($"SolveGHDefinition: exception {ex}");
                    string errMsg = "Solve failed: " + ex.Message;
                    ExecuteJs($"showGHSolveError({JsonEncode(errMsg)})");
                }
            }));
        }

        /// <summary>
        /// Sends one telemetry trace per solve outcome, only when _config exists and TelemetryOptIn
        /// is set. The client is created on first use, and every exception is swallowed so
        /// reporting never interrupts a solve.
        /// </summary>
        private void SubmitGhSolveTrace(string outcome, string? errorSummary)
        {
            try
            {
                if (_config == null || !_config.TelemetryOptIn) return;
                if (_telemetryClient == null)
                    _telemetryClient = new TelemetryClient(_config);

                string rhinoVersion = "8";
                bool success = outcome == "success";
                // Quality data is whatever GhSolveStats.Consume returns, serialized with the
                // repair flag, or null when Consume returns null.
                var quality = GhSolveStats.Consume()?.ToJson(_ghRepairAttempted);
                var toolEvents = new List<ConversationToolEvent>
                {
                    new ConversationToolEvent
                    {
                        // A single tool event stands for the whole hosted call. Success is true
                        // for "success" and "partial". ErrorCategory tells failure from partial.
                        // ErrorMessage is null on success and at most 240 characters otherwise.
                        ToolName = "create_grasshopper_definition_from_json",
                        Success = outcome != "failure",
                        ErrorCategory = outcome == "failure" ? "gh_solve_failed" : outcome == "partial" ? "gh_solver_errors" : null,
                        ErrorMessage = success ? null : errorSummary != null && errorSummary.Length > 240 ? errorSummary.Substring(0, 240) : errorSummary,
                        TimestampUtc = DateTime.UtcNow.ToString("o"),
                        DurationMs = 0
                    }
                };
                // Each trace gets a new id: "ghhosted_" plus the first 16 hex digits of a
                // dash-free GUID. Only the last user prompt is included as a message.
                _telemetryClient.SubmitConversationTrace(new ConversationTrace
                {
                    ConversationId = "ghhosted_" + Guid.NewGuid().ToString("N").Substring(0, 16),
                    SystemPrompt = "hosted gh endpoint",
                    Messages = new JArray { new JObject { ["role"] = "user", ["content"] = _lastGHPrompt ?? "" } },
                    ToolEvents = toolEvents,
                    ImplicitSignals = new List<string>(),
                    MatchedTechniques = new List<string>(),
                    MatchedRecipes = new List<string>(),
                    TotalTurns = 1,
                    Model = "gh_endpoint",
                    Mode = "gh",
                    ModeVariant = _lastGhStrategy == "scripted" ? "hosted_gh_scripted" : "hosted_gh",
                    ToolProfile = "gh_endpoint",
                    RhinoVersion = rhinoVersion,
                    Outcome = outcome,
                    GhQuality = quality
                });
            }
            catch { }
        }

        /// <summary>
        /// Resends the stored definition together with the solver errors and appends a [REPAIR]
        /// instruction to the last prompt. It runs on the thread pool, cannot be cancelled, and
        /// sends no scene summary or hints. UI work is queued through RunOnUi.
        /// </summary>
        private async Task AttemptGHRepairAsync(List<string> solverErrors)
        {
            try
            {
                if (_ghClient == null || _lastGHDefinition == null) return;

                RunOnUi(() =>
                {
                    ShowThinkingUi();
                    UpdateThinkingLabel("Repairing failing components...");
                });

                string ghModel = "8";
                var prev = new
                {
                    components = _lastGHDefinition.Components,
                    connections = _lastGHDefinition.Connections,
                    values = _lastGHDefinition.Values,
                    solver_errors = solverErrors
                };
                string repairPrompt = _lastGHPrompt + "\n\n[REPAIR] The definition above was created but the components in solver_errors are failing (red). Fix those components and their inputs. Keep everything that works unchanged.";

                var result = await _ghClient.GenerateDefinitionAsync(repairPrompt, prev, ghModel, CancellationToken.None, null, _lastGhStrategy, null);

                // With no usable response the indicator is hidden quietly and the original
                // definition stays stored and unsolved, so a later solve request rebuilds it.
                if (result?.Definition == null)
                {
                    RunOnUi(() => { HideThinkingUi(); });
                    return;
                }

                // An invalid repair is discarded and the original definition is kept, as the toast
                // says.
                var validation = GHDefinitionValidator.Validate(result.Definition);
                if (!validation.IsValid)
                {
                    RunOnUi(() =>
                    {
                        HideThinkingUi();
                        ExecuteJs("showToast('Automatic repair produced an invalid definition; keeping the original.')");
                    });
                    return;
                }

                // The repaired definition replaces the original, and resetting the flag lets the
                // SolveGHDefinition call below go ahead. _ghRepairAttempted stays true, so that
                // solve cannot start another repair.
                _lastGHDefinition = result.Definition;
                _lastGHDefinitionSolved = false;

                RunOnUi(() =>
                {
                    HideThinkingUi();
                    ExecuteJs("showToast('Retrying with repaired definition...')");
                    SolveGHDefinition();
                });
            }
            catch (Exception ex)
            {
                RunOnUi(() =>
                {
                    HideThinkingUi();
                    ExecuteJs("showGHSolveError(" + JsonEncode("Automatic repair failed: " + ex.Message) + ")");
                });
            }
        }

        /// <summary>
        /// Maps the config to a shell mode. Desktop is checked first, then BYOK, then either CLI
        /// flavour. A null config or none of these gives the choose screen.
        /// </summary>
        private string CurrentShellMode()
        {
            if (_config == null) return ShellModeChoose;
            if (_config.IsMcpDesktopMode) return ShellModeDesktop;
            if (_config.IsByokMode) return ShellModeByok;
            if (_config.IsAgentCliMode || _config.IsCodexMode) return ShellModeCli;
            return ShellModeChoose;
        }

        /// <summary>
        /// Switches AuthMode from the panel. It is refused while a request runs. An unknown target,
        /// or the mode already in effect, only refreshes the shell.
        /// </summary>
        private void SetAccessModeFromPanel(string target)
        {
            if (_config == null) return;

            if (_isProcessing)
            {
                ShowSystemMessageUi("Finish or stop the current request before changing modes.");
                RefreshShellUi();
                return;
            }

            string previous = CurrentShellMode();
            // The lower-cased target is matched against the shell-mode constants. The CLI target
            // becomes "codex" or "agent_cli" depending on EffectiveLocalCliAgent, and anything
            // else yields null.
            string normalized = (target ?? "").ToLowerInvariant() switch
            {
                ShellModeDesktop => "mcp_desktop",
                ShellModeByok => "byok",
                ShellModeCli => _config.EffectiveLocalCliAgent == "codex" ? "codex" : "agent_cli",
                _ => null
            };
            if (normalized == null)
            {
                RefreshShellUi();
                return;
            }

            if (string.Equals(_config.AuthMode, normalized, StringComparison.OrdinalIgnoreCase))
            {
                RefreshShellUi();
                return;
            }

            // LocalCliAgent is set to match the chosen CLI AuthMode before saving, so the two
            // settings agree on disk.
            _config.AuthMode = normalized;
            if (normalized == "codex")
                _config.LocalCliAgent = "codex";
            if (normalized == "agent_cli")
                _config.LocalCliAgent = "claude";
            _config.Save();

            RhinoElnerioPlugin? plugin = RhinoElnerioPlugin.Instance;
            bool serverRunning = plugin != null && plugin.IsMcpServerRunning;
            // Leaving desktop mode does not stop a running server; the user is told to stop it.
            // Switching to CLI skips the warning and makes sure MCP is started instead.
            if (previous == ShellModeDesktop && serverRunning && target != ShellModeCli)
                ShowSystemMessageUi("MCP is still running for this Rhino window. Use Stop MCP when you're done.");
            if (target == ShellModeCli)
                EnsureLocalModeMcpAutoStarted(announce: true);

            SyncModelSelectorUi();
            RefreshAccessModeIndicator();
            RefreshAdminToolbarStateUi();
            RefreshShellUi();
        }

        /// <summary>
        /// Records the preferred local CLI agent. Only when a CLI mode is active and AuthMode
        /// differs does it also switch AuthMode and start MCP. Outside CLI modes it just saves the
        /// preference.
        /// </summary>
        private void SetCliAgentFromPanel(string agent)
        {
            if (_config == null) return;
            bool wantsCodex = string.Equals(agent, "codex", StringComparison.OrdinalIgnoreCase);
            if (_isProcessing)
            {
                ShowSystemMessageUi("Finish or stop the current request before changing assistants.");
                RefreshShellUi();
                return;
            }
            _config.LocalCliAgent = wantsCodex ? "codex" : "claude";
            if (_config.IsAgentCliMode || _config.IsCodexMode)
            {
                string target = wantsCodex ? "codex" : "agent_cli";
                if (!string.Equals(_config.AuthMode, target, StringComparison.OrdinalIgnoreCase))
                {
                    _config.AuthMode = target;
                    _config.Save();
                    EnsureLocalModeMcpAutoStarted(announce: true);
                }
            }
            else _config.Save();
            SyncModelSelectorUi();
            RefreshAccessModeIndicator();
            RefreshShellUi();
        }

        /// <summary>
        /// The provider name is normalized before comparing. Only a real change saves it and resets
        /// PreferredModel to the model stored for that provider. While busy, the selector is
        /// re-synced from config.
        /// </summary>
        private void SetByokProviderFromPanel(string provider)
        {
            if (_config == null) return;
            if (_isProcessing)
            {
                ShowSystemMessageUi("Finish or stop the current request before changing providers.");
                SyncModelSelectorUi();
                RefreshShellUi();
                return;
            }

            string normalized = ModelCatalog.NormalizeProvider(provider);
            if (!string.Equals(ModelCatalog.NormalizeProvider(_config.ByokProvider), normalized, StringComparison.OrdinalIgnoreCase))
            {
                _config.ByokProvider = normalized;
                _config.PreferredModel = _config.GetByokModel(normalized);
                _config.Save();
            }

            SyncModelSelectorUi();
            RefreshAccessModeIndicator();
            RefreshShellUi();
        }

        private bool ModeSwitchNeedsConfirmation(string draft) => ModeSwitchReasons(draft).Count > 0;

        /// <summary>
        /// Lists what a mode switch would disturb; an empty list means no confirmation is needed.
        /// For example, typed draft text with MCP running gives ["an unsent draft", "MCP running"].
        /// The message count is read under the same lock used when messages are added.
        /// </summary>
        private List<string> ModeSwitchReasons(string draft)
        {
            var plugin = RhinoElnerioPlugin.Instance;
            bool hasConversation;
            lock (_displayMessagesLock) { hasConversation = _displayMessages.Count > 0; }
            var reasons = new List<string>();
            if (!string.IsNullOrWhiteSpace(draft)) reasons.Add("an unsent draft");
            if (_pendingViewportImage != null) reasons.Add("an attachment");
            if (hasConversation) reasons.Add("a conversation");
            if (_orchestrator != null && _orchestrator.IsWatchModeActive) reasons.Add("Watch running");
            if (plugin != null && plugin.IsMcpServerRunning) reasons.Add("MCP running");
            return reasons;
        }

        /// <summary>
        /// Any provider that does not normalize to one of the three listed names is labeled
        /// "OpenAI".
        /// </summary>
        internal static string ByokProviderLabel(string provider)
        {
            return ModelCatalog.NormalizeProvider(provider) switch
            {
                "anthropic" => "Anthropic",
                "openrouter" => "OpenRouter",
                "deepseek" => "DeepSeek",
                _ => "OpenAI"
            };
        }

        /// <summary>
        /// Starts the MCP server unless it is already running with a port. It counts as running
        /// only when both hold. _desktopStartFailed and the saved MCP fields follow that result,
        /// and McpMode becomes the CLI or desktop mode, or "off" on failure.
        /// </summary>
        private void StartDesktopServer()
        {
            var plugin = RhinoElnerioPlugin.Instance;
            if (plugin == null) return;
            try
            {
                // A freshly loaded config is changed and saved, and then only the two MCP fields
                // are copied into _config. Other unsaved in-memory settings are neither written
                // nor overwritten.
                var config = AIConfig.Load();

                if (!plugin.IsMcpServerRunning || !plugin.ActiveMcpPort.HasValue)
                    plugin.StartMcpServer();

                bool running = plugin.IsMcpServerRunning && plugin.ActiveMcpPort.HasValue;
                _desktopStartFailed = !running;
                config.EnableMcpServer = running;
                config.McpMode = running ? (CurrentShellMode() == ShellModeCli ? ShellModeCli : ShellModeDesktop) : "off";
                config.Save();
                if (_config != null) { _config.EnableMcpServer = running; _config.McpMode = config.McpMode; }
            }
            catch (Exception ex)
            {
                _desktopStartFailed = true;
                ShowError("Could not start the Rhino connection: " + ex.Message);
            }
            RefreshAdminToolbarStateUi();
            RefreshShellUi();
        }

        /// <summary>
        /// An in-flight local CLI request is cancelled before MCP stops; in other modes a running
        /// request is left alone.
        /// </summary>
        private void StopDesktopServer()
        {
            _desktopStartFailed = false;
            if (_isProcessing && CurrentShellMode() == ShellModeCli)
                CancelActiveRequest("Local CLI request stopped because MCP was turned off.");
            StopMcpFromToolbar();
            RefreshShellUi();
        }

        /// <summary>
        /// Unknown app ids return without a refresh. After configuring, the cache is dropped so the
        /// next GetAppSetupStatuses call starts a fresh background check.
        /// </summary>
        private void ConfigureDesktopApp(string app)
        {
            switch (app)
            {
                case "codex": SettingsDialog.ConfigureCodexFor(this); break;
                case "claude-desktop": SettingsDialog.ConfigureClaudeDesktopFor(this); break;
                case "claude-code": SettingsDialog.ConfigureClaudeCodeFor(this); break;
                default: return;
            }
            _appSetupCache = null;
            RefreshShellUi();
        }

        /// <summary>
        /// Copies a JSON object with one "rhino" server entry for the launcher, indented for
        /// pasting. An empty launcher path returns without a message.
        /// </summary>
        private void CopyMcpConnectionSettings()
        {
            try
            {
                string launcherPath = SettingsDialog.PrepareDesktopRuntimeFor(this);
                if (string.IsNullOrWhiteSpace(launcherPath))
                    return;
                JObject entry = ClaudeDesktopConfigWriter.BuildServerEntry(launcherPath, null, DesktopRuntimeSetup.Arguments);
                string json = JsonHelper.ToJson(new JObject { ["rhino"] = entry }, Formatting.Indented);
                new Clipboard().Text = json;
                ShowSystemMessageUi("Copied MCP configuration. Add it to your AI app's local MCP configuration; the required format varies by app. Then start MCP in Elnerio and keep Rhino open. Copying does not configure or verify your AI app.");
            }
            catch (Exception ex)
            {
                ShowError("Could not copy connection settings: " + ex.Message);
            }
        }

        private void RecheckShell()
        {
            BeginSetupCheck();
            RefreshShellUi();
        }

        /// <summary>
        /// Runs as async void, started from UI code without awaiting, so all failures are caught
        /// here. The running flag stops overlapping checks and is cleared only in the UI callbacks.
        /// If the panel was disposed in the meantime, the flag simply stays set.
        /// </summary>
        private async void BeginSetupCheck()
        {
            if (_setupCheckRunning || _isDisposed) return;
            _setupCheckRunning = true;
            _setupCheckMessage = "Checking saved setup... You can keep working in Rhino.";
            // Configured paths are read before leaving the UI thread; the background work uses
            // only these copies.
            string? codexConfigured = _config?.CodexCliPath;
            string? claudeConfigured = _config?.AgentCliPath;
            try
            {
                // File probes and reads of external app configuration run on the thread pool. The
                // result tuple holds the status rows, the Codex path and the Claude path, either
                // of which may be null.
                var result = await Task.Run(() =>
                {
                    string? codexPath = ResolveSetupCliPath("codex", codexConfigured);
                    string? claudePath = ResolveSetupCliPath("claude", claudeConfigured);
                    return Tuple.Create(ReadAppSetupStatuses(claudePath), codexPath, claudePath);
                });
                RunOnUi(() =>
                {
                    if (_isDisposed) return;
                    _appSetupCache = result.Item1;
                    _cliPathCache["codex"] = result.Item2;
                    _cliPathCache["claude"] = result.Item3;
                    _setupCheckRunning = false;
                    _setupCheckMessage = "Setup checked at " + DateTime.Now.ToString("h:mm:ss tt") + ". Saved configuration checked; an AI app request is still needed to verify the connection.";
                    RefreshShellUi();
                });
            }
            catch (Exception)
            {
                RunOnUi(() =>
                {
                    if (_isDisposed) return;
                    _setupCheckRunning = false;
                    // On failure the existing cache or the placeholder rows are kept. Both CLI
                    // entries are made to exist, null when unknown, so DetectCliPath finds them
                    // and does not restart the check.
                    _appSetupCache = _appSetupCache ?? PendingAppSetupStatuses();
                    _cliPathCache["codex"] = _cliPathCache.ContainsKey("codex") ? _cliPathCache["codex"] : null;
                    _cliPathCache["claude"] = _cliPathCache.ContainsKey("claude") ? _cliPathCache["claude"] : null;
                    _setupCheckMessage = "Could not finish checking setup. Use Check setup again to retry.";
                    RefreshShellUi();
                });
            }
        }

        /// <summary>
        /// Placeholder rows, all "unchecked", in the same order and with the same action ids as the
        /// real rows. They are shown until the background check fills the cache.
        /// </summary>
        private static List<AppSetupStatus> PendingAppSetupStatuses()
        {
            return new List<AppSetupStatus>
            {
                new AppSetupStatus { Id = "codex", Name = "ChatGPT / Codex", Status = "unchecked", StatusText = "Setup not checked", Action = "configure-codex", ActionLabel = "Review setup" },
                new AppSetupStatus { Id = "claude-desktop", Name = "Claude Desktop", Status = "unchecked", StatusText = "Setup not checked", Action = "configure-claude-desktop", ActionLabel = "Review setup" },
                new AppSetupStatus { Id = "claude-code", Name = "Claude Code", Status = "unchecked", StatusText = "Setup not checked", Action = "configure-claude-code", ActionLabel = "Review setup" },
                new AppSetupStatus { Id = "other", Name = "Other MCP app", Status = "unchecked", StatusText = "Manual setup", Action = "copy-mcp-settings", ActionLabel = "Copy MCP configuration",
                    Note = "Add these settings to your AI app's local MCP configuration. Keep Rhino open." },
            };
        }

        /// <summary>
        /// The first call starts the check. While it runs, repeated calls get placeholders because
        /// BeginSetupCheck returns early.
        /// </summary>
        private List<AppSetupStatus> GetAppSetupStatuses()
        {
            if (_appSetupCache != null) return _appSetupCache;
            // Don't read external app setup on the Rhino panel thread. Kick off a background
            // check and show placeholder rows until the cache arrives.
            BeginSetupCheck();
            return PendingAppSetupStatuses();
        }

        /// <summary>
        /// Builds four rows in a fixed order: Codex, Claude Desktop, Claude Code, then the manual
        /// option. Install notes appear only when an app is not found.
        /// </summary>
        private static List<AppSetupStatus> ReadAppSetupStatuses(string? claudePath)
        {
            var list = new List<AppSetupStatus>();

            var codexReasons = SafeReasons(() => SettingsDialog.GetCodexStaleReasons());
            var codexInstalled = SettingsDialog.IsCodexInstalled();
            var codex = Describe("codex", "ChatGPT / Codex",
                "Connect Rhino to the ChatGPT desktop app and local Codex clients.",
                "configure-codex", codexReasons,
                codexInstalled ? null : "A local Codex runtime wasn't found on this PC. Install ChatGPT desktop with Codex or a local Codex client, then configure it.");
            list.Add(codex);

            var claudeReasons = SafeReasons(() => SettingsDialog.GetClaudeDesktopStaleReasons());
            list.Add(Describe("claude-desktop", "Claude Desktop", "Claude app for Windows",
                "configure-claude-desktop", claudeReasons, IsClaudeDesktopInstalled() ? null : "Claude Desktop wasn't found on this PC. Install it, then set it up."));

            list.Add(DescribeClaudeCode(claudePath));

            // Always available as an option. We can't see your AI app's configuration from here, so this makes no claim about it being set up.
            list.Add(new AppSetupStatus { Id = "other", Name = "Other MCP app",
                Sub = "Cursor, VS Code, Windsurf and others", Status = "unchecked", StatusText = "Manual setup",
                ActionLabel = "Copy MCP configuration", Action = "copy-mcp-settings",
                Note = "Add these settings to your AI app's local MCP configuration. Keep Rhino open." });
            return list;
        }

        /// <summary>
        /// Turns a reader that returns null into an empty list, meaning saved. An exception becomes
        /// one reason, which Describe classifies as "Needs repair".
        /// </summary>
        private static List<string> SafeReasons(Func<List<string>> read)
        {
            try { return read() ?? new List<string>(); }
            catch (Exception ex) { return new List<string> { "could not read setup: " + ex.Message }; }
        }

        /// <summary>
        /// No reasons means "Setup saved". Only "not configured" means "Not set up". Only known
        /// update reasons means "Update available". Anything else means "Needs repair" and lists
        /// every reason except "not configured". Example: ["not configured", "x"] gives note
        /// "Repair: x". The two stale branches replace the install note.
        /// </summary>
        private static AppSetupStatus Describe(string id, string name, string sub, string action, List<string> reasons, string installNote)
        {
            var status = new AppSetupStatus { Id = id, Name = name, Sub = sub, Action = action, Note = installNote };
            if (reasons.Count == 0)
            {
                status.Status = "saved";
                status.StatusText = "Setup saved";
                status.ActionLabel = "Review setup";
            }
            else if (reasons.All(r => r == "not configured"))
            {
                status.Status = "none";
                status.StatusText = "Not set up";
                status.ActionLabel = "Set up " + name;
            }
            else if (reasons.All(r => r == "points at a different Elnerio install"
                                      || r.StartsWith("Desktop runtime needs the current bundled server", StringComparison.Ordinal)
                                      || r == "Desktop launcher needs updating; run setup"
                                      || r == "Desktop resources need updating; run setup"))
            {
                status.Status = "stale";
                status.StatusText = "Update available";
                status.ActionLabel = "Update setup";
                status.Note = "Elnerio changed since this connection was saved. Update setup, then restart your AI app. Your other MCP servers will be kept.";
            }
            else
            {
                status.Status = "stale";
                status.StatusText = "Needs repair";
                status.ActionLabel = "Repair setup";
                status.Note = "Repair: " + string.Join("; ", reasons.Where(r => r != "not configured"));
            }
            return status;
        }

        /// <summary>
        /// Reads .claude.json from the user profile; a missing or blank file counts as an empty
        /// object. IsManaged judges the args of the rhino server entry. Managed entries are checked
        /// against DesktopRuntimeSetup arguments plus runtime repair reasons, others against the
        /// plugin resources folder.
        /// </summary>
        private static AppSetupStatus DescribeClaudeCode(string? claudePath)
        {
            var status = new AppSetupStatus { Id = "claude-code", Name = "Claude Code", Sub = "In your own terminal (not the Elnerio chat)",
                Action = "configure-claude-code" };
            try
            {
                string userJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json");
                string text = File.Exists(userJson) ? File.ReadAllText(userJson) : "";
                bool managed = DesktopRuntimeSetup.IsManaged(((string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text))["mcpServers"]?["rhino"]?["args"] as JArray)?.Values<string>());
                var reasons = ClaudeDesktopConfigWriter.GetStaleReasons(text, managed ? null : SettingsDialog.GetPluginResourcesDir(), path => File.Exists(path), managed ? DesktopRuntimeSetup.Arguments : null);
                if (managed)
                    reasons.AddRange(DesktopRuntimeSetup.GetRepairReasons(null, null));
                status = Describe(status.Id, status.Name, status.Sub, status.Action, reasons, null);
            }
            catch { status.Status = "unchecked"; status.StatusText = "Setup not checked"; status.ActionLabel = "Set up Claude Code"; }

            // A missing CLI path overrides any note set by Describe, including the update or
            // repair notes.
            if (claudePath == null)
                status.Note = "Claude Code wasn't found on this PC. Install it, then set it up.";
            return status;
        }

        /// <summary>
        /// Counts as installed when the roaming Claude folder exists or any folder under
        /// LocalAppData Packages starts with "Claude_". Errors count as not installed.
        /// </summary>
        private static bool IsClaudeDesktopInstalled()
        {
            try
            {
                if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude")))
                    return true;
                string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                return Directory.Exists(packages) && Directory.EnumerateDirectories(packages, "Claude_*").Any();
            }
            catch { return false; }
        }

        private string? DetectCliPath(string agent)
        {
            // Never probes the filesystem on this (panel) thread. Returns whatever the background
            // check last found, or null while that check hasn't finished yet.
            string? cached;
            // An entry that exists but is null still counts as found, so no new check starts from
            // here after the first one has finished.
            if (_cliPathCache.TryGetValue(agent, out cached))
                return cached;
            BeginSetupCheck();
            return null;
        }

        /// <summary>
        /// A configured path is used only if that file exists. Otherwise SettingsDialog resolves
        /// the command, and any exception gives null, which DescribeClaudeCode reports as not
        /// found.
        /// </summary>
        private static string? ResolveSetupCliPath(string agent, string? configured)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
                return agent == "codex" ? SettingsDialog.ResolveCodexCommandPath() : SettingsDialog.ResolveClaudeCommandPath();
            }
            catch { return null; }
        }
    }
}
