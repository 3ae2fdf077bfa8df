/*
 * Drives the native Eto chat controls: the rating strip shown after a response, the input box and
 * Send/Stop button states, an Escape-key watcher, clipboard helpers, the saved-chat dropdown and
 * the MCP lock of the input. Most methods return early unless the native UI is in use and their
 * controls exist, so they can be called before the layout is built, while SetInputEnabled sends a
 * JavaScript call to the web view instead. Input state has two flags: request mode
 * (_nativeSendIsStopMode, set by SetInputEnabled) and MCP lock (_nativeMcpChatLocked), and
 * ApplyNativeMcpLockState yields to request mode so the Stop button is not overwritten. Timers run
 * on thread-pool threads and hand UI work back through AsyncInvoke or RunOnUi.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using Rhino.Geometry;
using Rhino.UI;
using RhinoElnerio.AI;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        /// <summary>
        /// Used both to fill the locked input and, on unlock, to recognise that placeholder so only
        /// it is cleared and real user text is kept.
        /// </summary>
        private const string McpLockedInputText = "MCP Desktop active — click MCP button to unlock chat, or press Esc to cancel";

        // ---------------- native rating panel ----------------

        private void BuildNativeRatingPanel()
        {
            // The container must already exist; this method only fills it.
            if (_nativeRatingPanel == null)
                return;
            // The Good button stands for the whole set: once it exists every control was built, so
            // repeated calls from ShowNativeResponseRating add nothing twice.
            if (_nativeGoodButton != null)
                return; // already built

            _nativeRatingLabel = new Label { Text = "How was this response?", TextColor = Eto.Drawing.Color.FromArgb(0xf5, 0xf5, 0xf8, 0xff) };
            _nativeGoodButton = new Button { Text = "Good", Width = 80 };
            _nativeOkButton = new Button { Text = "OK", Width = 80 };
            _nativeBadButton = new Button { Text = "Bad", Width = 80 };
            _nativeSendFeedbackButton = new Button { Text = "Send Feedback", Width = 120, Visible = false };
            _nativeCategoryDropdown = new DropDown { Width = 220, Visible = false };
            // Each item's Key, not its Text, is what the Send Feedback handler passes on as the
            // category.
            _nativeCategoryDropdown.Items.Add(new ListItem { Text = "Wrong approach", Key = "wrong_approach" });
            _nativeCategoryDropdown.Items.Add(new ListItem { Text = "Missing step", Key = "missing_step" });
            _nativeCategoryDropdown.Items.Add(new ListItem { Text = "Wrong dimensions", Key = "dimension_error" });
            _nativeCategoryDropdown.Items.Add(new ListItem { Text = "Performance", Key = "performance" });
            _nativeCategoryDropdown.Items.Add(new ListItem { Text = "Crashed / error", Key = "crash" });
            _nativeCategoryDropdown.Items.Add(new ListItem { Text = "Other", Key = "other" });
            // Index 0 is also what Show and Hide reset to, so a fresh Bad rating starts at "Wrong
            // approach".
            _nativeCategoryDropdown.SelectedIndex = 0;
            _nativeFeedbackNote = new TextArea { Wrap = true, Height = 60, Visible = false };

            // Ratings are Good = 2, OK = 1 and Bad = 0; Good and OK submit at once with no
            // category or note.
            _nativeGoodButton.Click += (s, e) => SubmitNativeRating(rating: 2, category: "", note: "");
            _nativeOkButton.Click += (s, e) => SubmitNativeRating(rating: 1, category: "", note: "");
            // Bad submits nothing here; the rating of 0 is only sent when Send Feedback is
            // clicked.
            _nativeBadButton.Click += (s, e) =>
            {
                // Show category/note inputs and Send button. The rating buttons stay visible so the user
                // can change their mind; only the detail controls appear below.
                _nativeCategoryDropdown.Visible = true;
                _nativeFeedbackNote.Visible = true;
                _nativeSendFeedbackButton.Visible = true;
            };
            _nativeSendFeedbackButton.Click += (s, e) =>
            {
                // SelectedKey gives the machine key such as "missing_step"; null becomes an empty
                // string.
                string category = _nativeCategoryDropdown.SelectedKey ?? "";
                string note = _nativeFeedbackNote.Text ?? "";
                SubmitNativeRating(rating: 0, category: category, note: note);
            };

            StackLayout ratingButtons = new StackLayout { Orientation = Eto.Forms.Orientation.Horizontal, Spacing = 6 };
            ratingButtons.Items.Add(_nativeGoodButton);
            ratingButtons.Items.Add(_nativeOkButton);
            ratingButtons.Items.Add(_nativeBadButton);

            _nativeTelemetryHint = new Label
            {
                Text = "Enable telemetry in Settings to share feedback",
                TextColor = Eto.Drawing.Color.FromArgb(74, 106, 133, 255),
                Visible = false
            };
            // Order of Items is the top-to-bottom order: prompt, buttons, telemetry hint, then the
            // hidden detail inputs.
            _nativeRatingPanel.Items.Add(_nativeRatingLabel);
            _nativeRatingPanel.Items.Add(ratingButtons);
            _nativeRatingPanel.Items.Add(_nativeTelemetryHint);
            _nativeRatingPanel.Items.Add(_nativeCategoryDropdown);
            _nativeRatingPanel.Items.Add(_nativeFeedbackNote);
            _nativeRatingPanel.Items.Add(_nativeSendFeedbackButton);
            // Applied last so the controls created above pick up the current theme colours.
            SetNativeTheme(GetThemeKey());
        }

        /// <summary>
        /// Builds the strip on first use, then resets the Bad-detail controls so a category or note
        /// from an earlier response does not carry over.
        /// </summary>
        private void ShowNativeResponseRating()
        {
            if (!_useNativeUi || _nativeRatingPanel == null)
                return;
            BuildNativeRatingPanel();
            if (_nativeCategoryDropdown != null)
            {
                _nativeCategoryDropdown.SelectedIndex = 0;
                _nativeCategoryDropdown.Visible = false;
            }
            if (_nativeFeedbackNote != null)
            {
                _nativeFeedbackNote.Text = "";
                _nativeFeedbackNote.Visible = false;
            }
            if (_nativeSendFeedbackButton != null)
                _nativeSendFeedbackButton.Visible = false;
            // The hint is shown only when telemetry is off or there is no config, matching the
            // message SubmitNativeRating prints in that case.
            bool telemetryOn = _config != null && _config.TelemetryOptIn;
            if (_nativeTelemetryHint != null)
                _nativeTelemetryHint.Visible = !telemetryOn;
            _nativeRatingPanel.Visible = true;
        }

        /// <summary>
        /// Mirrors the reset in ShowNativeResponseRating and also hides the telemetry hint, so the
        /// next Show starts from a clean state.
        /// </summary>
        private void HideNativeResponseRating()
        {
            if (!_useNativeUi || _nativeRatingPanel == null)
                return;
            _nativeRatingPanel.Visible = false;
            if (_nativeCategoryDropdown != null)
            {
                _nativeCategoryDropdown.SelectedIndex = 0;
                _nativeCategoryDropdown.Visible = false;
            }
            if (_nativeFeedbackNote != null)
            {
                _nativeFeedbackNote.Text = "";
                _nativeFeedbackNote.Visible = false;
            }
            if (_nativeSendFeedbackButton != null)
                _nativeSendFeedbackButton.Visible = false;
            if (_nativeTelemetryHint != null)
                _nativeTelemetryHint.Visible = false;
        }

        /// <summary>
        /// Two paths: a pending MCP conversation id sends the rating straight to telemetry,
        /// otherwise the rating goes to the orchestrator for the current conversation.
        /// </summary>
        private void SubmitNativeRating(int rating, string category, string note)
        {
            if (!string.IsNullOrEmpty(_pendingMcpFeedbackConversationId))
            {
                try
                {
                    if (_config != null && _config.TelemetryOptIn)
                    {
                        using (TelemetryClient telemetry = new TelemetryClient(_config))
                        {
                            // An explicit category wins; otherwise one is derived from the rating,
                            // e.g. rating 2 with an empty category gives "mcp_good", 0 gives
                            // "mcp_bad" and 1 gives "mcp_ok".
                            string mcpCategory = !string.IsNullOrEmpty(category)
                                ? category
                                : rating == 2
                                    ? "mcp_good"
                                    : rating == 0
                                        ? "mcp_bad"
                                        : "mcp_ok";
                            // A blank or whitespace-only note is sent as null rather than an empty
                            // string.
                            telemetry.SubmitConversationRating(
                                _pendingMcpFeedbackConversationId,
                                rating,
                                mcpCategory,
                                string.IsNullOrWhiteSpace(note) ? null : note,
                                new List<string> { "mcp_chat_ui_rating" });
                        }
                        AppendNativeLine($"Thanks — MCP feedback recorded (rating={rating}).");
                    }
                    else AppendNativeLine("Telemetry is opted-out; feedback discarded.");
                }
                catch (Exception ex)
                {
                    AppendNativeLine("Failed to submit feedback: " + ex.Message);
                }
                // Cleared on success, opt-out and failure alike, so one MCP conversation is rated
                // at most once and later ratings fall to the normal path.
                _pendingMcpFeedbackConversationId = null;
                HideNativeResponseRating();
                return;
            }

            // Null category or note become empty strings; if there is no orchestrator the rating
            // is dropped but the panel still closes.
            _orchestrator?.SubmitConversationFeedback(rating, category ?? "", note ?? "");
            _awaitingConversationRating = false;
            HideNativeResponseRating();
            if (_config != null && _config.TelemetryOptIn)
                AppendNativeLine("Feedback saved. Thanks!");
            else AppendNativeLine("Thanks! Enable telemetry in Settings to share feedback with us.");
        }

        /// <summary>
        /// enabled = false means a request is running: the Escape watcher starts and the Send
        /// button turns into a red Stop; enabled = true undoes both.
        /// </summary>
        private void SetInputEnabled(bool enabled)
        {
            if (!enabled)
                StartEscapePoller();
            else
                StopEscapePoller();

            if (_useNativeUi)
            {
                if (_nativeInput != null)
                {
                    string theme = GetThemeKey();
                    if (!enabled)
                    {
                        // Three theme branches, "light", "zinc" and the default; disabled colours
                        // are dimmer versions of the enabled ones below.
                        _nativeInput.BackgroundColor = theme == "light"
                            ? Eto.Drawing.Color.FromArgb(230, 230, 230, 255)
                            : theme == "zinc"
                                ? Eto.Drawing.Color.FromArgb(20, 20, 23, 255)
                                : Eto.Drawing.Color.FromArgb(4, 11, 20, 255);
                        _nativeInput.TextColor = theme == "light"
                            ? Eto.Drawing.Color.FromArgb(160, 160, 160, 255)
                            : theme == "zinc"
                                ? Eto.Drawing.Color.FromArgb(82, 82, 91, 255)
                                : Eto.Drawing.Color.FromArgb(107, 143, 173, 255);
                    }
                    else
                    {
                        _nativeInput.BackgroundColor = theme == "light"
                            ? Eto.Drawing.Color.FromArgb(252, 252, 252, 255)
                            : theme == "zinc"
                                ? Eto.Drawing.Color.FromArgb(39, 39, 42, 255)
                                : Eto.Drawing.Color.FromArgb(10, 22, 38, 255);
                        _nativeInput.TextColor = theme == "light"
                            ? Eto.Drawing.Color.FromArgb(26, 26, 26, 255)
                            : theme == "zinc"
                                ? Eto.Drawing.Color.FromArgb(245, 245, 248, 255)
                                : Eto.Drawing.Color.FromArgb(234, 244, 255, 255);
                    }

                    ApplyNewInputPalette(!enabled);
                }

                // Set before the button and lock updates below, which both read it.
                _nativeSendIsStopMode = !enabled;

                if (_nativeSendButton != null)
                {
                    // Stays enabled in both modes, since while a request runs the same button is
                    // the way to stop it.
                    _nativeSendButton.Enabled = true;
                    if (!enabled)
                    {
                        _nativeSendButton.Text = "Stop";
                        _nativeSendButton.BackgroundColor = Eto.Drawing.Color.FromArgb(127, 29, 29, 255);
                        _nativeSendButton.TextColor = Eto.Drawing.Color.FromArgb(254, 202, 202, 255);
                    }
                    else
                    {
                        _nativeSendButton.Text = "Send";
                        // Going back to Send restores the theme colours and recomputes the cost
                        // tooltip for the current input.
                        SetNativeSendButtonTheme();
                        UpdateNativeSendCostEstimate();
                    }
                }

                if (_nativeStopButton != null)
                {
                    // Hidden in both modes because the Send button doubles as Stop.
                    _nativeStopButton.Visible = false;
                    _nativeStopButton.Enabled = true;
                }

                // Reapplies the MCP lock; while in stop mode it only records the flag, and on
                // re-enable it restores the locked text and "Stop MCP" button.
                ApplyNativeMcpLockState(_nativeMcpChatLocked);
                return;
            }

            // The web view owns its own input, so only the flag is passed to the page script.
            ExecuteJs("setInputEnabled(" + (enabled ? "true" : "false") + ")");
            if (enabled)
                UpdateWebViewCostEstimate();
        }

        /// <summary>
        /// Does nothing if a watcher is already running, so repeated disables start one timer only.
        /// </summary>
        private void StartEscapePoller()
        {
            if (_escapePoller != null)
                return;

            // Runs every 50 ms from 50 ms on, on a thread-pool thread, so any UI work must be
            // marshalled.
            _escapePoller = new System.Threading.Timer(_ =>
            {
                try
                {
                    // The watcher ends itself once the panel is disposed or no request is running,
                    // so it needs no outside stop.
                    if (_isDisposed)
                    {
                        StopEscapePoller();
                        return;
                    }

                    if (!_isProcessing)
                    {
                        StopEscapePoller();
                        return;
                    }

                    // The high-order bit of GetAsyncKeyState is set while the key is held down,
                    // which catches Escape even when the panel lacks focus.
                    if ((GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0)
                    {
                        // The token is cancelled right away from the timer thread; errors are
                        // ignored since the source may already be disposed.
                        try { _cts?.Cancel(); } catch { }
                        Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                        {
                            // Checked again on the UI thread because the request may have finished
                            // between the key press and this callback.
                            if (_isProcessing)
                                CancelActiveRequest("Request stopped.");
                        });
                        StopEscapePoller();
                    }
                }
                catch { }
            }, null, 50, 50);
        }

        /// <summary>
        /// Clears the field before disposing so a second call, or a call from the timer itself,
        /// finds null and does nothing.
        /// </summary>
        private void StopEscapePoller()
        {
            System.Threading.Timer timer = _escapePoller;
            _escapePoller = null;
            try { timer?.Dispose(); } catch { }
        }
        private void UpdateNativeStopButtonText(string text)
        {
            // An empty or null text falls back to "Stop".
            string t = string.IsNullOrEmpty(text) ? "Stop" : text;
            if (_nativeStopButton != null)
                _nativeStopButton.Text = t;
            // In stop mode the Send button doubles as Stop; mirror the text there.
            if (_nativeSendIsStopMode && _nativeSendButton != null)
                _nativeSendButton.Text = t;
        }

        /// <summary>
        /// Uses entries 6 and 7 of the theme palette when one exists; otherwise a per-theme
        /// fallback background and a fixed dark text colour.
        /// </summary>
        private void SetNativeSendButtonTheme()
        {
            if (_nativeSendButton == null)
                return;

            string themeKey = GetThemeKey();
            bool isLight = ChatThemes.IsLight(themeKey);
            bool isZinc = themeKey == "zinc";
            var defaultBackground = isLight
                ? Eto.Drawing.Color.FromArgb(156, 121, 36, 255)
                : isZinc
                    ? Eto.Drawing.Color.FromArgb(184, 149, 62, 255)
                    : Eto.Drawing.Color.FromArgb(255, 193, 94, 255);

            string[] backgroundPalette = ChatThemes.Palette(themeKey);
            _nativeSendButton.BackgroundColor = backgroundPalette != null ? ThemeColor(backgroundPalette[6]) : defaultBackground;
            string[] textPalette = ChatThemes.Palette(themeKey);
            _nativeSendButton.TextColor = textPalette != null ? ThemeColor(textPalette[7]) : Eto.Drawing.Color.FromArgb(20, 20, 20, 255);
        }

        /// <summary>
        /// The tooltip only appears in BYOK mode; in other modes it is cleared.
        /// </summary>
        private void UpdateNativeSendCostEstimate()
        {
            if (_nativeSendButton == null || _orchestrator == null) return;

            if (_config == null || !_config.IsByokMode)
            {
                _nativeSendButton.ToolTip = "";
                return;
            }

            string text = _nativeInput?.Text ?? "";
            // With empty input the estimate is made for a generic sample request, so the tooltip
            // still shows a figure.
            if (string.IsNullOrWhiteSpace(text)) text = "typical modeling request";

            var (min, max) = _orchestrator.EstimateMessageCost(text);
            // A zero maximum means no estimate is available, so no tooltip is shown; otherwise
            // e.g. min 0.0123 and max 0.05 give "Estimated: $0.012-$0.050".
            if (max > 0)
                _nativeSendButton.ToolTip = $"Estimated: ${min:F3}-${max:F3}";
            else
                _nativeSendButton.ToolTip = "";
        }

        private void UpdateWebViewCostEstimate()
        {
            // Only for the web view; outside BYOK mode it sends 0,0 to the page.
            if (_useNativeUi || _orchestrator == null) return;

            if (_config == null || !_config.IsByokMode)
            {
                ExecuteJs("updateCostEstimate(0,0)");
                return;
            }

            var (min, max) = _orchestrator.EstimateMessageCost("typical modeling request");
            // Invariant culture keeps the decimal point a dot; under a comma culture 0.012 would
            // become "0,012" and split into an extra JavaScript argument.
            ExecuteJs(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "updateCostEstimate({0},{1})",
                min, max));
        }

        /// <summary>
        /// The first line is written without a leading newline; later lines are appended with one.
        /// </summary>
        private void AppendNativeLine(string text)
        {
            if (_nativeTranscript == null)
                return;
            if ((_nativeTranscript.Text ?? "").Length == 0)
                _nativeTranscript.Text = text;
            else
                _nativeTranscript.Append(System.Environment.NewLine + text, false);

            // The caret moves to the end only when nothing is selected, so a user selecting text
            // to copy keeps the selection.
            if (string.IsNullOrEmpty(_nativeTranscript.SelectedText))
                _nativeTranscript.CaretIndex = _nativeTranscript.Text.Length;
        }

        /// <summary>Copy selection (or entire transcript when nothing is selected).</summary>
        private void CopyNativeTranscriptSelectionOrAll()
        {
            if (_nativeTranscript == null)
                return;
            string sel = _nativeTranscript.SelectedText;
            if (!string.IsNullOrEmpty(sel))
            {
                SetClipboardText(sel);
                return;
            }
            // With no selection the whole transcript is copied; an empty transcript leaves the
            // clipboard unchanged.
            SetClipboardText(_nativeTranscript.Text ?? string.Empty);
        }

        private static void SetClipboardText(string text)
        {
            string t = text ?? string.Empty;
            // Empty text is ignored so the clipboard is never cleared by copying nothing.
            if (t.Length == 0) return;
            try
            {
                new Eto.Forms.Clipboard().Text = t;
            }
            catch
            {
                /* Clipboard can be unavailable in some Rhino/Eto hosts */
            }
        }

        /// <summary>
        /// Returns null both for an empty clipboard and when reading fails, so callers need one
        /// check.
        /// </summary>
        private static string GetClipboardText()
        {
            try
            {
                var cb = new Eto.Forms.Clipboard();
                if (!string.IsNullOrEmpty(cb.Text))
                    return cb.Text;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Inserts the clipboard text at the caret or over the selection, then places the caret
        /// after the pasted text.
        /// </summary>
        private void NativeInputPaste()
        {
            if (_nativeInput == null)
                return;
            string clip = GetClipboardText();
            if (string.IsNullOrEmpty(clip))
                return;
            int caret = _nativeInput.CaretIndex;
            string full = _nativeInput.Text ?? "";
            string sel = _nativeInput.SelectedText;
            if (!string.IsNullOrEmpty(sel))
            {
                // Only the selected text is known, so its start is found by searching from caret
                // minus its length; e.g. "hello world" with "world" selected and caret 11 searches
                // from 6 and finds 6.
                int start = full.IndexOf(sel, System.Math.Max(0, caret - sel.Length), StringComparison.Ordinal);
                // If the text is not found, the caret position is used as the start.
                if (start < 0)
                    start = caret;
                _nativeInput.Text = full.Substring(0, start) + clip + full.Substring(start + sel.Length);
                _nativeInput.CaretIndex = start + clip.Length;
            }
            else
            {
                // An out-of-range caret pastes at the end of the text.
                if (caret < 0 || caret > full.Length)
                    caret = full.Length;
                _nativeInput.Text = full.Substring(0, caret) + clip + full.Substring(caret);
                _nativeInput.CaretIndex = caret + clip.Length;
            }
        }

        /// <summary>
        /// Without a selection nothing is copied.
        /// </summary>
        private void NativeInputCopy()
        {
            if (_nativeInput == null)
                return;
            string sel = _nativeInput.SelectedText;
            if (!string.IsNullOrEmpty(sel))
                SetClipboardText(sel);
        }

        /// <summary>
        /// Locates the selection the same way as NativeInputPaste, removes it, and leaves the caret
        /// where it began.
        /// </summary>
        private void NativeInputCut()
        {
            if (_nativeInput == null)
                return;
            string sel = _nativeInput.SelectedText;
            if (string.IsNullOrEmpty(sel))
                return;
            SetClipboardText(sel);
            string full = _nativeInput.Text ?? "";
            int caret = _nativeInput.CaretIndex;
            int start = full.IndexOf(sel, System.Math.Max(0, caret - sel.Length), StringComparison.Ordinal);
            if (start < 0)
                start = caret;
            _nativeInput.Text = full.Substring(0, start) + full.Substring(start + sel.Length);
            _nativeInput.CaretIndex = start;
        }

        /// <summary>
        /// Show and Hide do nothing when the web view is in use or the panel does not exist.
        /// </summary>
        private void ShowNativeSuggestions()
        {
            if (!_useNativeUi || _nativeSuggestionsPanel == null)
                return;

            _nativeSuggestionsPanel.Visible = true;
        }

        private void HideNativeSuggestions()
        {
            if (!_useNativeUi || _nativeSuggestionsPanel == null)
                return;

            _nativeSuggestionsPanel.Visible = false;
        }

        /// <summary>
        /// Blank lines before and after set the instructions apart in the transcript.
        /// </summary>
        private void ShowNativeLocalClaudeOnboarding()
        {
            if (!_useNativeUi || _nativeTranscript == null)
                return;

            AppendNativeLine("");
            AppendNativeLine("--- Chat in Elnerio with Local CLI ---");
            AppendNativeLine("  1. Settings > Local CLI: choose Claude Code or Codex.");
            AppendNativeLine("  2. Elnerio uses your existing CLI setup; no extra sign-in.");
            AppendNativeLine("  3. Save & return to chat. Elnerio connects Rhino for you.");
            AppendNativeLine("First time? Open Installation & troubleshooting in Settings.");
            AppendNativeLine("");
        }

        /// <summary>
        /// Index 0 is the "(Saved chats)" placeholder and returns null, as does any index outside
        /// the id list.
        /// </summary>
        private string GetSelectedNativeHistoryId()
        {
            if (_nativeHistoryDropdown == null)
                return null;
            int idx = _nativeHistoryDropdown.SelectedIndex;
            if (idx < 1 || idx >= _nativeHistoryIds.Count)
                return null;
            return _nativeHistoryIds[idx];
        }

        /// <summary>
        /// Rebuilds the dropdown and _nativeHistoryIds side by side, so item i and id i always
        /// describe the same chat.
        /// </summary>
        private void RefreshNativeHistoryList(string selectedId = null)
        {
            if (!_useNativeUi || _nativeHistoryDropdown == null)
                return;

            _nativeHistoryIds.Clear();
            var items = new List<string> { "(Saved chats)" };
            // A null id at index 0 keeps the id list aligned with the placeholder row.
            _nativeHistoryIds.Add(null); // index 0 — placeholder row

            JArray chats = ChatHistoryStore.ListChats();
            int selectedIndex = 0;
            foreach (JToken t in chats)
            {
                string id = t["id"]?.ToString();
                // Entries without an id are skipped entirely, so neither list gets a row that
                // could not be loaded.
                if (string.IsNullOrEmpty(id)) continue;
                string title = t["title"]?.ToString() ?? "Untitled";
                string createdRaw = t["created"]?.ToString() ?? "";
                string created = createdRaw;
                // Parsed dates are shown in the short date and time format of the current culture;
                // unparseable values are shown raw.
                if (DateTime.TryParse(createdRaw, out DateTime dt))
                    created = dt.ToString("g");
                items.Add(title + " [" + created + "]");
                _nativeHistoryIds.Add(id);
                // Matching is case-insensitive; if no id matches, the placeholder at index 0 stays
                // selected.
                if (!string.IsNullOrEmpty(selectedId) && string.Equals(id, selectedId, StringComparison.OrdinalIgnoreCase))
                    selectedIndex = items.Count - 1;
            }

            _nativeHistoryDropdown.DataStore = items;
            _nativeHistoryDropdown.SelectedIndex = selectedIndex;

            // Load and Delete are enabled only when at least one real chat follows the
            // placeholder.
            bool hasRealHistory = items.Count > 1;
            if (_nativeLoadHistoryButton != null)
                _nativeLoadHistoryButton.Enabled = hasRealHistory;
            if (_nativeDeleteHistoryButton != null)
                _nativeDeleteHistoryButton.Enabled = hasRealHistory;
        }

        /// <summary>
        /// Always forces the unlocked state in the native UI.
        /// </summary>
        private void RefreshNativeAdminButtons()
        {
            if (!_useNativeUi)
                return;

            ApplyNativeMcpLockState(false);
        }

        /// <summary>
        /// Saves the flag before any early return, so SetInputEnabled can reapply it once a request
        /// ends.
        /// </summary>
        private void ApplyNativeMcpLockState(bool locked)
        {
            _nativeMcpChatLocked = locked;
            if (_nativeInput == null)
                return;
            // While a request runs the button is the Stop button, so the lock changes nothing
            // visible until input is re-enabled.
            if (_nativeSendIsStopMode)
                return;

            _nativeInput.ReadOnly = locked;
            if (_nativeSendButton != null)
            {
                _nativeSendButton.Enabled = !locked;
                _nativeSendButton.Text = locked ? "Stop MCP" : "Send";
                if (locked)
                {
                    _nativeSendButton.Enabled = true;
                    // The old handler is removed before a new one is added, so repeated locking
                    // never attaches StopMcpFromToolbar twice.
                    _nativeSendButton.Click -= _nativeStopMcpHandler;
                    _nativeStopMcpHandler = (s, e) => StopMcpFromToolbar();
                    _nativeSendButton.Click += _nativeStopMcpHandler;
                }
                else if (_nativeStopMcpHandler != null)
                {
                    _nativeSendButton.Click -= _nativeStopMcpHandler;
                    _nativeStopMcpHandler = null;
                }
            }

            if (_nativeMcpConfigPanel != null)
                _nativeMcpConfigPanel.Visible = locked;

            // The setup buttons are shown only where useful: Claude Desktop when not yet
            // configured, Claude Code when its command path resolves, Codex when installed.
            if (locked)
            {
                if (_nativeConfigClaudeBtn != null)
                    _nativeConfigClaudeBtn.Visible = !SettingsDialog.IsClaudeDesktopAlreadyConfigured();
                if (_nativeConfigClaudeCodeBtn != null)
                    _nativeConfigClaudeCodeBtn.Visible = SettingsDialog.ResolveClaudeCommandPath() != null;
                if (_nativeConfigCodexBtn != null)
                    _nativeConfigCodexBtn.Visible = SettingsDialog.IsCodexInstalled();
            }

            string theme = GetThemeKey();
            if (locked)
            {
                _nativeInput.Text = McpLockedInputText;
                _nativeInput.BackgroundColor = theme == "light"
                    ? Eto.Drawing.Color.FromArgb(236, 236, 236, 255)
                    : theme == "zinc"
                        ? Eto.Drawing.Color.FromArgb(20, 20, 23, 255)
                        : Eto.Drawing.Color.FromArgb(4, 11, 20, 255);
                _nativeInput.TextColor = theme == "light"
                    ? Eto.Drawing.Color.FromArgb(120, 120, 120, 255)
                    : theme == "zinc"
                        ? Eto.Drawing.Color.FromArgb(113, 113, 122, 255)
                        : Eto.Drawing.Color.FromArgb(107, 143, 173, 255);
            }
            else
            {
                // Only the placeholder is cleared on unlock; any other text in the box is kept.
                if (_nativeInput.Text == McpLockedInputText)
                    _nativeInput.Text = "";
                _nativeInput.BackgroundColor = theme == "light"
                    ? Eto.Drawing.Color.FromArgb(252, 252, 252, 255)
                    : theme == "zinc"
                        ? Eto.Drawing.Color.FromArgb(39, 39, 42, 255)
                        : Eto.Drawing.Color.FromArgb(10, 22, 38, 255);
                _nativeInput.TextColor = theme == "light"
                    ? Eto.Drawing.Color.FromArgb(26, 26, 26, 255)
                    : theme == "zinc"
                        ? Eto.Drawing.Color.FromArgb(245, 245, 248, 255)
                        : Eto.Drawing.Color.FromArgb(234, 244, 255, 255);
            }

            ApplyNewInputPalette(locked);
        }

        /// <summary>
        /// Applies the chrome fix now, then again after fixed delays, and adds a resize handler
        /// that reapplies it.
        /// </summary>
        private void ScheduleHostChromeFix()
        {
            ApplyChromeFix();
            // Multiple deferred passes catch timing/rebind cases.
            int[] delays = { 120, 300, 600, 1500, 3000 };
            foreach (int delayMs in delays)
            {
                // Copies the loop value into a local so each timer captures its own delay.
                int ms = delayMs;
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(_ =>
                {
                    try
                    {
                        RunOnUi(() =>
                        {
                            if (!_isDisposed)
                                ApplyChromeFix();
                        });
                    }
                    finally
                    {
                        // Each one-shot timer disposes itself after queuing its UI pass.
                        timer?.Dispose();
                    }
                }, null, ms, Timeout.Infinite);
            }

            // Re-apply the chrome fix 100 ms after the last resize.
            _chromeResizeTimer = null;
            // Acts as a debounce: every resize disposes the pending timer and starts a new 100 ms
            // one, so the fix runs once after resizing stops, while a repaint is requested on
            // every resize.
            _chromeResizeHandler = (s, e) =>
            {
                ScheduleWebViewRepaint();
                _chromeResizeTimer?.Dispose();
                _chromeResizeTimer = new System.Threading.Timer(_ =>
                {
                    try { RunOnUi(() => { if (!_isDisposed) ApplyChromeFix(); }); }
                    finally { _chromeResizeTimer?.Dispose(); _chromeResizeTimer = null; }
                }, null, 100, Timeout.Infinite);
            };
            SizeChanged += _chromeResizeHandler;
        }

        /// <summary>Chrome fix: clears padding and WPF margins on the panel, its hosted web view
        /// and their parents, and fixes the hosting grid constraints.</summary>
        private void ApplyChromeFix()
        {
            try
            {
                Padding = new Padding(0);
                BackgroundColor = _panelNavy;

                // Looked up by name so there is no compile-time dependency on WPF; a null result
                // means WPF is not loaded.
                var thicknessType = Type.GetType(
                    "System.Windows.Thickness, PresentationFramework");
                if (thicknessType == null)
                    return;

                // A uniform zero Thickness, shared by all the strip calls below.
                object zero = Activator.CreateInstance(thicknessType, new object[] { 0d });

                // The panel and, when present, the hosted web view are each stripped themselves
                // and then through their ancestors.
                StripChromeElement(ControlObject, zero);
                StripChromeUpward(ControlObject, zero, 15);

                object webObj = _webView?.ControlObject;
                if (webObj != null)
                {
                    StripChromeElement(webObj, zero);
                    StripChromeUpward(webObj, zero, 15);
                }

                FixGridConstraints(ControlObject);
                if (webObj != null)
                    FixGridConstraints(webObj);

                // Runs after the WPF steps and is skipped if any of them throws, since all steps
                // share one catch.
                StripWinFormsChrome(ControlObject);
            }
            catch (System.Exception)
            {
                // Non-WPF host — skip silently.
            }
        }
    }
}
