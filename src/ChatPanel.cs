/*
 * Runs the panel's MCP server, watch mode, status indicators, viewport attachments and task-mode
 * switching. The MCP methods keep three copies of state in step: the persisted AIConfig reloaded
 * from storage, the in-memory _config, and the plugin's running server. Each method writes both
 * configs, then starts or stops the plugin. RefreshAdminToolbarStateUi is the shared endpoint: it
 * recomputes visibility, stops watch mode when its preconditions lapse, and pushes state to the
 * WebView or the native controls. Mode switches save and clear the current chat and hold a short
 * handoff summary, which InjectModeHandoff appends once to the next prompt.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Eto.Forms;
using Newtonsoft.Json;
using RhinoElnerio.AI;
using Rhino;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        /// <summary>
        /// Applies only in the IsAgentCliMode or IsCodexMode local modes. It forces the persisted
        /// and in-memory configs to enabled with ShellModeCli, starts the server when needed, and
        /// rolls both configs back to "off" if no port comes up, so a failed start is not
        /// remembered as enabled. Exceptions are reported only when announce is true and are
        /// swallowed otherwise.
        /// </summary>
        private void EnsureLocalModeMcpAutoStarted(bool announce)
        {
            try
            {
                if (_config == null) return;
                if (!_config.IsAgentCliMode && !_config.IsCodexMode) return;

                var plugin = RhinoElnerioPlugin.Instance;
                if (plugin == null || plugin.McpAutoStartSuppressed) return;

                // The stored copy is edited and saved only when a field actually differs, which
                // avoids a disk write on every call; _config is then patched directly to match.
                var stored = AIConfig.Load();
                bool changed = false;

                if (!stored.EnableMcpServer)
                {
                    stored.EnableMcpServer = true;
                    changed = true;
                }

                if (!string.Equals(stored.McpMode, ShellModeCli, StringComparison.OrdinalIgnoreCase))
                {
                    stored.McpMode = ShellModeCli;
                    changed = true;
                }

                if (changed) stored.Save();
                _config.EnableMcpServer = true;
                _config.McpMode = ShellModeCli;

                // A server that reports running but has no active port is started again, since the
                // port is what the rest of this method relies on.
                if (!plugin.IsMcpServerRunning || !plugin.ActiveMcpPort.HasValue)
                    plugin.StartMcpServer();

                int? port = plugin.ActiveMcpPort;
                if (port.HasValue)
                {
                    if (announce)
                        ShowSystemMessageUi($"Rhino connected on port {port.Value}. Chat with your assistant below.");
                    return;
                }

                // The config is reloaded before the rollback, so the reversion is applied to what
                // is on disk now rather than to the copy edited above.
                stored = AIConfig.Load();
                stored.EnableMcpServer = false;
                stored.McpMode = "off";
                stored.Save();
                _config.EnableMcpServer = false;
                _config.McpMode = "off";

                if (announce)
                    ShowSystemMessageUi("MCP could not auto-start for local mode. Ports 9876-9887 are unavailable.");
            }
            catch (Exception ex)
            {
                if (announce)
                    ShowError("Local-mode MCP auto-start failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the local-mode auto-start, this leaves both configs untouched and does not roll
        /// anything back when no port appears; it only reports the outcome.
        /// </summary>
        private void EnsureMcpDesktopStarted(bool announce)
        {
            try
            {
                if (_config == null || !_config.IsMcpDesktopMode) return;

                var plugin = RhinoElnerioPlugin.Instance;
                if (plugin == null || plugin.McpAutoStartSuppressed) return;

                if (!plugin.IsMcpServerRunning || !plugin.ActiveMcpPort.HasValue)
                    plugin.StartMcpServer();

                int? port = plugin.ActiveMcpPort;
                if (port.HasValue)
                {
                    if (announce)
                        ShowSystemMessageUi($"MCP Desktop mode active on port {port.Value}. Use Claude Desktop or Codex Desktop to connect.");
                }
                else if (announce)
                {
                    ShowSystemMessageUi("MCP could not start. Check if another application is using ports 9876-9887.");
                }
            }
            catch (Exception ex)
            {
                if (announce)
                    ShowError("MCP Desktop start failed: " + ex.Message);
            }
        }

        /// <summary>
        /// _mcpToggleInProgress is set here and cleared only by the one-shot timer in finally, so
        /// every path, including the early returns, ignores further clicks for one second. Local
        /// modes toggle on or off based on whether the server is running. Other modes step through
        /// the stored mode: off, then ShellModeDesktop, then ShellModeCli, then off.
        /// </summary>
        private void ToggleMcpFromToolbar()
        {
            if (_mcpToggleInProgress) return;
            _mcpToggleInProgress = true;
            try
            {
                if (_config == null || (!_config.AdvancedToolsEnabled && !_config.IsAgentCliMode && !_config.IsCodexMode))
                {
                    ShowSystemMessageUi("Advanced tools are disabled. Enable them in Settings.");
                    return;
                }

                var currentPlugin = RhinoElnerioPlugin.Instance;
                var stored        = AIConfig.Load();
                // A null stored mode counts as "off", so the first press outside local modes goes
                // to ShellModeDesktop. The comparisons below are case-sensitive, so any other
                // stored value falls through to "off".
                string currentStored = stored.McpMode ?? "off";

                string desired;
                if (_config.IsAgentCliMode || _config.IsCodexMode)
                {
                    // Local Elnerio chat needs Rhino's tools, so locked 'desktop' MCP is unsafe there.
                    desired = currentPlugin?.IsMcpServerRunning == true ? "off" : ShellModeCli;
                }
                else if (currentStored == "off")     desired = ShellModeDesktop;
                else if (currentStored == ShellModeDesktop) desired = ShellModeCli;
                else                                  desired = "off";

                if (desired == "off")
                {
                    // Watch mode depends on a running server, so it is stopped before the server
                    // and config go off.
                    if (_orchestrator != null && _orchestrator.IsWatchModeActive)
                    {
                        _orchestrator.StopWatchMode();
                        ShowSystemMessageUi("Watch mode stopped because MCP was disabled.");
                    }
                    stored.EnableMcpServer = false;
                    stored.McpMode         = "off";
                    stored.Save();
                    _config.EnableMcpServer = false;
                    _config.McpMode         = "off";
                    currentPlugin?.StopMcpServer();
                    ShowSystemMessageUi("MCP server stopped.");
                }
                else
                {
                    // With no plugin instance nothing starts and port stays null, which leads into
                    // the failure branch that persists "off".
                    if (currentPlugin == null || !currentPlugin.IsMcpServerRunning)
                        currentPlugin?.StartMcpServer();

                    int? port = currentPlugin?.ActiveMcpPort;

                    // Config is saved as enabled only after a port is confirmed, so a failed start
                    // leaves both copies off.
                    if (port.HasValue)
                    {
                        stored.EnableMcpServer = true;
                        stored.McpMode         = desired;
                        stored.Save();
                        _config.EnableMcpServer     = true;
                        _config.McpMode             = desired;
                        if (desired == ShellModeDesktop)
                            ShowSystemMessageUi($"MCP locked mode on port {port.Value}. Press MCP again to open local chat.");
                        else
                            ShowSystemMessageUi($"Rhino connected on port {port.Value}. Chat with your assistant below.");
                    }
                    else
                    {
                        stored.EnableMcpServer = false;
                        stored.McpMode         = "off";
                        stored.Save();
                        _config.EnableMcpServer = false;
                        _config.McpMode         = "off";
                        ShowSystemMessageUi("MCP could not start. Ports 9876-9887 are unavailable.");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("MCP toggle failed: " + ex.Message);
            }
            finally
            {
                RefreshAdminToolbarStateUi();
                // Cooldown before another toggle is accepted.
                _mcpToggleCooldown?.Dispose();
                // Due time 1000 ms with an infinite period fires once. The callback runs on a
                // thread-pool thread, so the flag is reset through RunOnUi. The earlier timer is
                // disposed so only the latest cooldown clears the flag.
                _mcpToggleCooldown = new System.Threading.Timer(_ =>
                {
                    RunOnUi(() => _mcpToggleInProgress = false);
                }, null, 1000, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Unconditional stop with no cooldown guard. It uses the same order as the toggle's off
        /// path: watch mode first, then both configs, then the server, then a toolbar refresh in
        /// finally.
        /// </summary>
        private void StopMcpFromToolbar()
        {
            try
            {
                if (_orchestrator != null && _orchestrator.IsWatchModeActive)
                {
                    _orchestrator.StopWatchMode();
                    ShowSystemMessageUi("Watch mode stopped because MCP was disabled.");
                }
                var stored = AIConfig.Load();
                stored.EnableMcpServer = false;
                stored.McpMode = "off";
                stored.Save();
                _config.EnableMcpServer = false;
                _config.McpMode         = "off";
                RhinoElnerioPlugin.Instance?.StopMcpServer();
                ShowSystemMessageUi("MCP server stopped.");
            }
            catch (Exception ex)
            {
                ShowError("MCP stop failed: " + ex.Message);
            }
            finally
            {
                RefreshAdminToolbarStateUi();
            }
        }

        /// <summary>
        /// The checks run in order: advanced tools on, orchestrator present, watch controls
        /// enabled. Stopping needs nothing more; starting also needs the server running with a
        /// port.
        /// </summary>
        private void ToggleWatchFromToolbar()
        {
            try
            {
                if (_config == null || !_config.AdvancedToolsEnabled)
                {
                    ShowSystemMessageUi("Advanced tools are disabled. Enable them in Settings.");
                    return;
                }
                if (_orchestrator == null)
                {
                    ShowSystemMessageUi("Elnerio is still starting. Try watch mode again in a moment.");
                    return;
                }

                if (_config == null || !_config.WatchModeEnabled)
                {
                    ShowSystemMessageUi("Watch controls are hidden. Enable them in Settings.");
                    return;
                }

                var plugin = RhinoElnerioPlugin.Instance;
                // This is the same running-with-port test RefreshAdminToolbarStateUi uses, so the
                // toolbar and this check agree on whether MCP is up.
                bool mcpRunning = plugin != null && plugin.IsMcpServerRunning && plugin.ActiveMcpPort.HasValue;

                if (_orchestrator.IsWatchModeActive)
                {
                    _orchestrator.StopWatchMode();
                    ShowSystemMessageUi("Watch mode stopped.");
                }
                else
                {
                    if (!mcpRunning)
                    {
                        ShowSystemMessageUi("Start MCP first, then enable watch mode.");
                        return;
                    }
                    _orchestrator.StartWatchMode();
                    ShowSystemMessageUi("Watch mode started. Model in Rhino - I will observe your actions.");
                }
            }
            catch (Exception ex)
            {
                ShowError("Watch toggle failed: " + ex.Message);
            }
            finally
            {
                RefreshAdminToolbarStateUi();
            }
        }

        /// <summary>
        /// Desktop mode takes precedence, then Codex, then agent CLI, then BYOK; no config yields
        /// an empty string. The model label comes from the catalog for the current auth mode and
        /// provider, keyed by ActiveModelKey. For example, Codex mode gives "Codex · " followed by
        /// that label.
        /// </summary>
        private string GetAccessModeShortLabel()
        {
            if (_config == null)
                return "";

            if (_config.IsMcpDesktopMode)
                return "MCP Mode";

            string modelLabel = ModelCatalog.LabelFor(
                ModelCatalog.ForMode(_config.AuthMode, _config.ByokProvider),
                _config.ActiveModelKey);

            if (_config.IsCodexMode)
            {
                return "Codex · " + modelLabel;
            }

            if (_config.IsAgentCliMode)
            {
                return "Claude Code · " + modelLabel;
            }

            if (_config.IsByokMode)
            {
                return "BYOK · " + modelLabel;
            }

            return "Choose an access mode";
        }

        /// <summary>
        /// The label is pushed only to the WebView; the native UI is not updated from here.
        /// </summary>
        private void RefreshAccessModeIndicator()
        {
            string label = GetAccessModeShortLabel();
            if (!_useNativeUi)
                ExecuteJs("setAccessMode(" + JsonEncode(label) + ")");
        }

        /// <summary>
        /// The native dropdown's indices must follow the chat, gh, consult order of the array
        /// below. An unrecognised _currentMode leaves the selection where it was. The dropdown is
        /// updated whenever it exists, whichever UI is active.
        /// </summary>
        private void RefreshConsultIndicator()
        {
            if (!_useNativeUi)
                ExecuteJs($"setMode('{_currentMode}')");
            if (_nativeModeDropdown != null)
            {
                string[] modes = { "chat", "gh", "consult" };
                for (int i = 0; i < modes.Length; i++)
                {
                    if (modes[i] == _currentMode)
                    {
                        _nativeModeDropdown.SelectedIndex = i;
                        break;
                    }
                }
                RefreshNativeTaskExtras();
            }
        }

        /// <summary>
        /// Recomputes every toolbar flag from _config and the plugin. The MCP button shows when
        /// advanced tools are on or a local agent mode is active. Watch controls show only with
        /// advanced tools and WatchModeEnabled.
        /// </summary>
        private void RefreshAdminToolbarStateUi()
        {
            bool advanced = _config != null && _config.AdvancedToolsEnabled;
            bool mcpCfg = _config != null && _config.EnableMcpServer;
            var pluginStateUi = RhinoElnerioPlugin.Instance;
            int? portUi = pluginStateUi?.ActiveMcpPort;
            bool mcpRun = (pluginStateUi?.IsMcpServerRunning ?? false) && portUi.HasValue;
            bool watchVis = advanced && _config != null && _config.WatchModeEnabled;

            bool showMcpUi = advanced || (_config != null && (_config.IsAgentCliMode || _config.IsCodexMode));
            string portUiStr = portUi.HasValue ? portUi.Value.ToString() : "";
            bool watchUi = _orchestrator != null && _orchestrator.IsWatchModeActive;
            // Keeps the rule that watch mode never stays active without visible watch controls and
            // a running server. For example, if the server stops while watching, the next refresh
            // stops watch mode and reports it as off.
            if ((!watchVis || !mcpRun || !advanced) && watchUi)
            {
                _orchestrator.StopWatchMode();
                watchUi = false;
            }

            // Native Eto mode: buttons are wired directly to actions, so only
            // the WebView JS state-pushes need to run when the HTML UI is active.
            if (!_useNativeUi)
            {
                // A null McpMode is sent to the page as "off".
                string mcpModeJsRaw = _config != null ? (_config.McpMode ?? "off") : "off";
                var projNameJs = RhinoDoc.ActiveDoc?.Name;
                if (string.IsNullOrEmpty(projNameJs))
                    projNameJs = "Untitled";
                // These three installation checks run on every refresh while the WebView UI is
                // active.
                bool claudeDTUiJs = SettingsDialog.IsClaudeDesktopAlreadyConfigured();
                bool codexInstalledJs = SettingsDialog.IsCodexInstalled();
                bool codexDTJs = SettingsDialog.IsCodexDesktopAlreadyConfigured();
                // Arguments must follow setMcpState's parameter order in the page script. Strings
                // go through JsonEncode, and booleans are written as bare JS literals.
                ExecuteJs($"setMcpState({(mcpCfg ? "true" : "false")}, {(mcpRun ? "true" : "false")}, {JsonEncode(portUiStr)}, {JsonEncode(mcpModeJsRaw)}, {JsonEncode(projNameJs)}, {(claudeDTUiJs ? "true" : "false")}, {(codexInstalledJs ? "true" : "false")}, {(codexDTJs ? "true" : "false")}, {JsonEncode(_config?.AuthMode ?? "")})");
                // Toggle the Desktop-mode 'MCP' button visibility from the active access mode.
                ExecuteJs($"var m=document.getElementById('mcp-btn');if(m)m.style.display={(showMcpUi ? "''" : "'none'")};");

                ExecuteJs($"setWatchVisibility({(watchVis ? "true" : "false")})");
                ExecuteJs($"setWatchMode({(watchUi ? "true" : "false")})");
                ExecuteJs($"setMode('{_currentMode}')");
            }
            // The native refreshes run in both UI modes, after any WebView pushes.
            RefreshNativeAdminButtons();
            RefreshConsultIndicator();
            RefreshShellUi();
        }

        /// <summary>
        /// Captures the active view at 400×300 and encodes it as JPEG at quality 80, or as PNG when
        /// no JPEG encoder is found. The bytes and the metadata text are held for the next send,
        /// and a preview is shown. Any exception is swallowed; _pendingViewportImage is assigned
        /// only after encoding completes.
        /// </summary>
        private void CaptureViewportForAttach()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var view = doc?.Views?.ActiveView;
                if (view == null) return;
                var size = new System.Drawing.Size(400, 300);
                var bmp = view.CaptureToBitmap(size);
                if (bmp == null) return;
                using (var ms = new System.IO.MemoryStream())
                {
                    // The encoder is looked up by MIME type because Save with quality parameters
                    // needs an ImageCodecInfo rather than an ImageFormat.
                    var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                                   .FirstOrDefault(c => c.MimeType == "image/jpeg");
                    if (jpeg != null)
                    {
                        // A single-slot parameter set carrying only quality, on GDI+'s 0–100
                        // scale.
                        var ep = new System.Drawing.Imaging.EncoderParameters(1);
                        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                            System.Drawing.Imaging.Encoder.Quality, 80L);
                        bmp.Save(ms, jpeg, ep);
                    }
                    else
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // ToArray copies the encoded bytes out before the using block disposes the
                    // stream.
                    _pendingViewportImage = ms.ToArray();
                }

                // Context sent to the AI alongside the screenshot: pixels alone lose Rhino context
                // (which view/camera, what's selected, real model bounds). Keep it compact — it rides
                // (and is cached) with this turn, so it must not grow with the conversation.
                _pendingViewportMetadata = BuildViewportMetadata();

                // Show preview in chat
                string b64preview = Convert.ToBase64String(_pendingViewportImage);
                ExecuteJs($"showVpPreview('{b64preview}')");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds one bracketed, newline-separated block, or returns null when there is no active
        /// view or viewport, or on any exception. A projection that is neither parallel nor
        /// perspective is labelled two-point. Invariant culture keeps "." as the decimal separator,
        /// and coordinates show at most two decimals, so a camera at (10.126, 0, 5) prints as
        /// (10.13, 0, 5).
        /// </summary>
        private string BuildViewportMetadata()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var view = doc?.Views?.ActiveView;
                if (view == null) return null;
                var vp = view.ActiveViewport;
                if (vp == null) return null;

                var sb = new System.Text.StringBuilder();
                sb.Append("[Viewport context for the attached screenshot:");
                string proj = vp.IsParallelProjection ? "parallel" : (vp.IsPerspectiveProjection ? "perspective" : "two-point");
                string display = vp.DisplayMode?.LocalName ?? "default";
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n- View: {0} ({1} projection, {2} display)",
                    string.IsNullOrEmpty(vp.Name) ? "Active" : vp.Name, proj, display);

                var cam = vp.CameraLocation;
                var tgt = vp.CameraTarget;
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n- Camera: ({0:0.##}, {1:0.##}, {2:0.##}) -> target ({3:0.##}, {4:0.##}, {5:0.##})",
                    cam.X, cam.Y, cam.Z, tgt.X, tgt.Y, tgt.Z);

                sb.Append("\n- Units: ").Append(ShortUnit(doc.ModelUnitSystem));

                // In RhinoCommon the two false arguments exclude lights and grips. A null result
                // is treated as an empty selection.
                var sel = (doc.Objects.GetSelectedObjects(false, false) ?? Enumerable.Empty<Rhino.DocObjects.RhinoObject>()).ToList();
                if (sel.Count > 0)
                {
                    // Counts grouped by type — far more useful to the model than a bare ID list.
                    var byType = sel.GroupBy(o => o.ObjectType.ToString()).OrderByDescending(g => g.Count()).ToList();
                    string breakdown = string.Join(", ", byType.Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}"));
                    sb.Append("\n- Selected: ").Append(sel.Count).Append(sel.Count == 1 ? " object (" : " objects (").Append(breakdown).Append(")");
                    // At most eight ids are listed; with 12 selected, eight are printed followed
                    // by ", ...". This keeps the block short however large the selection is.
                    var ids = sel.Take(8).Select(o => o.Id.ToString()).ToList();
                    sb.Append("\n  ids: ").Append(string.Join(", ", ids));
                    if (sel.Count > 8) sb.Append(", ...");
                }
                else
                {
                    sb.Append("\n- Selected: none");
                }

                sb.Append("\n- Document objects: ").Append(doc.Objects.Count);
                sb.Append(']');
                return sb.ToString();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Common units map to short abbreviations. Any other UnitSystem falls back to its
        /// lower-cased enum name, so Yards becomes "yards".
        /// </summary>
        private static string ShortUnit(Rhino.UnitSystem u)
        {
            switch (u)
            {
                case Rhino.UnitSystem.Millimeters: return "mm";
                case Rhino.UnitSystem.Centimeters: return "cm";
                case Rhino.UnitSystem.Meters:      return "m";
                case Rhino.UnitSystem.Inches:      return "in";
                case Rhino.UnitSystem.Feet:        return "ft";
                case Rhino.UnitSystem.Kilometers:  return "km";
                case Rhino.UnitSystem.Miles:       return "mi";
                default:                           return u.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Sends every non-deleted block definition as a JSON array of name and object count,
        /// sorted by name, into a single-quoted JS string literal. Errors are swallowed and the
        /// panel is left unchanged.
        /// </summary>
        private void PopulateBlocksPanel()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                var blocks = doc.InstanceDefinitions
                    .Where(d => !d.IsDeleted)
                    .Select(d => new { name = d.Name, count = d.ObjectCount })
                    .OrderBy(b => b.name)
                    .ToList();
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(blocks);
                // Escape single quotes for JS injection
                json = json.Replace("\\", "\\\\").Replace("'", "\\'");
                ExecuteJs($"populateBlocks('{json}')");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only "scripted" (ignoring case and surrounding spaces) selects scripted; anything else,
        /// including null, selects visual. Nothing happens unless the value changes. A change
        /// clears the last GH definition and persists the preference, through the write-behind
        /// queue when one exists and synchronously otherwise.
        /// </summary>
        private void SetGhSubModeFromUi(string value)
        {
            var normalized = (value ?? "").Trim().ToLowerInvariant() == "scripted" ? "scripted" : "visual";
            if (!string.Equals(_ghSubMode, normalized, StringComparison.OrdinalIgnoreCase))
            {
                _ghSubMode = normalized;
                ClearGHDefinitionState();
                _config.PreferredGhSubMode = _ghSubMode;
                if (_writeBehindQueue != null)
                {
                    _writeBehindQueue.Enqueue(() => _config.Save());
                }
                else
                {
                    _config.Save();
                }
            }
        }

        /// <summary>
        /// Unknown mode names become "chat", and switching to the current mode is a no-op. The
        /// handoff summary is stored rather than sent; InjectModeHandoff attaches it to the next
        /// prompt.
        /// </summary>
        private void SetMode(string mode)
        {
            if (mode != "chat" && mode != "gh" && mode != "consult") mode = "chat";
            if (mode == _currentMode)
                return;

            string previousMode = _currentMode;
            // Must run before _displayMessages is cleared below, because the summary is read from
            // those messages.
            string handoffSummary = BuildModeHandoffSummary(previousMode, mode);
            _currentMode = mode;
            // Persist immediately so a panel rebuild doesn't revert to the old mode.
            _config.PreferredMode = _currentMode;
            if (_writeBehindQueue != null)
            {
                _writeBehindQueue.Enqueue(() => _config.Save());
            }
            else
            {
                _config.Save();
            }
            _orchestrator?.SetConversationMode(_currentMode, "direct");
            // Save current chat and start fresh per-mode chat.
            SaveCurrentChat();
            _activeChatId = null;
            _chatGeneration++;
            _orchestrator?.ClearHistory();
            lock (_displayMessagesLock) { _displayMessages.Clear(); }
            ClearGHDefinitionState();
            ClearChatUi();
            ExecuteJs($"setMode('{_currentMode}')");
            string modeText;
            if (_currentMode == "gh")
                modeText = "Grasshopper task.";
            else if (_currentMode == "consult")
                modeText = "Consult task. Elnerio inspects and advises without editing your model.";
            else
                modeText = "Code task.";
            ShowSystemMessageUi(modeText);
            // This tip appears only when entering gh mode under BYOK.
            if (_currentMode == "gh" && _config.IsByokMode)
                ShowSystemMessageUi("Tip: Make sure Grasshopper is open before sending prompts. Run _Grasshopper in Rhino if needed. GH tools work locally — MCP is not required.");
            RefreshConsultIndicator();
            if (!string.IsNullOrWhiteSpace(handoffSummary))
            {
                _pendingModeHandoffSummary = handoffSummary;
                ShowSystemMessageUi("Previous task context will carry over.");
            }
        }

        /// <summary>
        /// A two-way switch: chat goes to gh, and every other mode, consult included, goes to chat.
        /// Unlike SetMode it has no same-mode early return. It runs the same persist-save-clear
        /// sequence with shorter status messages.
        /// </summary>
        private void ToggleGhMode()
        {
            string prev = _currentMode;
            if (_currentMode == "chat")
                _currentMode = "gh";
            else
                _currentMode = "chat";
            string handoffSummary = BuildModeHandoffSummary(prev, _currentMode);
            _config.PreferredMode = _currentMode;
            if (_writeBehindQueue != null)
            {
                _writeBehindQueue.Enqueue(() => _config.Save());
            }
            else
            {
                _config.Save();
            }
            _orchestrator?.SetConversationMode(_currentMode, "direct");
            SaveCurrentChat();
            _activeChatId = null;
            _chatGeneration++;
            _orchestrator?.ClearHistory();
            lock (_displayMessagesLock) { _displayMessages.Clear(); }
            ClearGHDefinitionState();
            ClearChatUi();
            ExecuteJs($"setMode('{_currentMode}')");
            string modeText;
            if (_currentMode == "gh")
                modeText = "Grasshopper mode.";
            else
                modeText = "Model mode.";
            ShowSystemMessageUi(modeText);
            RefreshConsultIndicator();
            if (!string.IsNullOrWhiteSpace(handoffSummary))
            {
                _pendingModeHandoffSummary = handoffSummary;
                ShowSystemMessageUi("Previous task context will carry over.");
            }
        }

        /// <summary>
        /// The prompt is lower-cased and each keyword is matched as a plain substring, so a keyword
        /// inside a longer word still matches. Keywords are compared as stored, so one containing
        /// capitals can never match.
        /// </summary>
        private static bool IsAlgorithmicGhPrompt(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
                return false;
            string lower = prompt.ToLowerInvariant();
            foreach (string kw in AlgorithmicGhKeywords)
            {
                if (lower.Contains(kw))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exact names are compared case-sensitively, while the prefixes ignore case. So
        /// "GET_GH_CANVAS" counts as an inspection tool but "Is_Grasshopper_Open" does not.
        /// </summary>
        private static bool IsGhInspectionTool(string toolName)
        {
            if (string.IsNullOrEmpty(toolName))
                return false;
            return toolName == "is_grasshopper_open"
                || toolName == "list_available_gh_components"
                || toolName.StartsWith("get_gh", StringComparison.OrdinalIgnoreCase)
                || toolName.StartsWith("get_grasshopper", StringComparison.OrdinalIgnoreCase)
                || toolName.StartsWith("list_grasshopper", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The native UI gets a plain text line; the WebView gets a page-side suggestion for gh.
        /// </summary>
        private void ShowModeSwitchSuggestionUi()
        {
            if (_useNativeUi)
            {
                AppendNativeLine("[Tip] Switch to GH mode (dropdown above) to apply the suggested fix — the diagnosis carries over.");
                return;
            }
            ExecuteJs("showModeSwitchSuggestion('gh')");
        }

        /// <summary>
        /// One-shot: the pending summary is cleared on the first non-blank prompt, and a blank
        /// prompt leaves it waiting. For example, "make it taller" with a summary S becomes "make
        /// it taller\n[context: S]".
        /// </summary>
        private string InjectModeHandoff(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt) || string.IsNullOrWhiteSpace(_pendingModeHandoffSummary))
                return prompt;
            string summary = _pendingModeHandoffSummary;
            _pendingModeHandoffSummary = null;
            return prompt + "\n[context: " + summary + "]";
        }

        /// <summary>
        /// Takes the newest user and assistant messages under the lock, then trims them outside it.
        /// The task hint is capped at 100 characters and the findings at 600 plus "...". Returns
        /// null when there are no messages or both hints end up empty.
        /// </summary>
        private string BuildModeHandoffSummary(string fromMode, string toMode)
        {
            ChatMessage lastUser, lastAi;
            lock (_displayMessagesLock)
            {
                if (_displayMessages == null || _displayMessages.Count == 0)
                    return null;
                lastUser = _displayMessages.LastOrDefault(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
                lastAi = _displayMessages.LastOrDefault(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase));
            }

            string taskHint = "";
            if (lastUser?.Text != null && !string.IsNullOrWhiteSpace(lastUser.Text))
            {
                taskHint = StripModePrefix(lastUser.Text.Trim());
                if (taskHint.Length > 100) taskHint = taskHint.Substring(0, 100);
            }

            string resultHint = "";
            if (lastAi?.Text != null && !string.IsNullOrWhiteSpace(lastAi.Text))
            {
                resultHint = lastAi.Text.Trim();
                if (resultHint.Length > 600) resultHint = resultHint.Substring(0, 600) + "...";
            }

            if (string.IsNullOrEmpty(taskHint) && string.IsNullOrEmpty(resultHint))
                return null;

            string summary = $"from {fromMode} mode: {taskHint}";
            if (!string.IsNullOrEmpty(resultHint))
            {
                summary += $" | Findings: {resultHint}";
                // Consult gives advice, not edits — tell the building mode to act on it.
                if (fromMode == "consult")
                    summary += " | Apply the suggested fix.";
            }

            // Worked bound: "from consult mode: " (19) + 100 + " | Findings: " (13) + 603 + the
            // 27-character consult suffix totals 762, within this 800 cap.
            if (summary.Length > 800)
                summary = summary.Substring(0, 800);

            return summary;
        }

        /// <summary>
        /// Recovers the user's own request from a sent message. The literal offsets 5, 9 and 8 are
        /// the lengths of "[GH] ", "[Script] " and "Request:". For example, "[GH] make a grid"
        /// becomes "make a grid". Prefix matches return before the context suffix is cut.
        /// </summary>
        private static string StripModePrefix(string text)
        {
            if (text.StartsWith("[GH] ", StringComparison.OrdinalIgnoreCase))
                return text.Substring(5).Trim();
            if (text.StartsWith("[Script] ", StringComparison.OrdinalIgnoreCase))
                return text.Substring(9).Trim();
            if (text.StartsWith("[Script mode:", StringComparison.OrdinalIgnoreCase))
            {
                // return the portion after the closing bracket
                int close = text.IndexOf("] ", StringComparison.Ordinal);
                if (close >= 0)
                    return text.Substring(close + 2).Trim();
            }

            var markers = new[] { "[GRASSHOPPER MODE]", "[GRASSHOPPER SCRIPTED MODE]", "[SCRIPT MODE]" };
            foreach (var marker in markers)
            {
                int markerIndex = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (markerIndex >= 0)
                {
                    // The search starts at the marker, so a "Request:" appearing before the marker
                    // is ignored.
                    int requestIndex = text.IndexOf("Request:", markerIndex, StringComparison.OrdinalIgnoreCase);
                    if (requestIndex >= 0)
                        return text.Substring(requestIndex + 8).Trim();
                }
            }

            // Cuts the "\n[context:" tail that InjectModeHandoff appends, so carried summaries do
            // not nest inside later summaries.
            int contextIndex = text.LastIndexOf("\n[context:", StringComparison.OrdinalIgnoreCase);
            if (contextIndex >= 0)
                text = text.Substring(0, contextIndex).Trim();

            return text;
        }

        /// <summary>
        /// The definition, prompt and solved flag are reset together. This runs on every mode
        /// switch and on a GH sub-mode change.
        /// </summary>
        private void ClearGHDefinitionState()
        {
            _lastGHDefinition = null;
            _lastGHPrompt = null;
            _lastGHDefinitionSolved = false;
        }
    }
}
