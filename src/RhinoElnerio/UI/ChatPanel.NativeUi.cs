/*
 * Builds the Eto-based chat panel: a transcript, an input box, Send and Stop buttons, saved-chat
 * controls, task and model dropdowns, suggestion chips and MCP configuration buttons, then stacks
 * them in a DynamicLayout that becomes the panel's Content. Escape handlers on the transcript,
 * input, Send button and panel all call CancelActiveRequest while _isProcessing is set. Enter and
 * Send clear the input, run EnsureGrasshopperOpenForCurrentMode and, if it passes, hand the text
 * to RouteAndSendUserMessageAsync. The task, status and history hosts start with empty
 * placeholders. The Sync and Refresh calls at the end run only after every control exists and
 * Content is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Rhino;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    [System.Runtime.InteropServices.Guid("C5DF947C-26F3-4D36-A65A-2068A3182183")]
    public partial class ChatPanel : Panel
    {
        private AIConfig _config;
        /// <summary>
        /// Read by every Escape handler and by the input's key filter to decide whether to cancel
        /// or swallow keys; volatile so each read sees the latest write from any thread.
        /// </summary>
        private volatile bool _isProcessing = false;
        private bool _useNativeUi = false;
        private bool _usingCompatibilityUi = false;
        private bool _configLoadFailed = false;
        private TextArea _nativeTranscript;
        private TextArea _nativeInput;
        private Button _nativeSendButton;
        private Button _nativeStopButton;
        /// <summary>
        /// When true, a Send click cancels the active request and refocuses the input instead of
        /// sending.
        /// </summary>
        private bool _nativeSendIsStopMode = false;
        private DropDown _nativeHistoryDropdown;
        private Button _nativeLoadHistoryButton;
        private Button _nativeDeleteHistoryButton;
        private StackLayout _nativeRatingPanel;
        // When set, local chat input is blocked while MCP mode is active.
        private bool _nativeMcpChatLocked = false;
        private StackLayout _nativeMcpConfigPanel;
        private Button _nativeConfigClaudeBtn;
        private Button _nativeConfigClaudeCodeBtn;
        private Button _nativeConfigCodexBtn;
        private DropDown _nativeModeDropdown;
        private DropDown _nativeModelDropdown;
        /// <summary>
        /// Set while the model dropdown is changed from code, so its SelectedIndexChanged handler
        /// returns early without calling ApplyModelChoice.
        /// </summary>
        private bool _syncingNativeModelDropdown = false;
        private StackLayout _nativeSuggestionsPanel;
        /// <summary>
        /// Passed to ApplyModelChoice in place of a model choice whose Key is the empty string.
        /// </summary>
        internal const string CliDefaultBridgeValue = "cli-default";
        private Panel _nativeBody;
        private Control _nativeChatBody;
        /// <summary>
        /// Starts out holding NativeEmpty(); the task row built into _nativeTaskControls is not
        /// placed here during initialization.
        /// </summary>
        private Panel _nativeTaskControlsHost;
        private Control _nativeTaskControls;
        private Panel _nativeStatusRow;
        private Panel _nativeHistoryHost;
        /// <summary>
        /// Indexed in parallel with the model dropdown's items: dropdown index i selects
        /// _nativeModelChoices[i].
        /// </summary>
        private System.Collections.Generic.List<ModelChoice> _nativeModelChoices;

        /// <summary>
        /// Both mode flags are set to true before any control is built.
        /// </summary>
        private void InitializeNativeUi()
        {
            _useNativeUi = true;
            _usingCompatibilityUi = true;
            // These two colors are reused for the transcript and the outer layout background.
            var panel = Color.FromArgb(15, 31, 51);
            var text = Color.FromArgb(234, 244, 255);

            // ReadOnly stays false, so the caret and selection keep working; the KeyDown handler
            // below blocks typing instead.
            _nativeTranscript = new TextArea
            {
                ReadOnly = false,
                Wrap = true,
                BackgroundColor = panel,
                TextColor = text,
                Font = new Font("Segoe UI", 13)
            };
            // Uses reflection to set HideSelection to false on the underlying native control when
            // it has that property, so a selection stays visible after focus leaves; any exception
            // is ignored.
            try
            {
                var nativeObj = _nativeTranscript.ControlObject;
                var prop = nativeObj?.GetType().GetProperty("HideSelection");
                if (prop != null) prop.SetValue(nativeObj, false);
            }
            catch { }
            var transcriptMenu = new Eto.Forms.ContextMenu();
            var copyTranscriptItem = new Eto.Forms.ButtonMenuItem { Text = "Copy" };
            copyTranscriptItem.Click += (_, __) => CopyNativeTranscriptSelectionOrAll();
            var selectAllTranscriptItem = new Eto.Forms.ButtonMenuItem { Text = "Select All" };
            selectAllTranscriptItem.Click += (_, __) => _nativeTranscript.SelectAll();
            transcriptMenu.Items.Add(copyTranscriptItem);
            transcriptMenu.Items.Add(selectAllTranscriptItem);
            _nativeTranscript.KeyDown += (_, e) =>
            {
                // Masking off modifier bits lets the comparisons below match the base key whatever
                // modifiers are held.
                var k = e.Key & ~Keys.ModifierMask;
                // Escape while chat is processing stops the active request.
                if (k == Keys.Escape && _isProcessing)
                {
                    e.Handled = true;
                    CancelActiveRequest("Request stopped.");
                    return;
                }
                // Ctrl/Cmd chords and navigation keys pass through, so copy, select-all and caret
                // movement still work; every other key is marked handled, so the transcript cannot
                // be edited.
                if ((e.Modifiers & (Keys.Application | Keys.Control)) != 0 ||
                    k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down ||
                    k == Keys.Home || k == Keys.End || k == Keys.PageUp || k == Keys.PageDown)
                    return;
                e.Handled = true;
            };
            _nativeTranscript.MouseDown += (_, e) =>
            {
                // Alternate is the secondary (right) mouse button; the custom Copy/Select All menu
                // replaces the default one.
                if (e.Buttons == Eto.Forms.MouseButtons.Alternate)
                {
                    transcriptMenu.Show(_nativeTranscript);
                    e.Handled = true;
                }
            };

            // Fixed at 80 pixels high, with the same colors and font as the transcript.
            _nativeInput = new TextArea
            {
                Wrap = true,
                BackgroundColor = Color.FromArgb(15, 31, 51),
                TextColor = Color.FromArgb(234, 244, 255),
                Font = new Font("Segoe UI", 13),
                Height = 80,
            };

            // Right-click context menu — same UX users expect from a text field.
            var inputMenu = new Eto.Forms.ContextMenu();
            var pasteItem = new Eto.Forms.ButtonMenuItem { Text = "Paste" };
            pasteItem.Click += (_, __) => NativeInputPaste();
            var copyInputItem = new Eto.Forms.ButtonMenuItem { Text = "Copy" };
            copyInputItem.Click += (_, __) => NativeInputCopy();
            var cutItem = new Eto.Forms.ButtonMenuItem { Text = "Cut" };
            cutItem.Click += (_, __) => NativeInputCut();
            var selectAllItem = new Eto.Forms.ButtonMenuItem { Text = "Select All" };
            selectAllItem.Click += (_, __) => _nativeInput?.SelectAll();
            inputMenu.Items.Add(pasteItem);
            inputMenu.Items.Add(copyInputItem);
            inputMenu.Items.Add(cutItem);
            inputMenu.Items.Add(selectAllItem);
            _nativeInput.MouseDown += (_, e) =>
            {
                if (e.Buttons == Eto.Forms.MouseButtons.Alternate)
                {
                    inputMenu.Show(_nativeInput);
                    e.Handled = true;
                }
            };

            _nativeSendButton = new Button
            {
                Text = "Send",
                Width = 80,
                ToolTip = "Send message"
            };
            _nativeStopButton = new Button
            {
                Text = "Stop",
                Width = 80,
                Visible = false,
                ToolTip = "Stop processing"
            };
            _nativeHistoryDropdown = new DropDown
            {
                ToolTip = "Select a saved chat"
            };
            _nativeLoadHistoryButton = new Button
            {
                Text = "Load",
                Width = 70,
                ToolTip = "Load selected chat"
            };
            _nativeDeleteHistoryButton = new Button
            {
                Text = "Delete",
                Width = 70,
                ToolTip = "Delete selected chat"
            };
            _nativeRatingPanel = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Visible = false
            };
            // Three outcomes in order: in stop mode it cancels, under the MCP lock it shows a
            // reminder, otherwise it sends the typed text.
            _nativeSendButton.Click += async (_, __) =>
            {
                if (_nativeSendIsStopMode)
                {
                    CancelActiveRequest("Request stopped.");
                    _nativeInput?.Focus();
                    return;
                }
                if (_nativeMcpChatLocked)
                {
                    ShowSystemMessageUi("MCP locked mode is active. Press MCP again to open local chat.");
                    return;
                }

                // The box is cleared before the Grasshopper check, so it ends up empty whether or
                // not the message is sent.
                var text = _nativeInput.Text;
                _nativeInput.Text = "";

                if (!EnsureGrasshopperOpenForCurrentMode())
                {
                    return;
                }
                await RouteAndSendUserMessageAsync(text);
            };
            _nativeStopButton.Click += (_, __) => CancelActiveRequest("Request stopped.");
            // Escape handling is repeated on the Send button so it still cancels while the button
            // has focus, and focus then returns to the input.
            _nativeSendButton.KeyDown += (_, e) =>
            {
                // Escape while chat is processing stops the active request.
                var k = e.Key & ~Keys.ModifierMask;
                if (k == Keys.Escape && _isProcessing)
                {
                    e.Handled = true;
                    CancelActiveRequest("Request stopped.");
                    _nativeInput?.Focus();
                }
            };
            // The order of checks matters: Escape first, then Ctrl/Cmd chords, then editing and
            // navigation keys, then the processing and MCP-lock swallows, and Enter last.
            // Shift+Enter is not handled, so the TextArea inserts a newline.
            _nativeInput.KeyDown += async (_, e) =>
            {
                var plainKey = e.Key & ~Keys.ModifierMask;
                var hasAppModifier = (e.Modifiers & (Keys.Application | Keys.Control)) != 0;
                // Escape while chat is processing stops the active request.
                if (plainKey == Keys.Escape && _isProcessing)
                {
                    e.Handled = true;
                    CancelActiveRequest("Request stopped.");
                    return;
                }
                if (hasAppModifier)
                {
                    // Pass through native Ctrl/Cmd chords. Eto's TextArea handles these.
                    return;
                }
                if (plainKey == Keys.Left || plainKey == Keys.Right || plainKey == Keys.Up || plainKey == Keys.Down ||
                    plainKey == Keys.Home || plainKey == Keys.End || plainKey == Keys.PageUp || plainKey == Keys.PageDown ||
                    plainKey == Keys.Delete || plainKey == Keys.Backspace)
                {
                    // Editing and navigation keys pass through.
                    return;
                }
                // While the chat is processing a turn, swallow all other keys so a stray
                // Space/Return doesn't double-fire a Send.
                if (_isProcessing)
                {
                    e.Handled = true;
                    return;
                }
                // MCP-locked: keystrokes are blocked; Enter shows a reminder.
                if (_nativeMcpChatLocked)
                {
                    e.Handled = true;
                    if (plainKey == Keys.Enter && (e.Modifiers & Keys.Shift) == 0)
                    {
                        ShowSystemMessageUi("MCP locked mode is active. Press MCP again to open local chat.");
                    }
                    return;
                }
                if (plainKey == Keys.Enter && (e.Modifiers & Keys.Shift) == 0)
                {
                    e.Handled = true;
                    // Capture text and clear the box before the Grasshopper check.
                    var text = _nativeInput.Text;
                    _nativeInput.Text = "";
                    if (EnsureGrasshopperOpenForCurrentMode())
                    {
                        await RouteAndSendUserMessageAsync(text);
                    }
                }
            };
            // Load and Delete share the same guard: with no saved chat selected, the id is null or
            // empty and only a system message is shown.
            _nativeLoadHistoryButton.Click += (_, __) =>
            {
                var id = GetSelectedNativeHistoryId();
                if (string.IsNullOrEmpty(id))
                {
                    ShowSystemMessageUi("Select a saved chat first.");
                    return;
                }
                LoadChat(id);
            };
            _nativeDeleteHistoryButton.Click += (_, __) =>
            {
                var id = GetSelectedNativeHistoryId();
                if (string.IsNullOrEmpty(id))
                {
                    ShowSystemMessageUi("Select a saved chat first.");
                    return;
                }
                DeleteChat(id);
            };
            _nativeModeDropdown = new DropDown
            {
                Width = 130,
                ToolTip = "Task: Code (create and edit geometry), Grasshopper, or Consult (inspect and advise; does not edit your model)"
            };
            _nativeModeDropdown.Items.Add("Code");
            _nativeModeDropdown.Items.Add("Grasshopper");
            _nativeModeDropdown.Items.Add("Consult");
            _nativeModeDropdown.SelectedIndex = 0; // chat = Code
            // The index maps to a mode key: 0 is "chat", 1 is "gh", 2 is "consult". An index
            // outside that range skips SetMode, but RefreshNativeTaskExtras still runs.
            _nativeModeDropdown.SelectedIndexChanged += (_, __) =>
            {
                var modes = new[] { "chat", "gh", "consult" };
                var i = _nativeModeDropdown.SelectedIndex;
                if (i >= 0 && i < modes.Length) SetMode(modes[i]);
                RefreshNativeTaskExtras();
            };
            _nativeModelDropdown = new DropDown
            {
                Width = 60,
                ToolTip = "AI model for your next message"
            };
            _nativeModelDropdown.SelectedIndexChanged += (_, __) =>
            {
                if (_syncingNativeModelDropdown) return;
                var i = _nativeModelDropdown.SelectedIndex;
                // For example, a choice whose Key is "" is applied as "cli-default"; any other Key
                // is passed unchanged.
                if (i >= 0 && i < _nativeModelChoices.Count)
                    ApplyModelChoice(_nativeModelChoices[i].Key.Length == 0 ? CliDefaultBridgeValue : _nativeModelChoices[i].Key);
            };
            var inputRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items =
                {
                    new StackLayoutItem(_nativeInput, true),
                    _nativeSendButton,
                    _nativeStopButton
                }
            };
            _nativeSuggestionsPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Eto.Drawing.Padding(4, 4),
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Center
            };

            // Each chip sends its fixed prompt straight to HandleUserMessageAsync with route
            // "direct", skipping the Grasshopper check and RouteAndSendUserMessageAsync.
            foreach (var p in new[] { "Create a coffee mug", "Design a simple table", "Explore the scene" })
            {
                var capturedPrompt = p; // capture for the lambda closure
                var chip = new Button { Text = p };
                chip.Click += async (_, __) =>
                {
                    HideNativeSuggestions();
                    _nativeInput.Text = "";
                    await HandleUserMessageAsync(capturedPrompt, null, "direct");
                };
                _nativeSuggestionsPanel.Items.Add(chip);
            }

            _nativeConfigClaudeBtn = new Button { Text = "Configure Claude Desktop" };
            _nativeConfigClaudeBtn.Click += (_, __) => SettingsDialog.ConfigureClaudeDesktopFor(this);
            _nativeConfigClaudeCodeBtn = new Button { Text = "Configure Claude Code" };
            _nativeConfigClaudeCodeBtn.Click += (_, __) => SettingsDialog.ConfigureClaudeCodeFor(this);
            _nativeConfigCodexBtn = new Button { Text = "Configure ChatGPT / Codex" };
            _nativeConfigCodexBtn.Click += (_, __) => SettingsDialog.ConfigureCodexFor(this);

            // Hide buttons whose target app isn't installed (or whose MCP entry already exists).
            // Done once at panel build.
            if (SettingsDialog.IsClaudeDesktopAlreadyConfigured())
                _nativeConfigClaudeBtn.Visible = false;
            // A null command path means no Claude Code executable was resolved, so its configure
            // button is hidden.
            if (SettingsDialog.ResolveClaudeCommandPath() == null)
                _nativeConfigClaudeCodeBtn.Visible = false;
            if (!SettingsDialog.IsCodexInstalled())
                _nativeConfigCodexBtn.Visible = false;

            // The MCP configuration row starts hidden whatever its buttons' visibility.
            _nativeMcpConfigPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Eto.Drawing.Padding(4, 4),
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Center,
                Visible = false,
                Items = { _nativeConfigClaudeBtn, _nativeConfigClaudeCodeBtn, _nativeConfigCodexBtn }
            };

            // Rows are added top to bottom: header, selector row, task host, status row, then the
            // chat body, which is the only row that takes extra vertical space.
            var dlayout = new DynamicLayout
            {
                Padding = new Padding(8),
                Spacing = new Size(6, 6),
                BackgroundColor = panel
            };
            dlayout.Add(BuildNativeHeader(), yscale: false);
            dlayout.Add(BuildNativeSelectorRow(), yscale: false);
            _nativeTaskControls = BuildNativeTaskRow();
            // The host panels are assigned inside the Add calls so their fields hold the same
            // instances the layout shows.
            dlayout.Add(_nativeTaskControlsHost = new Panel { Content = NativeEmpty() }, yscale: false);
            dlayout.Add(_nativeStatusRow = new Panel { Content = NativeEmpty() }, yscale: false);
            // The chat column stacks the history host, transcript, suggestions, rating panel, MCP
            // buttons, loading icon and input row, and only the transcript stretches vertically.
            var col = new DynamicLayout { Spacing = new Size(6, 6) };
            col.Add(_nativeHistoryHost = new Panel { Content = NativeEmpty() }, yscale: false);
            col.Add(_nativeTranscript, yscale: true);
            col.Add(_nativeSuggestionsPanel, yscale: false);
            col.Add(_nativeRatingPanel, yscale: false);
            col.Add(_nativeMcpConfigPanel, yscale: false);
            col.Add(BuildNativeLoadingIcon(), yscale: false);
            col.Add(inputRow, yscale: false);
            _nativeChatBody = col;
            _nativeBody = new Panel { Content = col };
            dlayout.Add(_nativeBody, yscale: true);
            Content = dlayout;
            // These calls come after Content is assigned and every field above is set.
            SyncModelSelectorUi();
            RefreshShellUi();
            SetNativeTheme(GetThemeKey());
            ScheduleHostChromeFix();

            // Unlike the control handlers, this one compares e.Key without masking modifiers, so
            // only a bare Escape matches.
            KeyDown += (_, e) =>
            {
                // Escape while chat is processing stops the active request.
                if (e.Key == Keys.Escape && _isProcessing)
                {
                    e.Handled = true;
                    CancelActiveRequest("Request stopped.");
                }
            };

            ShowSystemMessageUi("ELNERIO -- AI-powered 3D modeling for Rhino");
            // The first-run hint appears once: the flag is set and saved right after it is shown,
            // and nothing is shown when _config is null.
            if (_config != null && !_config.FirstRunCompleted)
            {
                AppendNativeLine("Choose a mode above: Desktop App, BYOK or Local CLI.");
                _config.FirstRunCompleted = true;
                _config.Save();
            }
            if (_configLoadFailed)
            {
                AppendNativeLine("[WARNING] Some stored credentials failed to decrypt. Re-enter your API key in Settings.");
            }
            // Fills the history dropdown, passing null as the argument.
            RefreshNativeHistoryList(null);
            RefreshAccessModeIndicator();
            RefreshNativeAdminButtons();
        }

    }
}
