/*
 * Builds the shell-mode screen shown when the assistant CLI is missing, repaints the native chat
 * controls for a theme, and refills the model dropdown from a list of choices. SetNativeTheme
 * checks each control field for null, so it can run whether or not those controls have been built
 * yet. The missing-CLI screen reads _setupCheckRunning and _setupCheckMessage when it is built, so
 * it must be rebuilt to show a newer setup-check state. SyncNativeModelDropdown keeps
 * _nativeModelChoices in the same order as the dropdown items, so a selected index maps straight
 * to a ModelChoice.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino;
using RhinoElnerio.AI;
using Rhino.Input.Custom;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        #region Native shell UI

        /// <summary>
        /// While a setup check runs, the heading, the muted text and the recheck button all switch
        /// to their "checking" wording, and the recheck button is disabled so a second check cannot
        /// be started from here. Any nonempty _setupCheckMessage is added as the last row.
        /// </summary>
        private Control BuildNativeCliMissing(string cliName)
        {
            var settings = new Button { Text = "Open Settings to install", Height = 36 };
            settings.Click += (s, e) => ShowSettings();
            var check = new Button { Text = _setupCheckRunning ? "Checking setup..." : "Check again", Enabled = !_setupCheckRunning };
            check.Click += (s, e) => RecheckShell();
            var stack = NativeScreenStack();
            stack.Items.Add(NativeHeading(_setupCheckRunning ? "Checking " + cliName + " setup..." : cliName + " was not found"));
            stack.Items.Add(NativeMuted(_setupCheckRunning ? "Looking for your existing CLI. You can keep working in Rhino." : "Install it, set a custom path in Settings, or choose the other assistant above. Elnerio uses your existing CLI setup; it does not need another sign-in."));
            stack.Items.Add(settings);
            // Wrapping the button in a StackLayoutItem with left alignment sets its alignment for
            // this row only. The settings button above keeps the stack's default alignment.
            stack.Items.Add(new StackLayoutItem(check, HorizontalAlignment.Left));
            if (!string.IsNullOrEmpty(_setupCheckMessage))
            {
                stack.Items.Add(NativeMuted(_setupCheckMessage));
            }
            return stack;
        }

        /// <summary>
        /// Starts from one of three built-in colour sets: light, "zinc", or a third set for every
        /// other dark key. A palette from ChatThemes then replaces those colours, and the result is
        /// pushed onto each native control that exists.
        /// </summary>
        private void SetNativeTheme(string themeKey)
        {
            var light = ChatThemes.IsLight(themeKey);
            var isDark = themeKey == "zinc";
            // Explicit defaults so every region has the theme's contrast color.
            var bodyBg = light ? Color.FromArgb(245, 245, 245, 255)
                : isDark ? Color.FromArgb(24, 24, 27, 255) : Color.FromArgb(4, 11, 20, 255);
            var cardBg = light ? Color.FromArgb(255, 255, 255, 255)
                : isDark ? Color.FromArgb(27, 27, 32, 255) : Color.FromArgb(15, 31, 51, 255);
            var fieldBg = light ? Color.FromArgb(252, 252, 252, 255)
                : isDark ? Color.FromArgb(39, 39, 42, 255) : Color.FromArgb(10, 22, 38, 255);
            var fieldText = light ? Color.FromArgb(26, 26, 26, 255)
                : isDark ? Color.FromArgb(245, 245, 248, 255) : Color.FromArgb(234, 244, 255, 255);
            var mutedText = light ? Color.FromArgb(90, 90, 90, 255)
                : isDark ? Color.FromArgb(82, 82, 91, 255) : Color.FromArgb(107, 143, 173, 255);
            var brandText = light ? Color.FromArgb(156, 121, 36, 255)
                : isDark ? Color.FromArgb(184, 149, 62, 255) : Color.FromArgb(255, 193, 94, 255);
            // Palette slots used here: 0 body, 1 card, 2 field background, 3 field text, 4 muted
            // text and 6 brand. Slot 7 is read only for the send button text, so a palette needs
            // at least eight entries.
            var pal = ChatThemes.Palette(themeKey);
            if (pal != null)
            {
                bodyBg = ThemeColor(pal[0]);
                cardBg = ThemeColor(pal[1]);
                fieldBg = ThemeColor(pal[2]);
                fieldText = ThemeColor(pal[3]);
                mutedText = ThemeColor(pal[4]);
                brandText = ThemeColor(pal[6]);
            }

            BackgroundColor = bodyBg;
            if (Content != null) Content.BackgroundColor = bodyBg;
            if (_nativeTranscript != null) { _nativeTranscript.BackgroundColor = cardBg; _nativeTranscript.TextColor = fieldText; }
            if (_nativeInput != null) { _nativeInput.BackgroundColor = fieldBg; _nativeInput.TextColor = fieldText; }
            if (_nativeHistoryDropdown != null) { _nativeHistoryDropdown.BackgroundColor = fieldBg; _nativeHistoryDropdown.TextColor = fieldText; }
            if (_nativeCategoryDropdown != null) { _nativeCategoryDropdown.BackgroundColor = fieldBg; _nativeCategoryDropdown.TextColor = fieldText; }
            if (_nativeFeedbackNote != null) { _nativeFeedbackNote.BackgroundColor = fieldBg; _nativeFeedbackNote.TextColor = fieldText; }
            if (_nativeRatingLabel != null) _nativeRatingLabel.TextColor = fieldText;
            // In stop mode the send button is skipped, so a theme change does not overwrite the
            // stop colours it is showing.
            if (_nativeSendButton != null && !_nativeSendIsStopMode)
            {
                // With a palette, the button background is slot 6 (the same colour as brandText)
                // and its text is slot 7. Without a palette, the background is brandText and the
                // text is a fixed near-black.
                _nativeSendButton.BackgroundColor = pal != null ? ThemeColor(pal[6]) : brandText;
                _nativeSendButton.TextColor = pal != null ? ThemeColor(pal[7]) : Color.FromArgb(20, 20, 20, 255);
            }
            // Stop keeps its fixed red "stop" colors so the state stays distinct.
            if (_nativeStopButton != null)
            {
                _nativeStopButton.BackgroundColor = Color.FromArgb(127, 29, 29, 255);
                _nativeStopButton.TextColor = Color.FromArgb(254, 202, 202, 255);
            }
            if (_nativeLoadHistoryButton != null) { _nativeLoadHistoryButton.BackgroundColor = fieldBg; _nativeLoadHistoryButton.TextColor = fieldText; }
            if (_nativeDeleteHistoryButton != null) { _nativeDeleteHistoryButton.BackgroundColor = fieldBg; _nativeDeleteHistoryButton.TextColor = fieldText; }
            if (_nativeGoodButton != null) { _nativeGoodButton.BackgroundColor = fieldBg; _nativeGoodButton.TextColor = fieldText; }
            if (_nativeOkButton != null) { _nativeOkButton.BackgroundColor = fieldBg; _nativeOkButton.TextColor = fieldText; }
            if (_nativeBadButton != null) { _nativeBadButton.BackgroundColor = fieldBg; _nativeBadButton.TextColor = fieldText; }
            if (_nativeSendFeedbackButton != null) { _nativeSendFeedbackButton.BackgroundColor = fieldBg; _nativeSendFeedbackButton.TextColor = fieldText; }
            if (_nativeTelemetryHint != null) _nativeTelemetryHint.TextColor = mutedText;
            if (_nativeSuggestionsPanel != null)
            {
                // Only Button items are recoloured; any other control in the suggestions panel
                // keeps its current colours. Chips use muted text on the field background.
                foreach (var item in _nativeSuggestionsPanel.Items)
                {
                    if (item.Control is Button chip)
                    {
                        chip.BackgroundColor = fieldBg;
                        chip.TextColor = mutedText;
                    }
                }
            }
            if (_nativeModeDropdown != null) { _nativeModeDropdown.BackgroundColor = fieldBg; _nativeModeDropdown.TextColor = fieldText; }
            if (_nativeModelDropdown != null) { _nativeModelDropdown.BackgroundColor = fieldBg; _nativeModelDropdown.TextColor = fieldText; }
            if (_nativeChatBody != null) _nativeChatBody.BackgroundColor = bodyBg;
            if (_nativeBody != null) _nativeBody.BackgroundColor = bodyBg;
            // Groups dropdowns that share the field colours; any that have not been built are null
            // and are skipped.
            foreach (var dd in new[] { _nativeAccessModeDropdown, _nativeCliAgentDropdown, _nativeByokProviderDropdown, _nativeGhStrategyDropdown })
            {
                if (dd != null) { dd.BackgroundColor = fieldBg; dd.TextColor = fieldText; }
            }
            if (_nativeMenuButton != null) { _nativeMenuButton.BackgroundColor = fieldBg; _nativeMenuButton.TextColor = fieldText; }
            // A light theme without a palette gets a darker gold, (115,88,24), instead of its
            // brandText (156,121,36).
            if (_nativeBrandLabel != null) _nativeBrandLabel.TextColor = (light && pal == null) ? Color.FromArgb(115, 88, 24, 255) : brandText;
            foreach (var label in new[] { _nativeTaskNote })
            {
                if (label != null) label.TextColor = mutedText;
            }
            if (_thinkingCaption != null) _thinkingCaption.TextColor = mutedText;
            // Asks the loading icon to repaint after the theme change.
            _loadingIcon?.Invalidate();
        }

        /// <summary>
        /// Replaces all dropdown items with the choice labels and selects the choice whose Key
        /// matches selectedKey, ignoring case, or the first choice if none matches.
        /// </summary>
        private void SyncNativeModelDropdown(IReadOnlyList<ModelChoice> choices, string selectedKey)
        {
            if (_nativeModelDropdown == null)
            {
                return;
            }

            // The flag is true only while items are being rebuilt, and the finally block clears it
            // even on the early return or on an exception.
            _syncingNativeModelDropdown = true;
            try
            {
                // A null list is treated as empty. Copying it to a List gives FindIndex below.
                _nativeModelChoices = (choices ?? new ModelChoice[0]).ToList();
                _nativeModelDropdown.Items.Clear();
                // With no choices, a single placeholder item is shown and the dropdown is
                // disabled.
                if (_nativeModelChoices.Count == 0)
                {
                    _nativeModelDropdown.Items.Add("Model: set in your AI app");
                    _nativeModelDropdown.SelectedIndex = 0;
                    _nativeModelDropdown.Enabled = false;
                    return;
                }

                foreach (var choice in _nativeModelChoices)
                {
                    _nativeModelDropdown.Items.Add(choice.Label);
                }

                // A null selectedKey is compared as "". For example, with keys ["a","B"], "b"
                // gives index 1, while "c" gives -1, so item 0 is selected.
                var index = _nativeModelChoices.FindIndex(c => string.Equals(c.Key, selectedKey ?? "", StringComparison.OrdinalIgnoreCase));
                _nativeModelDropdown.SelectedIndex = index >= 0 ? index : 0;
                _nativeModelDropdown.Enabled = true;
            }
            finally
            {
                _syncingNativeModelDropdown = false;
            }
        }

        #endregion
    }
}
