/*
 * Sends a natural-language prompt, with optional session state and scene hints, to the server's
 * definition endpoint and turns the JSON reply into typed Grasshopper component, connection and
 * value records. GenerateDefinitionAsync only builds the request body; PostDefinitionAsync checks
 * the auth token, adds headers, posts the body, and maps every transport, HTTP and parse failure
 * to a GHGenerationException with a user-facing message. The client owns one HttpClient, released
 * by Dispose.
 */
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Requests a JSON-structured Grasshopper definition from the server
    /// using a non-streaming plain JSON POST.
    /// </summary>
    public class AIGrasshopperClient : IDisposable
    {
        /// <summary>
        /// Created per client instance with a 90-second timeout; Dispose releases it.
        /// </summary>
        private readonly System.Net.Http.HttpClient _http;
        private readonly AIConfig _config;

        public AIGrasshopperClient(AIConfig config)
        {
            _config = config;
            _http = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromSeconds(90)
            };
        }

        /// <summary>
        /// Generates a full GH definition JSON from a natural-language prompt.
        /// Pass an existing state to resume a multi-turn session.
        /// Server and connection errors are reported as <see cref="GHGenerationException"/>.
        ///
        /// sceneContext: optional Rhino scene metadata sent along with the prompt.
        /// </summary>
        public async Task<GHDefinitionResponse> GenerateDefinitionAsync(
            string prompt,
            object existingState,
            string rhinoVersion,
            CancellationToken ct = default,
            string sceneContext = null,
            string strategy = null,
            string contextHints = null)
        {
            // The anonymous member names become the snake_case JSON keys. Newtonsoft keeps null
            // members by default, so unset optional arguments go out as explicit nulls.
            var requestBody = new
            {
                user_prompt = prompt,
                current_state = existingState,
                rhino_version = rhinoVersion,
                scene_context = sceneContext,
                strategy = strategy,
                context_hints = contextHints
            };

            return await PostDefinitionAsync(requestBody, ct);
        }

        private async Task<GHDefinitionResponse> PostDefinitionAsync(object requestBody, CancellationToken ct)
        {
            // Checked before any network call, so a missing or blank token fails at once with the
            // same message as a 401 or 403 reply.
            if (string.IsNullOrWhiteSpace(_config.AuthToken))
                throw new GHGenerationException("Authentication failed. Please log in again via Settings.");

            // Derive the definition endpoint from the proxy URL by swapping /v1/chat → /v1/gh-definition
            string endpoint = _config.ProxyUrl.Replace("/v1/chat", "/v1/gh-definition");

            var json    = JsonConvert.SerializeObject(requestBody);
            var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");

            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.AuthToken);
            // TryAddWithoutValidation adds these custom headers without format checks.
            request.Headers.TryAddWithoutValidation("X-Installation-Hash", _config.GetInstallationHash());
            request.Headers.TryAddWithoutValidation("X-Elnerio-Mode", "gh");
            request.Headers.TryAddWithoutValidation("X-Elnerio-Mode-Variant", "direct_endpoint");
            request.Content = content;

            System.Net.Http.HttpResponseMessage response;
            // A timeout from HttpClient surfaces as TaskCanceledException while ct is not
            // cancelled, so the filter maps only that case to the retry message. A cancellation
            // the caller asked for is not caught and reaches the caller as-is.
            try { response = await _http.SendAsync(request, ct).ConfigureAwait(false); }
            catch (System.Net.Http.HttpRequestException)
            { throw new GHGenerationException("Could not connect to server. Check your internet connection."); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            { throw new GHGenerationException("Request timed out. The AI may be overloaded - please retry."); }

            // Disposes the response when the method exits, including on the throw paths below.
            using var _resp = response;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Use the server's detail message when present
                try
                {
                    // An empty or non-JSON body, or a top-level JSON array, makes JObject.Parse
                    // throw a JsonException, which the catch swallows so the status-code mapping
                    // runs.
                    var detail = JObject.Parse(body)["detail"];
                    if (detail?.Type == JTokenType.Object)
                    {
                        var msg = detail["message"]?.ToString();
                        // GHGenerationException is not a JsonException, so this throw escapes the
                        // surrounding catch. A "detail" that is a plain string or lacks a
                        // non-empty "message" falls through to the status checks.
                        if (!string.IsNullOrEmpty(msg)) throw new GHGenerationException(msg);
                    }
                }
                catch (JsonException) { /* not JSON — fall through to status code */ }

                int status = (int)response.StatusCode;
                // For example, a 429 with body {"detail":{"message":"x"}} reports "x", while a 429
                // with a non-JSON body reports this fixed limit message.
                if (status == 429) throw new GHGenerationException("Daily generation limit reached. Upgrade your plan for more.");
                if (status == 401 || status == 403) throw new GHGenerationException("Authentication failed. Please log in again via Settings.");
                throw new GHGenerationException($"Server error ({status}). Please retry.");
            }

            try
            {
                // A body of the JSON literal null deserializes to a null result, which is returned
                // to the caller.
                var result = JsonConvert.DeserializeObject<GHDefinitionResponse>(body);
                return result;
            }
            catch (JsonException ex)
            {
                // Only JSON errors are wrapped here, with the parser's message appended to aid
                // diagnosis.
                throw new GHGenerationException("Invalid response from server: " + ex.Message);
            }
        }

        public void Dispose() => _http?.Dispose();
    }

    // ── C# mirrors of the JSON payload shapes ────────────────────────────────

    public class GHDefinitionResponse
    {
        /// <summary>
        /// Mirrors the server's JSON keys; the C# property names can be renamed freely as long as
        /// the attribute strings stay.
        /// </summary>
        [JsonProperty("definition_json")]
        public GHDefinitionJson Definition { get; set; }

        [JsonProperty("explanation")]
        public string Explanation { get; set; }

        [JsonProperty("metadata")]
        public GHDefinitionMetadata Metadata { get; set; }
    }

    public class GHDefinitionJson
    {
        [JsonProperty("components")]
        public System.Collections.Generic.List<GHComponentDef> Components { get; set; }

        [JsonProperty("connections")]
        public System.Collections.Generic.List<GHConnectionDef> Connections { get; set; }

        [JsonProperty("values")]
        public System.Collections.Generic.List<GHValueDef> Values { get; set; }
    }

    public class GHComponentDef
    {
        [JsonProperty("id")]              public string Id { get; set; }
        [JsonProperty("type")]            public string Type { get; set; }
        [JsonProperty("code")]            public string Code { get; set; }
        /// <summary>
        /// Lists of name, type and access entries for script components; "special_values" is kept
        /// as loosely typed objects.
        /// </summary>
        [JsonProperty("script_inputs")]   public System.Collections.Generic.List<GHScriptParamDef> ScriptInputs { get; set; }
        [JsonProperty("script_outputs")]  public System.Collections.Generic.List<GHScriptParamDef> ScriptOutputs { get; set; }
        [JsonProperty("special_values")]  public System.Collections.Generic.Dictionary<string, object> SpecialValues { get; set; }
    }

    public class GHScriptParamDef
    {
        [JsonProperty("name")]    public string Name { get; set; }
        [JsonProperty("type")]    public string Type { get; set; }
        [JsonProperty("access")]  public string Access { get; set; }
    }

    public class GHConnectionDef
    {
        /// <summary>
        /// "from" and "to" hold component id strings paired with output and input names, in the
        /// same form as GHComponentDef.Id.
        /// </summary>
        [JsonProperty("from")]         public string From { get; set; }
        [JsonProperty("from_output")]  public string FromOutput { get; set; }
        [JsonProperty("to")]           public string To { get; set; }
        [JsonProperty("to_input")]     public string ToInput { get; set; }
    }

    public class GHValueDef
    {
        [JsonProperty("component")]  public string Component { get; set; }
        [JsonProperty("input")]      public string Input { get; set; }
        /// <summary>
        /// Declared as object, so Newtonsoft fills it with whatever JSON type the server sends,
        /// such as a number, string or JToken.
        /// </summary>
        [JsonProperty("value")]      public object Value { get; set; }
    }

    public class GHDefinitionMetadata
    {
        [JsonProperty("components_used")]
        public System.Collections.Generic.List<string> ComponentsUsed { get; set; }

        [JsonProperty("model")]          public string Model { get; set; }
        /// <summary>
        /// Token counts default to 0 when the keys are absent.
        /// </summary>
        [JsonProperty("input_tokens")]   public int InputTokens { get; set; }
        [JsonProperty("output_tokens")]  public int OutputTokens { get; set; }
    }

    public class GHGenerationException : Exception
    {
        /// <summary>
        /// Carries only a message, with no inner exception, so callers get only the user-facing
        /// text.
        /// </summary>
        public GHGenerationException(string message) : base(message) { }
    }
}
