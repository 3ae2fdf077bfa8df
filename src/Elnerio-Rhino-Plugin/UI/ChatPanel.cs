/*
 * Builds a JSON snapshot of the panel shell's state and hands it to either native Eto controls or
 * a web view. The snapshot covers the current mode, the config flags, the MCP server status and
 * per-mode status text. It also builds the native header, the mode and provider selector row, the
 * menu and the chat-history strip. Several private flags are shared across these methods.
 * `_syncingNativeModeControls` stops dropdown handlers from reacting while code sets their
 * indices. `_nativeModeConfirmOpen` keeps mode-switch confirmation dialogs from stacking.
 * `_evidenceSubscribed` and `_evidenceRefreshTimer` turn bursts of `McpActivity.Changed` events
 * into one delayed `RefreshShellUi` call, and `DisposeShell` unsubscribes and releases that timer.
 */
using System;
using System.Linq;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        /// <summary>
        /// Everything the shell needs to draw the current mode and its status.
        /// Built fresh on every call.
        /// </summary>
        private JObject BuildShellState()
        {
            // The mode decides which branch below adds mode-specific keys; the keys set here are
            // present in every mode. A null or empty active document name becomes "Untitled".
            var mode = CurrentShellMode();
            var doc = RhinoDoc.ActiveDoc?.Name;
            var state = new JObject
            {
                ["mode"] = mode,
                ["cliAgent"] = _config?.EffectiveLocalCliAgent ?? "claude",
                ["doc"] = string.IsNullOrEmpty(doc) ? "Untitled" : doc
            };

            var plugin = RhinoElnerioPlugin.Instance;
            var port = plugin?.ActiveMcpPort;
            // `serverRunning` is true only when the plugin exists, reports the server running, and
            // has a port. Every later `port.Value` read is guarded by this flag, so a running
            // server with no port is reported as off.
            var serverRunning = plugin != null && plugin.IsMcpServerRunning && port.HasValue;
            // Read back from `state` so it carries the "Untitled" fallback.
            var docName = (string)state["doc"];
            state["serverRunning"] = serverRunning;
            state["byokProvider"] = ModelCatalog.NormalizeProvider(_config?.ByokProvider);
            state["watchActive"] = _orchestrator != null && _orchestrator.IsWatchModeActive;
            // Availability needs both the advanced-tools and watch-mode flags. Activity is checked
            // separately, so a watch can be active while unavailable.
            state["watchAvailable"] = _config != null && _config.AdvancedToolsEnabled && _config.WatchModeEnabled;

            // In BYOK the status tone is always "ok" because MCP is optional here. With port 8123
            // running, the text reads "Rhino ready · Untitled · MCP on · Port 8123".
            if (mode == ShellModeByok)
            {
                // Only checks that a non-blank key is stored, not that it works.
                var hasKey = !string.IsNullOrWhiteSpace(_config?.ActiveByokApiKey);
                state["byokReady"] = hasKey;
                state["status"] = new JObject
                {
                    ["tone"] = "ok",
                    ["text"] = "Rhino ready · " + docName + (serverRunning
                        ? " · MCP on · Port " + port.Value
                        : " · MCP off (optional)"),
                    ["actionLabel"] = serverRunning ? "Stop MCP" : "Start MCP",
                    ["action"] = serverRunning ? "mcp-stop" : "mcp-start"
                };
            }
            else if (mode == ShellModeCli)
            {
                var agent = _config?.EffectiveLocalCliAgent ?? "claude";
                var cliPath = DetectCliPath(agent);
                // Any agent value other than "codex" is labelled Claude Code.
                state["cliName"] = agent == "codex" ? "Codex" : "Claude Code";
                state["cliFound"] = cliPath != null;
                state["rhinoTools"] = serverRunning;
                // Local CLI depends on the MCP server, so the stopped case uses the "warn" tone.
                state["status"] = serverRunning
                    ? new JObject
                    {
                        ["tone"] = "ok",
                        ["text"] = "Rhino tools ready · " + docName + " · Port " + port.Value,
                        ["actionLabel"] = "Stop MCP", ["action"] = "mcp-stop"
                    }
                    : new JObject
                    {
                        ["tone"] = "warn", ["text"] = "MCP off · Start MCP to use Local CLI · " + docName,
                        ["actionLabel"] = "Start MCP", ["action"] = "mcp-start"
                    };
            }
            else if (mode == ShellModeDesktop)
            {
                // Precedence is running, then failed, then stopped. `_desktopStartFailed` only
                // shows when the server is not running.
                var serverState = serverRunning ? "running" : _desktopStartFailed ? "failed" : "stopped";
                var server = new JObject { ["state"] = serverState };
                if (serverRunning) server["port"] = port.Value;
                if (serverState == "failed")
                    server["error"] = plugin?.LastMcpStartError ?? "The MCP server could not start.";
                state["server"] = server;

                // Real-request evidence: distinguishes "listening" from "your AI
                // app actually reached Rhino".
                var evidence = McpActivity.Current;
                // `latestIsFailure` is always sent. The "ok" and "fail" objects are added only
                // when their timestamps exist, so the UI must allow either to be absent.
                var evidenceState = new JObject
                {
                    ["latestIsFailure"] = evidence.LatestIsFailure
                };
                if (evidence.LastSuccessUtc.HasValue)
                    evidenceState["ok"] = new JObject
                    {
                        ["command"] = evidence.LastSuccessCommand,
                        ["time"] = evidence.LastSuccessUtc.Value.ToLocalTime().ToString("h:mm tt")
                    };
                if (evidence.LastFailureUtc.HasValue)
                    evidenceState["fail"] = new JObject
                    {
                        ["command"] = evidence.LastFailureCommand,
                        ["time"] = evidence.LastFailureUtc.Value.ToLocalTime().ToString("h:mm tt"),
                        ["error"] = Truncate(evidence.LastFailureError, 160)
                    };
                state["evidence"] = evidenceState;

                var apps = new JArray();
                // Each app status is copied field by field, and a null note becomes an empty
                // string.
                foreach (var status in GetAppSetupStatuses())
                {
                    apps.Add(new JObject
                    {
                        ["id"] = status.Id,
                        ["name"] = status.Name,
                        ["sub"] = status.Sub,
                        ["status"] = status.Status,
                        ["statusText"] = status.StatusText,
                        ["actionLabel"] = status.ActionLabel,
                        ["action"] = status.Action,
                        ["note"] = status.Note ?? ""
                    });
                }
                state["apps"] = apps;
                // The port is sent as a string so the stopped case can carry "Not listening".
                state["details"] = new JObject
                {
                    ["port"] = serverRunning ? port.Value.ToString() : "Not listening",
                    ["codexConfig"] = CodexConfigWriter.GetConfigPath(),
                    ["claudeConfig"] = ClaudeDesktopConfigWriter.GetConfigPath()
                };

                // A stopped or failed server passes port 0, which `AddDesktopFacts` only prints in
                // its running branch.
                AddDesktopFacts(state, serverState, serverRunning ? port.Value : 0, evidence);
            }

            // The setup-check fields are added in every mode, not just Desktop.
            state["setupChecking"] = _setupCheckRunning;
            state["setupCheckMessage"] = _setupCheckMessage;
            return state;
        }

        /// <summary>
        /// Adds three facts to `state` in the fixed order Setup, Server, Connection, plus the
        /// primary button and an optional close notice. It must run after `BuildShellState` has
        /// stored `state["server"]`, because the failed branch reads its "error" key.
        /// </summary>
        private void AddDesktopFacts(JObject state, string serverState, int port, McpActivity.Snapshot evidence)
        {
            var statuses = GetAppSetupStatuses();
            // `GetAppSetupStatuses` is called again here rather than reusing the list from
            // `BuildShellState`.
            var outdated = statuses.Where(a => a.Status == "stale").ToList();
            var saved = statuses.Where(a => a.Status == "saved").Select(a => a.Name).ToList();

            JObject setupFact;
            // Saved setups take precedence over stale ones. With one app "saved" and another
            // "stale", the fact reads "Setup saved" and lists only the saved app's name.
            if (saved.Count > 0)
                setupFact = Fact("Setup", "ok", "Setup saved",
                    string.Join(", ", saved) + ". Restart the app after changing setup.");
            else if (outdated.Count > 0)
                setupFact = Fact("Setup", "warn", "Connection setup needs attention",
                    "Choose your AI app below, then use Update setup or Repair setup.");
            else if (_setupCheckRunning)
                setupFact = Fact("Setup", "wait", "Checking saved setup", "You can keep working in Rhino while this finishes.");
            else if (statuses.Any(a => a.Id != "other" && a.Status == "unchecked"))
                setupFact = Fact("Setup", "warn", "Setup not checked", "Use Check setup again to retry.");
            else
                setupFact = Fact("Setup", "idle", "No app set up yet", "Optional. You can start the server first.");

            JObject serverFact, primary;
            if (serverState == "running")
            {
                serverFact = Fact("Server", "info", "Ready for your AI app", "Listening on port " + port + ".");
                primary = new JObject { ["label"] = "Stop MCP server", ["action"] = "desktop-stop", ["kind"] = "secondary",
                    ["note"] = "Stops connections to this Rhino window. Other Rhino windows keep running." };
            }
            else if (serverState == "failed")
            {
                // Shows the error text that `BuildShellState` placed on the server object.
                serverFact = Fact("Server", "err", "Could not start the Rhino connection", (string)((JObject)state["server"])["error"]);
                primary = new JObject { ["label"] = "Retry", ["action"] = "desktop-start", ["kind"] = "primary" };
            }
            else
            {
                serverFact = Fact("Server", "idle", "Server stopped", "Start it when an AI app should use Rhino.");
                primary = new JObject { ["label"] = "Start MCP", ["action"] = "desktop-start", ["kind"] = "primary" };
            }

            JObject connectionFact;
            // A recent failure outranks an earlier success. This branch reads the failure
            // timestamp's value directly.
            if (serverState == "running" && evidence.LatestIsFailure)
                connectionFact = Fact("Connection", "warn", "Last Rhino request failed",
                    evidence.LastFailureCommand + " at " + evidence.LastFailureUtc.Value.ToLocalTime().ToString("h:mm tt")
                    + ": " + Truncate(evidence.LastFailureError, 120));
            else if (serverState == "running" && evidence.LastSuccessUtc.HasValue)
                connectionFact = Fact("Connection", "ok", "Rhino request succeeded",
                    evidence.LastSuccessCommand + " at " + evidence.LastSuccessUtc.Value.ToLocalTime().ToString("h:mm tt") + ". Continue in your AI app.");
            else if (serverState == "running")
                connectionFact = Fact("Connection", "wait", "Waiting for an AI app request", "Start a new chat in your AI app. The first Rhino request appears here.");
            else
                connectionFact = Fact("Connection", "idle", "Not verified", "Needs a running server and a request from your AI app.");

            // The three-fact order here is the order the UI receives.
            state["facts"] = new JArray(setupFact, serverFact, connectionFact);
            state["primary"] = primary;
            // A failed server gets no close notice; only the running and stopped states set one.
            if (serverState == "running")
                state["closeNotice"] = "You can close this Elnerio panel. MCP will keep running so you can keep chatting in your AI app. Keep Rhino open.";
            else if (serverState == "stopped")
                state["closeNotice"] = "Once MCP is running, you can close this Elnerio panel and keep chatting in your AI app. Keep Rhino open.";
        }

        private static JObject Fact(string key, string tone, string value, string detail)
        {
            // The keys k, tone, v and d are the short field names the shell reads. A null detail
            // becomes "".
            return new JObject { ["k"] = key, ["tone"] = tone, ["v"] = value, ["d"] = detail ?? "" };
        }

        private static string Truncate(string s, int max)
        {
            // Null yields "" and strings within the limit pass through unchanged. A 200-character
            // error with max 160 becomes 160 characters plus "…", 161 in all.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
            return s.Substring(0, max) + "…";
        }

        private void RefreshShellUi()
        {
            // After disposal no refresh happens, including ones queued by the evidence timer.
            if (_isDisposed) return;

            // The evidence subscription is created lazily on the first refresh.
            EnsureEvidenceSubscription();
            JObject state;
            // A failure while building state skips this refresh and leaves the last rendered state
            // on screen.
            try { state = BuildShellState(); }
            catch (Exception) { return; }
            if (_useNativeUi)
            {
                RenderNativeShell(state);
            }
            else
            {
                // State is serialized compactly and passed to the page's `setShellState` function.
                var js = "setShellState(" + JsonHelper.ToJson(state, Newtonsoft.Json.Formatting.None) + ")";
                ExecuteJs(js);
            }
        }

        private void EnsureEvidenceSubscription()
        {
            // The flag stops repeated refreshes from adding the handler more than once.
            if (_evidenceSubscribed) return;
            _evidenceSubscribed = true;
            McpActivity.Changed += OnMcpEvidenceChanged;
        }

        private void OnMcpEvidenceChanged()
        {
            // Evidence can arrive many times per second during a busy chat;
            // only one refresh is queued inside any ~750 ms window.
            if (_evidenceRefreshTimer != null) return;
            // This is a one-shot timer: it fires once after 750 ms, because the period is
            // `Timeout.Infinite`. Clearing the field first lets the next change schedule a new
            // timer. The callback runs off the UI thread, so the refresh is marshalled with
            // `AsyncInvoke`.
            _evidenceRefreshTimer = new System.Threading.Timer(_ =>
            {
                _evidenceRefreshTimer?.Dispose();
                _evidenceRefreshTimer = null;
                Application.Instance?.AsyncInvoke(RefreshShellUi);
            }, null, 750, Timeout.Infinite);
        }

        private void DisposeShell()
        {
            // Releases the native pulse timer and dot, unsubscribes from evidence events, and
            // drops any pending refresh timer. It resets `_evidenceSubscribed` so a later refresh
            // could subscribe again.
            _nativeMcpPulseTimer?.Dispose();
            _nativeMcpPulseTimer = null;
            _nativeMcpDot?.Dispose();
            _nativeMcpDot = null;
            if (_evidenceSubscribed)
                McpActivity.Changed -= OnMcpEvidenceChanged;
            _evidenceSubscribed = false;
            _evidenceRefreshTimer?.Dispose();
            _evidenceRefreshTimer = null;
        }

        private static Control NativeEmpty()
        {
            // A 1×1 placeholder used to blank a host without leaving its content null.
            return new Panel { Size = new Size(1, 1) };
        }

        /// <summary>
        /// Mounts content into a host only when it differs from what the host
        /// already holds.
        /// </summary>
        private static void NativeSwap(Panel host, Control content)
        {
            // Skips reassigning the same control so it is not re-mounted; a null host is ignored.
            if (host != null && host.Content != content) host.Content = content;
        }

        private Control BuildNativeHeader()
        {
            // "ELNERIO" is the plugin brand, fixed.
            _nativeBrandLabel = new Label
            {
                Text = "ELNERIO",
                Font = new Font(SystemFont.Bold, 10),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Mode dropdown stays in the chrome: it's navigation, not the input.
            _nativeAccessModeDropdown = new DropDown { Width = 130, ToolTip = "Mode: where you chat with AI" };
            // Item positions are turned into modes through `NativeModeOrder[index]`, and
            // `SyncNativeModeControls` maps back with `Array.IndexOf`, so this list and that array
            // are paired by position.
            _nativeAccessModeDropdown.Items.Add("Desktop App");
            _nativeAccessModeDropdown.Items.Add("BYOK");
            _nativeAccessModeDropdown.Items.Add("Local CLI");
            _nativeAccessModeDropdown.SelectedIndexChanged += (s, e) =>
            {
                // Ignores index changes made by `SyncNativeModeControls`, which would otherwise
                // start a mode switch.
                if (_syncingNativeModeControls) return;
                var index = _nativeAccessModeDropdown.SelectedIndex;
                if (index >= 0 && index < NativeModeOrder.Length) RequestNativeModeSwitch(NativeModeOrder[index]);
            };
            _nativeMenuButton = new Button { Text = "Menu ▾", ToolTip = "New chat, History, Watch and Settings" };
            _nativeMenuButton.Click += (s, e) => ShowNativeMenu();
            // The empty stretching cell pushes the menu button to the right edge.
            var table = new TableLayout { Spacing = new Size(4, 0) };
            table.Rows.Add(new TableRow(
                new TableCell(_nativeBrandLabel, false),
                new TableCell(_nativeAccessModeDropdown, false),
                new TableCell(null, true),
                new TableCell(_nativeMenuButton, false)));
            return table;
        }

        private void RequestNativeModeSwitch(string target)
        {
            var current = CurrentShellMode();
            if (target == current) return;
            // Resets the dropdowns to the current mode before deciding. A refused or pending
            // switch then leaves the controls showing the mode that is actually active.
            SyncNativeModeControls(current, _config?.EffectiveLocalCliAgent);
            // Mode changes are blocked while a request is in progress.
            if (_isProcessing)
            {
                ShowSystemMessageUi("Finish or stop the current request before changing modes.");
                return;
            }
            // `ModeSwitchReasons` gets the current input text. When it returns no reasons, the
            // switch happens at once without asking.
            var reasons = ModeSwitchReasons(_nativeInput?.Text);
            if (reasons.Count == 0)
            {
                SetAccessModeFromPanel(target);
                return;
            }
            // Ignores further switch requests while a confirmation dialog is already pending.
            if (_nativeModeConfirmOpen) return;
            _nativeModeConfirmOpen = true;
            // The dialog is deferred out of the dropdown event. `_isDisposed` is checked again
            // because the panel may be gone by the time it runs, and `finally` clears the pending
            // flag even if the dialog throws.
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    if (_isDisposed) return;
                    // Any target other than Desktop or BYOK is labelled Local CLI.
                    var label = target == ShellModeDesktop ? "Desktop App" : target == ShellModeByok ? "BYOK" : "Local CLI";
                    if (ModeSwitchDialog.Ask(this, label, reasons))
                        SetAccessModeFromPanel(target);
                    else
                        _nativeAccessModeDropdown?.Focus();
                }
                finally { _nativeModeConfirmOpen = false; }
            });
        }

        private void ShowNativeMenu()
        {
            var mode = CurrentShellMode();
            // New chat / History only act on the live chat transcript, so they
            // show only while the native chat body is visible in a chat mode.
            var chatActionsVisible = _nativeBody != null
                && ReferenceEquals(_nativeBody.Content, _nativeChatBody)
                && (mode == ShellModeCli || mode == ShellModeByok);
            var watchActive = _orchestrator != null && _orchestrator.IsWatchModeActive;
            var watchAvailable = _config != null && _config.AdvancedToolsEnabled && _config.WatchModeEnabled;

            var menu = new ContextMenu();
            if (chatActionsVisible)
            {
                // Disabled items serve as section headings in the menu.
                menu.Items.Add(new ButtonMenuItem { Text = "Chat", Enabled = false });
                var newChatItem = new ButtonMenuItem { Text = "New chat" };
                newChatItem.Click += (s, e) => StartNativeNewChat();
                menu.Items.Add(newChatItem);
                var historyItem = new ButtonMenuItem { Text = "History" };
                historyItem.Click += (s, e) => ShowNativeHistory();
                menu.Items.Add(historyItem);
                menu.Items.Add(new SeparatorMenuItem());
            }

            // The watch item also shows when a watch is active but the settings no longer allow
            // it, so it can still be stopped.
            if (watchAvailable || watchActive)
            {
                menu.Items.Add(new ButtonMenuItem { Text = "Scene", Enabled = false });
                var watchItem = new ButtonMenuItem { Text = watchActive ? "Stop Watch" : "Start Watch" };
                watchItem.Click += (s, e) => ToggleWatchFromToolbar();
                menu.Items.Add(watchItem);
                menu.Items.Add(new SeparatorMenuItem());
            }

            var settingsItem = new ButtonMenuItem { Text = "Settings" };
            settingsItem.Click += (s, e) => ShowSettings();
            menu.Items.Add(settingsItem);
            menu.Show(_nativeMenuButton);
        }

        private void StartNativeNewChat()
        {
            // The current chat is saved before its id is cleared. The generation counter is
            // bumped, then both the orchestrator history and the displayed messages are emptied,
            // the latter under `_displayMessagesLock`.
            SaveCurrentChat();
            _activeChatId = null;
            _chatGeneration += 1;
            _orchestrator?.ClearHistory();
            lock (_displayMessagesLock)
            {
                _displayMessages.Clear();
            }
            HideNativeResponseRating();
            _nativeTranscript.Text = "";
            ShowSystemMessageUi("New chat started.");
            ShowNativeSuggestions();
            RefreshNativeHistoryList(null);
            HideNativeHistory();
        }

        private void ShowNativeHistory()
        {
            // Needs both the host and the dropdown; otherwise it does nothing.
            if (_nativeHistoryHost == null || _nativeHistoryDropdown == null) return;
            RefreshNativeHistoryList(null);
            // Hiding first detaches the dropdown and buttons from any earlier strip, so they can
            // be placed in the new `TableLayout`.
            HideNativeHistory();
            // Despite its name, this button only closes the strip.
            var applyButton = new Button { Text = "Close" };
            applyButton.Click += (s, e) => HideNativeHistory();
            var layout = new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_nativeHistoryDropdown, true),
                        new TableCell(_nativeLoadHistoryButton, false),
                        new TableCell(_nativeDeleteHistoryButton, false),
                        new TableCell(applyButton, false))
                }
            };
            NativeSwap(_nativeHistoryHost, layout);
            _nativeHistoryDropdown.Focus();
        }

        private void HideNativeHistory()
        {
            // Acts only when the history strip (a `TableLayout`) is showing; otherwise nothing is
            // detached.
            if (_nativeHistoryHost == null || !(_nativeHistoryHost.Content is TableLayout)) return;
            _nativeHistoryHost.Content = NativeEmpty();
            _nativeHistoryDropdown?.Detach();
            _nativeLoadHistoryButton?.Detach();
            _nativeDeleteHistoryButton?.Detach();
        }

        private Control BuildNativeSelectorRow()
        {
            _nativeCliAgentDropdown = new DropDown
            {
                Width = 82,
                ToolTip = "Local CLI assistant"
            };
            _nativeCliAgentDropdown.Items.Add("Claude Code");
            _nativeCliAgentDropdown.Items.Add("Codex");
            _nativeCliAgentDropdown.SelectedIndexChanged += (s, e) =>
            {
                if (_syncingNativeModeControls) return;
                // Index 1 maps to "codex" and anything else to "claude", matching the two items
                // added above.
                SetCliAgentFromPanel(_nativeCliAgentDropdown.SelectedIndex == 1 ? "codex" : "claude");
            };

            _nativeByokProviderDropdown = new DropDown
            {
                Width = 82,
                ToolTip = "BYOK provider"
            };
            // Items follow `ByokProviderOrder`, so a selected index maps straight back to a
            // provider.
            foreach (var provider in ByokProviderOrder)
                _nativeByokProviderDropdown.Items.Add(ByokProviderLabel(provider));
            _nativeByokProviderDropdown.SelectedIndexChanged += (s, e) =>
            {
                if (_syncingNativeModeControls) return;
                var index = _nativeByokProviderDropdown.SelectedIndex;
                if (index >= 0 && index < ByokProviderOrder.Length)
                    SetByokProviderFromPanel(ByokProviderOrder[index]);
            };

            _nativeSelectorLeft = new Panel { Content = _nativeCliAgentDropdown };

            _nativeSelectorTaskHost = new Panel { Content = NativeEmpty() };

            // `_nativeModelDropdown` and `_nativeModeDropdown` must already exist, because they
            // are resized here and placed in the table.
            _nativeModelDropdown.Width = 100;
            _nativeModeDropdown.Width = 104;

            _nativeSelectorTable = new TableLayout
            {
                Spacing = new Size(4, 0),
                Rows =
                {
                    new TableRow(
                        (TableCell)_nativeSelectorLeft,
                        (TableCell)_nativeModelDropdown,
                        (TableCell)_nativeSelectorTaskHost,
                        new TableCell(null, true))
                }
            };
            // The selector table is built but not mounted; the row starts with the placeholder.
            _nativeSelectorRow = new Panel { Content = NativeEmpty() };
            return _nativeSelectorRow;
        }

        private void SyncNativeModeControls(string mode, string cliAgent)
        {
            // The flag is raised for the whole sync and cleared in `finally`, so handlers resume
            // even if a step throws.
            _syncingNativeModeControls = true;
            try
            {
                if (_nativeAccessModeDropdown != null)
                    _nativeAccessModeDropdown.SelectedIndex = Array.IndexOf(NativeModeOrder, mode);
                if (_nativeCliAgentDropdown != null)
                    _nativeCliAgentDropdown.SelectedIndex = cliAgent == "codex" ? 1 : 0;
                if (_nativeByokProviderDropdown != null)
                {
                    var selected = Array.IndexOf(ByokProviderOrder, ModelCatalog.NormalizeProvider(_config?.ByokProvider));
                    // An unknown provider gives -1, which is clamped to the first entry.
                    _nativeByokProviderDropdown.SelectedIndex = Math.Max(0, selected);
                }
            }
            finally
            {
                _syncingNativeModeControls = false;
            }
        }
    }
}
