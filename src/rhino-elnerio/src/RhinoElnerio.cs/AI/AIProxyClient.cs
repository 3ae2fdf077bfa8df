/*
 * Sends chat requests either to a hosted proxy or, when BYOK mode is on, straight to a provider
 * using the user's own key. BYOK replies come back as a JObject in Anthropic Messages shape, with
 * content blocks, stop_reason and model. SendAsync and SendStreamingAsync choose the route from
 * the config. Proxy bodies come from BuildRequestBody and BuildHttpRequest. BYOK requests branch
 * three ways: the Responses API for models that resolve to a gpt-6-astra name, native Messages for
 * the anthropic and claude providers, and Chat Completions for the rest, whose replies are
 * converted back. One SSE parser assembles Messages streams from both the proxy and Anthropic; it
 * passes text on at once but reports tool calls only after the whole message has passed its
 * checks. MaxTokensOverride is one-shot and is consumed by whichever body builder runs next, and
 * the Last* properties are overwritten as responses arrive, so a shared instance reflects only its
 * latest call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// Client for Elnerio AI proxy. Handles both non-streaming and streaming SSE requests.
    /// Sends messages in Anthropic Messages API format with Elnerio-specific headers.
    /// </summary>
    public partial class AIProxyClient : IDisposable
    {
        /// <summary>
        /// One client per instance, reused for every request and released only by Dispose; its
        /// 120-second timeout applies to all routes.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Read at every request rather than copied at construction, so each provider, model and
        /// key check below sees the config's current values.
        /// </summary>
        private readonly AIConfig _config;

        /// <summary>Override max_tokens for the next request (e.g. 300 for intent classification).</summary>
        public int? MaxTokensOverride { get; set; }

        /// <summary>Input tokens reported by the last API response.</summary>
        public int LastInputTokens { get; private set; }

        /// <summary>Output tokens reported by the last API response.</summary>
        public int LastOutputTokens { get; private set; }

        /// <summary>Normalized model label resolved for the most recent BYOK request.</summary>
        public string LastResolvedModel { get; private set; }

        /// <summary>Prompt version reported by Elnerio (X-Elnerio-Prompt-Version header). Read-only.</summary>
        public string LastPromptVersion { get; private set; }

        /// <summary>Experiment arm assignment reported by Elnerio (X-Elnerio-Experiment-Arm header). Read-only.</summary>
        public string LastExperimentArm { get; private set; }

        /// <summary>Extracts Elnerio-specific response headers for experimentation context.</summary>
        private void CaptureElnerioHeaders(HttpResponseMessage response)
        {
            // A missing header makes TryGetValues return false and the property keeps its earlier
            // value instead of being cleared; a repeated header yields its first value. The only
            // caller is the proxy streaming path, after a success status.
            try
            {
                if (response.Headers.TryGetValues("X-Elnerio-Prompt-Version", out var pv))
                    LastPromptVersion = pv.FirstOrDefault();
                if (response.Headers.TryGetValues("X-Elnerio-Experiment-Arm", out var ea))
                    LastExperimentArm = ea.FirstOrDefault();
            }
            catch { /* headers missing or malformed — do not break functionality */ }
        }

        /// <summary>
        /// Creates an AIProxyClient with the given configuration.
        /// </summary>
        public AIProxyClient(AIConfig config)
            : this(config, null)
        {
        }

        // Internal constructor that accepts a custom message handler.
        internal AIProxyClient(AIConfig config, HttpMessageHandler handler)
        {
            _config = config;
            // With a null handler the client uses the default handler; a supplied handler carries
            // all traffic, and disposing this HttpClient also disposes that handler by default.
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            // For buffered requests this bounds the whole exchange. With ResponseHeadersRead it
            // bounds only the wait for headers, so stream bodies rely on the 90-second per-line
            // limit in the stream parsers.
            _http.Timeout = TimeSpan.FromSeconds(120); // Extended timeout for Ultrathink reasoning
        }

        /// <summary>
        /// Sends a non-streaming request to the Elnerio proxy.
        /// Returns the full JSON response.
        /// </summary>
        public async Task<JObject> SendAsync(
            string systemPrompt,
            List<JObject> messages,
            List<JObject> tools,
            CancellationToken ct = default,
            string mode = "chat",
            string modeVariant = "direct",
            bool forceToolChoice = false)
        {
            // BYOK mode skips the proxy entirely; the same mode and variant still become request
            // headers on the provider request.
            if (_config.IsByokMode)
                return await SendByokAsync(systemPrompt, messages, tools, ct, mode, modeVariant, forceToolChoice).ConfigureAwait(false);

            HttpResponseMessage response;
            // The request message is disposed when this try block ends. The response outlives it
            // and is disposed by the using block further down.
            try
            {
                var body = BuildRequestBody(systemPrompt, messages, tools, stream: false);
                using var request = BuildHttpRequest(body, mode, modeVariant);
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // Any HttpClient transport failure, such as DNS or a refused connection, reaches
                // the caller as this one sentence.
                throw new HttpRequestException("Could not connect to the Elnerio server. Check your internet connection and try again.");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation while the caller's token is still live can only come from the
                // client's 120-second timeout. A real caller cancellation fails this filter and
                // propagates unchanged as TaskCanceledException.
                throw new HttpRequestException("Connection timed out. The Elnerio server may be temporarily unavailable. Please try again.");
            }

            using (response)
            {
                // The body is read before the status check so that a JSON "detail" from the proxy
                // can become the error text.
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(GetFriendlyErrorMessage((int)response.StatusCode, responseBody));
                }

                // A success body goes back as parsed, with no conversion; a non-JSON body makes
                // JObject.Parse throw here.
                return JObject.Parse(responseBody);
            }
        }

        /// <summary>
        /// Sends a streaming request and invokes callbacks as SSE events arrive.
        /// Text deltas are dispatched via onTextDelta; tool_use blocks via onToolUse.
        /// Returns the assembled message JObject when the stream ends.
        /// </summary>
        public async Task<JObject> SendStreamingAsync(
            string systemPrompt,
            List<JObject> messages,
            List<JObject> tools,
            Action<string> onTextDelta,
            Action<string, string, JObject> onToolUse,
            CancellationToken ct = default,
            string mode = "chat",
            string modeVariant = "direct",
            bool forceToolChoice = false)
        {
            if (_config.IsByokMode)
                return await SendByokStreamingAsync(systemPrompt, messages, tools, onTextDelta, onToolUse, ct, mode, modeVariant, forceToolChoice).ConfigureAwait(false);

            HttpResponseMessage response;
            try
            {
                var body = BuildRequestBody(systemPrompt, messages, tools, stream: true);
                using var request = BuildHttpRequest(body, mode, modeVariant);
                // ResponseHeadersRead returns as soon as the headers arrive, so SSE events can be
                // consumed while the proxy is still sending them.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new HttpRequestException("Could not connect to the Elnerio server. Check your internet connection and try again.");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new HttpRequestException("Connection timed out. The Elnerio server may be temporarily unavailable. Please try again.");
            }

            // This response is not yet inside a using block, so the error branch reads the body,
            // keeps the status code and disposes it by hand before throwing.
            if (!response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Must manually dispose because we aren't in a 'using' block after returning
                var statusCode = (int)response.StatusCode;
                response.Dispose();
                throw new HttpRequestException(GetFriendlyErrorMessage(statusCode, responseBody));
            }

            // Capture experimentation headers from successful response
            CaptureElnerioHeaders(response);

            // Ownership of the response passes to ParseSSEStream, which disposes it whether
            // parsing succeeds or throws.
            return await ParseSSEStream(response, onTextDelta, onToolUse, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the message for a non-success proxy status. A non-blank string form of the JSON
        /// "detail" field may replace the built-in text, but only for 401, 403 and 429.
        /// </summary>
        private string GetFriendlyErrorMessage(int statusCode, string responseBody)
        {
            string overrideMessage = null;

            // Bodies that are empty, not JSON, or a JSON array all leave overrideMessage null; the
            // parse exception is swallowed so that the status code alone decides the text.
            if (!string.IsNullOrWhiteSpace(responseBody))
            {
                try
                {
                    var json = JObject.Parse(responseBody);
                    var detail = json["detail"];
                    if (detail != null)
                    {
                        string detailStr = detail.ToString();
                        if (!string.IsNullOrWhiteSpace(detailStr))
                        {
                            overrideMessage = detailStr;
                        }
                    }
                }
                catch
                {
                    // Ignore JSON parsing errors, rely on standard status code handling
                }
            }

            // Worked cases: 429 with body {"detail":"Daily quota used"} returns "Daily quota
            // used". 503 with the same body still returns the generic unavailable text, because
            // 500, 502 and 503 never use the detail. 418 falls to the default and reads
            // "Unexpected error (418)".
            switch (statusCode)
            {
                case 401:
                    if (!string.IsNullOrWhiteSpace(overrideMessage)) return overrideMessage;
                    // The fallback wording differs by mode: an API-key hint in BYOK mode, a
                    // trial-token hint otherwise.
                    return _config.IsByokMode
                        ? "Invalid API key. Please check Settings."
                        : "Authentication failed. Your trial token may be invalid or expired. Please check Settings.";
                case 403:
                    if (!string.IsNullOrWhiteSpace(overrideMessage)) return overrideMessage;
                    return "Access denied. Your subscription may have expired.";
                case 429:
                    if (!string.IsNullOrWhiteSpace(overrideMessage)) return overrideMessage;
                    return "Rate limit reached. Please wait a moment and try again.";
                case 500:
                case 502:
                case 503:
                    return "AI service temporarily unavailable. Please try again.";
                default:
                    return $"Unexpected error ({statusCode}). Please try again or check Settings.";
            }
        }

        /// <summary>
        /// Builds the JSON request body in Anthropic Messages API format.
        /// </summary>
        private JObject BuildRequestBody(string systemPrompt, List<JObject> messages, List<JObject> tools, bool stream)
        {
            // Reads and clears the one-shot override, so an override set before this call never
            // leaks into a later request; with none set the value is 2048.
            var maxTokens = MaxTokensOverride ?? 2048;
            MaxTokensOverride = null; // one-shot — reset after use

            var body = new JObject
            {
                ["model"] = _config.EffectiveModel,
                ["messages"] = new JArray(messages)
            };
            // The token cap goes into the body only when BYOK mode is on; in every case the
            // override has already been cleared above.
            if (_config.IsByokMode)
            {
                body["max_tokens"] = maxTokens;
            }

            // Turning caching on changes two things: the system prompt becomes a one-element block
            // array carrying an ephemeral cache_control, and the last tool is marked the same way.
            bool caching = _config.EnablePromptCaching;

            // System prompt — wrap in cache_control array when caching; plain string otherwise
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                if (caching)
                {
                    var systemBlock = new JObject
                    {
                        ["type"] = "text",
                        ["text"] = systemPrompt,
                        ["cache_control"] = new JObject { ["type"] = "ephemeral" }
                    };
                    body["system"] = new JArray(systemBlock);
                }
                else
                {
                    // Without caching the system prompt is sent as a plain string. An empty or
                    // null prompt leaves "system" out of the body altogether.
                    body["system"] = systemPrompt;
                }
            }

            // Tool definitions — Anthropic format (name, description, input_schema)
            // Mark the last tool with cache_control so all tools are covered by the cache breakpoint
            if (tools != null && tools.Count > 0)
            {
                // Example: with five tools, only the element at index 4 gets cache_control, and
                // that single breakpoint covers all five definitions before it.
                var toolsArray = new JArray(tools);
                if (caching && toolsArray.Count > 0)
                {
                    if (toolsArray[toolsArray.Count - 1] is JObject lastTool)
                    {
                        lastTool["cache_control"] = new JObject { ["type"] = "ephemeral" };
                    }
                }
                body["tools"] = toolsArray;
            }

            if (stream)
            {
                body["stream"] = true;
            }

            // Model routing preference for the backend
            if (!string.IsNullOrEmpty(_config.PreferredModel) && _config.PreferredModel != "auto")
            {
                body["model_preference"] = _config.PreferredModel;
            }

            // Experimentation: signal the server to use a specific model pool for this user
            if (!string.IsNullOrEmpty(_config.ModelExperiment))
            {
                // Any non-empty experiment label is forwarded verbatim, independent of
                // model_preference.
                body["model_experiment"] = _config.ModelExperiment;
            }

            return body;
        }

        private async Task<JObject> SendByokAsync(
            string systemPrompt,
            List<JObject> messages,
            List<JObject> tools,
            CancellationToken ct,
            string mode,
            string modeVariant,
            bool forceToolChoice)
        {
            // The Responses route is chosen before the key check here because SendResponsesAsync
            // does its own key check.
            if (UsesResponsesApi())
                return await SendResponsesAsync(systemPrompt, messages, tools,
                    null, null, ct, mode, modeVariant, forceToolChoice, false).ConfigureAwait(false);

            // A blank key fails before any body is built or any network call is made.
            if (string.IsNullOrWhiteSpace(_config.ActiveByokApiKey))
                throw new HttpRequestException("API key is missing. Add it in Settings.");

            HttpResponseMessage response;
            JObject body;
            try
            {
                // The body is kept outside the try block so ThinkingHistory.Attach below can pair
                // the response with the exact body that was sent.
                body = BuildByokRequestBody(systemPrompt, messages, tools, forceToolChoice);
                using var request = BuildByokHttpRequest(body, mode, modeVariant);
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // Transport failures and client timeouts both get the same hint about the base
                // URL, since a wrong URL can show up as either one.
                throw new HttpRequestException("Could not connect to provider. Check base URL in Settings and internet connection.");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new HttpRequestException("Could not connect to provider. Check base URL in Settings and internet connection.");
            }

            using (response)
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Non-success statuses go through the BYOK message builder, which also resolves
                // the model name for the label it adds.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(GetFriendlyByokErrorMessage((int)response.StatusCode, responseBody));

                JObject byokResponse;
                try
                {
                    // A success body that is not a JSON object becomes a user-facing error here
                    // instead of a raw parser exception.
                    byokResponse = JObject.Parse(responseBody);
                }
                catch (JsonException)
                {
                    throw new HttpRequestException("Provider returned invalid JSON.");
                }

                // Anthropic replies are already in content-block form and only need normalizing;
                // Chat Completions replies are rebuilt into that form. Either result is passed to
                // ThinkingHistory.Attach together with the request body.
                if (IsAnthropicByokProvider())
                    return ThinkingHistory.Attach(NormalizeAnthropicByokResponse(byokResponse), body);

                return ThinkingHistory.Attach(ConvertByokResponseToAnthropicShape(byokResponse), body);
            }
        }

        private async Task<JObject> SendByokStreamingAsync(
            string systemPrompt,
            List<JObject> messages,
            List<JObject> tools,
            Action<string> onTextDelta,
            Action<string, string, JObject> onToolUse,
            CancellationToken ct,
            string mode,
            string modeVariant,
            bool forceToolChoice)
        {
            // Ordered checks: Responses-API models first, then the Anthropic providers, which can
            // stream natively; every other provider gets the buffered fallback below.
            if (UsesResponsesApi())
                return await SendResponsesAsync(systemPrompt, messages, tools, onTextDelta, onToolUse,
                    ct, mode, modeVariant, forceToolChoice, true).ConfigureAwait(false);

            if (IsAnthropicByokProvider())
            {
                return await SendAnthropicByokStreamingAsync(
                    systemPrompt, messages, tools, onTextDelta, onToolUse, ct, mode, modeVariant, forceToolChoice).ConfigureAwait(false);
            }

            // Current BYOK providers are OpenAI-compatible. Use non-streaming path for reliability
            // and emit the same normalized callbacks so agent UI behavior remains unchanged.
            var normalized = await SendByokAsync(systemPrompt, messages, tools, ct, mode, modeVariant, forceToolChoice).ConfigureAwait(false);
            // The full reply has already arrived at this point, so each text block is delivered
            // through onTextDelta as a single chunk, and tool_use blocks are announced in content
            // order.
            var content = normalized["content"] as JArray;
            if (content != null)
            {
                foreach (var block in content.OfType<JObject>())
                {
                    var type = block["type"]?.ToString();
                    if (type == "text")
                    {
                        var text = block["text"]?.ToString();
                        if (!string.IsNullOrEmpty(text)) onTextDelta?.Invoke(text);
                    }
                    else if (type == "tool_use")
                    {
                        var id = block["id"]?.ToString();
                        var name = block["name"]?.ToString();
                        var input = block["input"] as JObject ?? new JObject();
                        // Blocks without an id or name are not announced, and neither are blocks
                        // whose arguments failed to parse (_input_truncated); all of them remain
                        // in the returned content.
                        if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name)
                            && block["_input_truncated"]?.Value<bool>() != true)
                            onToolUse?.Invoke(id, name, input);
                    }
                }
            }

            return normalized;
        }

        private async Task<JObject> SendAnthropicByokStreamingAsync(
            string systemPrompt,
            List<JObject> messages,
            List<JObject> tools,
            Action<string> onTextDelta,
            Action<string, string, JObject> onToolUse,
            CancellationToken ct,
            string mode,
            string modeVariant,
            bool forceToolChoice)
        {
            if (string.IsNullOrWhiteSpace(_config.ActiveByokApiKey))
                throw new HttpRequestException("API key is missing. Add it in Settings.");

            // The builder has already applied the token cap, cache markers and thinking
            // preparation; adding "stream" afterwards does not change any of those steps.
            var body = BuildAnthropicByokRequestBody(systemPrompt, messages, tools, forceToolChoice);
            body["stream"] = true;

            // The request is disposed once the whole stream has been read
            using var request = BuildByokHttpRequest(body, mode, modeVariant);
            
            HttpResponseMessage response;
            try
            {
                // The request message's using declaration spans the whole method, so it stays
                // alive until the stream has been fully read.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new HttpRequestException("Could not connect to provider. Check base URL in Settings and internet connection.");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new HttpRequestException("Could not connect to provider. Check base URL in Settings and internet connection.");
            }

            using (response)
            {
                // Error bodies are read in full before throwing so that the provider's own error
                // message can appear in the text.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpRequestException(GetFriendlyByokErrorMessage((int)response.StatusCode, errorBody));
                }

                // Explicitly wrap the stream and reader so they drop their unmanaged/transport references to the socket
                // the millisecond reading finishes or times out, matching Proxy Mode's disposal hygiene.
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // The assembled message is paired with the request body exactly as in the
                    // buffered Anthropic path.
                    return ThinkingHistory.Attach(await ParseAnthropicByokStream(
                        reader, onTextDelta, onToolUse, ct).ConfigureAwait(false), body);
                }
            }
        }

        private async Task<JObject> ParseAnthropicByokStream(
            StreamReader reader,
            Action<string> onTextDelta,
            Action<string, string, JObject> onToolUse,
            CancellationToken ct)
        {
            // Partial blocks are kept in builders keyed by the event "index" and are moved into
            // contentBlocks when their content_block_stop arrives. tool_use blocks also get a
            // StringBuilder that collects their JSON argument fragments.
            var contentBlocks = new JArray();
            var blockBuilders = new Dictionary<int, JObject>();
            var inputJsonBuilders = new Dictionary<int, StringBuilder>();
            // The default stop reason stays end_turn unless a message_delta reports a non-empty
            // stop_reason.
            string stopReason = "end_turn";
            string modelName = null;
            // A stream that reaches end-of-data or [DONE] without message_stop is rejected after
            // the loop, so a cut-off connection is never mistaken for a complete reply.
            bool messageStopped = false;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                var readTask = reader.ReadLineAsync();
                // Each line gets its own 90-second window (90000 ms); the delay also ends early if
                // the token is cancelled, and the check on the next line turns that into
                // OperationCanceledException.
                var completedTask = await Task.WhenAny(readTask, Task.Delay(90000, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // If the delay finishes first, the whole call fails with a timeout even though
                // data may still be on the way.
                if (completedTask != readTask)
                    throw new HttpRequestException("Stream read timed out after 90 seconds.");

                var line = await readTask.ConfigureAwait(false);
                
                if (line == null) break; // End of stream from server
                // Lines such as "event:" lines, comments and blank separators are skipped; the
                // event kind is taken from the JSON "type" field instead.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

                // Example: the line data: {"type":"message_stop"} loses its five-character "data:"
                // prefix, and Trim removes the optional space, leaving {"type":"message_stop"}.
                var payload = line.Substring(5).Trim();
                if (payload == "[DONE]") break;

                JObject evt;
                try
                {
                    evt = JObject.Parse(payload);
                }
                catch (JsonException)
                {
                    // One malformed event aborts the whole message, and no tool callback has fired
                    // at that point.
                    throw new HttpRequestException("Provider returned invalid streaming JSON. No tools were executed.");
                }

                var type = evt["type"]?.ToString() ?? "";

                switch (type)
                {
                    // A provider error event ends the read at once; the error's message, or
                    // "unknown error", is appended to the text.
                    case "error":
                        throw new HttpRequestException("Provider streaming error: "
                            + (evt["error"]?["message"]?.ToString() ?? "unknown error"));
                    case "message_stop":
                        messageStopped = true;
                        break;

                    // The model name and the input token count come only from message_start. If
                    // usage is missing there, LastInputTokens keeps its value from an earlier
                    // call.
                    case "message_start":
                        if (evt["message"] is JObject startMessage)
                        {
                            modelName = startMessage["model"]?.ToString();
                            if (startMessage["usage"] is JObject inputUsage)
                                LastInputTokens = inputUsage["input_tokens"]?.Value<int>() ?? 0;
                        }
                        break;

                    case "content_block_start":
                    {
                        // A missing index counts as 0, so all index-less events of one stream land
                        // on the same builder.
                        var index = evt["index"]?.Value<int>() ?? 0;
                        var block = evt["content_block"] as JObject;
                        if (block == null) break;

                        // A second start for the same index replaces the earlier builder without
                        // keeping it.
                        blockBuilders[index] = block;

                        var blockType = block["type"]?.ToString();
                        // Only tool_use blocks get a JSON fragment buffer, so input_json_delta for
                        // any other block type is dropped.
                        if (blockType == "tool_use")
                            inputJsonBuilders[index] = new StringBuilder();
                        break;
                    }

                    case "content_block_delta":
                    {
                        var index = evt["index"]?.Value<int>() ?? 0;
                        if (!(evt["delta"] is JObject delta)) break;
                        var deltaType = delta["type"]?.ToString() ?? "";

                        switch (deltaType)
                        {
                            case "text_delta":
                            {
                                var text = delta["text"]?.ToString();
                                if (string.IsNullOrEmpty(text)) break;
                                // Text reaches the caller as soon as it arrives, before the block
                                // is complete, and it is also appended to the block so the
                                // returned message holds the full text.
                                onTextDelta?.Invoke(text);
                                if (blockBuilders.TryGetValue(index, out var textBlock))
                                {
                                    var existing = textBlock["text"]?.ToString() ?? "";
                                    textBlock["text"] = existing + text;
                                }
                                break;
                            }
                            case "input_json_delta":
                            {
                                var partialJson = delta["partial_json"]?.ToString();
                                if (string.IsNullOrEmpty(partialJson)) break;
                                // Fragments are plain text that is only valid JSON once joined;
                                // they are parsed when the block stops.
                                if (inputJsonBuilders.TryGetValue(index, out var sb))
                                    sb.Append(partialJson);
                                break;
                            }
                            case "thinking_delta":
                            {
                                var thinking = delta["thinking"]?.ToString();
                                if (string.IsNullOrEmpty(thinking)) break;
                                // Thinking text and its signature build up on the same block
                                // object, so a thinking block is returned with both fields
                                // complete.
                                if (blockBuilders.TryGetValue(index, out var thinkingBlock))
                                {
                                    var existing = thinkingBlock["thinking"]?.ToString() ?? "";
                                    thinkingBlock["thinking"] = existing + thinking;
                                }
                                break;
                            }
                            case "signature_delta":
                            {
                                var signature = delta["signature"]?.ToString();
                                if (string.IsNullOrEmpty(signature)) break;
                                if (blockBuilders.TryGetValue(index, out var thinkingBlock))
                                {
                                    var existing = thinkingBlock["signature"]?.ToString() ?? "";
                                    thinkingBlock["signature"] = existing + signature;
                                }
                                break;
                            }
                        }
                        break;
                    }

                    case "content_block_stop":
                    {
                        var index = evt["index"]?.Value<int>() ?? 0;
                        // A stop for an index that never started is ignored.
                        if (!blockBuilders.TryGetValue(index, out var completedBlock)) break;

                        // If this was a tool_use block, finalize and parse the accumulated JSON input
                        if (completedBlock["type"]?.ToString() == "tool_use" &&
                            inputJsonBuilders.TryGetValue(index, out var inputSb))
                        {
                            var inputJson = inputSb.ToString();
                            JObject parsedInput;
                            try
                            {
                                // Example: the fragments {"x": and 1} join into {"x":1}, which
                                // parses. A stream that stopped mid-object leaves {"x":, which
                                // fails; the block then gets empty input and the _input_truncated
                                // flag, so no tool call is announced for it.
                                parsedInput = string.IsNullOrWhiteSpace(inputJson)
                                    ? new JObject()
                                    : JObject.Parse(inputJson);
                            }
                            catch
                            {
                                parsedInput = new JObject();
                                completedBlock["_input_truncated"] = true;
                            }
                            completedBlock["input"] = parsedInput;
                        }

                        // Blocks are added in the order their stops arrive and their builders are
                        // removed, so leftovers in blockBuilders mean blocks that never finished.
                        contentBlocks.Add(completedBlock);
                        blockBuilders.Remove(index);
                        inputJsonBuilders.Remove(index);
                        break;
                    }

                    case "message_delta":
                        if (evt["delta"] is JObject messageDelta)
                        {
                            // The stop reason and the output token count come from message_delta;
                            // a delta without usage leaves LastOutputTokens at its earlier value.
                            var delta = messageDelta["stop_reason"]?.ToString();
                            if (!string.IsNullOrEmpty(delta)) stopReason = delta;
                        }
                        if (evt["usage"] is JObject usage)
                            LastOutputTokens = usage["output_tokens"]?.Value<int>() ?? 0;
                        break;
                }

                // Stop reading once the message is complete; ignore trailing data.
                if (messageStopped)
                    break;
            }

            // These checks run in a fixed order before any tool callback, so a failing stream
            // never triggers tool execution.
            if (!messageStopped)
                throw new HttpRequestException("Provider stream ended before message completion. No tools were executed.");
            if (blockBuilders.Count > 0)
                throw new HttpRequestException("Provider completed with unfinished content blocks. No tools were executed.");
            // A refusal with no text block gets a standard explanation added as both content and a
            // text delta. This comes before the empty check, so a content-free refusal still
            // succeeds.
            if (stopReason == "refusal")
            {
                bool hasText = contentBlocks.OfType<JObject>()
                    .Any(b => b["type"]?.ToString() == "text");
                if (!hasText)
                {
                    const string fallback = "The provider declined this request. Try rephrasing it or choose another model.";
                    contentBlocks.Add(new JObject { ["type"] = "text", ["text"] = fallback });
                    onTextDelta?.Invoke(fallback);
                }
            }
            if (contentBlocks.Count == 0)
                throw new HttpRequestException("Provider returned an empty streaming response.");
            // Example: a max_tokens stop whose only block is a thinking block fails here; a
            // max_tokens stop with at least one text or tool_use block is returned as a normal
            // reply.
            if (stopReason == "max_tokens")
            {
                bool hasUsefulBlock = contentBlocks.OfType<JObject>().Any(b =>
                    b["type"]?.ToString() == "text" || b["type"]?.ToString() == "tool_use");
                if (!hasUsefulBlock)
                    throw new HttpRequestException("Provider exhausted its output budget while thinking. Try a smaller request.");
            }

            // Tool calls are announced only now, once the message has passed every check, and
            // never for a refusal; flagged blocks are skipped.
            if (stopReason != "refusal")
            {
                foreach (var block in contentBlocks.OfType<JObject>().Where(b =>
                    b["type"]?.ToString() == "tool_use" && b["_input_truncated"]?.Value<bool>() != true))
                    onToolUse?.Invoke(block["id"]?.ToString(), block["name"]?.ToString(), block["input"] as JObject);
            }

            // The streamed model name is preferred; without one the configured BYOK name is
            // resolved, which also updates LastResolvedModel.
            return new JObject
            {
                ["content"] = contentBlocks,
                ["stop_reason"] = stopReason,
                ["model"] = modelName ?? ResolveByokModelName()
            };
        }

        private JObject BuildByokRequestBody(
            string systemPrompt,
            List<JObject> messages,
            List<JObject> tools,
            bool forceToolChoice = false)
        {
            // Anthropic providers get a native Messages body; the code below builds a Chat
            // Completions body.
            if (IsAnthropicByokProvider())
                return BuildAnthropicByokRequestBody(systemPrompt, messages, tools, forceToolChoice);

            // The override is consumed here, before the model-specific rules below decide which
            // field carries it.
            var maxTokens = MaxTokensOverride ?? 2048;
            MaxTokensOverride = null;

            var model = ResolveByokModelName();
            var body = new JObject
            {
                ["model"] = model,
                ["messages"] = ConvertMessagesToByok(systemPrompt, messages)
            };
            // Example: an override of 300 for a gpt-5.6 model is sent as max_completion_tokens
            // 300. For a model ThinkingHistory treats as bound, it becomes max_tokens
            // Math.Max(300, 4096) = 4096.
            if (model.IndexOf("gpt-5.6", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // GPT-5.6 uses completion-token bounds and rejects classic token caps.
                body["max_completion_tokens"] = maxTokens;
                body["reasoning_effort"] = "none";
            }
            else
                // Bound thinking models get at least 4096 output tokens.
                body["max_tokens"] = ThinkingHistory.IsBoundModel(model)
                    ? Math.Max(maxTokens, 4096)
                    : maxTokens;

            // Tools without a name are dropped during conversion; if none remain, neither tools
            // nor tool_choice is sent.
            var byokTools = ConvertToolsToByok(tools);
            if (byokTools.Count > 0)
            {
                body["tools"] = byokTools;
                // Forcing maps to "required" only for models that are not bound; a bound model
                // gets "auto", and PrepareBoundThinkingRequest instead appends an instruction
                // message.
                body["tool_choice"] = forceToolChoice && !ThinkingHistory.IsBoundModel(model)
                    ? "required"
                    : "auto";
            }

            // Chat Completions receives effort/thinking on the same surface the
            // provider does.
            if (ByokThinkingPreferred())
            {
                // These two fields are added only for the deepseek provider with a preference
                // ending in "-think", and they overwrite any reasoning_effort set earlier.
                body["thinking"] = new JObject { ["type"] = "enabled" };
                body["reasoning_effort"] = "high";
            }

            // Runs last because it may append a message and then hands the finished body to
            // ThinkingHistory.Prepare.
            PrepareBoundThinkingRequest(body, forceToolChoice);

            return body;
        }

        private JObject BuildAnthropicByokRequestBody(
            string systemPrompt,
            List<JObject> messages,
            List<JObject> tools,
            bool forceToolChoice = false)
        {
            var model = ResolveByokModelName();
            // Without an override, models whose names contain "opus" or "fable" start at 4096
            // tokens and others at 2048; bound models are then raised to at least 4096.
            var maxTokens = MaxTokensOverride ?? (model.Contains("opus") || model.Contains("fable") ? 4096 : 2048);
            MaxTokensOverride = null;
            if (ThinkingHistory.IsBoundModel(model))
                maxTokens = Math.Max(maxTokens, 4096);

            var body = new JObject
            {
                ["model"] = model,
                ["max_tokens"] = maxTokens,
                ["messages"] = ConvertMessagesToAnthropicByok(messages)
            };

            // The system prompt always goes as a block array with an ephemeral cache marker in
            // this path, whatever the caching setting is.
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                var systemBlocks = new JArray
                {
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = systemPrompt
                    }
                };
                var systemBlock = systemBlocks[systemBlocks.Count - 1] as JObject;
                if (systemBlock != null)
                    systemBlock["cache_control"] = new JObject { ["type"] = "ephemeral" };
                body["system"] = systemBlocks;
            }

            var anthropicTools = ConvertToolsToAnthropicByok(tools);
            if (anthropicTools.Count > 0)
            {
                // Marking only the last converted tool places one cache breakpoint after the whole
                // tool list.
                var lastTool = anthropicTools[anthropicTools.Count - 1] as JObject;
                if (lastTool != null)
                    lastTool["cache_control"] = new JObject { ["type"] = "ephemeral" };
                body["tools"] = anthropicTools;
                // The Messages API expects tool_choice as an object; "any" is its form of forcing
                // a tool call, and bound models get "auto", as in the Chat Completions path.
                body["tool_choice"] = new JObject
                {
                    ["type"] = forceToolChoice && !ThinkingHistory.IsBoundModel(model)
                        ? "any"
                        : "auto"
                };
            }

            PrepareBoundThinkingRequest(body, forceToolChoice);

            return body;
        }

        private HttpRequestMessage BuildByokHttpRequest(JObject body, string mode, string modeVariant)
        {
            // The path suffix follows the body's shape: an "input" field means a Responses body,
            // otherwise an Anthropic provider gets messages and every other provider gets
            // chat/completions.
            var endpoint = ByokEndpoints.Endpoint(_config.ByokProvider, _config.ByokBaseUrl,
                body["input"] != null ? "responses" : IsAnthropicByokProvider() ? "messages" : "chat/completions");

            var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(
                JsonHelper.ToJson(body, Formatting.None),
                Encoding.UTF8,
                "application/json");
            // A new hyphen-free GUID per request, so every call carries a distinct correlation ID.
            request.Headers.TryAddWithoutValidation("X-Request-ID", Guid.NewGuid().ToString("N"));
            AddModeAndInstallationHeaders(request, mode, modeVariant);
            // Anthropic providers authenticate with x-api-key plus a version header; the others
            // use a Bearer token. Callers have already checked the key for blank, so Trim sees a
            // non-null string.
            if (IsAnthropicByokProvider())
            {
                request.Headers.Remove("Authorization");
                request.Headers.Add("x-api-key", _config.ActiveByokApiKey.Trim());
                request.Headers.Add("anthropic-version", "2023-06-01");
            }
            else
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.ActiveByokApiKey.Trim());
            }
            return request;
        }

        internal string ResolveByokModelName()
        {
            string model;
            // A non-blank experiment label overrides every provider mapping and is used as the
            // model name after trimming.
            if (!string.IsNullOrWhiteSpace(_config.ModelExperiment))
            {
                model = _config.ModelExperiment.Trim();
            }
            else
            {
                // Preferences are compared trimmed and lower-cased, so " Opus " and "opus" select
                // the same model.
                var pref = (_config.PreferredModel ?? "").Trim().ToLowerInvariant();

                if (IsAnthropicByokProvider())
                {
                    switch (pref)
                    {
                        case "fable": model = "claude-fable-5-1"; break;
                        case "opus": model = "claude-opus-5"; break;
                        case "sonnet": model = "claude-sonnet-5"; break;
                        default: model = "claude-haiku-4-5-20251001"; break;
                    }
                }
                else if (IsDeepSeekByokProvider())
                {
                    // Both deepseek-v4-pro and its -think variant map to the pro model; every
                    // other preference, including empty, maps to flash.
                    model = pref == "deepseek-v4-pro" || pref == "deepseek-v4-pro-think"
                        ? "deepseek-v4-pro" : "deepseek-v4-flash";
                }
                else if (IsOpenRouterProvider())
                {
                    // Example: provider "openrouter" with preference "gpt4o" resolves to
                    // "openai/gpt-6-astra". That name contains "gpt-6-astra", so UsesResponsesApi
                    // sends the request over the Responses route.
                    switch (pref)
                    {
                        case "fable": model = "anthropic/claude-fable-5.1"; break;
                        case "opus": model = "anthropic/claude-opus-5"; break;
                        case "sonnet": model = "anthropic/claude-sonnet-5"; break;
                        case "haiku": model = "anthropic/claude-haiku-4.5"; break;
                        case "gpt4o": model = "openai/gpt-6-astra"; break;
                        case "gpt4o-mini": model = "openai/gpt-5.6-terra"; break;
                        case "deepseek": model = "deepseek/deepseek-v4-flash"; break;
                        default: model = "anthropic/claude-haiku-4.5"; break;
                    }
                }
                else
                {
                    // Default BYOK mapping: legacy codex -> Luna, preferred Opus -> Astra,
                    // preferred Sonnet -> Terra, and Luna for everything else.
                    switch (pref)
                    {
                        // For any other provider, "opus" gives gpt-6-astra, which again selects
                        // the Responses route, while "codex", unknown or empty preferences give
                        // gpt-5.6-luna.
                        case "codex": model = "gpt-5.6-luna"; break;
                        case "opus": model = "gpt-6-astra"; break;
                        case "sonnet": model = "gpt-5.6-terra"; break;
                        default: model = "gpt-5.6-luna"; break;
                    }
                }
            }

            // Every call records its result, including calls made only for routing checks or error
            // labels, so LastResolvedModel always holds the latest resolution.
            LastResolvedModel = model;
            return model;
        }

        /// <summary>
        /// Turns Anthropic-shaped history into Chat Completions messages: the system prompt comes
        /// first, then user and assistant turns in order. Messages with any other role are left
        /// out.
        /// </summary>
        private JArray ConvertMessagesToByok(string systemPrompt, List<JObject> messages)
        {
            var byokMessages = new JArray();

            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                byokMessages.Add(new JObject
                {
                    ["role"] = "system",
                    ["content"] = systemPrompt
                });
            }

            if (messages == null) return byokMessages;

            foreach (var message in messages)
            {
                var role = message["role"]?.ToString() ?? "";
                var content = message["content"];

                // Roles are matched ignoring case here, so "User" and "user" convert the same way.
                if (string.Equals(role, "user", StringComparison.OrdinalIgnoreCase))
                {
                    if (content is JArray blocks)
                    {
                        // Example: a user message with two tool_result blocks, ids a and b,
                        // becomes two "tool" messages with tool_call_id a and b. If a tool_result
                        // with an id is present, the same message's other blocks are not sent.
                        var hasToolResult = false;
                        foreach (var block in blocks.OfType<JObject>())
                        {
                            var blockType = block["type"]?.ToString();
                            if (string.Equals(blockType, "tool_result", StringComparison.OrdinalIgnoreCase))
                            {
                                var toolUseId = block["tool_use_id"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(toolUseId))
                                {
                                    byokMessages.Add(new JObject
                                    {
                                        ["role"] = "tool",
                                        ["tool_call_id"] = toolUseId,
                                        ["content"] = ExtractToolResultText(block["content"])
                                    });
                                    hasToolResult = true;
                                }
                            }
                        }

                        // When no tool_result has an id, the blocks become one user message: a
                        // flat string, or a content array when images are present.
                        if (!hasToolResult)
                        {
                            var openAiContent = ConvertContentBlocksToOpenAi(blocks);
                            byokMessages.Add(new JObject
                            {
                                ["role"] = "user",
                                ["content"] = openAiContent
                            });
                        }
                        continue;
                    }

                    // Non-array content is sent as its string form, and null becomes an empty
                    // string.
                    byokMessages.Add(new JObject
                    {
                        ["role"] = "user",
                        ["content"] = content?.ToString() ?? ""
                    });
                    continue;
                }

                if (string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase))
                {
                    if (content is JArray blocks)
                    {
                        // Non-blank text blocks are joined with newlines into one content string,
                        // and tool_use blocks become tool_calls with their input serialized as an
                        // arguments string.
                        var textBuilder = new StringBuilder();
                        var toolCalls = new JArray();

                        foreach (var block in blocks.OfType<JObject>())
                        {
                            var blockType = block["type"]?.ToString();
                            if (string.Equals(blockType, "text", StringComparison.OrdinalIgnoreCase))
                            {
                                var text = block["text"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(text))
                                {
                                    if (textBuilder.Length > 0) textBuilder.Append("\n");
                                    textBuilder.Append(text);
                                }
                            }
                            else if (string.Equals(blockType, "tool_use", StringComparison.OrdinalIgnoreCase))
                            {
                                var id = block["id"]?.ToString();
                                // A missing tool id gets a generated "call_" id so that the tool
                                // call still has one.
                                if (string.IsNullOrWhiteSpace(id))
                                    id = "call_" + Guid.NewGuid().ToString("N");

                                var name = block["name"]?.ToString();
                                // A tool_use block without a name is dropped entirely.
                                if (string.IsNullOrWhiteSpace(name)) continue;

                                var inputObj = block["input"] as JObject ?? new JObject();
                                toolCalls.Add(new JObject
                                {
                                    ["id"] = id,
                                    ["type"] = "function",
                                    ["function"] = new JObject
                                    {
                                        ["name"] = name,
                                        ["arguments"] = JsonHelper.ToJson(inputObj, Formatting.None)
                                    }
                                });
                            }
                        }

                        var assistantMessage = new JObject
                        {
                            ["role"] = "assistant",
                            ["content"] = textBuilder.ToString()
                        };
                        if (toolCalls.Count > 0)
                            assistantMessage["tool_calls"] = toolCalls;
                        // Reasoning fields and the thinking prefix hash are deep-cloned onto the
                        // converted message, so ThinkingHistory data from earlier replies is sent
                        // again.
                        if (message["reasoning_content"] != null)
                            assistantMessage["reasoning_content"] = message["reasoning_content"].DeepClone();
                        if (message["reasoning_details"] != null)
                            assistantMessage["reasoning_details"] = message["reasoning_details"].DeepClone();
                        if (message["elnerio_thinking_prefix_hash"] != null)
                            assistantMessage["elnerio_thinking_prefix_hash"] = message["elnerio_thinking_prefix_hash"].DeepClone();
                        byokMessages.Add(assistantMessage);
                        continue;
                    }

                    var assistantMessageWithText = new JObject
                    {
                        ["role"] = "assistant",
                        ["content"] = content?.ToString() ?? ""
                    };
                    if (message["reasoning_content"] != null)
                        assistantMessageWithText["reasoning_content"] = message["reasoning_content"].DeepClone();
                    if (message["reasoning_details"] != null)
                        assistantMessageWithText["reasoning_details"] = message["reasoning_details"].DeepClone();
                    if (message["elnerio_thinking_prefix_hash"] != null)
                        assistantMessageWithText["elnerio_thinking_prefix_hash"] = message["elnerio_thinking_prefix_hash"].DeepClone();
                    byokMessages.Add(assistantMessageWithText);
                }
            }

            return byokMessages;
        }

        /// <summary>
        /// Keeps only user and assistant messages, deep-cloning the block types the Messages API
        /// accepts; other block types are removed.
        /// </summary>
        private JArray ConvertMessagesToAnthropicByok(List<JObject> messages)
        {
            var byokMessages = new JArray();
            if (messages == null) return byokMessages;

            foreach (var message in messages.OfType<JObject>())
            {
                var role = message["role"]?.ToString() ?? "";
                if (!string.Equals(role, "user", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase))
                    continue;

                var content = message["content"];
                if (content is JArray blocks)
                {
                    var cleanBlocks = new JArray();
                    foreach (var block in blocks.OfType<JObject>())
                    {
                        var blockType = block["type"]?.ToString();
                        // Block types are matched ignoring case. Anything outside these six, such
                        // as provider-specific extras, is left out of the clone.
                        if (string.Equals(blockType, "text", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(blockType, "image", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(blockType, "tool_use", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(blockType, "tool_result", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(blockType, "thinking", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(blockType, "redacted_thinking", StringComparison.OrdinalIgnoreCase))
                            cleanBlocks.Add((JObject)block.DeepClone());
                    }

                    // A message whose blocks were all filtered out is skipped rather than sent
                    // with empty content.
                    if (cleanBlocks.Count == 0) continue;
                    byokMessages.Add(new JObject
                    {
                        ["role"] = role,
                        ["content"] = cleanBlocks
                    });
                }
                else
                {
                    byokMessages.Add(new JObject
                    {
                        ["role"] = role,
                        ["content"] = content?.ToString() ?? ""
                    });
                }

                // The hash is copied onto the message just added, which is always this assistant
                // turn, because skipped messages continue before reaching this line.
                if (role == "assistant" && message["elnerio_thinking_prefix_hash"] != null)
                    ((JObject)byokMessages.Last)["elnerio_thinking_prefix_hash"] = message["elnerio_thinking_prefix_hash"].DeepClone();
            }

            return byokMessages;
        }

        /// <summary>
        /// Wraps each named tool in the Chat Completions function form; input_schema becomes
        /// "parameters", and a missing schema becomes an empty object schema.
        /// </summary>
        private static JArray ConvertToolsToByok(List<JObject> tools)
        {
            var result = new JArray();
            if (tools == null) return result;

            foreach (var tool in tools)
            {
                var name = tool?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;

                result.Add(new JObject
                {
                    ["type"] = "function",
                    ["function"] = new JObject
                    {
                        ["name"] = name,
                        ["description"] = tool["description"]?.ToString() ?? "",
                        ["parameters"] = tool["input_schema"] as JObject ?? new JObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JObject()
                        }
                    }
                });
            }

            return result;
        }

        /// <summary>
        /// Passes named tools to the Messages API with only name, description and input_schema, so
        /// any other fields on the definition are not sent.
        /// </summary>
        private static JArray ConvertToolsToAnthropicByok(List<JObject> tools)
        {
            var result = new JArray();
            if (tools == null) return result;

            foreach (var tool in tools.OfType<JObject>())
            {
                var name = tool["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;

                result.Add(new JObject
                {
                    ["name"] = name,
                    ["description"] = tool["description"]?.ToString() ?? "",
                    ["input_schema"] = tool["input_schema"] as JObject ?? new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject()
                    }
                });
            }

            return result;
        }

        private JObject NormalizeAnthropicByokResponse(JObject response)
        {
            var content = response["content"] as JArray;
            var stopReason = response["stop_reason"]?.ToString();
            // A refusal without text gets the same standard explanation as in the streaming
            // parser, so both Anthropic paths show the user the same message.
            if (stopReason == "refusal")
            {
                content = content ?? new JArray();
                bool hasText = content.OfType<JObject>()
                    .Any(b => b["type"]?.ToString() == "text");
                if (!hasText)
                    content.Add(new JObject
                    {
                        ["type"] = "text",
                        ["text"] = "The provider declined this request. Try rephrasing it or choose another model."
                    });
            }
            // An empty reply that is not a refusal is an error, even when the HTTP status was
            // success.
            if (content == null || content.Count == 0)
                throw new HttpRequestException("Provider returned an empty assistant response.");

            var usage = response["usage"] as JObject;
            // Missing usage counts as 0 here, so the token totals always describe this response.
            LastInputTokens = (int?)usage?["input_tokens"] ?? 0;
            LastOutputTokens = (int?)usage?["output_tokens"] ?? 0;

            // A missing stop_reason is reported as end_turn, and a missing model name falls back
            // to the resolved configured name.
            return new JObject
            {
                ["content"] = content,
                ["stop_reason"] = response["stop_reason"]?.ToString() ?? "end_turn",
                ["model"] = response["model"]?.ToString() ?? ResolveByokModelName()
            };
        }

        /// <summary>
        /// The provider names "anthropic" and "claude" both select the Anthropic path, ignoring
        /// case and surrounding spaces.
        /// </summary>
        private bool IsAnthropicByokProvider()
        {
            var provider = (_config.ByokProvider ?? "").Trim();
            return string.Equals(provider, "anthropic", StringComparison.OrdinalIgnoreCase)
                || string.Equals(provider, "claude", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsOpenRouterProvider()
        {
            return string.Equals((_config.ByokProvider ?? "").Trim(), "openrouter", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsDeepSeekByokProvider()
        {
            return string.Equals((_config.ByokProvider ?? "").Trim(), "deepseek", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for the deepseek provider with a preference ending in "-think", ignoring case.
        /// </summary>
        private bool ByokThinkingPreferred()
        {
            return IsDeepSeekByokProvider() && (_config.PreferredModel ?? "").Trim().EndsWith("-think", StringComparison.OrdinalIgnoreCase);
        }

        private JObject ConvertByokResponseToAnthropicShape(JObject byokResponse)
        {
            // The token counts are updated only when "usage" is present; otherwise they keep the
            // values from an earlier call.
            var usage = byokResponse["usage"] as JObject;
            if (usage != null)
            {
                LastInputTokens = usage["prompt_tokens"]?.Value<int>() ?? 0;
                LastOutputTokens = usage["completion_tokens"]?.Value<int>() ?? 0;
            }

            // Only the first choice is read, and a reply with no choices is an error.
            var choice = (byokResponse["choices"] as JArray)?.FirstOrDefault() as JObject;
            if (choice == null)
                throw new HttpRequestException("Provider response missing choices[0].");

            var message = choice["message"] as JObject ?? new JObject();
            var finishReason = choice["finish_reason"]?.ToString();

            var normalizedContent = new JArray();
            var block = new JObject
            {
                ["type"] = "text",
                ["text"] = ExtractAssistantText(message["content"])
            };
            // The text block is kept only when its text is not blank, so a reply that is only tool
            // calls has just tool_use blocks.
            if (!string.IsNullOrWhiteSpace((string)block["text"]))
                normalizedContent.Add(block);

            var toolCalls = message["tool_calls"] as JArray;
            if (toolCalls != null)
            {
                foreach (var toolCall in toolCalls.OfType<JObject>())
                {
                    var callId = toolCall["id"]?.ToString();
                    if (string.IsNullOrWhiteSpace(callId))
                        callId = "call_" + Guid.NewGuid().ToString("N");

                    var function = toolCall["function"] as JObject;
                    var name = function?["name"]?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    // Example: arguments {"a":1} parse into input {"a":1}. Blank arguments give an
                    // empty object. Text that is not valid JSON gives an empty object plus
                    // _input_truncated, which the streaming replay uses to skip the call.
                    var rawArgs = function["arguments"]?.ToString();
                    bool inputTruncated = false;
                    JObject parsedInput;
                    try
                    {
                        parsedInput = string.IsNullOrWhiteSpace(rawArgs)
                            ? new JObject()
                            : JObject.Parse(rawArgs);
                    }
                    catch (JsonException)
                    {
                        parsedInput = new JObject();
                        inputTruncated = true;
                    }

                    var toolBlock = new JObject
                    {
                        ["type"] = "tool_use",
                        ["id"] = callId,
                        ["name"] = name,
                        ["input"] = parsedInput
                    };
                    if (inputTruncated) toolBlock["_input_truncated"] = true;
                    normalizedContent.Add(toolBlock);
                }
            }

            if (normalizedContent.Count == 0)
                throw new HttpRequestException("Provider returned an empty assistant response.");

            // The stop reason is derived from the blocks: tool_use if any tool block exists,
            // otherwise end_turn; finish_reason plays no part in it.
            bool hasToolUse = normalizedContent.OfType<JObject>()
                .Any(b => b["type"]?.ToString() == "tool_use");
            var normalized = new JObject
            {
                ["content"] = normalizedContent,
                ["stop_reason"] = hasToolUse ? "tool_use" : "end_turn",
                ["model"] = byokResponse["model"]?.ToString() ?? ResolveByokModelName()
            };

            // Reasoning fields are kept on the normalized message so that ConvertMessagesToByok
            // can send them back on the next turn.
            if (message["reasoning_content"] != null)
                normalized["reasoning_content"] = message["reasoning_content"].DeepClone();
            if (message["reasoning_details"] != null)
                normalized["reasoning_details"] = message["reasoning_details"].DeepClone();

            return normalized;
        }

        /// <summary>
        /// Turns a tool_result's content into one string: null becomes empty, a string stays as it
        /// is, an array is flattened, a text object gives its text, and anything else is serialized
        /// as JSON.
        /// </summary>
        private static string ExtractToolResultText(JToken content)
        {
            if (content == null || content.Type == JTokenType.Null)
                return "";

            if (content.Type == JTokenType.String)
                return content.ToString();

            if (content is JArray blocks)
                return ExtractPlainTextContent(blocks);

            if (content is JObject obj)
            {
                if (string.Equals(obj["type"]?.ToString(), "text", StringComparison.OrdinalIgnoreCase))
                    return obj["text"]?.ToString() ?? "";
                return JsonHelper.ToJson(obj, Formatting.None);
            }

            return JsonHelper.ToJson(content, Formatting.None);
        }

        /// <summary>
        /// Example: [text "a", an image block, text "b"] becomes "a", then the image block's JSON,
        /// then "b", separated by newlines. Blank text blocks are skipped.
        /// </summary>
        private static string ExtractPlainTextContent(JArray blocks)
        {
            if (blocks == null || blocks.Count == 0) return "";

            var sb = new StringBuilder();
            foreach (var token in blocks)
            {
                if (token is JObject block)
                {
                    if (string.Equals(block["type"]?.ToString(), "text", StringComparison.OrdinalIgnoreCase))
                    {
                        var text = block["text"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            if (sb.Length > 0) sb.Append("\n");
                            sb.Append(text);
                        }
                    }
                    else
                    {
                        if (sb.Length > 0) sb.Append("\n");
                        sb.Append(JsonHelper.ToJson(block, Formatting.None));
                    }
                }
                else
                {
                    if (sb.Length > 0) sb.Append("\n");
                    sb.Append(token.ToString());
                }
            }

            return sb.ToString();
        }

        // Convert Anthropic content blocks to OpenAI content format.
        // If any image blocks are present, returns a content array; otherwise returns a flat string.
        private static JToken ConvertContentBlocksToOpenAi(JArray blocks)
        {
            // Returns a string unless an image block is present, so text-only messages stay in the
            // simpler string form.
            if (blocks == null || blocks.Count == 0) return "";

            bool hasImages = false;
            foreach (var block in blocks.OfType<JObject>())
            {
                if (string.Equals(block["type"]?.ToString(), "image", StringComparison.OrdinalIgnoreCase))
                { hasImages = true; break; }
            }

            if (!hasImages)
                return ExtractPlainTextContent(blocks);

            // Build proper OpenAI content array
            var openAiContent = new JArray();
            // In array form only text and image blocks are kept; other block types, such as
            // tool_use, are dropped.
            foreach (var block in blocks.OfType<JObject>())
            {
                var type = block["type"]?.ToString();
                if (string.Equals(type, "text", StringComparison.OrdinalIgnoreCase))
                {
                    var text = block["text"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        openAiContent.Add(new JObject { ["type"] = "text", ["text"] = text });
                }
                else if (string.Equals(type, "image", StringComparison.OrdinalIgnoreCase))
                {
                    var source = block["source"] as JObject;
                    if (source != null)
                    {
                        // Base64 image sources become data URLs, for example
                        // data:image/jpeg;base64, followed by the data; a missing media_type
                        // defaults to image/png, and an image without data is skipped.
                        var mediaType = source["media_type"]?.ToString() ?? "image/png";
                        var data = source["data"]?.ToString();
                        if (!string.IsNullOrEmpty(data))
                        {
                            openAiContent.Add(new JObject
                            {
                                ["type"] = "image_url",
                                ["image_url"] = new JObject { ["url"] = $"data:{mediaType};base64,{data}" }
                            });
                        }
                    }
                }
            }
            // If no text or image survived, an empty string is sent instead of an empty array.
            return openAiContent.Count > 0 ? (JToken)openAiContent : (JToken)"";
        }

        /// <summary>
        /// Collects only the text blocks of assistant content; for an array, any other block types
        /// are ignored rather than serialized.
        /// </summary>
        private static string ExtractAssistantText(JToken content)
        {
            if (content == null || content.Type == JTokenType.Null)
                return "";

            if (content.Type == JTokenType.String)
                return content.ToString();

            if (content is JArray blocks)
            {
                var sb = new StringBuilder();
                foreach (var block in blocks.OfType<JObject>())
                {
                    if (string.Equals(block["type"]?.ToString(), "text", StringComparison.OrdinalIgnoreCase))
                    {
                        var text = block["text"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            if (sb.Length > 0) sb.Append("\n");
                            sb.Append(text);
                        }
                    }
                }
                return sb.ToString();
            }

            return JsonHelper.ToJson(content, Formatting.None);
        }

        private string GetFriendlyByokErrorMessage(int statusCode, string responseBody)
        {
            var detail = TryExtractByokErrorDetail(responseBody);
            string modelLabel = "";
            try
            {
                // Resolving the name here also updates LastResolvedModel; a failure only drops the
                // " (model: ...)" label.
                modelLabel = " (model: " + ResolveByokModelName() + ")";
            }
            catch
            {
                // ignore
            }
            switch (statusCode)
            {
                // Example: a 400 with {"error":{"message":"unknown model"}} gives "API error
                // (model: X): unknown model", where X is the resolved name. Without a detail, the
                // text points to model and base URL.
                case 400:
                    // Surface the provider's own error message (e.g. invalid model,
                    // bad parameter, unsupported feature) so troubleshooting is
                    // actionable instead of a generic "something went wrong".
                    return string.IsNullOrWhiteSpace(detail)
                        ? "Request rejected by provider" + (modelLabel) + ". Check model and base URL in Settings."
                        : "API error" + (modelLabel) + ": " + detail;
                case 401:
                    return "Invalid API key. Please check your key in Settings.";
                case 403:
                    return "Access denied by provider. Check your API key permissions.";
                case 404:
                    return "API endpoint not found" + (modelLabel) + ". Check your provider and base URL in Settings.";
                case 429:
                    return "Provider rate limit reached. Please wait and retry.";
                case 500:
                case 502:
                case 503:
                    return "Provider temporarily unavailable. Please try again.";
                default:
                    // Statuses without their own case still show the provider's detail when one
                    // was found.
                    if (!string.IsNullOrWhiteSpace(detail))
                        return $"Provider error ({statusCode}){(modelLabel)}: {detail}";
                    return $"Provider error ({statusCode}){(modelLabel)}.";
            }
        }

        /// <summary>
        /// Looks for the detail in three places: error.message, then a top-level message, then
        /// detail; a JSON body with none of them gives an empty string.
        /// </summary>
        private static string TryExtractByokErrorDetail(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
                return "";

            try
            {
                var json = JObject.Parse(responseBody);
                var errorObj = json["error"] as JObject;
                var message = errorObj?["message"]?.ToString();
                if (!string.IsNullOrWhiteSpace(message))
                    return message;

                message = json["message"]?.ToString();
                if (!string.IsNullOrWhiteSpace(message))
                    return message;

                return json["detail"]?.ToString() ?? "";
            }
            catch (JsonException)
            {
            }

            // Non-JSON bodies, including JSON arrays, which JObject.Parse rejects, are shown as
            // raw text. Example: a 250-character body keeps its first 200 characters plus "...".
            var trimmed = responseBody.Trim();
            return trimmed.Length <= 200 ? trimmed : trimmed.Substring(0, 200) + "...";
        }

        private HttpRequestMessage BuildHttpRequest(JObject body, string mode, string modeVariant)
        {
            var requestUrl = _config.EffectiveApiUrl;

            // Enforce HTTPS in production
            if (!requestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !requestUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) &&
                !requestUrl.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("API URL must use HTTPS for security.");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
            request.Content = new StringContent(
                JsonHelper.ToJson(body, Formatting.None),
                Encoding.UTF8,
                "application/json");

            // Add X-Request-ID for server-side correlation
            request.Headers.TryAddWithoutValidation("X-Request-ID", Guid.NewGuid().ToString("N"));
            AddModeAndInstallationHeaders(request, mode, modeVariant);
            // The proxy authenticates with the config's AuthToken as a Bearer token, never with
            // the BYOK key.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.AuthToken);

            return request;
        }

        private void AddModeAndInstallationHeaders(HttpRequestMessage request, string mode, string modeVariant)
        {
            if (request == null) return;

            // A blank mode becomes "chat" and a blank variant becomes "direct"; both are trimmed
            // and lower-cased, so "Agent " is sent as "agent".
            var resolvedMode = string.IsNullOrWhiteSpace(mode) ? "chat" : mode.Trim().ToLowerInvariant();
            var resolvedModeVariant = string.IsNullOrWhiteSpace(modeVariant) ? "direct" : modeVariant.Trim().ToLowerInvariant();

            // Removing before adding leaves exactly one value per header even if this runs twice
            // on the same request.
            request.Headers.Remove("X-Elnerio-Mode");
            request.Headers.Remove("X-Elnerio-Mode-Variant");
            request.Headers.Remove("X-Installation-Hash");

            request.Headers.TryAddWithoutValidation("X-Elnerio-Mode", resolvedMode);
            request.Headers.TryAddWithoutValidation("X-Elnerio-Mode-Variant", resolvedModeVariant);
            request.Headers.TryAddWithoutValidation("X-Installation-Hash", _config.GetInstallationHash());
        }

        /// <summary>
        /// Reads the proxy's SSE stream (Anthropic Messages events) into the assembled message;
        /// the proxy's error events surface as friendly messages.
        /// </summary>
        private async Task<JObject> ParseSSEStream(
            HttpResponseMessage response,
            Action<string> onTextDelta,
            Action<string, string, JObject> onToolUse,
            CancellationToken ct)
        {
            // Disposes the response, its stream and the reader together, so the connection is
            // released whether parsing returns or throws.
            using (response)
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new ProxyEventReader(stream))
            {
                // The proxy speaks the same Messages event stream as Anthropic, so it shares that
                // parser, including its token capture, refusal and max_tokens rules; the only
                // change is the error-mapping reader.
                return await ParseAnthropicByokStream(reader, onTextDelta, onToolUse, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads lines like a normal StreamReader, but stops on proxy error events. The parser
        /// calls ReadLineAsync through its StreamReader parameter, so this override runs for every
        /// line.
        /// </summary>
        private sealed class ProxyEventReader : StreamReader
        {
            public ProxyEventReader(Stream stream) : base(stream, Encoding.UTF8) { }

            public override async Task<string> ReadLineAsync()
            {
                var line = await base.ReadLineAsync().ConfigureAwait(false);
                // The quoted "error" check is a cheap filter before parsing. A data line that
                // merely mentions "error", such as a text delta, parses to another type and is
                // passed on unchanged.
                if (line != null && line.StartsWith("data:", StringComparison.Ordinal) && line.Contains("\"error\""))
                {
                    JObject evt = null;
                    try { evt = JObject.Parse(line.Substring(5).Trim()); } catch (JsonException) { }
                    // Example: data:
                    // {"type":"error","error":{"type":"overloaded","message":"busy"}} throws "AI
                    // service is busy. Trying again shortly...". The two string arguments select
                    // the static overload rather than the instance one.
                    if (evt?["type"]?.ToString() == "error")
                        throw new HttpRequestException(GetFriendlyErrorMessage(
                            evt["error"]?["type"]?.ToString() ?? "", evt["error"]?["message"]?.ToString()));
                }
                return line;
            }
        }

        /// <summary>
        /// Maps SSE error event types to user-friendly messages.
        /// </summary>
        private static string GetFriendlyErrorMessage(string errorType, string message)
        {
            // The outer switch handles Anthropic-style error types, and the inner switch handles
            // the proxy's own codes; a type neither knows gives "AI error:" followed by the raw
            // message.
            switch (errorType)
            {
                case "overloaded_error":
                    return "AI service is busy. Please try again in a moment.";
                case "rate_limit_error":
                    return "Rate limit reached. Please wait a moment and try again.";
                case "invalid_request_error":
                    return $"Request error: {message}";
                default:
                    // Also handle the proxy's canonical error codes
                    switch (errorType)
                    {
                        case "rate_limit":
                            return "Rate limited, please wait a moment and try again.";
                        case "auth_fail":
                            return "Authentication failed. Check your settings.";
                        case "overloaded":
                            return "AI service is busy. Trying again shortly...";
                        case "context_too_long":
                            return "Conversation too long. Please start a new chat.";
                        case "internal":
                            // "internal" shows the server's message when it has one, and a generic
                            // sentence otherwise.
                            return string.IsNullOrWhiteSpace(message) ? "AI service error. Please try again." : message;
                        default:
                            return $"AI error: {message}";
                    }
            }
        }

        /// <summary>
        /// Disposes the HTTP client.
        /// </summary>
        public void Dispose()
        {
            // Also disposes any handler given to the internal constructor, so the instance must
            // not be used afterwards.
            _http?.Dispose();
        }

        private bool UsesResponsesApi()
        {
            // Anthropic and deepseek providers never use the Responses route; for others it
            // depends on whether the resolved name contains gpt-6-astra, and the check itself sets
            // LastResolvedModel.
            return !IsAnthropicByokProvider() && !IsDeepSeekByokProvider()
                && ResolveByokModelName().IndexOf("gpt-6-astra", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void PrepareBoundThinkingRequest(JObject body, bool forceToolChoice)
        {
            // For bound models, forcing is expressed as an extra user instruction appended after
            // the history, because their tool_choice stays "auto". Without forcing, or without
            // tools, no message is added.
            if (ThinkingHistory.IsBoundModel(body["model"]?.ToString()) && forceToolChoice
                && body["tools"] is JArray availableTools && availableTools.Count > 0)
            {
                ((JArray)body["messages"]).Add(new JObject
                {
                    ["role"] = "user",
                    ["content"] = "Use an available tool to carry out the requested action now. Do not claim the action was performed without a successful tool result."
                });
            }
            // Add binding history patches only after this request's final body has settled.
            ThinkingHistory.Prepare(body);
        }

        private JObject BuildResponsesRequestBody(
            string systemPrompt, List<JObject> messages, List<JObject> tools,
            bool forceToolChoice, bool stream)
        {
            // The Responses body has its own one-shot read of the override, and the token ceiling
            // never goes below 4096: an override of 300 still sends 4096.
            var maxTokens = MaxTokensOverride ?? 4096;
            MaxTokensOverride = null;
            // The body asks for low reasoning effort, sets store to false, and requests encrypted
            // reasoning content; the stored output items carry that reasoning on later turns via
            // responses_output.
            var body = new JObject
            {
                ["model"] = ResolveByokModelName(),
                ["input"] = ConvertMessagesToResponses(messages),
                ["instructions"] = systemPrompt ?? "",
                ["max_output_tokens"] = Math.Max(maxTokens, 4096),
                ["reasoning"] = new JObject { ["effort"] = "low" },
                ["store"] = false,
                ["include"] = new JArray("reasoning.encrypted_content"),
                ["stream"] = stream
            };

            var functionTools = new JArray();
            foreach (var tool in tools ?? new List<JObject>())
            {
                // Tools without a name are skipped; the name and schema are deep-cloned so the
                // caller's definitions are not shared with this body.
                if (string.IsNullOrWhiteSpace(tool?["name"]?.ToString())) continue;
                functionTools.Add(new JObject
                {
                    ["type"] = "function",
                    ["name"] = tool["name"].DeepClone(),
                    ["description"] = tool["description"]?.ToString() ?? "",
                    ["parameters"] = tool["input_schema"]?.DeepClone() ?? new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject()
                    },
                    // OpenAI's strict mode makes paths like create_pt_f follow the
                    // provider's nested f[0] shorthand instead of flat sibling props.
                    ["strict"] = false
                });
            }
            if (functionTools.Count > 0)
            {
                body["tools"] = functionTools;
                // Unlike the other two builders, forcing here sends "required" whether or not the
                // model is bound.
                body["tool_choice"] = forceToolChoice ? "required" : "auto";
            }
            return body;
        }

        /// <summary>
        /// Flattens the history into Responses input items; afterwards every function_call is
        /// paired with an output and orphan outputs are removed.
        /// </summary>
        private static JArray ConvertMessagesToResponses(List<JObject> messages)
        {
            var input = new JArray();
            foreach (var message in messages ?? new List<JObject>())
            {
                var role = message["role"]?.ToString();
                if (role != "user" && role != "assistant") continue;
                // Assistant turns that came back from the Responses API replay their stored output
                // items verbatim, which keeps reasoning and call items in the provider's own form.
                if (role == "assistant" && message["responses_output"] is JArray outputItems)
                {
                    foreach (var item in outputItems)
                        input.Add(item.DeepClone());
                    continue;
                }
                var blocks = message["content"] as JArray;
                if (blocks == null)
                {
                    // Plain-string content becomes a single role message, and null content becomes
                    // an empty string.
                    input.Add(new JObject { ["role"] = role, ["content"] = message["content"]?.ToString() ?? "" });
                    continue;
                }
                var parts = new JArray();
                // Collects consecutive text and image parts into one message. Each tool item
                // flushes the pending parts first, so the order of text and tool items is kept.
                Action flush = () =>
                {
                    // Assistant parts are joined into one newline-separated string, while user
                    // parts stay an array of typed parts.
                    if (parts.Count == 0) return;
                    input.Add(new JObject
                    {
                        ["role"] = role,
                        ["content"] = role == "assistant" ? string.Join("\n", parts.Select(p => (string)p["text"] ?? "")) : parts
                    });
                    parts = new JArray();
                };
                foreach (var block in blocks.OfType<JObject>())
                {
                    switch (block["type"]?.ToString())
                    {
                        case "text":
                            parts.Add(new JObject
                            {
                                ["type"] = role == "assistant" ? "output_text" : "input_text",
                                ["text"] = block["text"]?.ToString() ?? ""
                            }); break;
                        // Images are sent only for user turns: a url source keeps its URL, and any
                        // other source becomes a data URL that defaults to image/png.
                        case "image":
                            if (block["source"] is not JObject src) break;
                            var url = src["type"]?.ToString() == "url" ? src["url"]?.ToString()
                                : $"data:{src["media_type"]?.ToString() ?? "image/png"};base64,{src["data"]}";
                            if (role == "user" && src != null)
                                parts.Add(new JObject { ["type"] = "input_image", ["image_url"] = url });
                            break;
                        // Tool input is serialized into the arguments string, and a missing input
                        // becomes an empty object.
                        case "tool_use":
                            flush();
                            input.Add(new JObject
                            {
                                ["type"] = "function_call",
                                ["call_id"] = block["id"]?.DeepClone(),
                                ["name"] = block["name"]?.DeepClone(),
                                ["arguments"] = JsonHelper.ToJson(block["input"] ?? new JObject(), Formatting.None)
                            });
                            break;
                        case "tool_result":
                            flush();
                            input.Add(new JObject
                            {
                                ["type"] = "function_call_output",
                                ["call_id"] = block["tool_use_id"]?.DeepClone(),
                                ["output"] = ExtractToolResultText(block["content"])
                            });
                            break;
                    }
                }
                // Flushes any trailing parts, so text after the last tool item is not lost.
                flush();
            }
            // Drop outputs without a matching call and add a placeholder output
            // for each call that has none.
            var calls = new HashSet<string>(input.OfType<JObject>().Where(i => i["type"]?.ToString() == "function_call").Select(i => i["call_id"]?.ToString()));
            var outputs = new HashSet<string>(input.OfType<JObject>().Where(i => i["type"]?.ToString() == "function_call_output").Select(i => i["call_id"]?.ToString()));
            // Example: a call c1 with no output gets a placeholder output added right after it,
            // warning that no result exists; an output for c2, which has no matching call, is
            // dropped.
            var healed = new JArray();
            foreach (var item in input.OfType<JObject>())
            {
                string type = item["type"]?.ToString();
                string callId = item["call_id"]?.ToString();
                if (type == "function_call_output" && !calls.Contains(callId)) continue;
                healed.Add(item.DeepClone());
                if (type == "function_call" && !outputs.Contains(callId))
                    healed.Add(new JObject { ["type"] = "function_call_output", ["call_id"] = callId, ["output"] = "Tool execution was interrupted; no result is available. Do not assume it succeeded." });
            }
            return healed;
        }

        private async Task<JObject> SendResponsesAsync(
            string systemPrompt, List<JObject> messages, List<JObject> tools,
            Action<string> onTextDelta, Action<string, string, JObject> onToolUse,
            CancellationToken ct, string mode, string modeVariant,
            bool forceToolChoice, bool stream)
        {
            // This check also covers the buffered BYOK path, which routes here before its own key
            // check.
            if (string.IsNullOrWhiteSpace(_config.ActiveByokApiKey))
                throw new HttpRequestException("API key is missing. Add it in Settings.");

            // Token counts are cleared first, so a failed or cut-off request does not leave totals
            // from a previous call.
            LastInputTokens = LastOutputTokens = 0;
            var body = BuildResponsesRequestBody(systemPrompt, messages, tools, forceToolChoice, stream);
            using var request = BuildByokHttpRequest(body, mode, modeVariant);
            HttpResponseMessage response;
            try
            {
                // Streaming waits only for headers; buffered mode reads the whole body within the
                // client timeout.
                response = await _http.SendAsync(
                    request, stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new HttpRequestException("Provider request timed out. Please try again.");
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = (int)response.StatusCode;
                    var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpRequestException(GetFriendlyByokErrorMessage(statusCode, error));
                }
                // Buffered replies are normalized directly, and no callbacks are invoked on this
                // path.
                if (!stream)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    try { return NormalizeResponsesResponse(JObject.Parse(json)); }
                    catch (JsonException) { throw new HttpRequestException("Provider returned invalid Responses JSON."); }
                }
                // Streamed replies go through the Responses SSE parser, which invokes the
                // callbacks and returns the same normalized shape.
                using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                    return await ParseResponsesStream(reader, onTextDelta, onToolUse, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Converts a finished Responses object into Messages shape, and requires status
        /// "completed"; other statuses throw before any content is read.
        /// </summary>
        private JObject NormalizeResponsesResponse(JObject response)
        {
            LastInputTokens = (int?)response["usage"]?["input_tokens"] ?? 0;
            LastOutputTokens = (int?)response["usage"]?["output_tokens"] ?? 0;
            string status = response["status"]?.ToString();
            // Example: status "incomplete" with reason max_output_tokens throws with that reason
            // in the text; "failed" throws with error.message, or with the status itself when
            // there is none.
            if (status == "incomplete")
                throw new HttpRequestException("Provider response was incomplete (" + (response["incomplete_details"]?["reason"]?.ToString() ?? "unknown reason") + "). No tools were executed; retry with a smaller request.");
            if (status != "completed")
                throw new HttpRequestException("Provider response failed: " + (response["error"]?["message"]?.ToString() ?? status ?? "missing completion status"));
            var output = response["output"] as JArray ?? new JArray();
            var content = new JArray();
            bool refusal = false;
            foreach (var item in output.OfType<JObject>())
            {
                // Unlike the Chat Completions path, a bad call id, name or arguments here fails
                // the whole reply instead of flagging one block.
                if (item["type"]?.ToString() == "function_call")
                {
                    string callId = item["call_id"]?.ToString(), name = item["name"]?.ToString();
                    if (string.IsNullOrWhiteSpace(callId) || string.IsNullOrWhiteSpace(name))
                        throw new HttpRequestException("Provider returned an invalid function call ID or name. No tools were executed.");
                    JObject arguments;
                    // Missing arguments count as "{}", so a call with no arguments gets an empty
                    // input object.
                    try { arguments = JObject.Parse(item["arguments"]?.ToString() ?? "{}"); }
                    catch (JsonException) { throw new HttpRequestException("Provider returned invalid function arguments. No tools were executed."); }
                    content.Add(new JObject
                    {
                        ["type"] = "tool_use",
                        ["id"] = callId,
                        ["name"] = name,
                        ["input"] = arguments
                    });
                }
                else if (item["type"]?.ToString() == "message" && item["content"] is JArray parts)
                {
                    foreach (var part in parts.OfType<JObject>())
                    {
                        string type = part["type"]?.ToString();
                        if (type != "output_text" && type != "refusal") continue;
                        // Refusal parts become text blocks too, and any refusal makes the stop
                        // reason "refusal" even when tool calls are present.
                        refusal |= type == "refusal";
                        content.Add(new JObject
                        {
                            ["type"] = "text",
                            ["text"] = part[type == "refusal" ? "refusal" : "text"]?.ToString() ?? ""
                        });
                    }
                }
            }
            if (content.Count == 0) throw new HttpRequestException("Provider returned an empty assistant response.");
            // The full output array is kept as responses_output so the next request can replay it
            // through ConvertMessagesToResponses.
            return new JObject
            {
                ["model"] = response["model"]?.ToString() ?? LastResolvedModel,
                ["content"] = content,
                ["responses_output"] = output.DeepClone(),
                ["stop_reason"] = refusal ? "refusal" : (content.OfType<JObject>().Any(b => b["type"]?.ToString() == "tool_use") ? "tool_use" : "end_turn")
            };
        }

        /// <summary>
        /// Reads Responses SSE, where each event is one or more data lines ended by a blank line;
        /// only text deltas are passed on live.
        /// </summary>
        private async Task<JObject> ParseResponsesStream(
            StreamReader reader, Action<string> onTextDelta, Action<string, string, JObject> onToolUse,
            CancellationToken ct)
        {
            var data = new StringBuilder();
            // Tracks whether any live text was delivered, so the final text is not sent to the
            // caller a second time.
            bool emittedText = false;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var read = reader.ReadLineAsync();
                var completed = await Task.WhenAny(read, Task.Delay(90000, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (completed != read)
                    throw new HttpRequestException("Stream read timed out after 90 seconds.");
                var line = await read.ConfigureAwait(false);
                // A blank line, or the end of the stream, completes the pending event; data still
                // buffered at the end is processed before the loop exits.
                if (line == null || line.Length == 0)
                {
                    if (data.Length > 0)
                    {
                        var payload = data.ToString().Trim(); data.Clear();
                        if (payload != "[DONE]")
                        {
                            JObject evt;
                            try { evt = JObject.Parse(payload); }
                            catch (JsonException) { throw new HttpRequestException("Provider returned invalid streaming JSON."); }
                            string type = evt["type"]?.ToString();
                            // Output text and refusal deltas both go to onTextDelta as they
                            // arrive.
                            if (type == "response.output_text.delta" || type == "response.refusal.delta")
                            {
                                string delta = evt["delta"]?.ToString();
                                if (!string.IsNullOrEmpty(delta)) { emittedText = true; onTextDelta?.Invoke(delta); }
                            }
                            else if (type == "error")
                                throw new HttpRequestException("Provider streaming error: " + (evt["message"]?.ToString() ?? "unknown error"));
                            else if (type == "response.completed" || type == "response.incomplete" || type == "response.failed")
                            {
                                // All three terminal events are normalized the same way;
                                // incomplete and failed responses throw inside
                                // NormalizeResponsesResponse.
                                var normalized = NormalizeResponsesResponse(evt["response"] as JObject ?? new JObject());
                                foreach (var block in (JArray)normalized["content"])
                                {
                                    // If no deltas were streamed, each final text block is
                                    // delivered once here; tool calls are announced only when the
                                    // stop reason is tool_use, so never on a refusal.
                                    if (!emittedText && block["type"]?.ToString() == "text") onTextDelta?.Invoke(block["text"]?.ToString());
                                    if (normalized["stop_reason"]?.ToString() == "tool_use"
                                        && block["type"]?.ToString() == "tool_use")
                                        onToolUse?.Invoke(block["id"]?.ToString(), block["name"]?.ToString(), block["input"] as JObject);
                                }
                                return normalized;
                            }
                        }
                    }
                    // Lines other than "data:", such as "event:", are ignored, and the event type
                    // comes from the JSON.
                    if (line == null) break;
                }
                else if (line.StartsWith("data:", StringComparison.Ordinal)) data.AppendLine(line.Substring(5).TrimStart());
            }
            // Reaching the end of the stream without a terminal response event is an error, and no
            // tool callback has run.
            throw new HttpRequestException("Provider stream ended before response completion. No tools were executed.");
        }
    }
}
