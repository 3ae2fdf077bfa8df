using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Rhino;

namespace RhinoElnerio.AI
{
    public class AIConfig
    {
        // Supabase auth/entitlement/telemetry endpoints (RHINO_ELNERIO_TELEMETRY_URL / _KEY point them elsewhere)
        public static string SupabaseUrl => Environment.GetEnvironmentVariable("RHINO_ELNERIO_TELEMETRY_URL") ?? "https://project.supabase.example";
        public static string SupabaseAnonKey => Environment.GetEnvironmentVariable("RHINO_ELNERIO_TELEMETRY_KEY") ?? "YOUR_SUPABASE_ANON_KEY";

        // Auth mode constants
        public const string AuthModeHosted = "hosted";
        public const string AuthModeByok = "byok";
        public const string AuthModeAgentCli = "agent_cli";
        public const string AuthModeCodex = "codex";
        public const string AuthModeMcpDesktop = "mcp_desktop";

        // Agent CLI is split into two delivery channels:
        // - OAuth: uses a local Claude/Codex login cached by the CLI
        // - BYOK key: injects an API key and disables local OAuth for that process
        [JsonProperty("agent_cli_use_byok_key")] public bool AgentCliUseByokKey { get; set; } = false;
        [JsonProperty("codex_use_byok_key")] public bool CodexUseByokKey { get; set; } = false;

        [JsonIgnore]
        public string EffectiveLocalCliAgent =>
            IsCodexMode
                ? AuthModeCodex
                : IsAgentCliMode
                    ? "claude"
                    : string.Equals(LocalCliAgent, AuthModeCodex, StringComparison.OrdinalIgnoreCase)
                        ? AuthModeCodex
                        : "claude";

        /// <summary>Resolve the per-provider model selection. Falls back to PreferredModel when unset.</summary>
        public string GetByokModel(string provider)
        {
            var normalized = ModelCatalog.NormalizeProvider(provider);
            string? perProvider = null;
            if (ByokModelByProvider != null) ByokModelByProvider.TryGetValue(normalized, out perProvider);
            if (string.IsNullOrWhiteSpace(perProvider)
                && string.Equals(ModelCatalog.NormalizeProvider(ByokProvider), normalized, StringComparison.OrdinalIgnoreCase))
            {
                perProvider = PreferredModel;
            }
            return ModelCatalog.NormalizeByokKey(normalized, perProvider);
        }

        public void SetByokModel(string provider, string key)
        {
            var normalized = ModelCatalog.NormalizeProvider(provider);
            var resolved = ModelCatalog.NormalizeByokKey(normalized, key);
            ByokModelByProvider ??= new Dictionary<string, string>();
            ByokModelByProvider[normalized] = resolved;
            if (string.Equals(ModelCatalog.NormalizeProvider(ByokProvider), normalized, StringComparison.OrdinalIgnoreCase))
            {
                PreferredModel = resolved;
            }
        }

        [JsonProperty("proxy_url")] public string ProxyUrl { get; set; } = "https://proxy.example/v1/chat";
        [JsonProperty("auth_token")] public string AuthToken { get; set; } = "";
        [JsonProperty("subscriber_email")] public string SubscriberEmail { get; set; } = "";
        [JsonProperty("subscription_tier")] public string SubscriptionTier { get; set; } = "";

        // Unified auth mode
        [JsonProperty("auth_mode")] public string AuthMode { get; set; } = AuthModeMcpDesktop;

        // Agent CLI settings (auth_mode := "agent_cli")
        [JsonProperty("agent_cli_path")] public string AgentCliPath { get; set; } = "";

        // Codex settings (auth_mode := "codex"; reuses agent CLI backend over stdio JSONL + MCP)
        [JsonProperty("codex_cli_path")] public string CodexCliPath { get; set; } = "";

