/*
 * Builds the Eto controls for the chat panel's native shell from a JSON state snapshot.
 * RenderNativeShell is the entry point. It stops and detaches the shared pulsing dot, then picks a
 * full-body screen (Desktop App connection, mode chooser, BYOK setup or CLI-missing) or falls back
 * to the chat body. It also swaps the selector row, the status row and the watch chip. Long-lived
 * host panels and cached controls live in fields and are replaced through NativeSwap, so the
 * per-render screens can be rebuilt freely. Picker and expander choices are written back to fields
 * so that each rebuild restores them.
 */
using System;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Eto.Forms.Panel
    {
        // Pulsing green dot drawn next to the "Server: running" fact. Drawable
        // draws cost nothing while idle; the breathing animation runs only while
        // the dot is actually visible.
        private Eto.Forms.Control NativeMcpRunningDot()
        {
            // The Drawable and its timer are created once and reused on every render, so there is
            // only ever one dot. RenderNativeShell detaches it before each rebuild so it can be
            // placed in the new layout.
            if (_nativeMcpDot == null)
            {
                _nativeMcpDot = new Eto.Forms.Drawable
                {
                    Size = new Eto.Drawing.Size(18, 18),
                    ToolTip = "MCP server is running"
                };
                _nativeMcpDot.Paint += (sender, e) =>
                {
                    // The cosine runs over 20 frames. Frame 0 gives intensity 0, frame 10 gives 1,
                    // and frame 20 wraps back to 0, so at the 0.1 s timer interval one breath
                    // lasts 2 seconds.
                    float intensity = (float)(0.5 - 0.5 * Math.Cos(_nativeMcpPulseFrame * Math.PI / 10.0));
                    var live = Eto.Drawing.Color.FromArgb(74, 217, 145);
                    // Glow rings blend from the theme's panel color toward the live color, so the
                    // halo fades into whatever background the current theme uses.
                    var page = ThemePanelColor(GetThemeKey());
                    // Rings are drawn largest first so each smaller ring overpaints the centre of
                    // the previous one. The blend weight grows as the radius shrinks: at full
                    // intensity, radius 8 gets 1 × 0.08 and radius 4 gets 5 × 0.08 = 0.4. Each
                    // ring's box is offset by 9 − r, which keeps it centred in the 18×18 control.
                    for (int ringRadius = 8; ringRadius >= 4; ringRadius--)
                    {
                        using (var glow = new Eto.Drawing.SolidBrush(
                            Eto.Drawing.Color.Blend(page, live, (9 - ringRadius) * (0.025f + intensity * 0.055f))))
                        {
                            e.Graphics.FillEllipse(glow, 9 - ringRadius, 9 - ringRadius, ringRadius * 2, ringRadius * 2);
                        }
                    }
                    using (var solid = new Eto.Drawing.SolidBrush(live))
                    {
                        // A 6×6 solid core at offset 6 is centred at (9,9), the same centre as the
                        // rings.
                        e.Graphics.FillEllipse(solid, 6f, 6f, 6f, 6f);
                    }
                };
                _nativeMcpPulseTimer = new Eto.Forms.UITimer { Interval = 0.1 };
                _nativeMcpPulseTimer.Elapsed += (sender, e) =>
                {
                    // After the panel is disposed the timer stops itself instead of invalidating a
                    // control that is going away.
                    if (_isDisposed)
                    {
                        _nativeMcpPulseTimer.Stop();
                        return;
                    }
                    // The modulo keeps the frame in 0..19, which is exactly one cosine period in
                    // the intensity formula.
                    _nativeMcpPulseFrame = (_nativeMcpPulseFrame + 1) % 20;
                    _nativeMcpDot.Invalidate();
                };
            }
            // Start runs on every request because RenderNativeShell stops the timer before each
            // rebuild. The dot animates only after a render has placed it again.
            _nativeMcpPulseTimer.Start();
            return _nativeMcpDot;
        }

        // Renders the compact live-status row (one line + retry).
        private void RenderNativeStatus(JObject state, bool localMode, bool chatVisible)
        {
            // Does nothing until the row host has been built.
            if (_nativeStatusRow == null) return;
            // Status is read only for chat-surface modes. In any other mode, status is null and
            // the row is emptied below.
            var status = localMode ? state["status"] as JObject : null;
            if (string.IsNullOrEmpty((string)status?["text"]))
            {
                NativeSwap(_nativeStatusRow, NativeEmpty());
                return;
            }
            string tone = (string)status["tone"];
            var statusLayout = new TableLayout { Spacing = new Eto.Drawing.Size(8, 0) };
            var statusRow = new TableRow();
            // A missing serverRunning key falls back to false, so no dot is added.
            if ((bool)(state["serverRunning"] ?? false))
            {
                statusRow.Cells.Add(new TableCell(NativeMcpRunningDot()));
            }
            statusRow.Cells.Add(new TableCell(new Eto.Forms.Label
            {
                Text = (string)status["text"],
                TextColor = NativeToneColor(tone),
                Wrap = Eto.Forms.WrapMode.Word,
                VerticalAlignment = VerticalAlignment.Center,
            }, true));
            // The action string is captured by the click handler. "mcp-stop" stops the server,
            // "mcp-start" and "local-mcp-retry" start it, and any other value leaves the click
            // with no effect.
            string action = (string)status["action"];
            if (!string.IsNullOrEmpty(action))
            {
                var actionButton = new Eto.Forms.LinkButton
                {
                    Text = (string)status["actionLabel"] ?? "Retry"
                };
                actionButton.Click += (s, e) =>
                {
                    if (action == "mcp-stop") { StopDesktopServer(); }
                    else if (action == "mcp-start" || action == "local-mcp-retry") { StartDesktopServer(); }
                };
                statusRow.Cells.Add(new TableCell(actionButton));
            }
            statusLayout.Rows.Add(statusRow);
            // The whole row is rebuilt on each render and swapped into the long-lived host.
            NativeSwap(_nativeStatusRow, statusLayout);
        }

        // The native Grasshopper-strategy row and its note.
        private Eto.Forms.Control BuildNativeTaskRow()
        {
            // Index 1 means "scripted" and index 0 means "visual". Any other _ghSubMode value
            // shows as Visual.
            _nativeGhStrategyDropdown = new Eto.Forms.DropDown { Width = 100, ToolTip = "Grasshopper strategy" };
            _nativeGhStrategyDropdown.Items.Add("Visual");
            _nativeGhStrategyDropdown.Items.Add("Scripted");
            // The initial index is set before the change handler is attached, so building the row
            // never calls SetGhSubModeFromUi.
            _nativeGhStrategyDropdown.SelectedIndex = _ghSubMode == "scripted" ? 1 : 0;
            _nativeGhStrategyDropdown.SelectedIndexChanged += (s, e) =>
                SetGhSubModeFromUi(_nativeGhStrategyDropdown.SelectedIndex == 1 ? "scripted" : "visual");
            // The strategy row and the consult note are built once and kept in fields.
            // RefreshNativeTaskExtras only swaps them in or out of their hosts.
            _nativeGhStrategyRow = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(8, 0),
                Rows =
                {
                    new TableRow(new TableCell(new Eto.Forms.Label
                    {
                        Text = "Grasshopper",
                        VerticalAlignment = VerticalAlignment.Center
                    }), new TableCell(_nativeGhStrategyDropdown))
                }
            };
            _nativeTaskNote = new Eto.Forms.Label
            {
                Text = "Consult inspects and advises. It does not edit your model.",
                Wrap = Eto.Forms.WrapMode.Word
            };
            _nativeTaskExtraHost = new Eto.Forms.Panel { Content = NativeEmpty() };
            _nativeTaskNoteHost = new Eto.Forms.Panel { Content = NativeEmpty() };
            _nativeWatchChipHost = new Eto.Forms.Panel { Content = NativeEmpty() };
            // The empty scaled middle cell takes up the spare width and pushes the watch-chip host
            // to the right edge.
            var extras = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_nativeTaskExtraHost),
                        new TableCell(null, true),
                        new TableCell(_nativeWatchChipHost))
                }
            };
            var rowLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(0, 4) };
            rowLayout.Add(extras);
            rowLayout.Add(_nativeTaskNoteHost);
            // This fills the hosts for the current mode before the layout is returned. Later mode
            // changes call it again.
            RefreshNativeTaskExtras();
            return rowLayout;
        }

        private void RefreshNativeTaskExtras()
        {
            // All three hosts are created together in BuildNativeTaskRow, so checking one of them
            // is enough to know the task row exists.
            if (_nativeTaskExtraHost == null) return;
            // Gh mode shows the strategy row and consult mode shows the note. Every other mode
            // empties both hosts.
            NativeSwap(_nativeTaskExtraHost, _currentMode == "gh" ? _nativeGhStrategyRow : NativeEmpty());
            NativeSwap(_nativeTaskNoteHost, _currentMode == "consult" ? _nativeTaskNote : NativeEmpty());
            if (_nativeGhStrategyDropdown != null)
            {
                int selected = _ghSubMode == "scripted" ? 1 : 0;
                // The index is assigned only when it differs, so an already matching selection is
                // left alone.
                if (_nativeGhStrategyDropdown.SelectedIndex != selected)
                {
                    _nativeGhStrategyDropdown.SelectedIndex = selected;
                }
            }
        }

        // Watch chip: shown only while capture is actually on.
        private void RenderNativeWatchChip(bool active)
        {
            if (_nativeWatchChipHost == null) return;
            var host = _nativeWatchChipHost.Content;
            // The host's content type serves as the state: a Button means the chip is currently
            // shown.
            bool hasWatchButton = host is Eto.Forms.Button;
            // When the requested state already matches, the method returns, so repeated renders
            // with watch on keep the same button instead of rebuilding it.
            if (active == hasWatchButton) return;
            if (!active)
            {
                NativeSwap(_nativeWatchChipHost, NativeEmpty());
                return;
            }
            var watch = new Eto.Forms.Button { Text = "Watching · Stop", ToolTip = "Watching your Rhino actions. Click to stop Watch." };
            watch.Click += (s, e) => ToggleWatchFromToolbar();
            NativeSwap(_nativeWatchChipHost, watch);
        }

        private void RenderNativeShell(JObject state)
        {
            string mode = (string)state["mode"];
            // Mode controls are synced before the body guard so they stay current even before the
            // body panels exist.
            SyncNativeModeControls(mode, (string)state["cliAgent"]);
            if (_nativeBody == null || _nativeChatBody == null) return;
            // Stopping the timer and detaching the dot first lets a new screen or status row adopt
            // the dot, and NativeMcpRunningDot restarts the timer. If nothing adopts it, the
            // animation stays stopped.
            _nativeMcpPulseTimer?.Stop();
            _nativeMcpDot?.Detach();
            Eto.Forms.Control screen = null;
            // A null screen means the chat body is shown. BYOK and CLI get a setup screen only
            // while byokReady or cliFound is not true, and a missing key counts as not true.
            if (mode == ShellModeDesktop)
            {
                screen = BuildNativeDesktopScreen(state);
            }
            else if (mode == ShellModeChoose)
            {
                screen = BuildNativeChooser();
            }
            else if (mode == ShellModeByok && (bool?)state["byokReady"] != true)
            {
                screen = BuildNativeByokSetup();
            }
            else if (mode == ShellModeCli && (bool?)state["cliFound"] != true)
            {
                screen = BuildNativeCliMissing((string)state["cliName"]);
            }
            // This stays true for CLI and BYOK even when a setup screen replaces the chat. The
            // selector row still shows then, but the mode dropdown and task controls appear only
            // when the chat itself is visible.
            bool chatSurface = mode == ShellModeCli || mode == ShellModeByok;
            NativeSwap(_nativeSelectorTaskHost, chatSurface && screen == null ? _nativeModeDropdown : NativeEmpty());
            NativeSwap(_nativeTaskControlsHost, chatSurface && screen == null ? _nativeTaskControls : NativeEmpty());
            _nativeAccessModeDropdown.Width = 130;
            if (_nativeSelectorRow != null)
            {
                if (chatSurface)
                {
                    // The left selector slot holds the CLI agent dropdown in CLI mode and the
                    // provider dropdown in BYOK mode.
                    NativeSwap(_nativeSelectorLeft, mode == ShellModeCli ? _nativeCliAgentDropdown : _nativeByokProviderDropdown);
                    NativeSwap(_nativeSelectorRow, _nativeSelectorTable);
                }
                else
                {
                    NativeSwap(_nativeSelectorRow, NativeEmpty());
                }
            }
            // The status row uses chatSurface as its local-mode flag, so Desktop and chooser modes
            // never show it.
            RenderNativeStatus(state, chatSurface, screen == null);
            RenderNativeWatchChip((bool?)state["watchActive"] == true);
            // The CLI/BYOK chat is the panel history itself - hide it when
            // switching to a mode without that chat surface.
            if (mode != _nativeRenderedMode && !chatSurface)
            {
                HideNativeHistory();
            }
            // Recording the rendered mode limits history hiding to the transition into a non-chat
            // mode rather than every render.
            _nativeRenderedMode = mode;
            var next = screen ?? _nativeChatBody;
            // Content is reassigned only when it changes, so re-rendering the chat body does not
            // reset it.
            if (_nativeBody.Content != next) _nativeBody.Content = next;
        }

        private Eto.Forms.Label NativeHeading(string text)
        {
            return new Eto.Forms.Label
            {
                Text = text,
                Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 11),
                TextColor = AppearanceText(false),
                Wrap = Eto.Forms.WrapMode.Word
            };
        }

        private Eto.Forms.Label NativeMuted(string text)
        {
            // Null text becomes an empty string, so missing JSON values render as blank muted
            // lines.
            return new Eto.Forms.Label
            {
                Text = text ?? "",
                TextColor = AppearanceText(true),
                Wrap = Eto.Forms.WrapMode.Word
            };
        }

        // Tone colors for the native shell's value/status indicators.
        private Eto.Drawing.Color NativeToneColor(string tone)
        {
            // A null or unknown tone falls to the default case.
            switch (tone)
            {
                case "ok": return Eto.Drawing.Color.FromArgb(52, 168, 107);
                case "info":
                case "wait":
                    // Info and wait follow the theme palette. When Palette returns null, a fixed
                    // color is used instead.
                    var palette = RhinoElnerio.AI.ChatThemes.Palette(GetThemeKey());
                    return palette == null ? Eto.Drawing.Color.FromArgb(56, 170, 220) : ThemeColor(palette[5]);
                case "warn": return Eto.Drawing.Color.FromArgb(214, 140, 40);
                case "err": return Eto.Drawing.Color.FromArgb(215, 80, 80);
                default: return Eto.Drawing.Color.FromArgb(125, 150, 175);
            }
        }

        private static string NativeToneGlyph(string tone)
        {
            switch (tone)
            {
                // Each glyph pairs with the matching tone color in NativeToneColor. Null and
                // unknown tones get the default glyph.
                case "ok": return "✓";
                case "warn": return "!";
                case "err": return "×";
                case "info": return "●";
                case "wait": return "…";
                default: return "○";
            }
        }

        // Shared page scaffold for the native shell's setup/connection screens.
        private static Eto.Forms.StackLayout NativeScreenStack()
        {
            // Returns a fresh stack on each call. Stretch alignment makes the items fill the
            // screen's width.
            return new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Vertical,
                Spacing = 8,
                Padding = new Eto.Drawing.Padding(4),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
        }

        /// <summary>Build the native shell's Desktop App connection screen.</summary>
        private Eto.Forms.Control BuildNativeDesktopScreen(JObject state)
        {
            var stack = NativeScreenStack();
            stack.Items.Add(NativeHeading("Connect your AI app to Rhino"));
            // A missing doc value concatenates as an empty string.
            stack.Items.Add(NativeMuted("Chat and choose your model in your AI app. Rhino document: " + (string)state["doc"]));
            // Setup matrix: tone glyph + colored value per fact.
            foreach (var fact in ((state["facts"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                string tone = (string)fact["tone"];
                // The Server fact gets no tone glyph, because the pulsing dot stands in its place
                // while the server runs. When the server is not running, that fact shows with
                // neither.
                bool serverFact = (string)fact["k"] == "Server";
                var factLabel = new Eto.Forms.Label
                {
                    Text = (serverFact ? "" : NativeToneGlyph(tone) + "  ") + (string)fact["k"] + ": " + (string)fact["v"],
                    TextColor = NativeToneColor(tone),
                    Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 9),
                    Wrap = Eto.Forms.WrapMode.Word
                };
                Eto.Forms.Control factControl = factLabel;
                // The dot is paired with the label only when serverRunning is true. Otherwise the
                // plain label is used.
                if (serverFact && (bool)(state["serverRunning"] ?? false))
                {
                    factControl = new TableLayout
                    {
                        Spacing = new Eto.Drawing.Size(4, 0),
                        Rows = { new TableRow(new TableCell(NativeMcpRunningDot()), new TableCell(factLabel, true)) }
                    };
                }
                // Each fact is its colored value line stacked over its muted description.
                stack.Items.Add(new Eto.Forms.StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Vertical,
                    Spacing = 1,
                    Items = { factControl, NativeMuted((string)fact["d"]) }
                });
            }
            var primary = state["primary"] as JObject;
            if (primary != null)
            {
                string action = (string)primary["action"];
                var primaryButton = new Eto.Forms.Button { Text = (string)primary["label"], Height = 36 };
                primaryButton.Click += (s, e) =>
                {
                    // "desktop-stop" stops the server and any other primary action starts it.
                    if (action == "desktop-stop") { StopDesktopServer(); } else { StartDesktopServer(); }
                };
                stack.Items.Add(primaryButton);
                string note = (string)primary["note"];
                if (!string.IsNullOrEmpty(note)) stack.Items.Add(NativeMuted(note));
            }
            var closeNotice = (string)state["closeNotice"];
            if (!string.IsNullOrEmpty(closeNotice))
            {
                stack.Items.Add(new Eto.Forms.Label
                {
                    Text = closeNotice,
                    Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 9),
                    TextColor = AppearanceText(false),
                    Wrap = Eto.Forms.WrapMode.Word
                });
            }
            if ((bool?)state["watchActive"] == true)
            {
                var stopWatch = new Eto.Forms.Button { Text = "Watching your Rhino actions · Stop Watch" };
                stopWatch.Click += (s, e) => ToggleWatchFromToolbar();
                stack.Items.Add(new Eto.Forms.StackLayoutItem(stopWatch, HorizontalAlignment.Left, false));
            }
            // Choose-an-AI-app picker above one dynamic setup detail area.
            var apps = ((state["apps"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            stack.Items.Add(new Eto.Forms.Label
            {
                Text = "AI app",
                Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 9)
            });
            var appPicker = new Eto.Forms.DropDown
            {
                Width = 220,
                ToolTip = "AI app to connect to Rhino"
            };
            foreach (var app in apps)
            {
                appPicker.Items.Add(new Eto.Forms.ListItem { Key = (string)app["id"], Text = (string)app["name"] });
            }
            // The app chosen on an earlier render is restored by id. For example, with apps [a, b]
            // and a stored id of "b" the index is 1, an unknown id falls back to 0, and an empty
            // list gives −1 (no selection).
            int appIndex = apps.FindIndex(app => (string)app["id"] == _nativeDesktopAppId);
            appPicker.SelectedIndex = appIndex >= 0 ? appIndex : (apps.Count > 0 ? 0 : -1);
            var appDetail = new Eto.Forms.Panel();
            // Rebuilds the detail area for the selected app and stores its id in
            // _nativeDesktopAppId, so the next shell render reopens the same app.
            Action renderApp = () =>
            {
                int i = appPicker.SelectedIndex;
                // An out-of-range index, such as −1 from an empty list, clears the detail area.
                if (i < 0 || i >= apps.Count) { NativeSwap(appDetail, NativeEmpty()); return; }
                var app = apps[i];
                _nativeDesktopAppId = (string)app["id"];
                string appAction = (string)app["action"];
                var appButton = new Eto.Forms.Button { Text = (string)app["actionLabel"], Height = 30 };
                appButton.Click += (s, e) =>
                {
                    if (appAction == "copy-mcp-settings") { CopyMcpConnectionSettings(); }
                    else { ConfigureDesktopApp(appAction.Replace("configure-", "")); }
                };
                var detail = new Eto.Forms.StackLayout { Orientation = Eto.Forms.Orientation.Vertical, Spacing = 2 };
                detail.Items.Add(new Eto.Forms.Label
                {
                    Text = (string)app["statusText"],
                    Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 9),
                    Wrap = Eto.Forms.WrapMode.Word
                });
                detail.Items.Add(NativeMuted((string)app["sub"]));
                string appNote = (string)app["note"];
                if (!string.IsNullOrEmpty(appNote)) detail.Items.Add(NativeMuted(appNote));
                detail.Items.Add(new Eto.Forms.StackLayoutItem(appButton, HorizontalAlignment.Left, false));
                NativeSwap(appDetail, detail);
            };
            appPicker.SelectedIndexChanged += (s, e) => renderApp();
            // The first call fills the detail area before the picker is shown. Later calls come
            // from the selection handler.
            renderApp();
            stack.Items.Add(new Eto.Forms.StackLayoutItem(appPicker, HorizontalAlignment.Left, false));
            stack.Items.Add(appDetail);
            var details = state["details"] as JObject;
            if (details != null)
            {
                // The expander's open state is kept in _nativeDetailsExpanded, so rebuilt screens
                // keep it open or closed.
                var expander = new Eto.Forms.Expander { Header = "Connection details", Expanded = _nativeDetailsExpanded };
                expander.Content = NativeMuted(
                    "Port: " + (string)details["port"] + "\n" +
                    "Codex setup: " + (string)details["codexConfig"] + "\n" +
                    "Claude Desktop setup: " + (string)details["claudeConfig"]);
                expander.ExpandedChanged += (s, e) => _nativeDetailsExpanded = expander.Expanded;
                stack.Items.Add(expander);
            }
            // While a setup check runs, the button is disabled and its label changes. It recovers
            // on the next render once _setupCheckRunning clears.
            var recheck = new Eto.Forms.Button { Text = _setupCheckRunning ? "Checking setup..." : "Check setup again", Enabled = !_setupCheckRunning };
            recheck.Click += (s, e) => RecheckShell();
            stack.Items.Add(new Eto.Forms.StackLayoutItem(recheck, HorizontalAlignment.Left, false));
            if (!string.IsNullOrEmpty(_setupCheckMessage))
            {
                stack.Items.Add(NativeMuted(_setupCheckMessage));
            }
            // The screen is wrapped in a borderless Scrollable so the long fact list stays
            // reachable in a short panel.
            return new Eto.Forms.Scrollable { Content = stack, Border = Eto.Forms.BorderType.None };
        }

        /// <summary>Render the native shell's first-run mode chooser content.</summary>
        private Eto.Forms.Control BuildNativeChooser()
        {
            var stack = NativeScreenStack();
            stack.Items.Add(NativeHeading("Choose how you want to use Elnerio"));
            stack.Items.Add(NativeMuted("Choose Desktop App, BYOK or Local CLI to get started. Your saved keys, chats and settings are unchanged."));
            // Each choice button passes its mode constant to SetAccessModeFromPanel.
            AddNativeChoice(stack, "Desktop App (recommended)", "Use Codex, Claude Desktop or another MCP app. You chat and pick models there.", ShellModeDesktop);
            AddNativeChoice(stack, "BYOK", "Chat here with your own API key. Usage is billed by your AI provider.", ShellModeByok);
            AddNativeChoice(stack, "Local CLI", "Chat here using Claude Code or Codex installed on this PC.", ShellModeCli);
            return new Eto.Forms.Scrollable { Content = stack, Border = Eto.Forms.BorderType.None };
        }

        /// <summary>
        /// Each choice is a bold title, a muted description and a left-aligned, unstretched "Use …"
        /// button.
        /// </summary>
        private void AddNativeChoice(Eto.Forms.StackLayout stack, string title, string description, string mode)
        {
            var button = new Eto.Forms.Button { Text = "Use " + title, Height = 34 };
            button.Click += (s, e) => SetAccessModeFromPanel(mode);
            stack.Items.Add(new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Vertical,
                Spacing = 2,
                Items =
                {
                    new Eto.Forms.Label { Text = title, Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 9) },
                    NativeMuted(description),
                    new Eto.Forms.StackLayoutItem(button, HorizontalAlignment.Left, false)
                }
            });
        }

        /// <summary>Render the native BYOK setup screen with a settings shortcut.</summary>
        private Eto.Forms.Control BuildNativeByokSetup()
        {
            var button = new Eto.Forms.Button { Text = "Add your API key", Height = 36 };
            // The button only opens Settings, where the key and model are entered. The shell
            // re-renders from the new state afterwards.
            button.Click += (s, e) => ShowSettings();
            var stack = NativeScreenStack();
            stack.Items.Add(NativeHeading("Bring your own API key"));
            stack.Items.Add(NativeMuted("Choose a provider, paste your API key and pick a model in Settings. Usage is billed by your AI provider."));
            stack.Items.Add(button);
            return stack;
        }
    }
}
