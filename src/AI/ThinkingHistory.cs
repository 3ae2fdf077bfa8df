/*
 * Removes stale reasoning from assistant messages sent to models that IsBoundModel matches. Attach
 * stamps a response with a fingerprint of its request. When that message comes back, Prepare
 * fingerprints the system prompt, the tools and the preceding messages, and strips thinking
 * content if the two differ.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    internal static class ThinkingHistory
    {
        internal const string PrefixKey = "elnerio_thinking_prefix_hash";

        internal static JObject ForTrace(JObject message)
        {
            // Works on a deep clone, so the caller's message keeps its fields.
            var clone = (JObject)message.DeepClone();
            clone.Remove("responses_output");
            clone.Remove(PrefixKey);
            return clone;
        }

        internal static bool IsBoundModel(string model)
        {
            var value = model ?? "";
            return value.IndexOf("claude-fable-5-1", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("claude-fable-5.1", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string Fingerprint(JObject body, JArray messages)
        {
            // A missing system or tools key still appears, as null, so its absence is part of the
            // hash.
            var stable = new JObject
            {
                ["system"] = body["system"]?.DeepClone(),
                ["tools"] = body["tools"]?.DeepClone(),
                ["messages"] = messages.DeepClone()
            };
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(JsonHelper.ToJson(stable, Formatting.None))));
            }
        }

        internal static void Prepare(JObject body)
        {
            if (!(body["messages"] is JArray messages))
            {
                return;
            }
            bool bound = IsBoundModel(body["model"]?.ToString());
            var history = new JArray();
            foreach (var msg in messages.OfType<JObject>())
            {
                var storedPrefix = msg[PrefixKey]?.ToString();
                // The stamp is removed from each message before any check, whatever the model.
                msg.Remove(PrefixKey);
                // A message with no stamp yields null, which never equals a fingerprint, so its
                // reasoning is stripped as well.
                if (bound && msg["role"]?.ToString() == "assistant" &&
                    !string.Equals(storedPrefix, Fingerprint(body, history), StringComparison.Ordinal))
                {
                    if (msg["content"] is JArray content)
                    {
                        foreach (var block in content.OfType<JObject>()
                            .Where(b => b["type"]?.ToString() == "thinking" ||
                                        b["type"]?.ToString() == "redacted_thinking")
                            .ToList())
                        {
                            block.Remove();
                        }
                        // If the content held only thinking blocks, a placeholder keeps the array
                        // non-empty.
                        if (content.Count == 0)
                        {
                            content.Add(new JObject
                            {
                                ["type"] = "text",
                                ["text"] = "[Earlier reasoning omitted after a context change.]"
                            });
                        }
                    }
                    msg.Remove("reasoning_details");
                    msg.Remove("reasoning_content");
                }
                // The copy is taken after stripping, so later messages are checked against the
                // edited history.
                history.Add(msg.DeepClone());
            }
        }

        internal static JObject Attach(JObject response, JObject request)
        {
            if (IsBoundModel(request["model"]?.ToString()))
            {
                // Covers the whole request message list, which Prepare compares against the
                // messages that precede this reply.
                response[PrefixKey] = Fingerprint(request, (JArray)request["messages"]);
            }
            return response;
        }
    }
}