        // Agent CLI model selection (Claude CLI only). Empty = leave the claude binary's default.
        // Stores a CLI model key: opus (Opus 4.8) | sonnet (Sonnet 4.7) | haiku (Haiku 4.5).
        [JsonProperty("agent_cli_model")] public string AgentCliModel { get; set; } = "";

        // Which local CLI to use when AuthMode is the shared Agent channel.
        // Values: claude | codex. Existing agent_cli_* installs default to Claude.
        [JsonProperty("local_cli_agent")] public string LocalCliAgent { get; set; } = "";

        // Codex CLI model selection. Empty = leave the codex binary's configured default.
        // Stores a CLI model key: codex_gpt56 (GPT-5.6) | codex_gpt55 (GPT-5.5) | codex_spark (GPT-5.3 Codex Spark).
        [JsonProperty("codex_cli_model")] public string CodexCliModel { get; set; } = "";

        // BYOK settings.
        // byok_model_by_provider keys map ModelCatalog keys to provider model IDs.
        // The legacy byok_provider + byok_<provider>_api_key fields stay matched so
        // BYOK history and older config files keep working. PreferredModel remains
        // claude_* so hosted mode inherits the same model choice for compatible keys.
        [JsonProperty("byok_model_by_provider")]
        public Dictionary<string, string> ByokModelByProvider { get; set; } = new();

        [JsonIgnore]
        public string ActiveModelKey => IsAgentCliMode
            ? ModelCatalog.NormalizeCliModel(AgentCliModel)
            : IsCodexMode
                ? ModelCatalog.NormalizeCliModel(CodexCliModel)
                : GetByokModel(ByokProvider);
        [JsonProperty("byok_provider")] public string ByokProvider { get; set; } = "openai_compatible";
        [JsonProperty("byok_api_key")] public string ByokApiKey { get; set; } = "";
        [JsonProperty("byok_anthropic_api_key")] public string ByokAnthropicApiKey { get; set; } = "";
        [JsonProperty("byok_openrouter_api_key")] public string ByokOpenRouterApiKey { get; set; } = "";
        [JsonProperty("byok_deepseek_api_key")] public string ByokDeepSeekApiKey { get; set; } = "";
        [JsonProperty("byok_base_url")] public string ByokBaseUrl { get; set; } = "";

        // MCP Desktop settings (auth_mode := "mcp_desktop")
        [JsonProperty("enable_mcp_server")] public bool EnableMcpServer { get; set; }
        [JsonProperty("mcp_mode")] public string McpMode { get; set; } = "off"; // off | bridge | tools
        [JsonProperty("mcp_passcode")] public string McpPasscode { get; set; } = "";

        // Agent controls
        [JsonProperty("max_turns")] public int MaxTurns { get; set; } = 30;
        [JsonProperty("byok_max_turns")] public int ByokMaxTurns { get; set; } = 10;
        [JsonProperty("max_retries")] public int MaxRetries { get; set; } = 2;
        [JsonProperty("turn_hard_timeout_seconds")] public int TurnHardTimeoutSeconds { get; set; } = 300;

        // Feature toggles
        [JsonProperty("enable_auto_context")] public bool EnableAutoContext { get; set; } = true;
        [JsonProperty("enable_recipes")] public bool EnableRecipes { get; set; } = true;
        [JsonProperty("enable_streaming")] public bool EnableStreaming { get; set; } = true;
        [JsonProperty("enable_prompt_caching")] public bool EnablePromptCaching { get; set; } = true;

        // Context management
        [JsonProperty("max_context_tokens")] public int MaxContextTokens { get; set; } = 80000;
        [JsonProperty("enable_vision")] public bool EnableVision { get; set; } = true;

        // One-time consent for automatic model-improvement telemetry.
        [JsonProperty("telemetry_opt_in")] public bool TelemetryOptIn { get; set; }
        [JsonProperty("telemetry_consent_shown")] public bool TelemetryConsentShown { get; set; }
        [JsonProperty("telemetry_consent_version")] public int TelemetryConsentVersion { get; set; }
        public const int CurrentTelemetryConsentVersion = 2;

