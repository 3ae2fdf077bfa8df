/*
 * Builds the settings window in a single constructor. It copies values from an AIConfig into Eto
 * controls and groups them into sections for access mode, per-provider API keys, local
 * command-line assistants and MCP client setup. These sections go on General, Advanced and Info
 * tabs, each inside a scroll pane. The handlers wired here call helper methods defined elsewhere
 * in the partial class, which carry most of the behavior after construction. Order matters: each
 * control is created before the layout or helper calls that read it. The access-mode, provider and
 * local CLI dropdowns get their starting selection before their change handlers are attached.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using RhinoElnerio.AI;
using Rhino.UI;

namespace RhinoElnerio.UI
{
    public partial class SettingsDialog : Form
    {
        /// <summary>
        /// Starts as Cancel and has a private setter, so only code in this class can change it.
        /// Closing through Cancel, Escape or the window frame leaves it Cancel unless another
        /// member of the class assigns it.
        /// </summary>
        public DialogResult Result { get; private set; } = DialogResult.Cancel;

        // CLI subscription state
        private List<string> _cliModelKeys = new List<string>();
        /// <summary>
        /// Holds the model choice for the agent CLI apart from the codex one, so each assistant can
        /// keep its own value. It is overwritten in the constructor with the normalized value from
        /// the config.
        /// </summary>
        private string _pendingAgentCliModel = "";
        /// <summary>
        /// Counterpart of _pendingAgentCliModel for the codex CLI, also filled from the config
        /// through ModelCatalog.NormalizeCliModel.
        /// </summary>
        private string _pendingCodexCliModel = "";

        // BYOK state
        private List<string> _byokModelKeys = new List<string>();
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so provider keys that differ only in letter case
        /// map to the same entry.
        /// </summary>
        private readonly Dictionary<string, string> _pendingByokModels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every control is created and wired here. Helper methods such as
        /// UpdateLocalCliSubSections and UpdateAccessModeHint are called only after the fields they
        /// are handed or surrounded by have been assigned.
        /// </summary>
        public SettingsDialog(AIConfig config)
        {
            // Config is assigned first because later steps read it, for example the
            // decrypt-failure check near the end of the constructor.
            Config = config;
            Title = "Rhino Elnerio Settings";
            Padding = new Padding(10);
            // The minimum size keeps the window from shrinking below 420 by 460. The initial size
            // is slightly larger.
            MinimumSize = new Size(420, 460);
            Size = new Size(460, 500);

            // SettingsWindowPosition.Restore runs when the window is first shown and Save runs
            // when it closes. Both receive the dialog and a null second argument.
            Shown += (s, e) => SettingsWindowPosition.Restore(this, null);
            Closing += (s, e) => SettingsWindowPosition.Save(this, null);

            // The email box starts with the stored subscriber email. The placeholder shows only
            // while it is empty.
            _emailBox = new TextBox { Text = config.SubscriberEmail, PlaceholderText = "you@example.com", Width = 360 };
            // The masked PasswordBox and the plain TextBox under it both start with the stored
            // token. The plain one is hidden, so the masked one is what the user sees first.
            _tokenBox = new PasswordBox { Text = config.AuthToken, Width = 360 };
            _tokenVisibleBox = new TextBox { Text = config.AuthToken, Visible = false, Width = 360 };
            // Each box copies its text into the other through the Sync helpers. Whichever box is
            // showing, the other stays in step, so toggling visibility keeps the typed token.
            _tokenBox.TextChanged += (s, e) => SyncTokenFromMasked();
            _tokenVisibleBox.TextChanged += (s, e) => SyncTokenFromVisible();
            // A narrow borderless button that flips between the masked and the plain token box.
            // MinimumSize pins its width at 28.
            _tokenVisibilityButton = new Button { Text = EyeIcon, Width = 28, MinimumSize = new Size(28, 0), ToolTip = "Show token" };
            _tokenVisibilityButton.Style = "borderless";
            _tokenVisibilityButton.Click += (s, e) => ToggleTokenVisibility();

            // Starts hidden and is placed only in the hosted section. The placeholder shows the
            // expected URL shape.
            _proxyUrlBox = new TextBox
            {
                Text = config.ProxyUrl,
                PlaceholderText = "https://api.product.example/v1/chat",
                Visible = false
            };

            // Three entries in a fixed order. The starting index comes from the position of the
            // chosen mode constant in AccessModeOrder, so that array must list modes in the same
            // order as these items.
            _accessModeDrop = new DropDown();
            _accessModeDrop.Items.Add("Desktop App (recommended)");
            _accessModeDrop.Items.Add("BYOK (bring your own API key)");
            _accessModeDrop.Items.Add("Local CLI");
            // Either CLI flag wins over BYOK, and BYOK wins over desktop. A config with both
            // IsByokMode and IsAgentCliMode true therefore starts on the CLI entry. If the
            // constant is missing from AccessModeOrder, IndexOf returns -1.
            _accessModeDrop.SelectedIndex = Array.IndexOf(AccessModeOrder,
                config.IsCodexMode || config.IsAgentCliMode ? AccessModeCli :
                config.IsByokMode ? AccessModeByok : AccessModeDesktop);

            _accessModeHintLabel = new Label { TextColor = Colors.Gray, Wrap = WrapMode.Word };

            // Created and filled right after the access-mode dropdown has its starting index, so
            // the label reflects the saved mode before any change event.
            _currentModeLabel = new Label { Font = new Font(SystemFont.Bold, 11), TextColor = Colors.Orange };
            UpdateCurrentModeLabel();

            // Attached after the starting index is set, so the initial assignment does not run
            // these updates. Every later change refreshes both the hint and the current-mode
            // label.
            _accessModeDrop.SelectedIndexChanged += (s, e) =>
            {
                UpdateAccessModeHint();
                UpdateCurrentModeLabel();
            };

            // Four providers in a fixed order. Index 0 is the fallback for any unrecognized or
            // empty stored provider.
            _byokProviderDrop = new DropDown();
            _byokProviderDrop.Items.Add("OpenAI-Compatible");
            _byokProviderDrop.Items.Add("Claude (Anthropic)");
            _byokProviderDrop.Items.Add("OpenRouter");
            _byokProviderDrop.Items.Add("DeepSeek");
            // The stored provider string is matched ignoring case. For example, "DeepSeek" gives
            // index 3, "ANTHROPIC" gives 1, and null or "openai" gives 0.
            _byokProviderDrop.SelectedIndex = string.Equals(config.ByokProvider, "anthropic", StringComparison.OrdinalIgnoreCase) ? 1 :
                string.Equals(config.ByokProvider, "openrouter", StringComparison.OrdinalIgnoreCase) ? 2 :
                string.Equals(config.ByokProvider, "deepseek", StringComparison.OrdinalIgnoreCase) ? 3 : 0;
            // Records the starting provider index before the change handler is attached, so the
            // handler has a previous value from the first change onward.
            _lastByokProviderIndex = _byokProviderDrop.SelectedIndex;

            // The model dropdown must exist before the provider handler is attached and before
            // UpdateByokModelOptions fills it.
            _byokModelDrop = new DropDown();
            _byokProviderDrop.SelectedIndexChanged += (s, e) => HandleByokProviderChanged();
            UpdateByokModelOptions();
            // After the model list for the current provider is filled, the stored model for that
            // provider's key is selected. Selecting before filling would find no matching item.
            SelectByokModel(config.GetByokModel(ByokProviderKeyForIndex(_byokProviderDrop.SelectedIndex)));

            _chatThemeDrop = new DropDown();
            foreach (var label in ChatThemes.Labels)
            {
                _chatThemeDrop.Items.Add(label);
            }
            // Items come from ChatThemes.Labels while the index is looked up in ChatThemes.Keys,
            // so the code relies on both arrays sharing one order. Normalize maps the stored theme
            // to one of the keys before the lookup.
            _chatThemeDrop.SelectedIndex = Array.IndexOf(ChatThemes.Keys, ChatThemes.Normalize(config.ChatTheme));

            _preferExecutePlanCheck = new CheckBox
            {
                Text = "Single-turn mode (execute_plan)",
                Checked = config.PreferExecutePlan
            };

            // Each provider's stored key is cached separately, and a null becomes an empty string.
            // This lets switching providers in the dropdown show the matching key without touching
            // the config.
            _cachedOpenAiKey = config.ByokApiKey ?? "";
            _cachedAnthropicKey = config.ByokAnthropicApiKey ?? "";
            _cachedOpenRouterKey = config.ByokOpenRouterApiKey ?? "";
            _cachedDeepSeekKey = config.ByokDeepSeekApiKey ?? "";

            // The key box starts with the key for the provider that is active in the config, with
            // null turned into an empty string.
            string initialKey = config.ActiveByokApiKey ?? "";
            // Same masked and plain pairing as the auth token. Both start with the same key, and
            // the Sync handlers keep them equal.
            _byokApiKeyBox = new PasswordBox { Text = initialKey, Width = 360 };
            _byokApiKeyVisibleBox = new TextBox { Text = initialKey, Visible = false, Width = 360 };
            _byokApiKeyBox.TextChanged += (s, e) => SyncByokApiKeyFromMasked();
            _byokApiKeyVisibleBox.TextChanged += (s, e) => SyncByokApiKeyFromVisible();
            _byokApiKeyVisibilityButton = new Button { Text = EyeIcon, Width = 28, MinimumSize = new Size(28, 0), ToolTip = "Show API key" };
            _byokApiKeyVisibilityButton.Style = "borderless";
            _byokApiKeyVisibilityButton.Click += (s, e) => ToggleByokApiKeyVisibility();

            // Created after the provider dropdown has its index. The placeholder and normalization
            // steps that follow depend on the current provider.
            _byokBaseUrlBox = new TextBox { Text = config.ByokBaseUrl ?? "" };
            UpdateByokBaseUrlPlaceholder();
            // Runs after the placeholder is set, so the stored base URL is adjusted to the
            // starting provider before the user sees it.
            NormalizeByokBaseUrlForCurrentProvider();

            // Hosted access instructions
            _subscriptionNoteLabel = new Label
            {
                Text = "Enter the trial token you received. Email is optional but helps us reach you.",
                TextColor = Colors.Gray,
                Wrap = WrapMode.Word
            };

            // Each test button writes its outcome into its own gray label, so results from
            // different modes never overwrite each other.
            _hostedTestResultLabel = new Label { TextColor = Colors.Gray, Wrap = WrapMode.Word };
            var testHostedButton = new Button { Text = "Test Connection" };
            // The async lambda lets the UI thread stay responsive while the connection test is
            // awaited.
            testHostedButton.Click += async (s, e) => await TestHostedConnectionAsync();

            _byokTestResultLabel = new Label { TextColor = Colors.Gray, Wrap = WrapMode.Word };
            var testButton = new Button { Text = "Test Connection" };
            testButton.Click += async (s, e) => await TestByokConnectionAsync();

            _cliTestResultLabel = new Label { TextColor = Colors.Gray, Wrap = WrapMode.Word };
            _codexTestResultLabel = new Label { TextColor = Colors.Gray, Wrap = WrapMode.Word };
            var testAgentCliButton = new Button { Text = "Check installation" };
            // The path box is read through the field when the button is clicked, not now. At this
            // point _agentCliPathBox is still unassigned, and the null-conditional guards that
            // case.
            testAgentCliButton.Click += (s, e) => TestCliConnection("claude", _agentCliPathBox?.Text, _cliTestResultLabel);
            var testCodexCliButton = new Button { Text = "Check installation" };
            testCodexCliButton.Click += (s, e) => TestCliConnection("codex", _codexCliPathBox?.Text, _codexTestResultLabel);

            // The hosted section stacks email, token, proxy URL and test controls. In the token
            // row, the TableCell with scaleWidth true gives the box column the spare width, while
            // the eye button keeps its fixed size.
            _hostedSection = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Items =
                {
                    new Label { Text = "Email (optional):" },
                    _emailBox,
                    new Label { Text = "Auth Token:" },
                    new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows =
                        {
                            new TableRow(
                                new TableCell(new Panel { Content = new StackLayout { Orientation = Orientation.Vertical, Items = { _tokenBox, _tokenVisibleBox } } }, true),
                                _tokenVisibilityButton
                            )
                        }
                    },
                    _proxyUrlBox,
                    _subscriptionNoteLabel,
                    new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows = { new TableRow(testHostedButton, null) }
                    },
                    _hostedTestResultLabel
                }
            };

            // Mirrors the hosted layout for the provider fields. The base URL box sits in a
            // StackLayoutItem with expand set, and the key row uses the same scaled-cell pattern
            // as the token row.
            _byokSection = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Items =
                {
                    new Label { Text = "Provider:" },
                    _byokProviderDrop,
                    new Label { Text = "Model:" },
                    _byokModelDrop,
                    new Label { Text = "API Key:" },
                    new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows =
                        {
                            new TableRow(
                                new TableCell(new Panel { Content = new StackLayout { Orientation = Orientation.Vertical, Items = { _byokApiKeyBox, _byokApiKeyVisibleBox } } }, true),
                                _byokApiKeyVisibilityButton
                            )
                        }
                    },
                    new Label { Text = "Base URL (optional, blank = provider default):" },
                    new StackLayoutItem(_byokBaseUrlBox, expand: true),
                    new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows = { new TableRow(testButton, null) }
                    },
                    _byokTestResultLabel
                }
            };

            // The path boxes are created here, after the test-button lambdas that refer to them.
            // An empty path leaves the placeholder visible.
            _agentCliPathBox = new TextBox
            {
                Text = config.AgentCliPath ?? "",
                PlaceholderText = "Detected automatically"
            };
            _codexCliPathBox = new TextBox
            {
                Text = config.CodexCliPath ?? "",
                PlaceholderText = "Detected automatically"
            };

            // BuildCliSetupSection receives the CLI key, a display name, the path box, the check
            // button, the result label and the install action. Its return value exposes Items,
            // which the codex section uses next.
            _agentCliSection = BuildCliSetupSection(
                "claude",
                "Claude",
                _agentCliPathBox,
                testAgentCliButton,
                _cliTestResultLabel,
                InstallClaudeCodeCli);

            _codexSection = BuildCliSetupSection(
                "codex",
                "Codex",
                _codexCliPathBox,
                testCodexCliButton,
                _codexTestResultLabel,
                InstallCodexCli);

            // Only the codex section gets this extra button, added after the shared builder
            // returns. It calls the same ConfigureCodex as the MCP setup button further down.
            var codexConfigButton = new Button { Text = "Connect Codex to Rhino" };
            codexConfigButton.Click += (s, e) => ConfigureCodex();
            _codexSection.Items.Add(codexConfigButton);

            _localCliProviderDrop = new DropDown();
            _localCliProviderDrop.Items.Add("Claude Code");
            _localCliProviderDrop.Items.Add("Codex (OpenAI)");
            // Selects the second entry unless IsCodexMode is false, so the codex assistant is the
            // starting choice in every other case.
            _localCliProviderDrop.SelectedIndex = (config.IsCodexMode != false) ? 1 : 0;
            // Changing the assistant refreshes the sub-sections. A second handler attached during
            // tab fitting later queues a refit of every scroll pane.
            _localCliProviderDrop.SelectedIndexChanged += (s, e) => UpdateLocalCliSubSections();

            // Both assistants' saved models are normalized once here, so later switches between
            // assistants start from cleaned values.
            _pendingAgentCliModel = ModelCatalog.NormalizeCliModel(config.AgentCliModel);
            _pendingCodexCliModel = ModelCatalog.NormalizeCliModel(config.CodexCliModel);

            _cliModelDrop = new DropDown();
            // The handler is attached before the dropdown is filled, so filling and selecting
            // items later can also run RememberCliModelSelection.
            _cliModelDrop.SelectedIndexChanged += (s, e) => RememberCliModelSelection();

            // An empty panel placed in the local CLI section. Its Content is not set in this
            // constructor.
            _cliAssistantPanel = new Panel();

            // Steps are shown as numbered bold labels. The assistant panel sits between the model
            // hint and the step-two label.
            _localCliSection = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Items =
                {
                    new Label { Text = "1. Choose your assistant", Font = new Font(SystemFont.Bold, 9) },
                    _localCliProviderDrop,
                    new Label { Text = "Model" },
                    _cliModelDrop,
                    new Label
                    {
                        Text = "CLI default keeps the model from your CLI configuration.",
                        TextColor = Colors.Gray,
                        Wrap = WrapMode.Word
                    },
                    _cliAssistantPanel,
                    new Label { Text = "2. Save and chat in this panel", Font = new Font(SystemFont.Bold, 9) },
                    new Label
                    {
                        Text = "Save checks the Rhino tools. If setup is needed, Elnerio asks before installing dependencies. You can cancel setup.\nTry: Create a 30 mm cube.",
                        TextColor = Colors.Gray,
                        Wrap = WrapMode.Word
                    }
                }
            };

            // Runs only after the model dropdown, the assistant panel and both CLI sections exist.
            UpdateLocalCliSubSections();

            _saveButton = new Button { Text = "Save" };
            // Save is the only path wired here that goes beyond closing. Cancel and Escape just
            // call Close.
            _saveButton.Click += (s, e) => Save();

            var cancelButton = new Button { Text = "Cancel" };
            cancelButton.Click += (s, e) => Close();

            // Escape is marked handled before closing, so the key press goes no further.
            KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };

            var configureClaudeDesktopButton = new Button { Text = "Configure Claude Desktop" };
            configureClaudeDesktopButton.Click += (s, e) => ConfigureClaudeDesktop();

            var configureClaudeCodeButton = new Button { Text = "Configure Claude Code" };
            // The dialog itself is passed in as the argument.
            configureClaudeCodeButton.Click += (s, e) => ConfigureClaudeCodeFor(this);

            var configureCodexButton = new Button { Text = "Configure ChatGPT / Codex" };
            configureCodexButton.Click += (s, e) => ConfigureCodex();

            // Three setup buttons with a short caption above and below. ConfigureCodex is the same
            // handler as the codex section's connect button.
            _mcpConfigSection = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Items =
                {
                    new Label { Text = "MCP Client Setup", Font = new Font(SystemFont.Bold, 9) },
                    new Label { Text = "Add Elnerio to Claude Desktop, Claude Code, or ChatGPT / Codex.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 8) },
                    configureClaudeDesktopButton,
                    configureClaudeCodeButton,
                    configureCodexButton,
                    new Label { Text = "Connect Rhino to the ChatGPT desktop app and local Codex clients.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 8) },
                }
            };

            // Rows for the General tab in display order. The BYOK and local CLI sections both sit
            // here.
            var generalRows = new List<TableRow>
            {
                new TableRow(new TableCell(new Label { Text = "Rhino Elnerio Settings", Font = new Font(SystemFont.Bold, 12) })),
                new TableRow(new TableCell(_currentModeLabel)),
                new TableRow(new TableCell(new Label { Text = "Access Mode:" })),
                new TableRow(new TableCell(_accessModeDrop)),
                new TableRow(new TableCell(_accessModeHintLabel)),
                new TableRow(new TableCell(_byokSection)),
                new TableRow(new TableCell(_localCliSection)),
                new TableRow(new TableCell(new Label { Text = "Chat Theme:" })),
                new TableRow(new TableCell(_chatThemeDrop)),
                new TableRow(new TableCell(new Panel { Height = 10 })),
                new TableRow(new TableCell(new Label { Text = "Modeling Mode", Font = new Font(SystemFont.Bold, 9) })),
                new TableRow(new TableCell(_preferExecutePlanCheck)),
                new TableRow(new TableCell(new Label { Text = "Batches all steps into a single API call.\nFaster and cheaper, but lower quality. Default off.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 8) })),
                new TableRow(new TableCell(new Panel { Height = 10 })),
                new TableRow(new TableCell(_mcpConfigSection)),
            };

            // Shown only when at least one stored credential could not be decrypted. The count is
            // interpolated into the message.
            if (Config.DecryptFailureCount > 0)
            {
                // Inserted at index 1, so the warning appears directly under the title and above
                // the current-mode label.
                generalRows.Insert(1, new TableRow(new TableCell(new Label
                {
                    Text = $"WARNING: {Config.DecryptFailureCount} stored credential(s) failed to decrypt. " +
                           "This usually means the config was copied from another Windows user account. " +
                           "Please re-enter your Auth Token / API Key / MCP Passcode below.",
                    TextColor = Colors.Orange,
                    Wrap = WrapMode.Word
                })));
            }

            var advancedRows = new List<TableRow>
            {
                new TableRow(new TableCell(new Label { Text = "Advanced Tools", Font = new Font(SystemFont.Bold, 12) })),
            };

            // AppendAdvancedRows adds its rows after the heading, so the heading stays first on
            // the Advanced tab.
            AppendAdvancedRows(advancedRows);

            // Runs here, after every section and the advanced rows exist, so the hint matches the
            // starting mode before the window is shown. Afterwards the access-mode handler keeps
            // it current.
            UpdateAccessModeHint();

            var websiteLink = new LinkButton { Text = "product.example" };
            websiteLink.Click += (s, e) =>
            {
                // UseShellExecute true is needed for Process.Start to open a URL with the system's
                // default handler on .NET Core and later. Any failure to launch is caught and
                // ignored, so the dialog keeps running.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.product.example") { UseShellExecute = true }); }
                catch { /* browser launch failed - non-critical */ }
            };

            // Static help text for the Info tab. It explains the three access modes with step
            // lists and tips, followed by the website link.
            var infoLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 2,
                Items =
                {
                    new Label { Text = "Access Modes", Font = new Font(SystemFont.Bold, 12) },
                    new Label { Text = "Choose how Elnerio connects to AI. Pick the mode that matches your setup.", TextColor = Colors.Gray, Wrap = WrapMode.Word },
                    new Panel { Height = 4 },
                    // Desktop App (MCP)
                    new Label { Text = "Desktop App (Recommended)", Font = new Font(SystemFont.Bold, 10) },
                    new Label { Text = "Use a desktop AI app (Claude Desktop or Codex) to control Rhino with full tool access. Chat happens in the desktop app, not in the Elnerio panel.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },
                    new Label { Text = "Step-by-step:\n" +
                        "1. Install Claude Desktop or Codex on your computer.\n" +
                        "2. In Settings, set Access Mode to Desktop App, then click Save.\n" +
                        "3. Choose your AI app in Desktop App mode.\n" +
                        "4. Click Configure for your AI app.\n" +
                        "   This auto-registers Elnerio as an    MCP server.\n" +
                        "5. Start MCP, then restart your AI app.\n" +
                        "6. Elnerio tools will appear automatically in the app.\n" +
                        "7. Chat in the desktop app -- it will control Rhino for you.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },
                    new Label { Text = "Tips:\n" +
                        "- Keep Rhino open while using MCP. You can close the Elnerio panel.\n" +
                        "- Not connecting? Restart Rhino, then restart the AI app.\n" +
                        "- Tools missing? Re-run the Configure button and restart.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },

                    new Panel { Height = 8 },

                    // BYOK
                    new Label { Text = "Bring Your Own Key (BYOK)", Font = new Font(SystemFont.Bold, 10) },
                    new Label { Text = "Use your own API key to chat directly inside the Elnerio panel. You pay per token on your own provider account.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },
                    new Label { Text = "Step-by-step:\n" +
                        "1. Get an API key from your provider:\n" +
                        "   - Anthropic: console.anthropic.com\n" +
                        "   - OpenAI: platform.openai.com\n" +
                        "   - OpenRouter: openrouter.ai/keys\n" +
                        "     (one key for Claude, GPT, Gemini,\n" +
                        "     DeepSeek, and more)\n" +
                        "2. In Settings, set Access Mode to BYOK.\n" +
                        "3. Select your Provider from the dropdown.\n" +
                        "4. Choose a Model.\n" +
                        "5. Paste your API key.\n" +
                        "6. Click \"Test Connection\" to verify.\n" +
                        "7. Click Save.\n" +
                        "8. Start chatting in the Elnerio panel.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },
                    new Label { Text = "Tips:\n" +
                        "- OpenRouter lets you access many models with a single key.\n" +
                        "- You can switch models anytime from the toolbar dropdown.\n" +
                        "- \"Invalid API key\"? Make sure you copied the full key.\n" +
                        "- \"Insufficient quota\"? Add billing to your provider account.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },

                    new Panel { Height = 8 },

                    // Local CLI
                    new Label { Text = "Local CLI", Font = new Font(SystemFont.Bold, 10) },
                    new Label { Text = "Chat inside the Elnerio panel, powered by Claude Code or Codex running locally on your machine.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },
                    new Label { Text = "Step-by-step:\n" +
                        "1. Set Access Mode to Local CLI.\n" +
                        "2. Choose Claude Code or Codex. Elnerio uses your existing CLI setup.\n" +
                        "3. If the CLI is missing, open Installation & troubleshooting.\n" +
                        "4. Click Save & return to chat.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },
                    new Label { Text = "Tips:\n" +
                        "- \"CLI not found\"? Install Node.js and restart Rhino.\n" +
                        "- Authentication failed? Check your CLI configuration program.\n" +
                        "- Set a custom CLI path if auto-detect fails.", TextColor = Colors.Gray, Wrap = WrapMode.Word, Font = new Font(SystemFont.Default, 9) },

                    new Panel { Height = 8 },
                    new Panel { Height = 12 },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items =
                        {
                            new Label { Text = "Website:", Font = new Font(SystemFont.Bold, 10) },
                            websiteLink
                        }
                    }
                }
            };

            // Each tab holds a Scrollable with ExpandContentWidth set, so content follows the pane
            // width while height grows and scrolls.
            var tabs = new TabControl();
            var genScroll = new Scrollable
            {
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Border = BorderType.None,
                Padding = new Padding(4, 2),
                Content = BuildRowsLayout(generalRows)
            };
            var advScroll = new Scrollable
            {
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Border = BorderType.None,
                Padding = new Padding(4, 2),
                Content = BuildRowsLayout(advancedRows)
            };
            var infoScroll = new Scrollable
            {
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Border = BorderType.None,
                Padding = new Padding(4, 2),
                Content = infoLayout
            };

            // Called once now and again in the Shown handler and after every fit, because a later
            // layout pass can bring the horizontal scrollbar back.
            DisableHorizontalScroll(genScroll);
            DisableHorizontalScroll(advScroll);
            DisableHorizontalScroll(infoScroll);

            tabs.Pages.Add(new TabPage { Text = "General", Content = genScroll });
            tabs.Pages.Add(new TabPage { Text = "Advanced", Content = advScroll });
            tabs.Pages.Add(new TabPage { Text = "Info", Content = infoScroll });

            // Each scroll pane gets its own fit closure and its own fitting flag. The flag is
            // declared inside the loop body, so the panes never share it.
            var foldScrolls = new[] { genScroll, advScroll, infoScroll };
            foreach (var fitScroll in foldScrolls)
            {
                // A re-entrancy guard: while a fit is running, any nested call, for example from a
                // SizeChanged raised during SettingsLayout.Fit, returns at once instead of
                // recursing.
                bool fitting = false;
                Action fit = () =>
                {
                    if (fitting) return;
                    fitting = true;
                    try
                    {
                        // The finally block clears the flag even if fitting throws, so later size
                        // changes can fit again.
                        SettingsLayout.Fit(fitScroll);
                        DisableHorizontalScroll(fitScroll);
                    }
                    finally { fitting = false; }
                };
                // The fit runs once immediately and again on resize, on show, on tab switch and
                // after the local CLI choice changes.
                fit();
                fitScroll.SizeChanged += (s, e) => fit();
                Shown += (s, e) => fit();
                tabs.SelectedIndexChanged += (s, e) => fit();
                // Queued with AsyncInvoke so the refit runs after the current event has finished,
                // once UpdateLocalCliSubSections has swapped the sections.
                _localCliProviderDrop.SelectedIndexChanged += (s, e) => Eto.Forms.Application.Instance.AsyncInvoke(fit);
            }

            // Attached after the fit handlers, so on first show it runs after the window position
            // is restored and each pane is fitted. It then sets every dropdown's native width to
            // 300.
            Shown += (s, e) =>
            {
                DisableHorizontalScroll(genScroll);
                DisableHorizontalScroll(advScroll);
                DisableHorizontalScroll(infoScroll);
                ApplyNativeDropDownWidth(_accessModeDrop, 300);
                ApplyNativeDropDownWidth(_byokProviderDrop, 300);
                ApplyNativeDropDownWidth(_localCliProviderDrop, 300);
                ApplyNativeDropDownWidth(_byokModelDrop, 300);
                if (_cliModelDrop != null)
                    ApplyNativeDropDownWidth(_cliModelDrop, 300);
                ApplyNativeDropDownWidth(_chatThemeDrop, 300);
            };

            // The tabs take the top row, which has ScaleHeight. The row below holds an empty panel
            // followed by Cancel and Save.
            var content = tabs;
            var rootLayout = new TableLayout { Spacing = new Size(6, 8) };
            rootLayout.Rows.Add(new TableRow(new TableCell(content)) { ScaleHeight = true });
            rootLayout.Rows.Add(new TableRow(new TableCell(new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows = { new TableRow(new TableCell(new Panel()), cancelButton, _saveButton) }
            })));

            // Setting Content last hands the finished layout to the form, after every control and
            // handler above is in place.
            Content = rootLayout;
        }

    }

}
