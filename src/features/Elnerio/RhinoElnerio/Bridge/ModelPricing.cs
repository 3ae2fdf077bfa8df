using System;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Estimates the dollar cost of a conversation from its token counts.
    ///
    /// In Claude Code mode we receive only the model *alias* ("sonnet", "opus",
    /// "haiku", or "fable") - never the resolved model ID - so rates are keyed
    /// on that alias, and fall back to Haiku-tier for anything unrecognised.
    /// In BYOK mode we already have the exact model *name*, so we match on the
    /// concrete string.
    ///
    /// PRICING: estimates only, in dollars per million tokens. Update the
    /// constants below when pricing changes; nothing else should need to.
    /// Treat the output as a ballpark, not a bill.
    /// </summary>
    internal static class ModelPricing
    {
        internal static void GetRates(string modelName, out double inputRate, out double outputRate)
        {
            var m = (modelName ?? "").ToLowerInvariant();

            // OpenAI models addressed through a provider prefix.
            if (m == "openai/gpt-5.6-sol" || m == "openai/gpt-5.6") { inputRate = 2.0; outputRate = 10.0; }

            // DeepSeek API list prices.
            else if (m == "deepseek/deepseek-v4-flash")            { inputRate = 0.07966; outputRate = 0.15932; }
            else if (m.Contains("deepseek-v4-pro"))                { inputRate = 1.32; outputRate = 3.96; }
            else if (m.Contains("deepseek-v4-flash"))              { inputRate = 0.44; outputRate = 1.32; }

            // GPT-6 Astra / GPT-5.6 Terra / GPT-5.6 Luna and other GPT-5 models.
            else if (m.Contains("gpt-6-astra"))                     { inputRate = 10.0;  outputRate = 50.0; }
            else if (m.Contains("gpt-5.6-luna"))                    { inputRate = 0.20;  outputRate = 1.20; }
            else if (m.Contains("gpt-5.6-terra"))                   { inputRate = 2.0;  outputRate = 12.0; }
            else if (m.Contains("gpt-5.6-sol") || m == "gpt-5.6")   { inputRate = 4.0;  outputRate = 20.0; }
            else if (m.Contains("gpt-5.4-nano"))                    { inputRate = 0.20; outputRate = 1.25; }
            else if (m.Contains("gpt-5.4-mini"))                    { inputRate = 0.75; outputRate = 4.50; }
            else if (m.Contains("gpt-5"))                           { inputRate = 5.0;  outputRate = 30.0; }

            // Claude API list prices.
            else if (m.Contains("fable"))  { inputRate = 10.0; outputRate = 50.0; }
            else if (m.Contains("opus"))   { inputRate = 5.0; outputRate = 25.0; }
            else if (m.Contains("sonnet-5")) { inputRate = 2.0;  outputRate = 10.0; }
            else if (m.Contains("sonnet"))   { inputRate = 3.0;  outputRate = 15.0; }
            // Fallback to Haiku-tier rates for unknown aliases/model IDs.
            else                           { inputRate = 1.0;  outputRate = 5.0;  }
        }
    }
}