        // Selected model catalog key (for example claude_sonnet_47 or claude_haiku_45).
        [JsonProperty("preferred_model")] public string PreferredModel { get; set; } = "haiku";
        [JsonProperty("model_experiment")] public string ModelExperiment { get; set; } = "";

        // Mode toggles (mutually exclusive):
        // "chat"   — code-free Chat tab; the chat-killswitch panel.
        // "script" — code-based Script tab; legacy surface, retained for compat.
        [JsonProperty("preferred_mode")] public string PreferredMode { get; set; } = "chat";
        // (sub-mode for the Gh tab; no longer wired to a UI options strip)
        public string PreferredGhSubMode { get; set; } = "visual"; // "visual" | "behind"
        [JsonProperty("chat_theme")] public string ChatTheme { get; set; } = "dark";

        // Telemetry sync tracking
        [JsonProperty("telemetry_last_sync_utc")] public string TelemetryLastSyncUtc { get; set; } = "";
        [JsonProperty("client_stats_last_sync_utc")] public string ClientStatsLastSyncUtc { get; set; } = "";
        [JsonProperty("installation_id")] public string InstallationId { get; set; } = "";
        [JsonProperty("byok_session_cost_cap_usd")] public double ByokSessionCostCapUsd { get; set; } = 1.0;

        // User-configurable paths
        [JsonProperty("export_path")] public string ExportPath { get; set; } = "";
        [JsonProperty("server_path")] public string ServerPath { get; set; } = "";
        [JsonProperty("advanced_tools_enabled")] public bool AdvancedToolsEnabled { get; set; } = true;
        [JsonProperty("script_execution_enabled")] public bool ScriptExecutionEnabled { get; set; } = true;
        [JsonProperty("first_run_completed")] public bool FirstRunCompleted { get; set; }
        [JsonProperty("watch_mode_enabled")] public bool WatchModeEnabled { get; set; } = false;
        [JsonProperty("prefer_execute_plan")] public bool PreferExecutePlan { get; set; } = false;
        [JsonProperty("enable_plan_mode")] public bool EnablePlanMode { get; set; } = false;
        [JsonProperty("show_toolbar_button")] public bool ShowToolbarButton { get; set; }

        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio");
        private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");

        public static AIConfig Load()
        {
            return Load(ConfigPath);
        }

        /// <summary>Internal for tests — load config from an explicit path.</summary>
        internal static AIConfig Load(string configPath)
        {
            try
            {
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    var config = JsonConvert.DeserializeObject<AIConfig>(json) ?? new AIConfig();
                    bool migrated = IsStoredPlaintext(config.AuthToken)
                        || IsStoredPlaintext(config.McpPasscode)
                        || IsStoredPlaintext(config.ByokApiKey)
                        || IsStoredPlaintext(config.ByokAnthropicApiKey)
                        || IsStoredPlaintext(config.ByokOpenRouterApiKey)
                        || IsStoredPlaintext(config.ByokDeepSeekApiKey);
                    config.AuthToken = config.DecryptField(config.AuthToken);
                    config.McpPasscode = config.DecryptField(config.McpPasscode);
                    config.ByokApiKey = config.DecryptField(config.ByokApiKey);
                    config.ByokAnthropicApiKey = config.DecryptField(config.ByokAnthropicApiKey);
                    config.ByokOpenRouterApiKey = config.DecryptField(config.ByokOpenRouterApiKey);
                    config.ByokDeepSeekApiKey = config.DecryptField(config.ByokDeepSeekApiKey);

                    // Migrate legacy configs that don't have auth_mode:
                    // existing setups get MCP Desktop so the same silent default applies.
                    if (json.IndexOf("\"auth_mode\"", StringComparison.Ordinal) < 0)
                    {
                        // If they used BYOK previously, keep BYOK as the saved mode,
                        // otherwise keep the desktop-safe local MCP default.
                        var usedByok = !string.IsNullOrWhiteSpace(config.ByokApiKey)
                            || !string.IsNullOrWhiteSpace(config.ByokAnthropicApiKey)
                            || !string.IsNullOrWhiteSpace(config.ByokOpenRouterApiKey)
                            || !string.IsNullOrWhiteSpace(config.ByokDeepSeekApiKey);
                        config.AuthMode = usedByok ? AuthModeByok : AuthModeMcpDesktop;
                    }

                    // v1.7.0 mode consolidation: a saved "script" preference collapses into "chat".
                    if (config.PreferredMode == "chat")
                    {
                        try
                        {
                            var jo = Newtonsoft.Json.Linq.JObject.Parse(json);
                            if (jo["preferred_mode"] == null && jo["script_mode_enabled"] != null
                                && (bool)jo["script_mode_enabled"])
                                config.PreferredMode = "chat";
                        }
                        catch { }
                    }
                    if (config.PreferredMode == "script")
                        config.PreferredMode = "chat";
                    if (migrated) config.Save(configPath);
                    return config;
                }
            }
            catch { }
            return new AIConfig();
        }

