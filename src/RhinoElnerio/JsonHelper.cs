using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio
{
    internal static class JsonHelper
    {
        /// <summary>Serializes the token with the given formatting; returns "null" for a null token.</summary>
        public static string ToJson(this JToken token, Formatting formatting = Formatting.None)
        {
            if (token == null) return "null";
            return JsonConvert.SerializeObject(token, formatting);
        }
    }
}
