/*
 * Holds one chat entry; the attributes fix the lowercase JSON keys that Save writes into each
 * stored chat's messages array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.UI
{
    public class ChatMessage
    {
        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("script")]
        public string Script { get; set; }
    }
}