        public void Save()
        {
            Save(ConfigPath);
        }

        /// <summary>Internal for tests — persist config to an explicit path.</summary>
        internal void Save(string configPath)
        {
            try
            {
                CoerceToSafeValues();
                Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                // Encrypt secrets before saving
                var configForSave = new AIConfig
                {
                    EnableMcpServer = EnableMcpServer,
                    McpMode = McpMode,
                    McpPasscode = EncryptField(McpPasscode),
                    ProxyUrl = ProxyUrl,
                    AuthToken = EncryptField(AuthToken),
                    SubscriberEmail = SubscriberEmail,
                    SubscriptionTier = SubscriptionTier,
                    AuthMode = AuthMode,
                    ByokProvider = ByokProvider,
                    ByokApiKey = EncryptField(ByokApiKey),
                    ByokAnthropicApiKey = EncryptField(ByokAnthropicApiKey),
                    ByokOpenRouterApiKey = EncryptField(ByokOpenRouterApiKey),
                    ByokDeepSeekApiKey = EncryptField(ByokDeepSeekApiKey),
                    ByokBaseUrl = ByokBaseUrl,
                    MaxTurns = MaxTurns,
                    MaxRetries = MaxRetries,
                    EnableAutoContext = EnableAutoContext,
                    EnableRecipes = EnableRecipes,
                    EnableStreaming = EnableStreaming,
                    EnablePromptCaching = EnablePromptCaching,
                    MaxContextTokens = MaxContextTokens,
                    EnablePlanMode = EnablePlanMode,
                    EnableVision = EnableVision,
                    PreferredModel = PreferredModel,
                    ModelExperiment = ModelExperiment,
                    PreferredMode = PreferredMode,
                    ChatTheme = ChatTheme,
                    FirstRunCompleted = FirstRunCompleted,
                    TelemetryOptIn = TelemetryOptIn,
                    TelemetryConsentShown = TelemetryConsentShown,
                    TelemetryConsentVersion = TelemetryConsentVersion,
                    TelemetryLastSyncUtc = TelemetryLastSyncUtc,
                    ClientStatsLastSyncUtc = ClientStatsLastSyncUtc,
                    ExportPath = ExportPath,
                    ServerPath = ServerPath,
                    AdvancedToolsEnabled = AdvancedToolsEnabled,
                    WatchModeEnabled = WatchModeEnabled,
                    InstallationId = InstallationId,
                    AgentCliPath = AgentCliPath,
                    AgentCliUseByokKey = AgentCliUseByokKey,
                    CodexCliPath = CodexCliPath,
                    CodexUseByokKey = CodexUseByokKey,
                    AgentCliModel = AgentCliModel,
                    LocalCliAgent = LocalCliAgent,
                    CodexCliModel = CodexCliModel,
                    ByokModelByProvider = ByokModelByProvider,
                    ByokMaxTurns = ByokMaxTurns,
                    PreferExecutePlan = PreferExecutePlan,
                    ScriptExecutionEnabled = ScriptExecutionEnabled,
                    ShowToolbarButton = ShowToolbarButton,
                    TurnHardTimeoutSeconds = TurnHardTimeoutSeconds,
                    ByokSessionCostCapUsd = ByokSessionCostCapUsd
                };
                var json = JsonConvert.SerializeObject(configForSave, Formatting.Indented);
                FileUtils.AtomicWrite(configPath, json);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Rhino Elnerio] Config save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Encrypt a config field. On Windows this uses DPAPI; the encrypted value is
        /// stored with a "DPAPI:" prefix and plaintext configs written before this
        /// security revision with a "PLAIN:" prefix can still be read. Plaintext new
        /// writes are intentionally not used.
        /// </summary>
        private static string EncryptField(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                var data = System.Text.Encoding.UTF8.GetBytes(plainText);
                var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                return "DPAPI:" + Convert.ToBase64String(encrypted);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("DPAPI encryption failed. Refusing to persist plaintext secrets.", ex);
            }
        }

