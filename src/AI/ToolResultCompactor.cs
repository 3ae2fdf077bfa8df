/*
 * Shrinks JSON tool results before they go back to the model, and builds short summaries of
 * results. Compact passes short text and any result that HasFailure flags as failed through
 * unchanged. Otherwise it looks up a per-tool rule in a case-insensitive table and falls back to
 * the raw text when no rule matches or the rule throws. Summarize and ResultFailed share
 * ParseResult, which finds the first JSON value that starts a line in mixed text, and HasFailure,
 * which walks nested objects and arrays for failure markers. The rules unwrap an optional "result"
 * envelope, round coordinates, cap list lengths and cut long strings, while the helpers at the end
 * copy fields and supply defaults.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Model-facing presentation compactor. Failed results skip compaction
    /// entirely so the model sees the original error text.
    /// </summary>
    public static class ToolResultCompactor
    {
        // Compact + truncate large tool results: collapse nested properties,
        // truncate long output, preserve critical information.
        private static readonly Dictionary<string, Func<string, string>> _rules =
            new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                // Scene/object queries
                { "get_scene_info", CompactSceneInfo },
                { "get_all_objects", CompactSceneInfo },
                { "get_object_info", CompactObjectInfo },
                { "get_brep_topology", CompactBrepTopology },
                { "get_bounding_box", CompactBoundingBox },
                { "filter_objects", CompactFilterObjects },
                // Scripting results — truncate long output
                { "execute_python", CompactScriptOutput },
                { "execute_csharp", CompactScriptOutput },
                // Creation results — keep id and a few short fields
                { "add_box", CompactCreationResult },
                { "add_sphere", CompactCreationResult },
                { "add_cylinder", CompactCreationResult },
                { "add_cone", CompactCreationResult },
                { "add_circle", CompactCreationResult },
                { "add_line", CompactCreationResult },
                { "add_polyline", CompactCreationResult },
                { "add_arc", CompactCreationResult },
                { "add_point", CompactCreationResult },
                { "add_nurbs_curve", CompactCreationResult },
                { "add_interpolated_curve", CompactCreationResult },
                { "add_planar_surface", CompactCreationResult },
                { "add_layer", CompactCreationResult },
                { "extrude_curve", CompactCreationResult },
                { "revolve", CompactCreationResult },
                { "loft_curves", CompactCreationResult },
                { "sweep1", CompactCreationResult },
                { "pipe", CompactCreationResult },
                { "boolean_union", CompactCreationResult },
                { "boolean_difference", CompactCreationResult },
                { "boolean_intersection", CompactCreationResult },
                { "fillet_edges", CompactCreationResult },
                { "chamfer_edges", CompactCreationResult },
                { "shell", CompactCreationResult },
                { "cap_planar_holes", CompactCreationResult },
                { "join", CompactCreationResult },
                { "move_object", CompactCreationResult },
                { "rotate_object", CompactCreationResult },
                { "scale_object", CompactCreationResult },
                { "copy_object", CompactCreationResult },
                { "mirror_object", CompactCreationResult },
                { "explode", CompactCreationResult },
                // Screenshot — keep only a short summary
                { "capture_viewport_image", CompactCaptureResult },
            };

        /// <summary>Returns compacted text if a rule exists, original text otherwise.</summary>
        public static string Compact(string toolName, string rawResult)
        {
            // Results under 80 characters never reach a rule. So CompactCaptureResult's own
            // 100-character threshold only decides the case of results that are 80 to 100
            // characters long.
            if (string.IsNullOrEmpty(rawResult) || rawResult.Length < 80)
                return rawResult;

            // Every controlled failure keeps its exact text. Rules below are
            // success-shaped presentation compaction, never execution policy.
            if (HasFailure(ParseResult(rawResult)))
                return rawResult;

            // Lookup ignores case because the table uses OrdinalIgnoreCase, so "Add_Box" matches
            // "add_box"; tool names without an entry fall through to the raw text.
            if (_rules.TryGetValue(toolName, out var compactor))
            {
                // Any exception from a rule yields the unmodified result instead of propagating.
                // Examples are JObject.Parse rejecting non-object text or a non-numeric coordinate
                // reaching Round1.
                try { return compactor(rawResult); }
                catch { return rawResult; }
            }
            return rawResult;
        }

        /// <summary>Builds a compact summary of a tool result for the model's
        /// next turn: outcome, referenced ids and a bounded detail excerpt.</summary>
        public static string Summarize(string toolName, string result, bool? isError = null)
        {
            // token is null when no line begins a parseable JSON value; every later use goes
            // through as/is, so a null token leads to "failed", "succeeded" or "unknown" purely
            // from isError.
            JToken token = ParseResult(result);
            // An isError of true forces failure even when the payload looks successful, while
            // isError false does not override failure markers found in the payload.
            bool failed = isError == true || HasFailure(token);
            // Outcome is read from the top level first, then from a nested "result" object;
            // {"result":{"outcome":"partial"}} yields "partial".
            string outcome = (token as JObject)?["outcome"]?.ToString() ??
                ((token as JObject)?["result"] as JObject)?["outcome"]?.ToString();
            // HasFailure already treats "partial" and "unknown" as failures, so these flags only
            // choose which non-success label is reported.
            bool partial = outcome == "partial", unknown = outcome == "unknown";

            // Tools whose own shape is already compact pass through. On a failed
            // or contradictory (is_error) result, normalize placeholder summary
            // success to an explicit non-success outcome.
            if (token is JObject existing && existing["_summary"]?.Value<bool>() == true)
            {
                // An existing summary keeps all its fields; on failure only its outcome is
                // rewritten, with partial and unknown kept and anything else becoming "failed".
                if (failed) existing["outcome"] = unknown ? "unknown" : partial ? "partial" : "failed";
                return JsonHelper.ToJson(existing, Formatting.None);
            }
            // Precedence is unknown, then partial, then failed, then "succeeded" when isError is
            // false or the payload has a boolean success of true. Anything else is "unknown", so a
            // payload with no success flag and no isError argument is not reported as succeeded.
            var summary = new JObject { ["_summary"] = true, ["outcome"] = unknown ? "unknown" : partial ? "partial" : failed ? "failed" : isError == false || token is JObject success && success["success"]?.Type == JTokenType.Boolean && success["success"].Value<bool>() ? "succeeded" : "unknown" };
            // Ids are scanned from the raw text, not the parsed token, so GUIDs in log lines
            // before or after the JSON value are collected too.
            var ids = ResultIds(result);
            if (ids.Count > 0) summary["ids"] = new JArray(ids);
            // Detail keeps at most 160 characters: a 500-character result becomes its first 160
            // characters plus "...", and empty or null input gets no detail field.
            if (!string.IsNullOrEmpty(result))
                summary["detail"] = result.Length <= 160 ? result : result.Substring(0, 160) + "...";
            return JsonHelper.ToJson(summary, Formatting.None);
        }

        /// <summary>
        /// HasFailure also calls this to judge text content blocks, whose "text" string may itself
        /// hold a JSON result.
        /// </summary>
        internal static bool ResultFailed(string result) => HasFailure(ParseResult(result));

        /// <summary>
        /// Returns GUID-shaped substrings in first-seen order without duplicates, capped at 40
        /// entries.
        /// </summary>
        internal static List<string> ResultIds(string result)
        {
            var ids = new List<string>();
            // The lookarounds reject matches inside longer hex runs, so a first group of nine hex
            // digits is not read as a GUID starting one character later; null input is scanned as
            // empty text.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                result ?? "", @"(?<![0-9a-fA-F])[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}(?![0-9a-fA-F])"))
            {
                // Comparison is ordinal and case-sensitive, so the same GUID written in upper and
                // lower case is kept twice.
                if (!ids.Contains(match.Value)) ids.Add(match.Value);
                if (ids.Count == 40) break; // bound summary size
            }
            return ids;
        }

        /// <summary>
        /// Looks for a JSON object or array that starts a line, after any leading whitespace, and
        /// parses from that point. Returns null for blank text or when no candidate parses.
        /// </summary>
        private static JToken ParseResult(string result)
        {
            if (string.IsNullOrWhiteSpace(result)) return null;
            int offset = 0;
            while (offset < result.Length)
            {
                while (offset < result.Length && char.IsWhiteSpace(result[offset])) offset++;
                // Only whitespace remains, so there is nothing left to try.
                if (offset == result.Length) break;
                if (result[offset] == '{' || result[offset] == '[')
                {
                    try
                    {
                        // Parsing reads from the brace to the end of the string, so earlier lines
                        // are ignored. For example, "Running...\n{\"success\":false}" yields the
                        // object on the second line.
                        using var reader = new JsonTextReader(new System.IO.StringReader(result.Substring(offset)));
                        return JsonSerializer.CreateDefault().Deserialize<JToken>(reader);
                    }
                    catch (JsonException) { }
                }
                // After a failed parse, or a line not starting with a brace, continue at the
                // character after the next newline. The whitespace skip also crosses newlines, so
                // runs of blank lines are passed in one step.
                int next = result.IndexOf('\n', offset);
                if (next < 0) break;
                offset = next + 1;
            }
            // Reached when no line begins with a parseable JSON value, including single-line text
            // that does not start with a brace.
            return null;
        }

        /// <summary>
        /// A marker anywhere in an array element or a nested result, steps or results field marks
        /// the whole result as failed.
        /// </summary>
        private static bool HasFailure(JToken token)
        {
            if (token is JArray array)
            {
                foreach (JToken item in array) if (HasFailure(item)) return true;
                return false;
            }
            if (!(token is JObject value)) return false;
            // A content block of type "text" is judged only by the JSON found inside its text; its
            // other keys are not checked.
            if (value["type"]?.ToString() == "text") return ResultFailed(value["text"]?.ToString());
            // success and is_error count only as real JSON booleans; a string "false" is ignored.
            if (value["success"]?.Type == JTokenType.Boolean && !value["success"].Value<bool>()) return true;
            if (value["is_error"]?.Type == JTokenType.Boolean && value["is_error"].Value<bool>()) return true;
            // All three outcome strings count as failure, so results with outcome partial or
            // unknown are never compacted by Compact.
            if (value["outcome"]?.ToString() == "failed" || value["outcome"]?.ToString() == "partial" || value["outcome"]?.ToString() == "unknown") return true;
            // steps_failed must be a JSON integer above zero; a float such as 1.0 or a string is
            // not counted.
            if (value["steps_failed"]?.Type == JTokenType.Integer && value["steps_failed"].Value<long>() > 0L) return true;
            var error = value["error"];
            // error counts unless it is absent, JSON null, boolean false, or blank text; so
            // error:true counts and error:"" does not.
            if (error != null && error.Type != JTokenType.Null && (error.Type != JTokenType.Boolean || error.Value<bool>()) &&
                    !string.IsNullOrWhiteSpace(error.ToString())) return true;
            // Recursion reaches nested envelopes such as {"result":{"steps":[{"success":false}]}},
            // which is reported as a failure.
            return HasFailure(value["result"]) || HasFailure(value["steps"]) || HasFailure(value["results"]);
        }

        // ==============================================================
        //  Compaction rules
        // ==============================================================

        /// <summary>Compact scene/object list — keep only
        /// id, type, name, layer. Remove nested material/userData.</summary>
        private static string CompactSceneInfo(string raw)
        {
            // This rule needs the "result" envelope: an unwrapped payload is returned unchanged,
            // whereas the other JSON rules fall back to the top level.
            var parsed = JObject.Parse(raw);
            // Result is wrapped: {"success":true,"result":{ ...actual data... }}
            var inner = parsed["result"] as JObject;
            if (inner == null) return raw;

            var objects = inner["objects"] as JArray;
            string units = inner["units"]?.ToString() ?? "mm";

            // A missing or empty objects list collapses to a one-line object with a zero count.
            if (objects == null || objects.Count == 0)
                return "{\"objects\":0,\"units\":\"" + units + "\"}";

            var lines = new List<string>();
            // Output is assembled as text lines with field values inserted as they are. The header
            // records the full count even when the list is capped.
            lines.Add($"{{\"count\":{objects.Count},\"units\":\"{units}\",\"objects\":[");
            // At most 30 entries are written. With 45 objects, 30 lines follow the header and then
            // a "// +15 more" line, making the output readable text rather than strict JSON.
            int shown = Math.Min(objects.Count, 30);
            for (int i = 0; i < shown; i++)
            {
                var obj = objects[i] as JObject;
                if (obj == null) continue;
                var id = TruncateId(obj["id"]?.ToString());
                var type = obj["type"]?.ToString() ?? "?";
                var name = obj["name"]?.ToString() ?? "";
                var layer = obj["layer"]?.ToString() ?? "";
                // The last shown entry gets no trailing comma.
                var comma = i < shown - 1 ? "," : "";
                // name is written only when non-empty; id, type and layer always appear, with "?"
                // for a missing id or type.
                if (!string.IsNullOrEmpty(name))
                    lines.Add($"  {{\"id\":\"{id}\",\"type\":\"{type}\",\"name\":\"{name}\",\"layer\":\"{layer}\"}}{comma}");
                else
                    lines.Add($"  {{\"id\":\"{id}\",\"type\":\"{type}\",\"layer\":\"{layer}\"}}{comma}");
            }
            if (objects.Count > 30)
                lines.Add($"  // +{objects.Count - 30} more");
            lines.Add("]}");
            return string.Join("\n", lines);
        }

        /// <summary>Compact single-object info — keep type, name, layer,
        /// bounding box dimensions, volume, area.  Strip verbose
        /// control-points arrays and nested material data.</summary>
        private static string CompactObjectInfo(string raw)
        {
            var parsed = JObject.Parse(raw);
            // Result envelope: {"success":true,"result":{ ...object data... }}
            var inner = parsed["result"] as JObject ?? parsed;
            // Only the whitelisted fields copied below reach the output; envelope fields such as
            // success are dropped.
            var compact = new JObject();

            CopyIfPresent(inner, compact, "id", truncateGuid: true);
            CopyIfPresent(inner, compact, "type");
            CopyIfPresent(inner, compact, "name");
            CopyIfPresent(inner, compact, "layer");
            CopyIfPresent(inner, compact, "isSolid");
            CopyIfPresent(inner, compact, "isValid");

            // Bounding box — keep just dimensions
            var bb = inner["boundingBox"] as JObject;
            if (bb != null)
            {
                var dims = bb["dimensions"] as JObject;
                // Supplied dimensions are copied as they are, without rounding.
                if (dims != null) compact["dimensions"] = dims;
                else
                {
                    var minPt = bb["min"] as JObject;
                    var maxPt = bb["max"] as JObject;
                    // Dimensions are derived only when both corners exist, from coordinates
                    // rounded first. For example, min x 1.24 and max x 10.06 round to 1.2 and
                    // 10.1, giving about 8.9; a missing coordinate counts as 0.
                    if (minPt != null && maxPt != null)
                    {
                        compact["dimensions"] = new JObject
                        {
                            ["x"] = Round1(maxPt["x"]) - Round1(minPt["x"]),
                            ["y"] = Round1(maxPt["y"]) - Round1(minPt["y"]),
                            ["z"] = Round1(maxPt["z"]) - Round1(minPt["z"])
                        };
                    }
                }
            }

            // Volume & area
            CopyIfPresent(inner, compact, "volume");
            // Volume and area keep full precision, and absent keys are left out.
            CopyIfPresent(inner, compact, "area");

            return JsonHelper.ToJson(compact, Formatting.None);
        }

        /// <summary>Compact brep topology — keep edge/face counts, edge
        /// indices and face index/normal.  Strip individual vertex coordinates.</summary>
        private static string CompactBrepTopology(string raw)
        {
            var parsed = JObject.Parse(raw);
            // Result envelope: {"success":true,"result":{ ...topology data... }}
            var inner = parsed["result"] as JObject ?? parsed;
            var compact = new JObject();

            CopyIfPresent(inner, compact, "id", truncateGuid: true);
            CopyIfPresent(inner, compact, "isSolid");

            var edges = inner["edges"] as JArray;
            var faces = inner["faces"] as JArray;
            if (edges != null)
            {
                // edge_indices is just 0 to count-1 by position; nothing from the edge entries
                // themselves is kept.
                compact["edgeCount"] = edges.Count;
                var edgeIndices = new JArray();
                for (int i = 0; i < edges.Count; i++)
                    edgeIndices.Add(i);
                compact["edge_indices"] = edgeIndices;
            }
            if (faces != null)
            {
                compact["faceCount"] = faces.Count;
                var faceSummary = new JArray();
                // Each object face keeps its own index value and its normal if present. Non-object
                // entries are skipped, and the faces field is omitted when none remain.
                foreach (var f in faces)
                {
                    var face = f as JObject;
                    if (face != null)
                    {
                        var summary = new JObject { ["index"] = face["index"] };
                        var normal = face["normal"];
                        if (normal != null) summary["normal"] = normal;
                        faceSummary.Add(summary);
                    }
                }
                if (faceSummary.Count > 0)
                    compact["faces"] = faceSummary;
            }

            return JsonHelper.ToJson(compact, Formatting.None);
        }

        /// <summary>Compact bounding box — keep min, max, dimensions only.
        /// Round to 1 decimal place.</summary>
        private static string CompactBoundingBox(string raw)
        {
            var parsed = JObject.Parse(raw);
            // Result envelope: {"success":true,"result":{ ...bbox data... }}
            var inner = parsed["result"] as JObject ?? parsed;
            var compact = new JObject();

            // Each part is kept only when it is an object, so a payload with none of them compacts
            // to {}.
            var min = inner["min"] as JObject;
            var max = inner["max"] as JObject;
            var dims = inner["dimensions"] as JObject;

            if (min != null)
                compact["min"] = new JObject { ["x"] = Round1(min["x"]), ["y"] = Round1(min["y"]), ["z"] = Round1(min["z"]) };
            if (max != null)
                compact["max"] = new JObject { ["x"] = Round1(max["x"]), ["y"] = Round1(max["y"]), ["z"] = Round1(max["z"]) };
            if (dims != null)
                compact["dimensions"] = new JObject { ["x"] = Round1(dims["x"]), ["y"] = Round1(dims["y"]), ["z"] = Round1(dims["z"]) };

            return JsonHelper.ToJson(compact, Formatting.None);
        }

        /// <summary>Compact filtered object list — same as scene info.</summary>
        private static string CompactFilterObjects(string raw)
        {
            // Shares the scene-info format, including the need for a "result" envelope.
            return CompactSceneInfo(raw);
        }

        /// <summary>Compact Python/C# script output — truncate to 500 chars.</summary>
        private static string CompactScriptOutput(string raw)
        {
            if (raw.Length <= 500) return raw;
            // Text that JObject.Parse rejects, including a top-level JSON array, falls to the
            // catch and is cut to its first 500 raw characters plus the same marker.
            try
            {
                var parsed = JObject.Parse(raw);
                // The text comes from "output" when that key exists, otherwise "result". A
                // non-string value is measured by its JSON text.
                var key = parsed["output"] != null ? "output" : "result";
                var output = parsed[key]?.ToString();
                if (output != null && output.Length > 500)
                {
                    // A 1200-character output becomes its first 500 characters followed by a line
                    // "[...truncated, 1200 chars total]"; other fields are kept.
                    parsed[key] = output.Substring(0, 500) + "\n[...truncated, " + output.Length + " chars total]";
                    return JsonHelper.ToJson(parsed, Formatting.None);
                }
                // When the chosen field is short, the whole result is returned even though it
                // exceeds 500 characters.
                return raw;
            }
            catch
            {
                // If not JSON, just truncate
                return raw.Substring(0, 500) + "\n[...truncated, " + raw.Length + " chars total]";
            }
        }

        /// <summary>Compact creation result — keep id, isSolid and a short message.</summary>
        private static string CompactCreationResult(string raw)
        {
            try
            {
                var parsed = JObject.Parse(raw);
                // Result may be double-wrapped: {"result":{"id":"..."}}
                var inner = parsed["result"] as JObject ?? parsed;
                // id is looked up in the inner object first, then at the top level.
                var id = inner["id"]?.ToString() ?? parsed["id"]?.ToString();
                if (id != null)
                {
                    var compact = new JObject { ["id"] = TruncateId(id) };
                    var isSolid = inner["isSolid"];
                    if (isSolid != null) compact["isSolid"] = isSolid;
                    var message = inner["message"]?.ToString();
                    // Messages longer than 40 characters are dropped entirely rather than
                    // shortened.
                    if (message != null && message.Length <= 40) compact["message"] = message;
                    return JsonHelper.ToJson(compact, Formatting.None);
                }
                // Without an id, the raw text is cut at 200 characters plus "..."; a 350-character
                // result keeps its first 200.
                return raw.Length > 200 ? raw.Substring(0, 200) + "..." : raw;
            }
            catch { return raw; }
        }

        /// <summary>Compact capture-viewport result — replace the text with
        /// a short summary.</summary>
        private static string CompactCaptureResult(string raw)
        {
            // Anything over 100 characters is replaced by a fixed message, so none of its content
            // is passed on.
            if (raw.Length <= 100) return raw;
            // Just return a short success message
            return "Viewport captured.";
        }

        // ==============================================================
        //  Helpers
        // ==============================================================

        /// <summary>Returns the id unchanged, or "?" when it is missing.</summary>
        private static string TruncateId(string guid)
        {
            // Missing or empty ids become "?", which is what the scene list shows for an entry
            // without an id.
            if (string.IsNullOrEmpty(guid)) return "?";
            return guid;
        }

        private static double Round1(JToken token)
        {
            // A missing token counts as 0. A value that cannot convert to double throws, which
            // Compact turns into returning the raw result.
            if (token == null) return 0;
            // Math.Round defaults to rounding halves to even, so 2.25 becomes 2.2 rather than 2.3.
            return Math.Round(token.Value<double>(), 1);
        }

        private static void CopyIfPresent(JObject source, JObject dest, string key, bool truncateGuid = false)
        {
            // source[key] is null only for an absent key; a key holding JSON null is copied as
            // null.
            var value = source[key];
            if (value == null) return;
            // The id conversion applies only to string values. Other values are deep-cloned so the
            // compact object never shares tokens with the parsed source.
            if (truncateGuid && value.Type == JTokenType.String)
                dest[key] = TruncateId(value.ToString());
            else
                dest[key] = value.DeepClone();
        }
    }
}
