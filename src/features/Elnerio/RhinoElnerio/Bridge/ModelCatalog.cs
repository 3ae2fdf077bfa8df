using System.Linq;
using System.Text.RegularExpressions;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// The models a turn can run on, per auth mode: Claude Code, Codex, or a
    /// bring-your-own-key provider (OpenAI-compatible, Anthropic, OpenRouter, DeepSeek).
    /// </summary>
    public static class ModelCatalog
    {
        /// <summary>The "leave it to the CLI" option that reproduces defaults.</summary>
        public const string CliDefaultKey = "";
        public const string CliDefaultLabel = "CLI default";

        // The tiers Claude Code accepts directly as `--model <name>`.
        private static readonly ModelChoice[] ClaudeCli = new[]
        {
            new ModelChoice(CliDefaultKey,  "CLI default"),
            new ModelChoice("haiku",        "Haiku"),
            new ModelChoice("sonnet",       "Sonnet"),
            new ModelChoice("opus",         "Opus"),
            new ModelChoice("fable",        "Fable (if your account has it)"),
        };

        // Codex CLI's native model identifiers.
        private static readonly ModelChoice[] CodexCli = new[]
        {
            new ModelChoice(CliDefaultKey, "CLI default"),
            new ModelChoice("gpt-6-astra", "GPT-6 Astra"),
            new ModelChoice("gpt-5.6-terra", "GPT-5.6 Terra"),
            new ModelChoice("gpt-5.6-luna", "GPT-5.6 Luna"),
        };

        // Provider-specific model keys for bring-your-own-key mode. "haiku" on
        // OpenAI is GPT-5.6 Luna, the cost-efficient tier; "sonnet" is
        // GPT-5.6 Terra and "opus" is GPT-6 Astra.
        private static readonly System.Collections.Generic.Dictionary<string, ModelChoice[]> Byok =
            new System.Collections.Generic.Dictionary<string, ModelChoice[]>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["openai_compatible"] = new[]
                {
                    new ModelChoice("haiku",  "GPT-5.6 Luna (Fast)"),
                    new ModelChoice("sonnet", "GPT-5.6 Terra (Balanced)"),
                    new ModelChoice("opus",   "GPT-6 Astra (Powerful)"),
                },
                ["anthropic"] = new[]
                {
                    new ModelChoice("haiku",  "Haiku 4.5 (Fast)"),
                    new ModelChoice("sonnet", "Sonnet 5 (Balanced)"),
                    new ModelChoice("opus",   "Opus 5 (Powerful)"),
                    new ModelChoice("fable",  "Fable 5.1 (Most capable)"),
                },
                ["openrouter"] = new[]
                {
                    new ModelChoice("haiku",      "Claude Haiku 4.5"),
                    new ModelChoice("sonnet",     "Claude Sonnet 5"),
                    new ModelChoice("opus",       "Claude Opus 5"),
                    new ModelChoice("gpt4o",      "GPT-6 Astra"),
                    new ModelChoice("gpt4o-mini", "GPT-5.6 Terra"),
                    new ModelChoice("deepseek",   "DeepSeek V4-Flash"),
                    new ModelChoice("fable",      "Claude Fable 5.1"),
                },
                ["deepseek"] = new[]
                {
                    new ModelChoice("deepseek-v4-flash",       "V4-Flash (Fast)"),
                    new ModelChoice("deepseek-v4-pro",         "V4-Pro (Powerful)"),
                    new ModelChoice("deepseek-v4-flash-think", "V4-Flash (Thinking)"),
                    new ModelChoice("deepseek-v4-pro-think",   "V4-Pro (Thinking)"),
                },
            };

        public static System.Collections.Generic.IReadOnlyList<ModelChoice> ForClaudeCli() => ClaudeCli;

        public static System.Collections.Generic.IReadOnlyList<ModelChoice> ForCodexCli() => CodexCli;

        public static System.Collections.Generic.IReadOnlyList<ModelChoice> ForByok(string provider)
        {
            return Byok.TryGetValue(NormalizeProvider(provider), out var list)
                ? list
                : Byok["openai_compatible"];
        }

        /// <summary>The picker list for the active auth mode.</summary>
        public static System.Collections.Generic.IReadOnlyList<ModelChoice> ForMode(string authMode, string byokProvider)
        {
            if (string.Equals(authMode, "agent_cli", System.StringComparison.OrdinalIgnoreCase))
                return ClaudeCli;
            if (string.Equals(authMode, "codex", System.StringComparison.OrdinalIgnoreCase))
                return CodexCli;
            if (string.Equals(authMode, "byok", System.StringComparison.OrdinalIgnoreCase))
                return ForByok(byokProvider);
            return new ModelChoice[0];
        }

        public static string NormalizeProvider(string provider)
        {
            var p = (provider ?? "").Trim();
            if (string.Equals(p, "claude", System.StringComparison.OrdinalIgnoreCase))
                return "anthropic";
            return Byok.ContainsKey(p) ? p.ToLowerInvariant() : "openai_compatible";
        }

        /// <summary>
        /// Normalises a stored key against the provider's catalog. Unknown keys
        /// fall back to that catalog's first model.
        /// </summary>
        public static string NormalizeByokKey(string provider, string key)
        {
            var catalog = ForByok(provider);
            var k = (key ?? "").Trim();
            if (NormalizeProvider(provider) == "openai_compatible" &&
                string.Equals(k, "codex", System.StringComparison.OrdinalIgnoreCase))
                k = "haiku";
            var match = catalog.FirstOrDefault(c =>
                string.Equals(c.Key, k, System.StringComparison.OrdinalIgnoreCase));
            return match != null ? match.Key : catalog[0].Key;
        }

        /// <summary>Display label for a stored key; "CLI default" for the empty key.</summary>
        public static string LabelFor(System.Collections.Generic.IReadOnlyList<ModelChoice> list, string key)
        {
            var hit = list?.FirstOrDefault(c =>
                string.Equals(c.Key, key ?? "", System.StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.Label;
            return !string.IsNullOrWhiteSpace(key) ? key : CliDefaultLabel;
        }

        // A model id we are willing to splice into a command line or env var.
        // Rejecting anything with whitespace or shell metacharacters closes the door
        // on argv/env injection no matter how the value travels.
        private static readonly Regex SafeModelId =
            new Regex(@"^[A-Za-z0-9][A-Za-z0-9._:/\[\]-]{0,99}$", RegexOptions.CultureInvariant);

        private static readonly Regex UnavailableModelText =
            new Regex(
                @"model[^\r\n]{0,80}(not found|not_found|not available|isn't available|is not available|unavailable|not supported|unsupported|does not exist|doesn't exist|may not exist|not have access|no access|not allowed|invalid|unknown)|(unknown|invalid|unsupported)\s+model",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Normalises a model id for CLI use; "" means use the CLI default.</summary>
        public static string NormalizeCliModel(string model)
        {
            var m = (model ?? "").Trim();
            return m.Length > 0 && SafeModelId.IsMatch(m) ? m : "";
        }

        /// <summary>The ` --model x` fragment to splice after a Claude Code command.</summary>
        public static string ClaudeCliModelArgs(string model)
        {
            var m = NormalizeCliModel(model);
            return m.Length > 0 ? " --model " + m : "";
        }

        /// <summary>The `--model x ` fragment to splice between `codex ` and its message.</summary>
        public static string CodexCliModelArgs(string model)
        {
            var m = NormalizeCliModel(model);
            return m.Length > 0 ? "--model " + m + " " : "";
        }

        /// <summary>
        /// Detects a CLI failure caused by the selected model being unavailable and
        /// returns a friendly explanation, or null when the output is about something
        /// else.
        /// </summary>
        public static string DescribeUnavailableModel(string cliName, string model, string output)
        {
            var m = NormalizeCliModel(model);
            if (m.Length == 0 || string.IsNullOrWhiteSpace(output)) return null;
            if (!UnavailableModelText.IsMatch(output)) return null;
            return cliName + " couldn't use the model \"" + m + "\" for this account. " +
                   "Choose another model, or choose CLI default to use your " + cliName + " configuration.";
        }
    }
}
