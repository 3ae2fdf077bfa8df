/*
 * Builds the advanced-settings rows and keeps the access-mode, BYOK and local CLI pickers
 * consistent with each other. A provider dropdown index from 0 to 3 maps to a provider key and a
 * default base URL. Switching providers stores the outgoing model choice and API key in
 * per-provider caches, then repopulates the model list from ModelCatalog and restores what was
 * stored for the new provider. The API key and the token each use a masked and a visible text box
 * that mirror each other, and sync flags make a mirror write return early instead of echoing back.
 * Reflection helpers reach into native controls as best effort and swallow any failure.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    public partial class SettingsDialog : Form
    {
        /// <summary>
        /// Sets only the Eto-level Width and does not touch the native control, unlike
        /// ApplyNativeDropDownWidth.
        /// </summary>
        private static void ConfigureCompactDropDown(DropDown dropDown, int width)
        {
            dropDown.Width = width;
        }

        /// <summary>
        /// Best effort: only platform controls that expose a DropDownWidth property are changed,
        /// and on any other platform this does nothing.
        /// </summary>
        private static void ApplyNativeDropDownWidth(DropDown dropDown, int width)
        {
            try
            {
                object control = dropDown.ControlObject;
                if (control == null)
                {
                    return;
                }

                // The property is found by reflection on the native object's runtime type, so a
                // missing property returns null here and a type mismatch on SetValue is swallowed
                // by the empty catch.
                var property = control.GetType().GetProperty("DropDownWidth");
                if (property != null)
                {
                    property.SetValue(control, width);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Best-effort: stop the Scrollable from showing a horizontal scrollbar.
        /// Every step is wrapped in try/catch because none of these knobs are
        /// guaranteed on every Eto platform.
        /// </summary>
        private static void DisableHorizontalScroll(Scrollable s)
        {
            try
            {
                object control = s.ControlObject;
                if (control == null) return;
                Type type = control.GetType();

                // When this property exists, it is set to the enum member whose numeric value is 0
                // and the method returns, so neither WinForms fallback below runs.
                var hBar = type.GetProperty("HorizontalScrollBarVisibility");
                if (hBar != null)
                {
                    hBar.SetValue(control, Enum.ToObject(hBar.PropertyType, 0));
                    return;
                }

                // Fallback: shrink "minimum scroll size" to zero so WinForms doesn't
                // consider itself scrollable horizontally.
                var autoScrollMin = type.GetProperty("AutoScrollMinSize");
                if (autoScrollMin != null)
                {
                    // Fully qualified because the Eto.Drawing import makes plain Size mean Eto's
                    // type, which the native property would reject.
                    autoScrollMin.SetValue(control, new System.Drawing.Size(0, 0));
                }

                // Runs after the AutoScrollMinSize step rather than instead of it, so both
                // fallbacks apply whenever both properties exist.
                var horzScroll = type.GetProperty("HorizontalScroll");
                if (horzScroll != null)
                {
                    object hs = horzScroll.GetValue(control);
                    if (hs != null)
                    {
                        var hsType = hs.GetType();
                        var visible = hsType.GetProperty("Visible");
                        // Visible and Enabled are each set only if the scroll object exposes them.
                        if (visible != null) visible.SetValue(hs, false);
                        var enabled = hsType.GetProperty("Enabled");
                        if (enabled != null) enabled.SetValue(hs, false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps caller-built rows, such as those from AppendAdvancedRows, in a tight table with 4
        /// by 3 spacing and no padding, keeping the list order.
        /// </summary>
        private static TableLayout BuildRowsLayout(List<TableRow> rows)
        {
            var layout = new TableLayout
            {
                Spacing = new Size(4, 3),
                Padding = new Padding(0),
            };
            foreach (var r in rows) layout.Rows.Add(r);
            return layout;
        }

        /// <summary>
        /// Creates the advanced-tab controls and stores many of them in fields that the refresh and
        /// toggle methods use later. Sections are appended in a fixed order: the watch checkbox,
        /// MCP Server, Watch, the telemetry rows from AddTelemetryRows, Export, then Diagnostics.
        /// Status text is only a placeholder until the form is shown.
        /// </summary>
        private void AppendAdvancedRows(List<TableRow> rows)
        {
            _watchModeEnabledCheck = new CheckBox { Text = "Show Watch controls in chat toolbar" };
            _watchModeEnabledCheck.Checked = Config.WatchModeEnabled;
            _watchModeEnabledCheck.CheckedChanged += (s, e) =>
            {
                // Writes to Config as soon as the box is toggled, not on Save, and an
                // indeterminate (null) state counts as false.
                Config.WatchModeEnabled = _watchModeEnabledCheck.Checked ?? false;
            };
            rows.Add(new TableRow(_watchModeEnabledCheck));

            _mcpStatusLabel = new Label { Wrap = WrapMode.Word };
            _watchStatusLabel = new Label { Wrap = WrapMode.Word };
            _sessionLabel = new Label { Wrap = WrapMode.Word, TextColor = Colors.Gray };
            _exportPathLabel = new Label { Wrap = WrapMode.Word, TextColor = Colors.Gray };

            // The two toggle buttons get no Text here, unlike the other buttons in this method.
            _mcpToggleBtn = new Button();
            _mcpToggleBtn.Click += (s, e) => ToggleMcp();
            _watchToggleBtn = new Button();
            _watchToggleBtn.Click += (s, e) => ToggleWatch();

            var refreshStatus = new Button { Text = "Refresh Status" };
            refreshStatus.Click += (s, e) => RefreshAdvancedStatus();

            var chooseFolder = new Button { Text = "Export Folder..." };
            chooseFolder.Click += (s, e) => ChooseExportFolder();

            var exportSkillsBtn = new Button { Text = "Export Skills" };
            exportSkillsBtn.Click += (s, e) => ExportSkills();

            _exportToRepoBtn = new Button { Text = "Export to Repo" };
            _exportToRepoBtn.Click += (s, e) => ExportToRepo();
            _exportToRepoHintLabel = new Label
            {
                Wrap = WrapMode.Word,
                TextColor = Colors.Gray,
            };

            // MCP Server
            rows.Add(new TableRow(new TableCell(new Label
            {
                Text = "MCP Server",
                Font = new Font(SystemFont.Bold, 10f)
            })));
            rows.Add(new TableRow(new TableCell(_mcpStatusLabel)));
            // In each button row, the trailing null is an empty cell that takes the spare width,
            // so the buttons keep their natural size at the left.
            rows.Add(new TableRow(new TableCell(new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows = { new TableRow(_mcpToggleBtn, refreshStatus, null) }
            })));

            // Live Watch
            rows.Add(new TableRow(new TableCell(new Label
            {
                Text = "Watch && Learn",
                Font = new Font(SystemFont.Bold, 10f)
            })));
            rows.Add(new TableRow(new TableCell(_watchStatusLabel)));
            rows.Add(new TableRow(new TableCell(_sessionLabel)));
            rows.Add(new TableRow(new TableCell(new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows = { new TableRow(_watchToggleBtn, null) }
            })));

            AddTelemetryRows(rows);

            // Skill export
            rows.Add(new TableRow(new TableCell(new Label
            {
                Text = "Export",
                Font = new Font(SystemFont.Bold, 10f)
            })));
            rows.Add(new TableRow(new TableCell(_exportPathLabel)));
            rows.Add(new TableRow(new TableCell(new TableLayout
            {
                Rows = { new TableRow(chooseFolder, null) }
            })));
            rows.Add(new TableRow(new TableCell(new TableLayout
            {
                Rows = { new TableRow(exportSkillsBtn, null) }
            })));
            rows.Add(new TableRow(new TableCell(new TableLayout
            {
                Rows = { new TableRow(_exportToRepoBtn, null) }
            })));
            rows.Add(new TableRow(new TableCell(_exportToRepoHintLabel)));

            // Compact diagnostics panel.
            string logsRoot = GetElnerioLogRoot();
            // Shows a shortened form of the path, and the tooltip carries the full logs root.
            var diagPathLabel = new Label
            {
                Text = "Logs root:\n" + CompactPathForLabel(logsRoot),
                TextColor = Colors.Gray,
                Wrap = WrapMode.Word,
                ToolTip = logsRoot,
            };
            var openLogs = new Button { Text = "Open Logs Folder" };
            openLogs.Click += (s, e) => OpenElnerioLogFolder();

            rows.Add(new TableRow(new TableCell(new Label
            {
                Text = "Diagnostics",
                Font = new Font(SystemFont.Bold, 10f)
            })));
            rows.Add(new TableRow(new TableCell(diagPathLabel)));
            rows.Add(new TableRow(new TableCell(new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows = { new TableRow(openLogs, null) }
            })));

            // Placeholder text shown until the Shown handler below runs the real checks.
            if (_exportToRepoHintLabel != null)
            {
                _exportToRepoHintLabel.Text = "Checking...";
            }
            if (_mcpStatusLabel != null)
            {
                _mcpStatusLabel.Text = "Status: checking...";
                _mcpStatusLabel.TextColor = Colors.Gray;
            }
            // The status refresh waits until the form is shown. Each call is wrapped on its own so
            // a failure in one still lets the other run and no exception leaves the event. Every
            // call to this method adds another handler.
            Shown += (s2, e2) =>
            {
                try { RefreshAdvancedStatus(); } catch { }
                try { RefreshExportToRepoButtonState(); } catch { }
            };
        }

        /// <summary>
        /// Maps a provider dropdown index to its key. The order must match
        /// GetDefaultByokBaseUrlForProviderIndex and the key caches in HandleByokProviderChanged.
        /// Any index other than 1 to 3, including -1 for no selection, gives openai_compatible.
        /// </summary>
        private static string ByokProviderKeyForIndex(int index)
        {
            switch (index)
            {
                case 3: return "deepseek";
                case 2: return "openrouter";
                case 1: return "anthropic";
                default: return "openai_compatible";
            }
        }

        /// <summary>
        /// Rebuilds the model dropdown for the selected provider. _byokModelKeys stays
        /// index-aligned with the dropdown items so a selected index maps straight to a catalog
        /// key. An unsaved choice made earlier in this session for the provider wins over the model
        /// saved in Config.
        /// </summary>
        private void UpdateByokModelOptions()
        {
            if (_byokModelDrop == null || _byokProviderDrop == null)
            {
                return;
            }
            string provider = ByokProviderKeyForIndex(_byokProviderDrop.SelectedIndex);
            IReadOnlyList<ModelChoice> models = ModelCatalog.ForByok(provider);
            _byokModelDrop.Items.Clear();
            // A fresh list replaces the old one so no keys from the previous provider stay out of
            // step with the cleared items.
            _byokModelKeys = new List<string>();
            foreach (var m in models)
            {
                _byokModelDrop.Items.Add(m.Label);
                _byokModelKeys.Add(m.Key);
            }
            string selected;
            if (!_pendingByokModels.TryGetValue(provider, out selected))
            {
                selected = Config != null ? Config.GetByokModel(provider) : null;
            }
            SelectByokModel(selected);
        }

        /// <summary>
        /// The key is first normalized by ModelCatalog for the current provider and then matched
        /// ignoring case. A null key or one not in the list selects the first model, for example
        /// after a model is dropped from the catalog.
        /// </summary>
        private void SelectByokModel(string key)
        {
            if (_byokModelDrop == null || _byokProviderDrop == null || _byokModelKeys.Count == 0)
            {
                return;
            }
            string provider = ByokProviderKeyForIndex(_byokProviderDrop.SelectedIndex);
            string normalized = ModelCatalog.NormalizeByokKey(provider, key);
            int index = _byokModelKeys.FindIndex(
                k => string.Equals(k, normalized, StringComparison.OrdinalIgnoreCase));
            _byokModelDrop.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Returns "haiku" when there is no dropdown or no keys, and the first key when the
        /// selected index is out of range, for example -1 with nothing selected.
        /// </summary>
        private string GetSelectedByokModel()
        {
            if (_byokModelDrop == null || _byokModelKeys.Count == 0)
            {
                return "haiku";
            }
            int index = _byokModelDrop.SelectedIndex;
            if (index < 0 || index >= _byokModelKeys.Count)
            {
                return _byokModelKeys[0];
            }
            return _byokModelKeys[index];
        }

        /// <summary>
        /// Provider index 1 loads the Codex list and any other index loads the Claude list.
        /// _syncingCliModel is set while the items are cleared, added and selected, so
        /// RememberCliModelSelection returns early and does not record these in-between selections.
        /// </summary>
        private void UpdateCliModelOptions()
        {
            if (_cliModelDrop == null || _localCliProviderDrop == null)
            {
                return;
            }
            bool isCodex = _localCliProviderDrop.SelectedIndex == 1;
            IReadOnlyList<ModelChoice> models = isCodex
                ? ModelCatalog.ForCodexCli()
                : ModelCatalog.ForClaudeCli();
            _syncingCliModel = true;
            try
            {
                _cliModelDrop.Items.Clear();
                _cliModelKeys = new List<string>();
                foreach (var m in models)
                {
                    _cliModelDrop.Items.Add(m.Label);
                    _cliModelKeys.Add(m.Key);
                }
                // Records which list is loaded so RememberCliModelSelection writes to the matching
                // pending field.
                _cliModelShowsCodex = isCodex;
                string wanted = isCodex ? _pendingCodexCliModel : _pendingAgentCliModel;
                // A null wanted model becomes an empty string before the case-insensitive match,
                // and no match selects item 0.
                int idx = _cliModelKeys.FindIndex(
                    k => string.Equals(k, wanted ?? "", StringComparison.OrdinalIgnoreCase));
                _cliModelDrop.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally
            {
                _syncingCliModel = false;
            }
        }

        /// <summary>
        /// Chooses the pending field from _cliModelShowsCodex rather than from the provider
        /// dropdown, because the loaded keys belong to whichever list was built last, which may
        /// differ from the dropdown's current index.
        /// </summary>
        private void RememberCliModelSelection()
        {
            if (_syncingCliModel || _cliModelDrop == null)
            {
                return;
            }
            int ix = _cliModelDrop.SelectedIndex;
            // Ignores the -1 "nothing selected" state and any index beyond the current keys.
            if (ix < 0 || ix >= _cliModelKeys.Count)
            {
                return;
            }
            string key = _cliModelKeys[ix];
            if (_cliModelShowsCodex)
            {
                _pendingCodexCliModel = key;
            }
            else
            {
                _pendingAgentCliModel = key;
            }
        }

        private string GetDefaultByokBaseUrl()
        {
            // With no provider dropdown, index 0 is used and gives the default base URL for
            // openai_compatible.
            return GetDefaultByokBaseUrlForProviderIndex(_byokProviderDrop != null ? _byokProviderDrop.SelectedIndex : 0);
        }

        /// <summary>
        /// Uses the same index order as ByokProviderKeyForIndex, and any index other than 1 to 3
        /// falls back to the default branch.
        /// </summary>
        private static string GetDefaultByokBaseUrlForProviderIndex(int providerIndex)
        {
            switch (providerIndex)
            {
                case 1:
                    return "https://api.anthropic.com/v1";
                case 2:
                    return "https://openrouter.ai/api/v1";
                case 3:
                    return "https://api.deepseek.com/v1";
                default:
                    return "https://api.openai.com/v1";
            }
        }

        /// <summary>
        /// Changes only the placeholder hint, never the text the user typed.
        /// </summary>
        private void UpdateByokBaseUrlPlaceholder()
        {
            if (_byokBaseUrlBox == null || _byokProviderDrop == null)
            {
                return;
            }

            _byokBaseUrlBox.PlaceholderText = GetDefaultByokBaseUrl();
        }

        /// <summary>
        /// Order matters here. The outgoing model and key are saved under _lastByokProviderIndex
        /// before it is updated near the end. The base URL adjustment needs both the old and new
        /// index. The placeholder and model list are rebuilt last because they read the new
        /// SelectedIndex.
        /// </summary>
        private void HandleByokProviderChanged()
        {
            if (_byokProviderDrop == null)
            {
                return;
            }

            int newIndex = _byokProviderDrop.SelectedIndex;
            // Persist the model chosen for the provider we're leaving before the
            // picker is repopulated for the new provider.
            if (_byokModelKeys.Count > 0)
            {
                _pendingByokModels[ByokProviderKeyForIndex(_lastByokProviderIndex)] =
                    GetSelectedByokModel();
            }
            // Read before the boxes are overwritten below. The value comes from whichever box is
            // visible, and it is trimmed.
            string currentKey = GetByokApiKeyText();

            // Cache the key we're leaving, keyed by the provider we were showing it for.
            if (_lastByokProviderIndex == 1)
            {
                _cachedAnthropicKey = currentKey;
            }
            else if (_lastByokProviderIndex == 2)
            {
                _cachedOpenRouterKey = currentKey;
            }
            else if (_lastByokProviderIndex == 3)
            {
                _cachedDeepSeekKey = currentKey;
            }
            else
            {
                _cachedOpenAiKey = currentKey;
            }

            // Restore whichever key is cached for the provider we're switching to.
            string nextKey;
            switch (newIndex)
            {
                case 3:
                    nextKey = _cachedDeepSeekKey;
                    break;
                case 2:
                    nextKey = _cachedOpenRouterKey;
                    break;
                case 1:
                    nextKey = _cachedAnthropicKey;
                    break;
                default:
                    nextKey = _cachedOpenAiKey;
                    break;
            }

            // Both boxes are written with the flag set, so the Sync methods return early instead
            // of copying one box back into the other.
            _syncingByokApiKey = true;
            try
            {
                _byokApiKeyBox.Text = nextKey;
                _byokApiKeyVisibleBox.Text = nextKey;
            }
            finally
            {
                _syncingByokApiKey = false;
            }

            AutoAdjustByokBaseUrlForProviderSwitch(_lastByokProviderIndex, newIndex);
            _lastByokProviderIndex = newIndex;
            UpdateByokBaseUrlPlaceholder();
            // Rebuild the model picker for the new provider.
            UpdateByokModelOptions();
        }

        /// <summary>
        /// Swaps the base URL field when it still points at the previous
        /// provider's well-known base — e.g. OpenAI → Anthropic
        /// should not keep sending OpenAI's base with an Anthropic key.
        /// </summary>
        private void AutoAdjustByokBaseUrlForProviderSwitch(int previousProviderIndex, int newProviderIndex)
        {
            if (_byokBaseUrlBox == null)
            {
                return;
            }

            // A blank field is left blank, so the placeholder, which is updated after this call,
            // shows the new provider's default.
            string current = (_byokBaseUrlBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(current))
            {
                return;
            }

            string previousDefault = GetDefaultByokBaseUrlForProviderIndex(previousProviderIndex);
            string newDefault = GetDefaultByokBaseUrlForProviderIndex(newProviderIndex);

            // For example, switching from index 0 to index 1 while the field holds index 0's
            // default replaces it with index 1's default. A custom host, or another provider's
            // default, does not match and is kept.
            if (string.Equals(current, previousDefault, StringComparison.OrdinalIgnoreCase))
            {
                _byokBaseUrlBox.Text = newDefault;
            }
        }

        /// <summary>
        /// Custom hosts are left alone — only entries that match another known
        /// provider's default are replaced with the selected provider's default.
        /// </summary>
        private void NormalizeByokBaseUrlForCurrentProvider()
        {
            if (_byokBaseUrlBox == null || _byokProviderDrop == null)
            {
                return;
            }

            string current = (_byokBaseUrlBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(current))
            {
                return;
            }

            string newDefault = GetDefaultByokBaseUrl();
            // The bound of 4 covers provider indices 0 to 3, as in
            // GetDefaultByokBaseUrlForProviderIndex. For example, with index 2 selected and the
            // field holding index 3's default, the field becomes index 2's default.
            for (int other = 0; other < 4; other++)
            {
                // The selected provider's own default is already correct and is skipped.
                if (other == _byokProviderDrop.SelectedIndex)
                {
                    continue;
                }

                string otherDefault = GetDefaultByokBaseUrlForProviderIndex(other);
                if (string.Equals(current, otherDefault, StringComparison.OrdinalIgnoreCase))
                {
                    _byokBaseUrlBox.Text = newDefault;
                    return;
                }
            }
        }

        /// <summary>
        /// Flips the state and copies the text from the box being hidden into the box being shown,
        /// then swaps their visibility. The sync flag stops the mirror handlers from writing back
        /// during the copy. The button text is EyeIcon in both states, and only the tooltip
        /// changes.
        /// </summary>
        private void ToggleByokApiKeyVisibility()
        {
            _byokApiKeyVisible = !_byokApiKeyVisible;
            _syncingByokApiKey = true;
            try
            {
                if (_byokApiKeyVisible)
                {
                    _byokApiKeyVisibleBox.Text = _byokApiKeyBox.Text ?? "";
                }
                else
                {
                    _byokApiKeyBox.Text = _byokApiKeyVisibleBox.Text ?? "";
                }
            }
            finally
            {
                _syncingByokApiKey = false;
            }

            _byokApiKeyBox.Visible = !_byokApiKeyVisible;
            _byokApiKeyVisibleBox.Visible = _byokApiKeyVisible;
            _byokApiKeyVisibilityButton.Text = EyeIcon;
            _byokApiKeyVisibilityButton.ToolTip = _byokApiKeyVisible ? "Hide API key" : "Show API key";
        }

        /// <summary>
        /// Copies each edit in the masked box into the visible box. The flag check stops the
        /// resulting change in the other box from copying straight back.
        /// </summary>
        private void SyncByokApiKeyFromMasked()
        {
            if (_syncingByokApiKey || _byokApiKeyVisibleBox == null || _byokApiKeyBox == null)
            {
                return;
            }
            _syncingByokApiKey = true;
            try { _byokApiKeyVisibleBox.Text = _byokApiKeyBox.Text ?? ""; }
            finally { _syncingByokApiKey = false; }
        }

        /// <summary>
        /// Copies in the other direction, with the same guard against copying back and forth.
        /// </summary>
        private void SyncByokApiKeyFromVisible()
        {
            if (_syncingByokApiKey || _byokApiKeyVisibleBox == null || _byokApiKeyBox == null)
            {
                return;
            }
            _syncingByokApiKey = true;
            try { _byokApiKeyBox.Text = _byokApiKeyVisibleBox.Text ?? ""; }
            finally { _syncingByokApiKey = false; }
        }

        private string GetByokApiKeyText()
        {
            // Prefer the visible TextBox only when it's the one the user sees; otherwise
            // read from the masked field.
            string visible = _byokApiKeyVisibleBox?.Text;
            string masked = _byokApiKeyBox?.Text;
            // If the box chosen by visibility has null text, the other box is read instead, and
            // the result is trimmed.
            string raw = _byokApiKeyVisible ? visible : masked;
            if (raw == null)
            {
                raw = masked ?? visible ?? "";
            }
            return raw.Trim();
        }

        /// <summary>
        /// Works the same way as ToggleByokApiKeyVisibility but for the token boxes, with its own
        /// flag, _syncingToken.
        /// </summary>
        private void ToggleTokenVisibility()
        {
            _tokenVisible = !_tokenVisible;
            _syncingToken = true;
            try
            {
                if (_tokenVisible)
                {
                    _tokenVisibleBox.Text = _tokenBox.Text ?? "";
                }
                else
                {
                    _tokenBox.Text = _tokenVisibleBox.Text ?? "";
                }
            }
            finally
            {
                _syncingToken = false;
            }

            _tokenBox.Visible = !_tokenVisible;
            _tokenVisibleBox.Visible = _tokenVisible;

            _tokenVisibilityButton.Text = EyeIcon;
            _tokenVisibilityButton.ToolTip = _tokenVisible ? "Hide token" : "Show token";
        }

        /// <summary>
        /// Copies from the masked token box to the visible one, returning early while _syncingToken
        /// is set so the copy does not echo back.
        /// </summary>
        private void SyncTokenFromMasked()
        {
            if (_syncingToken || _tokenVisibleBox == null || _tokenBox == null)
            {
                return;
            }
            _syncingToken = true;
            try { _tokenVisibleBox.Text = _tokenBox.Text ?? ""; }
            finally { _syncingToken = false; }
        }

        /// <summary>
        /// Copies from the visible token box to the masked one, returning early while _syncingToken
        /// is set.
        /// </summary>
        private void SyncTokenFromVisible()
        {
            if (_syncingToken || _tokenVisibleBox == null || _tokenBox == null)
            {
                return;
            }
            _syncingToken = true;
            try { _tokenBox.Text = _tokenVisibleBox.Text ?? ""; }
            finally { _syncingToken = false; }
        }

        /// <summary>
        /// Reads the token the same way as GetByokApiKeyText: it prefers the box on screen, falls
        /// back if that box's text is null, and trims the result.
        /// </summary>
        private string GetTokenText()
        {
            string visible = _tokenVisibleBox?.Text;
            string masked = _tokenBox?.Text;
            string raw = _tokenVisible ? visible : masked;
            if (raw == null)
            {
                raw = masked ?? visible ?? "";
            }
            return raw.Trim();
        }

        private string SelectedAccessMode()
        {
            // A missing dropdown is treated as index -1, so the result is an empty string, which
            // matches none of the mode constants.
            int index = _accessModeDrop != null ? _accessModeDrop.SelectedIndex : -1;
            if (index < 0 || index >= AccessModeOrder.Length)
            {
                return "";
            }
            return AccessModeOrder[index];
        }

        private void UpdateCurrentModeLabel()
        {
            if (_currentModeLabel == null || _accessModeDrop == null)
            {
                return;
            }

            string normalized = SelectedAccessMode();
            string text;
            switch (normalized)
            {
                case AccessModeDesktop:
                    text = "Active: Desktop App";
                    break;
                case AccessModeByok:
                    text = "Active: BYOK";
                    break;
                case AccessModeCli:
                    // With no CLI provider dropdown, isCodex is null and the label shows Claude
                    // Code, and only index 1 shows Codex.
                    bool? isCodex = _localCliProviderDrop != null
                        ? (bool?)(_localCliProviderDrop.SelectedIndex == 1)
                        : null;
                    text = (isCodex == true) ? "Active: Local CLI (Codex)" : "Active: Local CLI (Claude Code)";
                    break;
                default:
                    text = "Choose a mode";
                    break;
            }
            _currentModeLabel.Text = text;
        }

        /// <summary>
        /// Sets the hint text and shows only the section for the selected mode. The hosted section
        /// and subscription note are always hidden here. The hint is orange for a known mode and
        /// gray otherwise, and the save button's text changes for CLI mode.
        /// </summary>
        private void UpdateAccessModeHint()
        {
            if (_accessModeHintLabel == null || _accessModeDrop == null)
            {
                return;
            }

            string normalized = SelectedAccessMode();
            bool isByok = normalized == AccessModeByok;
            bool isCli = normalized == AccessModeCli;
            bool isDesktop = normalized == AccessModeDesktop;

            if (isDesktop)
            {
                _accessModeHintLabel.Text = "Chat in Codex, Claude Desktop or another MCP app. Start MCP from the Elnerio panel.";
            }
            else if (isCli)
            {
                bool codexHint = _localCliProviderDrop != null && _localCliProviderDrop.SelectedIndex == 1;
                _accessModeHintLabel.Text = codexHint
                    ? "Use your existing Codex setup to chat inside Elnerio."
                    : "Use your existing Claude Code setup to chat inside Elnerio.";
            }
            else if (isByok)
            {
                _accessModeHintLabel.Text = "Chat here with your own API key. Usage is billed by your AI provider.";
            }
            else
            {
                _accessModeHintLabel.Text = "Choose a mode.";
            }
            _accessModeHintLabel.TextColor = (isByok || isCli || isDesktop)
                ? Colors.Orange
                : Colors.Gray;
            if (_hostedSection != null) _hostedSection.Visible = false;
            if (_byokSection != null) _byokSection.Visible = isByok;
            if (_localCliSection != null) _localCliSection.Visible = isCli;
            if (_subscriptionNoteLabel != null) _subscriptionNoteLabel.Visible = false;
            if (_mcpConfigSection != null) _mcpConfigSection.Visible = isDesktop;
            if (_saveButton != null)
            {
                _saveButton.Text = isCli ? "Save & return to chat" : "Save";
            }
        }
    }
}
