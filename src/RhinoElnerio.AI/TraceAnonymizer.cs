/*
 * Replaces e-mail addresses, user-folder names and key- or token-like strings with placeholders.
 * The JSON entry points deep-clone their input and run the same text pass over every string inside
 * it, so the caller's objects keep their original text.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Strips personal details (e-mail addresses, user folders, keys and tokens) from text
    /// before a conversation trace leaves the machine.
    /// </summary>
    public static class TraceAnonymizer
    {
        private static readonly Regex Email = new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled);
        private static readonly Regex UserFolder = new Regex(@"(?i)([a-z]:\\users\\|/home/|/users/)[^\\/\s""']+", RegexOptions.Compiled);
        private static readonly Regex Secret = new Regex(@"\b(sk-[\w-]{8,}|eyJ[\w-]{10,}\.[\w-]+\.[\w-]+)", RegexOptions.Compiled);

        public static string AnonymizePrompt(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            text = Email.Replace(text, "<email>");
            // Keeps the folder prefix in group 1 and replaces only the name segment, so
            // "C:\Users\someone\file.3dm" becomes "C:\Users\<user>\file.3dm".
            text = UserFolder.Replace(text, m => m.Groups[1].Value + "<user>");
            return Secret.Replace(text, "<secret>");
        }

        public static JObject AnonymizeKeyParams(JObject keyParams) => (JObject)Anonymize(keyParams);

        /// <summary>
        /// A null message list yields a new empty array rather than null.
        /// </summary>
        public static JArray AnonymizeMessages(JArray messages) => messages == null ? new JArray() : (JArray)Anonymize(messages);

        private static JToken Anonymize(JToken token)
        {
            var copy = token.DeepClone();
            // "$..*" selects every descendant token. Only string values are rewritten; numbers,
            // booleans and nulls pass through unchanged.
            foreach (var value in copy.SelectTokens("$..*"))
            {
                if (value is JValue v && v.Type == JTokenType.String)
                    v.Value = AnonymizePrompt((string)v.Value);
            }
            return copy;
        }
    }
}