        /// <summary>
        /// Decrypt a config field. Handles "DPAPI:" (encrypted) and "PLAIN:"
        /// (migration from the v1.x plaintext format). Returns empty string on failure.
        /// Counts DPAPI failures into <see cref="DecryptFailureCount"/> so the UI can surface
        /// the fact that credentials were lost (e.g., after an OS user/profile change).
        /// </summary>
        [JsonIgnore]
        public int DecryptFailureCount { get; private set; } = 0;

        private string DecryptField(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";

            if (stored.StartsWith("PLAIN:"))
            {
                // Plain text migration: was saved without DPAPI in earlier versions
                return stored.Substring(6);
            }

            if (!stored.StartsWith("DPAPI:"))
            {
                // Predates encryption? Treat raw string as plaintext
                return stored;
            }

            try
            {
                var encrypted = Convert.FromBase64String(stored.Substring(6));
                var data = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch
            {
                DecryptFailureCount++;
                RhinoApp.WriteLine("[Rhino Elnerio] Failed to decrypt a stored credential. Re-enter it in Settings.");
                return "";
            }
        }

        private static bool IsStoredPlaintext(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return false;
            return !stored.StartsWith("DPAPI:");
        }

        /// <summary>
        /// Defense-in-depth: coerce out-of-range or unsafe values before persisting,
        /// so the bad state is impossible at the storage boundary.
        /// </summary>
        private void CoerceToSafeValues()
        {
            if (MaxTurns < 1) MaxTurns = 30;
            if (MaxTurns > 100) MaxTurns = 100;
            if (ByokMaxTurns < 1) ByokMaxTurns = 10;
            if (ByokMaxTurns > 50) ByokMaxTurns = 50;
            if (MaxRetries < 0) MaxRetries = 0;
            if (MaxRetries > 10) MaxRetries = 10;
            if (MaxContextTokens < 8000) MaxContextTokens = 8000;
            ChatTheme = ChatThemes.Normalize(ChatTheme);
            // If ProxyUrl looks non-HTTPS (attacker tried to plant plaintext), fall back to default
            if (!string.IsNullOrWhiteSpace(ProxyUrl) && !IsAllowedApiUrl(ProxyUrl))
                ProxyUrl = "https://proxy.example/v1/chat";
        }

        /// <summary>Validate the config is ready to use.</summary>
        public string? Validate()
        {
            if (IsAgentCliMode)
                return null; // Agent CLI handles its own auth

            if (IsCodexMode)
                return null; // Codex handles its own auth (ChatGPT subscription or provider API key)

            if (IsMcpDesktopMode)
                return null; // Local MCP mode has no cloud proxy/API key dependency

            if (IsByokMode)
            {
                if (string.IsNullOrWhiteSpace(ActiveByokApiKey))
                    return "BYOK mode requires an API key. Enter one in Settings.";
            }
            else
            {
                if (string.IsNullOrWhiteSpace(AuthToken))
                    return "Hosted mode requires an auth token.";
                if (string.IsNullOrWhiteSpace(ProxyUrl))
                    return "Hosted mode requires a proxy URL.";
            }
            if (!string.IsNullOrWhiteSpace(ProxyUrl) && !IsAllowedApiUrl(ProxyUrl))
                return "Proxy URL must use HTTPS (or localhost for development).";
            if (MaxTurns < 1) return "Max turns must be at least 1.";
            if (MaxContextTokens < 8000) return "Max context tokens must be at least 8000.";
            return null;
        }

        public string EffectiveApiUrl => ProxyUrl;
        public string EffectiveModel => "claude-haiku-4-5";
        [JsonIgnore] public string ActiveByokApiKey =>
            string.Equals(ByokProvider, "anthropic", StringComparison.OrdinalIgnoreCase)
                ? ByokAnthropicApiKey
                : string.Equals(ByokProvider, "openrouter", StringComparison.OrdinalIgnoreCase)
                    ? ByokOpenRouterApiKey
                    : string.Equals(ByokProvider, "deepseek", StringComparison.OrdinalIgnoreCase)
                        ? ByokDeepSeekApiKey
                        : ByokApiKey;
        public bool IsConfigured => IsAgentCliMode || IsCodexMode || IsMcpDesktopMode ||
            (IsByokMode ? !string.IsNullOrWhiteSpace(ActiveByokApiKey)
             : !string.IsNullOrWhiteSpace(AuthToken) && !string.IsNullOrWhiteSpace(ProxyUrl) && IsAllowedApiUrl(ProxyUrl));
        /// <summary>True if the user has chosen BYOK auth (their own API key, bypasses subscription limits).</summary>
        [JsonIgnore] public bool IsByokMode =>
            string.Equals(AuthMode, AuthModeByok, StringComparison.OrdinalIgnoreCase);
        /// <summary>Effective max turns — BYOK mode caps lower since it doesn't go through our proxy.</summary>
        [JsonIgnore] public int EffectiveMaxTurns => IsByokMode ? ByokMaxTurns : MaxTurns;
        /// <summary>Effective max context tokens; BYOK mode is capped at 60K.</summary>
        [JsonIgnore] public int EffectiveMaxContextTokens => IsByokMode
            ? Math.Min(MaxContextTokens, 60000)
            : MaxContextTokens;
        /// <summary>True if using the locally installed Claude Code CLI.</summary>
        [JsonIgnore] public bool IsAgentCliMode =>
            string.Equals(AuthMode, AuthModeAgentCli, StringComparison.OrdinalIgnoreCase);
        /// <summary>True if using OpenAI's Codex CLI as the agent backend directly.</summary>
        [JsonIgnore] public bool IsCodexMode =>
            string.Equals(AuthMode, AuthModeCodex, StringComparison.OrdinalIgnoreCase);
        /// <summary>True if using local MCP Desktop mode.</summary>
        [JsonIgnore] public bool IsMcpDesktopMode =>
            string.Equals(AuthMode, AuthModeMcpDesktop, StringComparison.OrdinalIgnoreCase);

        /// <summary>Returns true if the URL is HTTPS or localhost HTTP.</summary>
        private static bool IsAllowedApiUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return true;
            if (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)) return false;
            return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }

        public string GetOrCreateInstallationId()
        {
            if (!string.IsNullOrWhiteSpace(InstallationId)) return InstallationId;
            InstallationId = Guid.NewGuid().ToString("N");
            Save();
            return InstallationId;
        }

        public string GetInstallationHash()
        {
            var id = GetOrCreateInstallationId();
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(id);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(64);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
