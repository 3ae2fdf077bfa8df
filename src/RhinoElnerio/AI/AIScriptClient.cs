/*
 * Sends natural-language modelling requests to a script endpoint and returns the generated script,
 * its explanation and metadata. Both public methods build an anonymous request object and pass it
 * to one shared POST routine. That routine checks the configuration, adds bearer auth and mode
 * headers, and sends the request. It turns connection errors, timeouts, error statuses and
 * unparsable bodies into a ScriptGenerationException with a user-facing message. One HttpClient
 * with a 60-second timeout serves every call until Dispose releases it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Client for the /v1/script endpoint.
    /// Generates executable RhinoCommon C# scripts from natural language.
    /// </summary>
    public class AIScriptClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly AIConfig _config;

        public AIScriptClient(AIConfig config)
        {
            _config = config;
            // The timeout applies to each send; when it elapses, HttpClient throws
            // TaskCanceledException, which the filtered catch below reports as a timeout.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        /// <summary>
        /// Generate a RhinoCommon script from a natural language prompt.
        /// </summary>
        public async Task<ScriptResponse> GenerateScriptAsync(
            string prompt,
            string sceneContext,
            string rhinoVersion,
            CancellationToken ct = default)
        {
            // Json.NET serializes the anonymous object under these exact member names, so the
            // snake_case spellings become the wire field names.
            var requestBody = new
            {
                prompt = prompt,
                scene_context = sceneContext,
                rhino_version = rhinoVersion,
            };

            return await PostScriptAsync(requestBody, ct);
        }

        /// <summary>
        /// Retry a script that failed execution with the error message.
        /// </summary>
        public async Task<ScriptResponse> RetryScriptAsync(
            string prompt,
            string failedScript,
            string error,
            string sceneContext,
            string rhinoVersion,
            CancellationToken ct = default)
        {
            // Sends the same fields as a fresh request plus the rejected script and its error
            // text, so the server sees what failed on the previous attempt.
            var requestBody = new
            {
                prompt = prompt,
                scene_context = sceneContext,
                rhino_version = rhinoVersion,
                failed_script = failedScript,
                error = error,
            };

            return await PostScriptAsync(requestBody, ct);
        }

        private async Task<ScriptResponse> PostScriptAsync(object requestBody, CancellationToken ct)
        {
            // Both guards run before anything is sent, so a bad configuration fails without a
            // network call.
            if (_config.IsByokMode)
            {
                throw new ScriptGenerationException(
                    "Script generation is not yet supported with Bring Your Own Key mode.");
            }

            if (string.IsNullOrWhiteSpace(_config.AuthToken))
            {
                throw new ScriptGenerationException(
                    "Authentication failed. Please log in again via Settings.");
            }

            // Derive /v1/script URL from base proxy URL
            var url = _config.ProxyUrl.Replace("/v1/chat", "/v1/script");

            var content = new StringContent(
                JsonConvert.SerializeObject(requestBody),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.AuthToken);
            // TryAddWithoutValidation skips header format checks and returns false instead of
            // throwing; that result is ignored here.
            request.Headers.TryAddWithoutValidation("X-Installation-Hash", _config.GetInstallationHash());
            request.Headers.TryAddWithoutValidation("X-Elnerio-Mode", "script");
            request.Headers.TryAddWithoutValidation("X-Elnerio-Mode-Variant", "direct_endpoint");
            request.Content = content;

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new ScriptGenerationException(
                    "Could not connect to server. Check your internet connection.");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter only matches when the caller's token was not cancelled, which means
                // the HttpClient timeout fired; a real caller cancellation skips this catch and
                // propagates unchanged.
                throw new ScriptGenerationException(
                    "Request timed out. The AI may be overloaded - please retry.");
            }

            // Disposes the response on every exit path, including the exceptions thrown inside
            // this block.
            using (response)
            {
                var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // Try to extract the server's error message
                    try
                    {
                        // A non-JSON body makes Parse throw a JsonException, which the catch below
                        // swallows so status mapping takes over; a detail that is not an object is
                        // skipped the same way.
                        var errJson = JObject.Parse(responseText);
                        var detail = errJson["detail"];
                        if (detail != null && detail.Type == JTokenType.Object)
                        {
                            var serverMsg = detail["message"]?.ToString();
                            if (!string.IsNullOrEmpty(serverMsg))
                            {
                                // This exception is not a JsonException, so it escapes the catch;
                                // a 429 whose body is {"detail":{"message":"X"}} surfaces "X"
                                // rather than the daily-limit text.
                                throw new ScriptGenerationException(serverMsg);
                            }
                        }
                    }
                    catch (JsonException) { /* fall through to generic message */ }

                    // Used only when no server message was found: 429 maps to the limit message,
                    // 401 or 403 to re-login, and anything else such as 500 to "Server error
                    // (500). Please retry."
                    var statusCode = (int)response.StatusCode;
                    if (statusCode == 429)
                        throw new ScriptGenerationException("Daily script limit reached. Upgrade your plan for more.");
                    if (statusCode == 401 || statusCode == 403)
                        throw new ScriptGenerationException("Authentication failed. Please log in again via Settings.");

                    throw new ScriptGenerationException(
                        $"Server error ({statusCode}). Please retry.");
                }

                try
                {
                    // A literal JSON null body deserializes to null, so callers can receive a null
                    // response without an exception.
                    return JsonConvert.DeserializeObject<ScriptResponse>(responseText);
                }
                catch (JsonException ex)
                {
                    throw new ScriptGenerationException(
                        $"Invalid response from server: {ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            // After this, further sends on the client fail because the shared HttpClient is
            // disposed.
            _http?.Dispose();
        }
    }

    // ── Response Models ──────────────────────────────────────────────────

    public class ScriptResponse
    {
        [JsonProperty("script")]
        public string Script { get; set; }

        [JsonProperty("explanation")]
        public string Explanation { get; set; }

        [JsonProperty("metadata")]
        public ScriptMetadata Metadata { get; set; }
    }

    /// <summary>
    /// EstimatedObjects is nullable, so a missing field stays null, while absent token counts read
    /// as 0.
    /// </summary>
    public class ScriptMetadata
    {
        [JsonProperty("estimated_objects")]
        public int? EstimatedObjects { get; set; }

        [JsonProperty("techniques")]
        public string[] Techniques { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("input_tokens")]
        public int InputTokens { get; set; }

        [JsonProperty("output_tokens")]
        public int OutputTokens { get; set; }
    }

    public class ScriptGenerationException : Exception
    {
        /// <summary>
        /// Carries only a message; every throw site passes text meant to be shown directly to the
        /// user.
        /// </summary>
        public ScriptGenerationException(string message) : base(message) { }
    }
}
