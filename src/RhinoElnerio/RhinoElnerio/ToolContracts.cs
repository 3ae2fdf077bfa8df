/*
 * Loads a JSON manifest of per-command contracts from an embedded resource the first time the
 * class is used. Each contract's command_schema serves two purposes: publishing input schemas and
 * checking incoming arguments. ApplySchemas overwrites input_schema on every tool description
 * whose name matches a contract. Validate walks the arguments against a small subset of JSON
 * Schema (type, minItems/maxItems, items, required, anyOf of required-key sets, properties,
 * default). It returns the first mismatch as an INVALID_PARAMS failure object, or null when the
 * arguments pass or the command has no contract. Validation also writes defaults for missing
 * properties into the caller's argument object.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio
{
    internal static class ToolContracts
    {
        /// <summary>
        /// Built in the static initializer, so a missing resource or malformed JSON surfaces as a
        /// type-initialization error on first use.
        /// </summary>
        private static readonly JObject Manifest = Load();

        private static JObject Load()
        {
            using var stream = typeof(ToolContracts).Assembly.GetManifestResourceStream("RhinoElnerio.ToolContracts.json");
            using var reader = new StreamReader(stream);
            return JObject.Parse(reader.ReadToEnd());
        }

        private static JObject Contract(string command)
        {
            // Linear search; if two contracts share a command name, the first one wins.
            return Manifest["tools"].OfType<JObject>().FirstOrDefault(t => (string)t["command"] == command);
        }

        internal static void ApplySchemas(System.Collections.Generic.List<JObject> tools)
        {
            foreach (var tool in tools)
            {
                var contract = Contract((string)tool["name"]);
                // Cloned so that later edits to a tool's schema cannot alter the shared manifest.
                if (contract != null) tool["input_schema"] = contract["command_schema"].DeepClone();
            }
        }

        internal static JObject Validate(string command, JObject arguments)
        {
            var contract = Contract(command);
            // A command without a contract returns null, the same result as arguments that passed.
            if (contract == null) return null;
            return ValidateValue((JObject)contract["command_schema"], arguments, "params");
        }

        private static JObject Invalid(string path, string expected)
        {
            return new JObject {
                ["success"] = false, ["outcome"] = "failed", ["error_code"] = "INVALID_PARAMS",
                ["error"] = "Argument does not match the tool contract.", ["argument_path"] = path,
                ["expected_type"] = expected, ["retry_whole_request"] = false
            };
        }

        private static JObject ValidateValue(JObject schema, JToken value, string path)
        {
            // "type" may be a single name or an array of allowed names, such as ["string","null"].
            var expected = (schema["type"] is JArray types) ? types.Values<string>().ToArray() : new[] { (string)schema["type"] };
            // Lowercasing the token type gives the schema names: Integer becomes "integer", String
            // becomes "string", Object becomes "object". Float is mapped to "number", and a
            // missing token becomes "null".
            var actual = value == null ? "null" : value.Type == JTokenType.Float ? "number" : value.Type.ToString().ToLowerInvariant();
            // An integer is accepted where a number is expected. For example, 3 passes
            // {"type":"number"}, but 3.0 is a Float, becomes "number", and fails
            // {"type":"integer"}.
            if (!expected.Contains(actual) && !(actual == "integer" && expected.Contains("number"))) return Invalid(path, string.Join("|", expected));
            // NaN and Infinity are Float tokens, so they pass the type check and must be rejected
            // here.
            if (actual == "number" && (double.IsNaN(value.Value<double>()) || double.IsInfinity(value.Value<double>()))) return Invalid(path, "finite number");
            if (value is JArray array)
            {
                // A missing minItems makes the lifted comparison with null false, so there is no
                // lower bound; a missing maxItems means int.MaxValue. With minItems 3, [1,2] fails
                // with "array length".
                if (array.Count < (int?)schema["minItems"] || array.Count > ((int?)schema["maxItems"] ?? int.MaxValue)) return Invalid(path, "array length");
                // Element paths look like params.points[2]. The first failing element ends the
                // check.
                for (int i = 0; i < array.Count; i++) { var error = ValidateValue((JObject)schema["items"], array[i], $"{path}[{i}]"); if (error != null) return error; }
            }
            if (value is JObject obj)
            {
                // At least one anyOf branch must have all of its required keys present; the error
                // text is fixed, whichever branch was intended.
                if (schema["anyOf"] is JArray branches && !branches.Any(branch => branch["required"].Values<string>().All(key => obj[key] != null))) return Invalid(path, "endpoint ID or nickname");
                var properties = (JObject)schema["properties"];
                // Object schemas are expected to carry both "required" and "properties". Required
                // keys are checked before any property value, so a missing key is reported first.
                foreach (var key in schema["required"].Values<string>()) if (obj[key] == null) return Invalid(path + "." + key, "required");
                foreach (var property in obj.Properties().ToArray())
                {
                    // Keys that are not listed in properties are always rejected; no extra
                    // arguments are allowed.
                    if (properties[property.Name] == null) return Invalid(path + "." + property.Name, "known argument");
                    var error = ValidateValue((JObject)properties[property.Name], property.Value, path + "." + property.Name); if (error != null) return error;
                }
                // Defaults are filled in only after every check passes, and the default values
                // themselves are not validated. Nested objects receive their own defaults during
                // recursion.
                foreach (var property in properties.Properties()) if (obj[property.Name] == null && property.Value["default"] != null) obj[property.Name] = property.Value["default"].DeepClone();
            }
            return null;
        }
    }
}
