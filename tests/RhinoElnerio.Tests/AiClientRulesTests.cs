using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RhinoElnerio.AI;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>The rules the AI backends rest on: stream parsing, endpoints, thinking history, error texts.</summary>
    public class AiClientRulesTests
    {
        /// <summary>Answers every request with the given server-sent-event lines.</summary>
        private sealed class SseHandler : HttpMessageHandler
        {
            private readonly string _body;
            /// <summary>
            /// Each event goes on its own line, and the trailing newline ends the last one too.
            /// Every request gets the same body, with no network involved.
            /// </summary>
            public SseHandler(params string[] events) { _body = string.Join("\n", events) + "\n"; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_body, Encoding.UTF8, "text/event-stream") });
        }

        /// <summary>
        /// Server-sent events carry their payload after a "data: " prefix.
        /// </summary>
        private static string Data(string json) => "data: " + json;

        private static Task<JObject> StreamFromProxy(List<string> text, params string[] events)
        {
            // Hosted mode sends requests to ProxyUrl with the token, so SseHandler answers in
            // place of the proxy.
            var config = new AIConfig { AuthMode = "hosted", AuthToken = "token", ProxyUrl = "https://proxy.example/v1/chat" };
            var client = new AIProxyClient(config, new SseHandler(events));
            return client.SendStreamingAsync("system", new List<JObject> { new JObject { ["role"] = "user", ["content"] = "hi" } },
                new List<JObject>(), t => text.Add(t), (id, name, input) => { });
        }

        [Fact]
        public void HostedStreamAssemblesToolInputAndRefusesErrorsAndCutStreams()
        {
            var text = new List<string>();
            // The tool input arrives as two partial_json pieces split inside the array. The
            // message is complete only if they join into {"location":[1,2,3]}.
            var message = StreamFromProxy(text,
                Data(@"{""type"":""message_start"",""message"":{""model"":""claude-haiku-4-5"",""usage"":{""input_tokens"":12}}}"),
                Data(@"{""type"":""content_block_start"",""index"":0,""content_block"":{""type"":""text"",""text"":""""}}"),
                Data(@"{""type"":""content_block_delta"",""index"":0,""delta"":{""type"":""text_delta"",""text"":""Adding ""}}"),
                Data(@"{""type"":""content_block_delta"",""index"":0,""delta"":{""type"":""text_delta"",""text"":""a point""}}"),
                Data(@"{""type"":""content_block_stop"",""index"":0}"),
                Data(@"{""type"":""content_block_start"",""index"":1,""content_block"":{""type"":""tool_use"",""id"":""t1"",""name"":""add_point"",""input"":{}}}"),
                Data(@"{""type"":""content_block_delta"",""index"":1,""delta"":{""type"":""input_json_delta"",""partial_json"":""{\""location\"":[1,""}}"),
                Data(@"{""type"":""content_block_delta"",""index"":1,""delta"":{""type"":""input_json_delta"",""partial_json"":""2,3]}""}}"),
                Data(@"{""type"":""content_block_stop"",""index"":1}"),
                Data(@"{""type"":""message_delta"",""delta"":{""stop_reason"":""tool_use""},""usage"":{""output_tokens"":7}}"),
                Data(@"{""type"":""message_stop""}")).GetAwaiter().GetResult();

            // Text deltas reach the callback one piece at a time. Together they must equal the
            // text stored in the first content block.
            Assert.Equal("Adding a point", string.Concat(text));
            Assert.Equal("tool_use", (string)message["stop_reason"]);
            Assert.Equal("Adding a point", (string)message["content"][0]["text"]);
            Assert.Equal("add_point", (string)message["content"][1]["name"]);
            // Compared as text, so the check does not rest on how JToken implements Equals.
            Assert.Equal(new JArray(1, 2, 3).ToString(), message["content"][1]["input"]["location"].ToString());

            // The proxy's error event becomes the friendly message.
            var overloaded = Assert.Throws<HttpRequestException>(() => StreamFromProxy(new List<string>(),
                Data(@"{""type"":""message_start"",""message"":{""model"":""m""}}"),
                Data(@"{""type"":""error"",""error"":{""type"":""overloaded_error"",""message"":""Overloaded""}}")).GetAwaiter().GetResult());
            // An overloaded_error event mid-stream throws with this exact text instead of
            // returning a partial message.
            Assert.Equal("AI service is busy. Please try again in a moment.", overloaded.Message);

            // A stream that ends before message_stop is refused: no half-read tool call runs.
            var cut = Assert.Throws<HttpRequestException>(() => StreamFromProxy(new List<string>(),
                Data(@"{""type"":""message_start"",""message"":{""model"":""m""}}"),
                Data(@"{""type"":""content_block_start"",""index"":0,""content_block"":{""type"":""tool_use"",""id"":""t1"",""name"":""delete_object"",""input"":{}}}"),
                Data(@"{""type"":""content_block_delta"",""index"":0,""delta"":{""type"":""input_json_delta"",""partial_json"":""{\""object_id\"":""}}")).GetAwaiter().GetResult());
            // This stream stops inside a tool call's arguments and never sends message_stop. It
            // must throw rather than hand back a half-built delete_object call.
            Assert.Contains("No tools were executed", cut.Message);
        }

        [Fact]
        public void ToolInputCutOffMidJsonIsMarkedTruncatedAndNotReported()
        {
            var reported = new List<string>();
            var config = new AIConfig { AuthMode = "hosted", AuthToken = "token", ProxyUrl = "https://proxy.example/v1/chat" };
            var client = new AIProxyClient(config, new SseHandler(
                Data(@"{""type"":""message_start"",""message"":{""model"":""m""}}"),
                Data(@"{""type"":""content_block_start"",""index"":0,""content_block"":{""type"":""tool_use"",""id"":""t1"",""name"":""execute_python"",""input"":{}}}"),
                Data(@"{""type"":""content_block_delta"",""index"":0,""delta"":{""type"":""input_json_delta"",""partial_json"":""{\""code\"":\""print(""}}"),
                Data(@"{""type"":""content_block_stop"",""index"":0}"),
                Data(@"{""type"":""message_delta"",""delta"":{""stop_reason"":""max_tokens""}}"),
                Data(@"{""type"":""message_stop""}")));

            var message = client.SendStreamingAsync("system", new List<JObject> { new JObject { ["role"] = "user", ["content"] = "hi" } },
                new List<JObject>(), t => { }, (id, name, input) => reported.Add(name)).GetAwaiter().GetResult();

            // The arguments stop at "print(" and the stop reason is max_tokens. The block is
            // flagged as truncated and onToolUse is never called for it.
            Assert.True((bool)message["content"][0]["_input_truncated"]);
            Assert.Empty(reported);

            // A tool without parameters streams no argument text and is still reported.
            var noArgs = new AIProxyClient(config, new SseHandler(
                Data(@"{""type"":""message_start"",""message"":{""model"":""m""}}"),
                Data(@"{""type"":""content_block_start"",""index"":0,""content_block"":{""type"":""tool_use"",""id"":""t2"",""name"":""get_scene_info"",""input"":{}}}"),
                Data(@"{""type"":""content_block_delta"",""index"":0,""delta"":{""type"":""input_json_delta"",""partial_json"":""""}}"),
                Data(@"{""type"":""content_block_stop"",""index"":0}"),
                Data(@"{""type"":""message_delta"",""delta"":{""stop_reason"":""tool_use""}}"),
                Data(@"{""type"":""message_stop""}")));
            // An empty partial_json leaves the input as {}, and the call still counts as complete.
            noArgs.SendStreamingAsync("system", new List<JObject> { new JObject { ["role"] = "user", ["content"] = "hi" } },
                new List<JObject>(), t => { }, (id, name, input) => reported.Add(name)).GetAwaiter().GetResult();
            Assert.Equal(new[] { "get_scene_info" }, reported);
        }

        [Fact]
        public void ByokEndpointAllowsHttpsAndLoopbackHttpAndStripsACopiedSuffix()
        {
            // A URL that already ends in the suffix is kept as-is, so "chat/completions" is not
            // appended twice. Plain http is allowed here because the host is loopback.
            Assert.Equal("http://127.0.0.1:8080/v1/chat/completions", ByokEndpoints.Endpoint("openai_compatible", "http://127.0.0.1:8080/v1/chat/completions", "chat/completions"));
            // A base with a trailing slash plus "messages" gives exactly one slash between them.
            Assert.Equal("http://localhost:1234/v1/messages", ByokEndpoints.Endpoint("anthropic", "http://localhost:1234/v1/", "messages"));
            // An empty or null base falls back to the provider's default host. "claude" resolves
            // like "anthropic".
            Assert.Equal("https://api.anthropic.com/v1/messages", ByokEndpoints.Endpoint("claude", "", "messages"));
            Assert.Equal("https://openrouter.ai/api/v1/key", ByokEndpoints.Endpoint("openrouter", null, "key"));

            // The key is a bearer credential: never sent in clear to another host, nor with extra parts.
            Assert.Throws<InvalidOperationException>(() => ByokEndpoints.Endpoint("openai_compatible", "http://example.com/v1", "chat/completions"));
            // User info in the URL is refused even over https.
            Assert.Throws<InvalidOperationException>(() => ByokEndpoints.Endpoint("openai_compatible", "https://user:pw@example.com/v1", "models"));
            // A query string is refused as well, whatever the scheme.
            Assert.Throws<InvalidOperationException>(() => ByokEndpoints.Endpoint("openai_compatible", "https://example.com/v1?x=1", "models"));

            // The Anthropic key check calls the models endpoint. The key goes in x-api-key, and no
            // Authorization header is set.
            var anthropicKeyTest = ByokEndpoints.KeyTest("anthropic", "", "sk-ant");
            Assert.Equal("https://api.anthropic.com/v1/models", anthropicKeyTest.RequestUri.ToString());
            Assert.Equal("sk-ant", string.Join("", anthropicKeyTest.Headers.GetValues("x-api-key")));
            Assert.Null(anthropicKeyTest.Headers.Authorization);
        }

        [Fact]
        public void ThinkingOfABoundModelIsKeptOnlyWhileTheEarlierConversationIsUnchanged()
        {
            JObject Request(string firstUserText, JObject assistant) => new JObject
            {
                ["model"] = "claude-fable-5-1", ["system"] = "sys", ["tools"] = new JArray(),
                ["messages"] = assistant == null
                    ? new JArray(new JObject { ["role"] = "user", ["content"] = firstUserText })
                    : new JArray(new JObject { ["role"] = "user", ["content"] = firstUserText }, assistant, new JObject { ["role"] = "user", ["content"] = "next" }),
            };
            // Attach records the conversation prefix on the reply for this model. The reply is
            // later placed in history as the assistant turn.
            var reply = ThinkingHistory.Attach(new JObject(), Request("draw a box", null));
            JObject Assistant() => new JObject
            {
                ["role"] = "assistant", [ThinkingHistory.PrefixKey] = reply[ThinkingHistory.PrefixKey],
                ["content"] = new JArray(new JObject { ["type"] = "thinking", ["thinking"] = "plan", ["signature"] = "sig" }),
            };

            var same = Request("draw a box", Assistant());
            // The first user turn is unchanged, so the thinking block and its signature are kept.
            // The prefix key is removed before the request goes out.
            ThinkingHistory.Prepare(same);
            Assert.Equal("thinking", (string)same["messages"][1]["content"][0]["type"]);
            Assert.Null(same["messages"][1][ThinkingHistory.PrefixKey]);

            var changed = Request("draw a box [trimmed]", Assistant());
            ThinkingHistory.Prepare(changed);
            // Once the earlier turn differs, the thinking block is replaced by this placeholder
            // text.
            Assert.Equal("[Earlier reasoning omitted after a context change.]", (string)changed["messages"][1]["content"][0]["text"]);

            // For claude-haiku-4-5, Attach records no prefix, so its thinking is never carried
            // over.
            Assert.Null(ThinkingHistory.Attach(new JObject(), new JObject { ["model"] = "claude-haiku-4-5", ["messages"] = new JArray() })[ThinkingHistory.PrefixKey]);
        }

        [Fact]
        public void CliErrorsAreNamedByCause()
        {
            // A model-access error names the model and points the user to the CLI default setting.
            Assert.Equal("Codex couldn't use the model \"gpt-x\" for this account. Choose another model, or choose CLI default to use your Codex configuration.",
                CliErrorText.Describe("Codex", "gpt-x", "error: The model `gpt-x` does not exist or you do not have access to it."));
            Assert.StartsWith("Codex was not found.", CliErrorText.Describe("Codex", "", "spawn codex ENOENT"));
            Assert.StartsWith("Codex reached a usage or rate limit", CliErrorText.Describe("Codex", "", "HTTP 429 Too Many Requests"));
            Assert.StartsWith("Codex rejected its credentials.", CliErrorText.Describe("Codex", "", "401 Unauthorized"));
            // Text that matches no known cause is trimmed and prefixed with the tool name.
            Assert.Equal("Codex error: something else", CliErrorText.Describe("Codex", "", " something else "));
            // A model id that could smuggle arguments is never spliced into the command line.
            Assert.Equal("", ModelCatalog.CodexCliModelArgs("gpt-5 --dangerous"));
            // The trailing space lets the result be joined directly in front of the next argument.
            Assert.Equal("--model gpt-5.6-luna ", ModelCatalog.CodexCliModelArgs("gpt-5.6-luna"));
        }

        [Fact]
        public void OnlyAFirstSmallTalkLineInChatModeTakesTheLightweightPath()
        {
            // Extra spaces and repeated punctuation still count as small talk.
            Assert.True(LightweightChatPolicy.CanUse("  Thank   you!! ", hasHistory: false, hasImage: false, mode: "chat"));
            Assert.False(LightweightChatPolicy.CanUse("hi", hasHistory: true, hasImage: false, mode: "chat"));
            Assert.False(LightweightChatPolicy.CanUse("hi", hasHistory: false, hasImage: true, mode: "chat"));
            Assert.False(LightweightChatPolicy.CanUse("hi", hasHistory: false, hasImage: false, mode: "consult"));
            // A greeting followed by a request leaves the lightweight path.
            Assert.False(LightweightChatPolicy.CanUse("hi, add a box", hasHistory: false, hasImage: false, mode: "chat"));
        }
    }
}
