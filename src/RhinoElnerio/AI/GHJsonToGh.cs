/*
 * Turns a generated definition into one create_grasshopper_definition_from_json request for
 * CommandHandler.Handle and reports what happened. Execute gives each non-null component a numeric
 * id starting at 1 and builds its addition from the type, nickname and value or script fields. It
 * then fills in whole-component values, maps wires through the same ids, and copies counts and
 * warnings from the tool's result into the trace. ToolResult and ComponentIds keep the tool's
 * answer and the id mapping for the quality checks that run after Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>The outcome of placing a generated definition on the Grasshopper canvas.</summary>
    public sealed class GHJsonToGhResult
    {
        /// <summary>
        /// Set true only when at least one component was added and the tool's contract_status is
        /// not "failed".
        /// </summary>
        public bool Success { get; set; }
        /// <summary>What was done, or why it failed, a short line each.</summary>
        public List<string> Trace { get; set; } = new List<string>();
    }

    /// <summary>
    /// Places a definition from the hosted GH endpoint (components / connections / values) on the canvas through
    /// the create_grasshopper_definition_from_json tool, and keeps that tool's result for the quality checks.
    /// Runs on Rhino's UI thread.
    /// </summary>
    public sealed class GHJsonToGh
    {
        private readonly GHDefinitionJson _definition;
        private readonly string _advice;

        public GHJsonToGh(GHDefinitionJson definition, string advice = null)
        {
            _definition = definition ?? throw new ArgumentNullException(nameof(definition));
            _advice = advice;
        }

        public GHDefinitionJson Definition => _definition;

        /// <summary>The tool's "result" object after Execute, or null.</summary>
        public JObject ToolResult { get; private set; }

        /// <summary>The definition component id (the JSON's "id") for each numeric id sent to the tool.</summary>
        public Dictionary<int, string> ComponentIds { get; } = new Dictionary<int, string>();

        public GHJsonToGhResult Execute()
        {
            var outcome = new GHJsonToGhResult();
            // A null component list counts as empty. An empty definition returns with Success
            // false and one trace line, without calling the tool.
            var components = _definition.Components ?? new List<GHComponentDef>();
            if (components.Count == 0)
            {
                outcome.Trace.Add("the definition has no components");
                return outcome;
            }

            var numericIds = new Dictionary<string, int>(StringComparer.Ordinal);
            var additions = new JArray();
            int nextId = 1;
            foreach (var comp in components)
            {
                if (comp == null) continue;
                // Ids follow list order and skip nulls: components [A, null, B] get A=1 and B=2.
                int id = nextId++;
                // A component without an Id still gets an addition, but no value or wire can name
                // it. With a duplicated Id the later component takes over the mapping, so values
                // and wires go to it.
                if (!string.IsNullOrEmpty(comp.Id)) numericIds[comp.Id] = id;
                ComponentIds[id] = comp.Id;
                // The nickname defaults to the definition id; a "nickname" special value replaces
                // it below.
                var add = new JObject { ["id"] = id, ["name"] = comp.Type, ["nickname"] = comp.Id };
                var special = comp.SpecialValues;
                if (special != null && special.Count > 0)
                {
                    special.TryGetValue("min", out var sMin);
                    special.TryGetValue("max", out var sMax);
                    special.TryGetValue("value", out var sVal);
                    if (special.TryGetValue("nickname", out var nn) && nn != null) add["nickname"] = nn.ToString();
                    // When min, max and value are all given, the value is sent as a range. For
                    // example, min 0, value 5, max 10 and decimal_places 2 give "0..5..10:2".
                    // Otherwise the first of value, text and slider_value that is present is used.
                    if (sMin != null && sMax != null && sVal != null)
                    {
                        var range = $"{sMin}..{sVal}..{sMax}";
                        if (special.TryGetValue("decimal_places", out var dec) && dec != null) range += ":" + dec;
                        add["value"] = range;
                    }
                    else if (sVal != null) add["value"] = sVal.ToString();
                    else if (special.TryGetValue("text", out var text) && text != null) add["value"] = text.ToString();
                    else if (special.TryGetValue("slider_value", out var sv) && sv != null) add["value"] = sv.ToString();
                    if (special.TryGetValue("code", out var code) && code != null) add["code"] = code.ToString();
                    if (special.TryGetValue("script_inputs", out var sin) && sin != null) add["script_inputs"] = JToken.FromObject(sin);
                    if (special.TryGetValue("script_outputs", out var sout) && sout != null) add["script_outputs"] = JToken.FromObject(sout);
                }
                // The component's own Code, ScriptInputs and ScriptOutputs are applied after the
                // special values, so they override same-named entries taken from them.
                if (!string.IsNullOrWhiteSpace(comp.Code)) add["code"] = comp.Code;
                if (comp.ScriptInputs != null && comp.ScriptInputs.Count > 0) add["script_inputs"] = JToken.FromObject(comp.ScriptInputs);
                if (comp.ScriptOutputs != null && comp.ScriptOutputs.Count > 0) add["script_outputs"] = JToken.FromObject(comp.ScriptOutputs);
                additions.Add(add);
            }

            // A value given for a component as a whole (a slider, panel or number) becomes its value.
            foreach (var v in _definition.Values ?? new List<GHValueDef>())
            {
                // Values for unknown component ids are skipped. An Input other than empty or
                // "value" (compared ignoring case) addresses a single input and is not used here.
                if (v?.Component == null || v.Value == null || !numericIds.TryGetValue(v.Component, out var vid)) continue;
                if (!string.IsNullOrEmpty(v.Input) && !string.Equals(v.Input, "value", StringComparison.OrdinalIgnoreCase)) continue;
                var target = additions.OfType<JObject>().FirstOrDefault(a => (int)a["id"] == vid);
                // A value already set from special values wins. Of several matching entries, only
                // the first fills an empty value.
                if (target != null && target["value"] == null) target["value"] = v.Value.ToString();
            }

            var connections = new JArray();
            foreach (var conn in _definition.Connections ?? new List<GHConnectionDef>())
            {
                if (conn == null) continue;
                // A wire with an unknown end is dropped with a trace line; this alone does not
                // make Success false.
                if (conn.From == null || conn.To == null ||
                    !numericIds.TryGetValue(conn.From, out var fromId) || !numericIds.TryGetValue(conn.To, out var toId))
                {
                    outcome.Trace.Add($"skipped a wire to an unknown component ({conn.From} -> {conn.To})");
                    continue;
                }
                connections.Add(new JObject
                {
                    ["from"] = new JObject { ["id"] = fromId, ["param"] = conn.FromOutput ?? "" },
                    ["to"] = new JObject { ["id"] = toId, ["param"] = conn.ToInput ?? "" },
                });
            }

            var request = new JObject
            {
                ["command"] = "create_grasshopper_definition_from_json",
                ["params"] = new JObject
                {
                    ["additions"] = additions,
                    ["connections"] = connections,
                    ["advice"] = _advice ?? "AI-generated definition",
                },
            };

            JObject response;
            try
            {
                // Any exception from the handler or from parsing its reply ends Execute with a
                // trace line, and ToolResult is not assigned.
                response = JObject.Parse(CommandHandler.Handle(request.ToString(), "direct", false));
            }
            catch (Exception ex)
            {
                outcome.Trace.Add("could not place the definition: " + ex.Message);
                return outcome;
            }

            ToolResult = response["result"] as JObject;
            // ToolResult is assigned before this check, so a reply that reports failure but
            // carries a result object still exposes it. Success needs "success" to be a JSON true.
            // The trace takes the error, else the message, else a fallback line.
            if (response["success"]?.Type != JTokenType.Boolean || !(bool)response["success"] || ToolResult == null)
            {
                outcome.Trace.Add(response["error"]?.ToString() ?? response["message"]?.ToString() ?? "the definition could not be placed");
                return outcome;
            }

            // Counts missing from the result read as 0.
            int added = ToolResult["components_added"]?.Value<int?>() ?? 0;
            int wires = ToolResult["wires_added"]?.Value<int?>() ?? 0;
            int wiresFailed = ToolResult["wires_failed"]?.Value<int?>() ?? 0;
            var status = ToolResult["contract_status"]?.ToString();
            // The suffix follows the count: 1 gives "1 component" and 2 gives "2 components".
            outcome.Trace.Add($"{added} component{(added == 1 ? "" : "s")}");
            outcome.Trace.Add($"{wires} wire{(wires == 1 ? "" : "s")}");
            if (wiresFailed > 0) outcome.Trace.Add($"{wiresFailed} wire{(wiresFailed == 1 ? "" : "s")} failed");
            if (ToolResult["warnings"] is JArray warnings)
                outcome.Trace.AddRange(warnings.Select(w => w.ToString()).Where(w => !string.IsNullOrWhiteSpace(w)).Take(5));
            // Failed wires alone do not fail the result: 3 components added, 1 wire failed and
            // status "ok" still give Success true.
            outcome.Success = added > 0 && status != "failed";
            return outcome;
        }
    }
}
