using System;
using System.Net.Http;

namespace RhinoElnerio.AI
{
    /// <summary>Endpoint and header rules shared by the SDK transports.</summary>
    internal static class ByokEndpoints
    {
        /// <summary>Joins a base URL that may or may not already carry its suffix, so a copied URL cannot become .../chat/completions/chat/completions.</summary>
        internal static string Endpoint(string provider, string configured, string path)
        {
            provider = (provider ?? "").Trim().ToLowerInvariant();
            string url = (configured ?? "").Trim().TrimEnd('/');
            if (url.Length == 0)
                url = provider == "anthropic" || provider == "claude" ? "https://api.anthropic.com/v1"
                    : provider == "openrouter" ? "https://openrouter.ai/api/v1"
                    : provider == "deepseek" ? "https://api.deepseek.com/v1"
                    : "https://api.openai.com/v1";

            // The key is a bearer credential; never send it anywhere but here.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsed)
                || (parsed.Scheme != Uri.UriSchemeHttps && !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback))
                || !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))
            {
                throw new InvalidOperationException("Base URL must use HTTPS (or HTTP on localhost), without credentials, query or fragment.");
            }

            foreach (string suffix in new[] { "/chat/completions", "/responses", "/messages", "/models", "/key" })
                if (url.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    url = url.Substring(0, url.Length - suffix.Length);
                    break;
                }
            return url + "/" + path.TrimStart('/');
        }

        /// <summary>The key-validation request: Anthropic has no /models endpoint, OpenRouter's /key carries spend.</summary>
        internal static HttpRequestMessage KeyTest(string provider, string configured, string key)
        {
            bool anthropic = provider == "anthropic" || provider == "claude";
            var request = new HttpRequestMessage(HttpMethod.Get,
                Endpoint(provider, configured, provider == "openrouter" ? "key" : "models"));
            if (anthropic)
            {
                request.Headers.Add("x-api-key", (key ?? "").Trim());
                request.Headers.Add("anthropic-version", "2023-06-01");
            }
            else
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (key ?? "").Trim());
            }
            return request;
        }
    }
}
