/*
 * Builds the local-CLI setup panel, writes the dialog's controls into Config, and runs four
 * connection checks that report into labels or message boxes. Save reads the selected access mode
 * and takes one of four branches; each branch ends by setting Result to Ok and closing, and a
 * failed check shows a message box and leaves the dialog open. The hosted, BYOK and CLI checks do
 * their network or process work off the UI thread and post label updates back through
 * Application.AsyncInvoke. The codex desktop check runs synchronously and can block its caller for
 * up to ten seconds.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    public partial class SettingsDialog : Form
    {
        /// <summary>
        /// Lays out one CLI's setup section: help text, an install button beside the caller's check
        /// button, then the caller's result label and path box. The caller creates path,
        /// checkButton and resultLabel and keeps references to them, so their handlers and later
        /// reads of the path text live outside this method; only the install button is made here.
        /// The name argument is used only in the install button caption, and it is ignored when
        /// command equals the literal "claude".
        /// </summary>
        private StackLayout BuildCliSetupSection(string command, string name, TextBox path, Button checkButton, Label resultLabel, System.Action install)
        {
            var installButton = new Button { Text = $"Install {(command == "claude" ? "Claude Code" : name)}" };
            installButton.Click += (s, e) => install();
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Items =
                {
                    new Label { Text = $"Uses your existing CLI configuration.\nManage account settings in your CLI configuration program.", TextColor = Colors.Gray, Wrap = WrapMode.Word },
                    new Label { Text = "Installation & troubleshooting", Font = new Font(SystemFont.Bold, 9), Wrap = WrapMode.Word },
                    new Label { Text = "Install only if the CLI is not already available.", Wrap = WrapMode.Word },
                    new TableLayout { Spacing = new Size(6, 0), Rows = {
                        new TableRow(installButton, null),
                        new TableRow(checkButton, null)
                    } },
                    resultLabel,
                    new Label { Text = "Custom executable path (optional)", Wrap = WrapMode.Word },
                    path,
                    new Label { Text = "Leave blank for automatic detection.", TextColor = Colors.Gray, Wrap = WrapMode.Word }
                }
            };
        }

        /// <summary>
        /// Swaps the assistant panel between the two CLI sections and then refreshes the UI that
        /// depends on the choice. Index 1 of the provider drop-down selects the codex section; any
        /// other index, including -1 for no selection, selects the agent CLI section. If the
        /// drop-down has not been built yet, the call does nothing.
        /// </summary>
        private void UpdateLocalCliSubSections()
        {
            if (_localCliProviderDrop == null)
                return;

            var isCodex = _localCliProviderDrop.SelectedIndex == 1;

            // The panel can be null even when the drop-down exists; in that case only the three
            // refresh calls below run.
            if (_cliAssistantPanel != null)
            {
                _cliAssistantPanel.Content = isCodex ? _codexSection : _agentCliSection;
            }

            // The model options, the mode label and the access hint all depend on the provider
            // just chosen, so they are refreshed after the swap.
            UpdateCliModelOptions();
            UpdateCurrentModeLabel();
            UpdateAccessModeHint();
        }

        /// <summary>
        /// Writes the dialog's controls into Config for the selected access mode and closes with
        /// DialogResult.Ok. The two CLI branches and the desktop branch write only their own mode
        /// fields plus the shared preferences, then return early. Every line after them is the BYOK
        /// path. When a check fails, a message box is shown and nothing has been written to Config
        /// yet.
        /// </summary>
        private void Save()
        {
            var selectedMode = SelectedAccessMode();
            var isByok = selectedMode == AccessModeByok;
            var isCliAccess = selectedMode == AccessModeCli;
            var isDesktopAccess = selectedMode == AccessModeDesktop;
            var codexSelected = _localCliProviderDrop != null && _localCliProviderDrop.SelectedIndex == 1;
            // Maps drop-down indices to provider keys: 1 is anthropic, 2 is openrouter and 3 is
            // deepseek. Index 0, -1, any other index and a missing drop-down all give
            // openai_compatible. TestByokConnectionAsync uses the same mapping, so the key that
            // gets saved is stored for the provider that was tested.
            var byokProvider = _byokProviderDrop == null
                ? "openai_compatible"
                : _byokProviderDrop.SelectedIndex == 1
                    ? "anthropic"
                    : _byokProviderDrop.SelectedIndex == 2 ? "openrouter" : _byokProviderDrop.SelectedIndex == 3 ? "deepseek" : "openai_compatible";
            // The text is trimmed and null becomes empty, so input made only of spaces counts as
            // blank in the checks below.
            var email = _emailBox.Text?.Trim() ?? "";
            var token = GetTokenText();
            var byokApiKey = GetByokApiKeyText();

            // Agent CLI branch. EnsureLocalCliRuntimeFor must return true first; on false nothing
            // is written and the dialog stays open.
            if (isCliAccess && !codexSelected)
            {
                if (!EnsureLocalCliRuntimeFor(this))
                    return;

                Config.AuthMode = "agent_cli";
                Config.AgentCliPath = _agentCliPathBox?.Text?.Trim() ?? "";
                // Both pending model choices are stored whichever CLI is active, so each CLI keeps
                // its own model when the user switches between them before saving.
                Config.AgentCliModel = _pendingAgentCliModel;
                Config.CodexCliModel = _pendingCodexCliModel;
                // A missing theme drop-down saves the theme at index 0.
                Config.ChatTheme = ChatThemes.At(_chatThemeDrop?.SelectedIndex ?? 0);
                Config.TelemetryOptIn = _telemetryOptInCheck?.Checked ?? false;
                Config.ScriptExecutionEnabled = _scriptExecutionCheck?.Checked ?? false;
                Config.PreferExecutePlan = _preferExecutePlanCheck?.Checked ?? false;
                // Every branch forces advanced tools on; no control on this path turns them off.
                Config.AdvancedToolsEnabled = true;
                // Watch mode is written only when its check box exists, so a dialog built without
                // it leaves the stored value as it was. A null (indeterminate) check state saves
                // false.
                if (_watchModeEnabledCheck != null)
                    Config.WatchModeEnabled = _watchModeEnabledCheck.Checked ?? false;
                // Result is set before Close so the caller reads Ok once the dialog has returned.
                Result = DialogResult.Ok;
                Close();
                return;
            }

            // Codex branch. Unlike the agent branch, it writes the settings without running a
            // runtime check first.
            if (isCliAccess && codexSelected)
            {
                Config.AuthMode = "codex";
                Config.CodexCliPath = _codexCliPathBox?.Text?.Trim() ?? "";
                Config.AgentCliModel = _pendingAgentCliModel;
                Config.CodexCliModel = _pendingCodexCliModel;
                Config.ChatTheme = ChatThemes.At(_chatThemeDrop?.SelectedIndex ?? 0);
                Config.TelemetryOptIn = _telemetryOptInCheck?.Checked ?? false;
                Config.ScriptExecutionEnabled = _scriptExecutionCheck?.Checked ?? false;
                Config.PreferExecutePlan = _preferExecutePlanCheck?.Checked ?? false;
                Config.AdvancedToolsEnabled = true;
                if (_watchModeEnabledCheck != null)
                    Config.WatchModeEnabled = _watchModeEnabledCheck.Checked ?? false;
                Result = DialogResult.Ok;
                Close();
                return;
            }

            // Desktop branch. It turns the MCP server on and stores the desktop mode constant as
            // the MCP mode; it writes no proxy, email, token or BYOK fields.
            if (isDesktopAccess)
            {
                Config.AuthMode = "mcp_desktop";
                Config.EnableMcpServer = true;
                Config.McpMode = AccessModeDesktop;
                Config.ChatTheme = ChatThemes.At(_chatThemeDrop?.SelectedIndex ?? 0);
                Config.TelemetryOptIn = _telemetryOptInCheck?.Checked ?? false;
                Config.ScriptExecutionEnabled = _scriptExecutionCheck?.Checked ?? false;
                Config.PreferExecutePlan = _preferExecutePlanCheck?.Checked ?? false;
                Config.AdvancedToolsEnabled = true;
                if (_watchModeEnabledCheck != null)
                    Config.WatchModeEnabled = _watchModeEnabledCheck.Checked ?? false;
                Result = DialogResult.Ok;
                Close();
                return;
            }

            // Reached when the selected mode matches none of the three constants, for example when
            // nothing is selected, so nothing is saved.
            if (!isByok && !isCliAccess && !isDesktopAccess)
            {
                MessageBox.Show(this, "Choose BYOK, Local CLI or Desktop App.",
                    "Choose a Mode", MessageBoxType.Warning);
                return;
            }

            if (!isByok && !string.IsNullOrWhiteSpace(email) && !email.Contains("@"))
            {
                MessageBox.Show(this, "Please enter a valid email address.",
                    "Invalid Email", MessageBoxType.Error);
                return;
            }

            if (!isByok && string.IsNullOrEmpty(token))
            {
                MessageBox.Show(this, "Auth token cannot be empty.",
                    "Missing Token", MessageBoxType.Error);
                return;
            }

            // BYOK needs a non-empty key only for the selected provider; keys cached for other
            // providers are not checked.
            if (isByok && string.IsNullOrEmpty(byokApiKey))
            {
                MessageBox.Show(this, "API key cannot be empty.",
                    "Missing API Key", MessageBoxType.Error);
                return;
            }

            // From here on the mode is BYOK, because every other mode has already returned above.
            Config.AuthMode = AccessModeByok;
            Config.ByokProvider = byokProvider;
            // Only the selected provider's slot gets the typed key. Each other slot takes its
            // cached value, and a null cache leaves the stored key unchanged. Example: with
            // provider openrouter, typed key K and _cachedOpenAiKey null, ByokOpenRouterApiKey
            // becomes K and ByokApiKey keeps its earlier value.
            if (string.Equals(byokProvider, "anthropic", StringComparison.OrdinalIgnoreCase))
            {
                Config.ByokAnthropicApiKey = byokApiKey;
                // Preserve the other providers' cached keys.
                Config.ByokApiKey = _cachedOpenAiKey ?? Config.ByokApiKey;
                Config.ByokOpenRouterApiKey = _cachedOpenRouterKey ?? Config.ByokOpenRouterApiKey;
                Config.ByokDeepSeekApiKey = _cachedDeepSeekKey ?? Config.ByokDeepSeekApiKey;
            }
            else if (string.Equals(byokProvider, "openrouter", StringComparison.OrdinalIgnoreCase))
            {
                Config.ByokOpenRouterApiKey = byokApiKey;
                Config.ByokApiKey = _cachedOpenAiKey ?? Config.ByokApiKey;
                Config.ByokAnthropicApiKey = _cachedAnthropicKey ?? Config.ByokAnthropicApiKey;
                Config.ByokDeepSeekApiKey = _cachedDeepSeekKey ?? Config.ByokDeepSeekApiKey;
            }
            else if (string.Equals(byokProvider, "deepseek", StringComparison.OrdinalIgnoreCase))
            {
                Config.ByokDeepSeekApiKey = byokApiKey;
                Config.ByokApiKey = _cachedOpenAiKey ?? Config.ByokApiKey;
                Config.ByokAnthropicApiKey = _cachedAnthropicKey ?? Config.ByokAnthropicApiKey;
                Config.ByokOpenRouterApiKey = _cachedOpenRouterKey ?? Config.ByokOpenRouterApiKey;
            }
            else
            {
                // This fallback branch handles openai_compatible, the key produced for index 0 and
                // for any unknown index.
                Config.ByokApiKey = byokApiKey;
                Config.ByokAnthropicApiKey = _cachedAnthropicKey ?? Config.ByokAnthropicApiKey;
                Config.ByokOpenRouterApiKey = _cachedOpenRouterKey ?? Config.ByokOpenRouterApiKey;
                Config.ByokDeepSeekApiKey = _cachedDeepSeekKey ?? Config.ByokDeepSeekApiKey;
            }
            Config.ChatTheme = ChatThemes.At(_chatThemeDrop?.SelectedIndex ?? 0);
            // Pending models for every provider are written first and the current provider's live
            // selection last, so the live selection wins when both name the same provider.
            if (isByok)
            {
                // Save model for each provider from cached pending models
                foreach (var kvp in _pendingByokModels)
                    Config.SetByokModel(kvp.Key, kvp.Value);
                // Ensure current provider's model is saved
                Config.SetByokModel(byokProvider, GetSelectedByokModel());
            }
            // An empty base URL is stored as empty and not replaced with a default, unlike the
            // proxy URL below.
            var baseUrl = _byokBaseUrlBox.Text?.Trim() ?? "";
            Config.ByokBaseUrl = baseUrl;
            var proxyUrl = _proxyUrlBox.Text?.Trim() ?? "";
            // A blank proxy URL falls back to DefaultProxyUrl, the same fallback
            // TestHostedConnectionAsync uses, so the saved URL is the one the hosted test sent to.
            if (string.IsNullOrWhiteSpace(proxyUrl))
                proxyUrl = DefaultProxyUrl;
            Config.ProxyUrl = proxyUrl;
            Config.TelemetryOptIn = _telemetryOptInCheck?.Checked ?? false;
            Config.ScriptExecutionEnabled = _scriptExecutionCheck?.Checked ?? false;
            Config.PreferExecutePlan = _preferExecutePlanCheck?.Checked ?? false;
            Config.AdvancedToolsEnabled = true;
            if (_watchModeEnabledCheck != null)
                Config.WatchModeEnabled = _watchModeEnabledCheck.Checked ?? false;

            Result = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Checks the hosted token by posting a minimal chat request to the proxy URL with the
        /// token as a Bearer header, then reports the HTTP status in _hostedTestResultLabel. The
        /// messages for an empty token and for "Testing..." are set on the calling thread before
        /// the await. Everything after the await goes through AsyncInvoke, because
        /// ConfigureAwait(false) can resume on a pool thread.
        /// </summary>
        private async System.Threading.Tasks.Task TestHostedConnectionAsync()
        {
            var token = GetTokenText();
            // A token made only of spaces is refused here, without sending a request.
            if (string.IsNullOrWhiteSpace(token))
            {
                _hostedTestResultLabel.Text = "Please enter a token first.";
                _hostedTestResultLabel.TextColor = Colors.Orange;
                return;
            }

            _hostedTestResultLabel.Text = "Testing...";
            _hostedTestResultLabel.TextColor = Colors.Gray;
            // The target comes from the proxy URL box; a blank box falls back to DefaultProxyUrl,
            // as in Save.
            var byokUrl = _proxyUrlBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(byokUrl))
                byokUrl = DefaultProxyUrl;

            try
            {
                using var http = new System.Net.Http.HttpClient();
                // When this ten-second timeout expires, SendAsync throws TaskCanceledException,
                // which is caught below and shown as a timeout.
                http.Timeout = TimeSpan.FromSeconds(10);

                // max_tokens of 1 keeps the test request minimal; only the status code is read,
                // never the response body.
                var body = new JObject
                {
                    ["model"] = "claude-haiku-4-5-20251001",
                    ["max_tokens"] = 1,
                    ["messages"] = new JArray { new JObject { ["role"] = "user", ["content"] = "test" } }
                };

                var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, byokUrl);
                request.Content = new System.Net.Http.StringContent(
                    JsonConvert.SerializeObject(body),
                    System.Text.Encoding.UTF8,
                    "application/json");
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // After ConfigureAwait(false) the code may run off the UI thread, so labels are
                // changed only inside AsyncInvoke below.
                var response = await http.SendAsync(request).ConfigureAwait(false);

                // Back on UI thread
                var app = Eto.Forms.Application.Instance;
                // With no application instance there is no UI thread to post to, so the result is
                // dropped without a message.
                if (app == null) return;
                app.AsyncInvoke(() =>
                {
                    // 200 and 201 count as success, 401 means the token was rejected, and 429
                    // means a valid token hit a limit. Any other code is shown as a number; for
                    // example, 500 shows "Server returned 500. Check settings.".
                    if (response.StatusCode == System.Net.HttpStatusCode.OK ||
                        response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        _hostedTestResultLabel.Text = "Connection successful! Token is valid.";
                        _hostedTestResultLabel.TextColor = Colors.Green;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        _hostedTestResultLabel.Text = "Token rejected (401). Check that your token is in the server's TRIAL_TOKENS list.";
                        _hostedTestResultLabel.TextColor = Colors.Red;
                    }
                    else if (response.StatusCode == (System.Net.HttpStatusCode)429)
                    {
                        _hostedTestResultLabel.Text = "Token valid but rate limited (429). Daily cost cap may have been reached.";
                        _hostedTestResultLabel.TextColor = Colors.Orange;
                    }
                    else
                    {
                        _hostedTestResultLabel.Text = $"Server returned {(int)response.StatusCode}. Check settings.";
                        _hostedTestResultLabel.TextColor = Colors.Orange;
                    }
                });
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // HttpRequestException covers failures such as refused connections or name lookup
                // errors; its message is shown as it is.
                var app = Eto.Forms.Application.Instance;
                if (app == null) return;
                app.AsyncInvoke(() =>
                {
                    _hostedTestResultLabel.Text = $"Connection failed: {ex.Message}";
                    _hostedTestResultLabel.TextColor = Colors.Red;
                });
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // TaskCanceledException is caught before the general handler, because that is how
                // the Timeout above shows up for a slow or unreachable server.
                var app = Eto.Forms.Application.Instance;
                if (app == null) return;
                app.AsyncInvoke(() =>
                {
                    _hostedTestResultLabel.Text = "Connection timed out. Server may be unreachable.";
                    _hostedTestResultLabel.TextColor = Colors.Red;
                });
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from a malformed URL, ends up here as a generic
                // error.
                var app = Eto.Forms.Application.Instance;
                if (app == null) return;
                app.AsyncInvoke(() =>
                {
                    _hostedTestResultLabel.Text = $"Error: {ex.Message}";
                    _hostedTestResultLabel.TextColor = Colors.Red;
                });
            }
        }

        /// <summary>
        /// Checks a BYOK key by sending the provider-specific request built by
        /// ByokEndpoints.KeyTest and passing the status code to HandleByokTestResponse. The timeout
        /// is fifteen seconds. Errors are reported in _byokTestResultLabel through AsyncInvoke, for
        /// the same threading reason as in the hosted test.
        /// </summary>
        private async System.Threading.Tasks.Task TestByokConnectionAsync()
        {
            var apiKey = GetByokApiKeyText();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _byokTestResultLabel.Text = "Please enter an API key first.";
                _byokTestResultLabel.TextColor = Colors.Orange;
                return;
            }

            _byokTestResultLabel.Text = "Testing...";
            _byokTestResultLabel.TextColor = Colors.Gray;

            // A missing drop-down counts as index 0, the openai_compatible provider.
            var provider = _byokProviderDrop != null ? _byokProviderDrop.SelectedIndex : 0;
            // The base URL is passed trimmed; what an empty value means is decided by
            // ByokEndpoints.KeyTest.
            var baseUrl = (_byokBaseUrlBox?.Text ?? "").Trim();

            try
            {
                using var http = new System.Net.Http.HttpClient();
                http.Timeout = TimeSpan.FromSeconds(15);

                // Same index-to-key mapping as in Save, so the provider tested is the one that
                // gets saved. Index -1 or any index above 3 also maps to openai_compatible here.
                var providerKey = provider == 3 ? "deepseek"
                                  : provider == 2 ? "openrouter"
                                  : provider == 1 ? "anthropic"
                                  : "openai_compatible";
                // Display name for result messages only; index 0 and any fallback index show
                // OpenAI.
                var providerName = provider == 3 ? "DeepSeek"
                                   : provider == 2 ? "OpenRouter"
                                   : provider == 1 ? "Anthropic" : "OpenAI";

                // The using declarations dispose the request and the response when the try block
                // ends, after the status code has been read.
                using var request = ByokEndpoints.KeyTest(providerKey, baseUrl, apiKey);

                using var response = await http.SendAsync(request).ConfigureAwait(false);
                // Only the numeric status is passed on, so the response can be disposed while the
                // UI update is still queued.
                HandleByokTestResponse((int)response.StatusCode, providerName);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                var app = Eto.Forms.Application.Instance;
                if (app == null) return;
                app.AsyncInvoke(() =>
                {
                    _byokTestResultLabel.Text = $"Connection failed: {ex.Message}";
                    _byokTestResultLabel.TextColor = Colors.Red;
                });
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                var app = Eto.Forms.Application.Instance;
                if (app == null) return;
                app.AsyncInvoke(() =>
                {
                    _byokTestResultLabel.Text = "Connection timed out.";
                    _byokTestResultLabel.TextColor = Colors.Red;
                });
            }
            catch (Exception ex)
            {
                var app = Eto.Forms.Application.Instance;
                if (app == null) return;
                app.AsyncInvoke(() =>
                {
                    _byokTestResultLabel.Text = $"Error: {ex.Message}";
                    _byokTestResultLabel.TextColor = Colors.Red;
                });
            }
        }

        /// <summary>
        /// Turns a status code into the BYOK result text and color on the UI thread. 200 and 201
        /// are success; 401, 403 and 429 have their own messages; any other code prints the number,
        /// so 404 gives "Server returned 404. Check settings.". With no Application instance, the
        /// null-conditional call skips the update entirely.
        /// </summary>
        private void HandleByokTestResponse(int statusCode, string providerName)
        {
            Eto.Forms.Application.Instance?.AsyncInvoke(() =>
            {
                if (statusCode == 200 || statusCode == 201)
                {
                    _byokTestResultLabel.Text = $"{providerName} API key is valid.";
                    _byokTestResultLabel.TextColor = Colors.Green;
                }
                else if (statusCode == 401)
                {
                    _byokTestResultLabel.Text = $"API key rejected (401). Check your {providerName} key.";
                    _byokTestResultLabel.TextColor = Colors.Red;
                }
                else if (statusCode == 403)
                {
                    _byokTestResultLabel.Text = "Access denied (403). Key may lack permissions.";
                    _byokTestResultLabel.TextColor = Colors.Red;
                }
                else if (statusCode == 429)
                {
                    _byokTestResultLabel.Text = "Rate limited (429). Retry the key test shortly.";
                    _byokTestResultLabel.TextColor = Colors.Orange;
                }
                else
                {
                    _byokTestResultLabel.Text = $"Server returned {statusCode}. Check settings.";
                    _byokTestResultLabel.TextColor = Colors.Orange;
                }
            });
        }

        /// <summary>
        /// Runs the CLI with --version on a pool thread and reports the installation status in
        /// resultLabel. A non-blank custom path is trimmed and stripped of surrounding double
        /// quotes, so a quoted pasted path still works. Without one, ResolveCliCommandPath is
        /// tried, and if it returns null the bare cliName is left for the OS to find on the search
        /// path. Success needs exit code 0 and non-blank standard output.
        /// </summary>
        private void TestCliConnection(string cliName, string customPath, Label resultLabel)
        {
            var cmd = !string.IsNullOrWhiteSpace(customPath)
                ? customPath.Trim().Trim('"')
                : (ResolveCliCommandPath(cliName) ?? cliName);

            resultLabel.Text = "Checking CLI installation...";
            resultLabel.TextColor = Colors.Gray;

            // Task.Run keeps the process start and the output reading off the UI thread. The task
            // is not awaited, so this method returns at once and the result arrives later through
            // AsyncInvoke.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = cmd,
                        Arguments = "--version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                    };

                    var proc = System.Diagnostics.Process.Start(startInfo);
                    // Standard output is read to its end before waiting, so the version text is
                    // complete when it is shown.
                    var output = proc.StandardOutput.ReadToEnd().Trim();
                    proc.WaitForExit(10000);

                    Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                    {
                        if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            resultLabel.Text = $"Installed: {output}\n" +
                                "This checks installation only, not authentication or Rhino.";
                            resultLabel.TextColor = Colors.Green;
                        }
                        else
                        {
                            resultLabel.Text = $"{cliName} exited with code {proc.ExitCode}.";
                            resultLabel.TextColor = Colors.Orange;
                        }
                    });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Process.Start throws Win32Exception when the file cannot be found or
                    // started, and that case is reported as not installed.
                    Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                    {
                        resultLabel.Text = $"{cliName} not found. Install it first.";
                        resultLabel.TextColor = Colors.Red;
                    });
                }
                catch (Exception ex)
                {
                    Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                    {
                        resultLabel.Text = $"Error: {ex.Message}";
                        resultLabel.TextColor = Colors.Red;
                    });
                }
            });
        }

        /// <summary>
        /// Instance wrapper that runs the static codex check with this dialog as the owner of the
        /// message boxes.
        /// </summary>
        private void TestCodexDesktopSetup()
            => TestCodexDesktopSetupFor(this);

        /// <summary>
        /// Finds the codex command through ResolveCodexCommandPath, runs it with --version and
        /// reports the result in a modal message box owned by parent. It runs synchronously on the
        /// caller's thread, so the UI waits up to ten seconds for the process. Because it is static
        /// and internal, it can be called from outside this dialog with any parent control.
        /// </summary>
        internal static void TestCodexDesktopSetupFor(Eto.Forms.Control parent)
        {
            try
            {
                var resolvedPath = ResolveCodexCommandPath();
                // A null or blank resolved path stops here with install instructions, and no
                // process is started.
                if (string.IsNullOrWhiteSpace(resolvedPath))
                {
                    MessageBox.Show(
                        parent,
                        "Could not find a runnable 'codex' command.\n\n" +
                        "Install Codex CLI first:\n" +
                        "  npm install -g @openai/codex",
                        "Codex CLI Not Found",
                        MessageBoxType.Error);
                    return;
                }

                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = resolvedPath,
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using var process = System.Diagnostics.Process.Start(startInfo);
                // WaitForExit(10000) returns false after ten seconds. The process is then killed,
                // and any error from Kill is ignored, for example when the process exited in
                // between.
                if (!process.WaitForExit(10000))
                {
                    try { process.Kill(); } catch { }
                    MessageBox.Show(
                        parent,
                        "Timed out waiting for Codex CLI.\n\n" +
                        "Try running manually:\n  codex --version",
                        "Codex CLI Timeout",
                        MessageBoxType.Error);
                    return;
                }

                // Output is read only after the process has exited; the using declaration disposes
                // the process when the method returns.
                var output = process.StandardOutput.ReadToEnd().Trim();
                var error = process.StandardError.ReadToEnd().Trim();

                if (process.ExitCode == 0)
                {
                    // A zero exit code with empty output still counts as success, shown with a
                    // placeholder version.
                    var output2 = string.IsNullOrWhiteSpace(output) ? "(no version output)" : output;
                    MessageBox.Show(
                        parent,
                        "Codex CLI is runnable for desktop MCP setup.\n\nPath: " +
                        resolvedPath + "\nVersion: " + output2,
                        "Codex CLI Test",
                        MessageBoxType.Information);
                }
                else
                {
                    // On failure the error output is shown, or standard output when the error
                    // output is blank.
                    var msg = !string.IsNullOrWhiteSpace(error) ? error : output;
                    MessageBox.Show(
                        parent,
                        "Codex CLI test failed (exit " + process.ExitCode + ").\n\n" +
                        "Path: " + resolvedPath + "\n\n" + msg,
                        "Codex CLI Test Failed",
                        MessageBoxType.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception from resolving, starting or reading the process, such as a
                // Win32Exception when the path cannot be run, ends in one generic error box.
                MessageBox.Show(
                    parent,
                    "Failed to test Codex CLI: " + ex.Message,
                    "Error",
                    MessageBoxType.Error);
            }
        }
    }
}
