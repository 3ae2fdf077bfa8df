/*
 * Grasshopper automation commands for an AI assistant: reading a definition's output values,
 * writing inputs by nickname, listing and baking its objects, and searching the installed
 * component catalog. Each command takes a JObject of parameters, resolves the definition through
 * GetGHDefinition and returns an anonymous object or JObject as its result. One rule runs through
 * several methods: a free-standing param with no recipients that is not a slider or toggle counts
 * as an output sink. GetGHConnectionExamples fills the shared _ghConnectionExamples cache on its
 * first call and returns that same dictionary on every later call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.FileIO;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace RhinoElnerio
{
    /// <summary>
    /// Handler for all Elnerio commands coming from the AI assistant
    /// </summary>
    public static partial class CommandHandler
    {
        // ─── Grasshopper automation helpers ─────────────────────────────────────

        /// <summary>
        /// Return all GH components in a definition with their current output values,
        /// so the AI can read geometry or data without importing files.
        /// </summary>
        private static object GetGrasshopperOutputs(JObject p)
        {
            string defId = Require(p, "definition_id").ToString();
            GH_Document doc = GetGHDefinition(defId);
            List<object> outputs = CollectGHOutputs(doc);

            // Sink params without volatile data are reported separately, so empty
            // outputs of an unsolved definition are not mistaken for real results.
            var emptySinks = new List<string>();
            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                // Components are not IGH_Param, so only free-standing params on the canvas can be
                // sinks; the tests here match those in CollectGHOutputs.
                if (!(obj is IGH_Param sink)) continue;
                if (sink.Recipients.Count > 0) continue;
                if (obj is GH_NumberSlider || obj is GH_BooleanToggle) continue;
                var dat = sink.VolatileData;
                // A sink with data shows up in outputs through CollectGHOutputs, and a sink
                // without data is named here, so the two lists never share a sink.
                if (dat == null || dat.IsEmpty) emptySinks.Add(obj.NickName);
            }

            // stale_sinks is set to null rather than an empty list when every sink holds data.
            return new { definition_id = defId, outputs = outputs, stale_sinks = emptySinks.Count > 0 ? emptySinks : null };
        }

        /// <summary>
        /// Write a value to a Grasshopper component/slider/param by its NickName,
        /// then optionally run the solver to recompute.
        /// </summary>
        private static object SetGrasshopperInput(JObject p)
        {
            string defId = Require(p, "definition_id").ToString();
            string componentName = Require(p, "component_name").ToString();
            JToken value = Require(p, "value");
            // run_after defaults to false when the key is missing.
            bool runAfter = p["run_after"]?.Value<bool>() ?? false;

            GH_Document doc = GetGHDefinition(defId);

            string clipWarning = null;
            // clipWarning stays null unless a Number Slider value had to be clamped to its range.
            SetGHComponentValue(doc, componentName, value, out clipWarning);

            if (runAfter)
            {
                SolveGHWithQuality(doc);
            }
            else
            {
                // Even without a solve, capture quality so edits that produce
                // clipped values are visible immediately.
                CaptureGHQuality(doc, "input_edit", null, false);
            }

            return new
            {
                definition_id = defId,
                component_name = componentName,
                solved = runAfter,
                clip_warning = clipWarning
            };
        }

        /// <summary>
        /// List all components in a Grasshopper definition by type/category.
        /// </summary>
        private static object ListGrasshopperComponents(JObject p)
        {
            string defId = Require(p, "definition_id").ToString();
            // The filter is compared case-insensitively with CategorizeGHComponent's result
            // ("input", "output" or "component"); null lists everything, and any other word gives
            // an empty list.
            string compType = p["component_type"]?.ToString(); // e.g. "input", "output", "component"
            GH_Document doc = GetGHDefinition(defId);

            var components = new List<object>();
            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                string objType = CategorizeGHComponent(obj);
                if (compType != null && !objType.Equals(compType, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The guid field holds the object's CLR type name, such as GH_NumberSlider, and
                // not an instance GUID.
                components.Add(new
                {
                    nickname = obj.NickName,
                    name = obj.Name,
                    guid = obj.GetType().Name,
                    category = objType
                });
            }
            return new { definition_id = defId, components = components, count = components.Count };
        }

        /// <summary>
        /// Bake specific Grasshopper components' geometry into the active Rhino document.
        /// Uses IGH_BakeAwareObject to put geometry on a named layer.
        /// </summary>
        private static object BakeGrasshopperObjects(JObject p)
        {
            string defId = Require(p, "definition_id").ToString();
            // A missing or empty component_names array means every object in the definition is a
            // candidate.
            string[] componentNames = p["component_names"]?.Select(t => t.ToString()).ToArray();
            string layerName = p["layer"]?.ToString();

            GH_Document doc = GetGHDefinition(defId);
            RhinoDoc rhinoDoc = Doc;

            var attr = new ObjectAttributes();
            if (!string.IsNullOrEmpty(layerName))
            {
                // FindName yields null for an unknown layer, which maps to -1 and makes a new
                // black layer; with no layer given, attr keeps its default layer.
                int layerIndex = rhinoDoc.Layers.FindName(layerName)?.Index ?? -1;
                if (layerIndex < 0)
                    layerIndex = rhinoDoc.Layers.Add(layerName, System.Drawing.Color.Black);
                attr.LayerIndex = layerIndex;
            }

            var bakedIds = new List<string>();
            var notBaked = new List<string>();

            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                // Nicknames are matched case-insensitively against the requested names.
                if (componentNames != null && componentNames.Length > 0
                    && !componentNames.Contains(obj.NickName, StringComparer.OrdinalIgnoreCase))
                    continue;

                // With no name filter, objects that cannot bake are passed over silently; with a
                // filter, each one is reported in skipped.
                if (obj is IGH_BakeAwareObject bakeable && bakeable.IsBakeCapable)
                {
                    var ids = new List<System.Guid>();
                    // BakeGeometry appends the ids of the new Rhino objects to ids, so an empty
                    // list means the object baked nothing.
                    bakeable.BakeGeometry(rhinoDoc, attr, ids);
                    if (ids.Count == 0)
                        notBaked.Add($"{obj.NickName}: produced no geometry");
                    else
                        bakedIds.AddRange(ids.Select(g => g.ToString()));
                }
                else if (componentNames != null && componentNames.Length > 0)
                    notBaked.Add($"{obj.NickName}: not bake-capable");
            }

            // The views are redrawn once, after every object has been baked.
            rhinoDoc.Views.Redraw();
            return new
            {
                definition_id = defId,
                baked_ids = bakedIds,
                baked_count = bakedIds.Count,
                skipped = notBaked.Count > 0 ? notBaked : null
            };
        }

        /// <summary>Set a Grasshopper component value by nickname (no solve).</summary>
        private static void SetGHComponentValue(GH_Document doc, string nickname, JToken value)
        {
            // Same as the overload below, with the clamp warning thrown away.
            string _w; SetGHComponentValue(doc, nickname, value, out _w);
        }

        /// <summary>Set a value; emit a rich clip_warning when a NumberSlider value had to be
        /// clamped against its domain.</summary>
        private static void SetGHComponentValue(GH_Document doc, string nickname, JToken value, out string clipWarning)
        {
            clipWarning = null;
            // Only the first object whose nickname matches case-insensitively is changed; the
            // return after each branch ends the search.
            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                if (obj.NickName == null || !obj.NickName.Equals(nickname, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (obj is GH_NumberSlider slider)
                {
                    // The JSON value is read as a double and turned into decimal to match the
                    // slider's bounds; a value that is not numeric makes Value<double> throw.
                    decimal v = (decimal)value.Value<double>();
                    decimal min = slider.Slider.Minimum;
                    decimal max = slider.Slider.Maximum;
                    if (v < min || v > max)
                    {
                        // Example: for a slider on [0..10], a request of 12 sets 10 and a request
                        // of -3 sets 0, and either way the warning is filled in before returning.
                        decimal clamped = v < min ? min : max;
                        clipWarning = $"Requested {v} outside slider range [{min}..{max}] — clamped to {clamped}. " +
                                      $"Expand slider range via add_gh_components/connect recreation if a larger range is needed.";
                        slider.SetSliderValue(clamped);
                        return;
                    }
                    slider.SetSliderValue(v);
                }
                else if (obj is GH_Panel panel)
                {
                    // The panel gets the token's text; nothing is parsed or checked.
                    panel.UserText = value.ToString();
                }
                else if (obj is GH_BooleanToggle toggle)
                {
                    toggle.Value = value.Value<bool>();
                }
                else if (obj is IGH_Param param)
                {
                    // Existing data is cleared first, so a value of an unsupported type still
                    // leaves the param empty before the exception is thrown.
                    param.ClearData();
                    if (value.Type == JTokenType.Float || value.Type == JTokenType.Integer)
                        param.AddVolatileData(new GH_Path(0), 0, new GH_Number(value.Value<double>()));
                    else if (value.Type == JTokenType.String)
                        param.AddVolatileData(new GH_Path(0), 0, new GH_String(value.ToString()));
                    else if (value.Type == JTokenType.Boolean)
                        param.AddVolatileData(new GH_Path(0), 0, new GH_Boolean(value.Value<bool>()));
                    else if (value.Type == JTokenType.Array && value.Count() == 3)
                    {
                        var pt = new Point3d(value[0].Value<double>(), value[1].Value<double>(), value[2].Value<double>());
                        param.AddVolatileData(new GH_Path(0), 0, new GH_Point(pt));
                    }
                    else
                        throw new ArgumentException($"Cannot set value on component '{nickname}' (type: {obj.GetType().Name}).");
                }
                else
                {
                    throw new ArgumentException($"Cannot set value on component '{nickname}' (type: {obj.GetType().Name}).");
                }
                return;
            }
            // Reached only when no object carries the nickname.
            throw new ArgumentException($"Component with nickname '{nickname}' not found.");
        }

        /// <summary>Collect current output values from output-side GH params.</summary>
        private static List<object> CollectGHOutputs(GH_Document doc)
        {
            var outputs = new List<object>();
            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                if (!(obj is IGH_Param param)) continue;
                // Output params have no recipients
                if (param.Recipients.Count > 0) continue;
                if (obj is GH_NumberSlider || obj is GH_BooleanToggle) continue; // inputs

                var data = param.VolatileData;
                // Sinks with no data are skipped here; GetGrasshopperOutputs reports them as
                // stale_sinks.
                if (data == null || data.IsEmpty) continue;

                var values = new List<object>();
                // Branches are flattened in path order into one list, so the tree structure is
                // lost: branch {0} holding two items and branch {1} holding one give values of
                // length 3.
                foreach (GH_Path path in data.Paths)
                {
                    foreach (object item in data.get_Branch(path))
                        values.Add(ExtractGHValue(item));
                }
                outputs.Add(new
                {
                    nickname = obj.NickName,
                    name = obj.Name,
                    type = obj.GetType().Name,
                    values = values,
                    value_count = values.Count
                });
            }
            return outputs;
        }

        /// <summary>Extract a readable C# value from a GH_Goo item.</summary>
        private static object ExtractGHValue(object item)
        {
            switch (item)
            {
                // Plain number, integer, string and boolean goo return their wrapped value.
                case GH_Number n: return n.Value;
                case GH_Integer i: return i.Value;
                case GH_String s: return s.Value;
                case GH_Boolean b: return b.Value;
                // Points and vectors become [x, y, z] arrays of doubles.
                case GH_Point pt: return new[] { pt.Value.X, pt.Value.Y, pt.Value.Z };
                case GH_Vector v: return new[] { v.Value.X, v.Value.Y, v.Value.Z };
                default:
                    // Any other goo falls back to its ToString text, and a null item gives the
                    // string "null".
                    string str = item?.ToString();
                    return str ?? "null";
            }
        }

        /// <summary>Categorize a GH document object for listing.</summary>
        private static string CategorizeGHComponent(IGH_DocumentObject obj)
        {
            // GH_Panel is itself a param, so these type checks have to come before the recipient
            // tests below.
            if (obj is GH_NumberSlider) return "input";
            if (obj is GH_Panel) return "input";
            if (obj is GH_BooleanToggle) return "input";
            if (obj is IGH_Param param)
            {
                // A param fed by nothing that feeds something counts as an input.
                if (param.Sources.Count == 0 && param.Recipients.Count > 0)
                    return "input";
                // A param with no recipients is an output whatever its sources, so an isolated
                // param with neither sources nor recipients also lands here.
                if (param.Recipients.Count == 0)
                    return "output";
            }
            // Anything else, including a param with both sources and recipients, is a "component".
            return "component";
        }

        /// <summary>Load GH component name aliases from Resources/gh_component_aliases.json + built-in defaults.</summary>
        private static Dictionary<string, string> LoadGHAliases()
        {
            // Keys are compared case-insensitively, so "slider" and "SLIDER" both map to "Number
            // Slider".
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Built-in defaults (common misnames)
                { "Extrusion", "Extrude" },
                { "Text Panel", "Panel" },
                { "Number", "Number Slider" },
                { "Slider", "Number Slider" },
                { "Boolean", "Boolean Toggle" },
                { "Toggle", "Boolean Toggle" },
                { "Point XYZ", "Construct Point" },
                { "Point", "Construct Point" },
                { "Vector XYZ", "Construct Vector" },
                { "Vector", "Construct Vector" },
                { "Sweep", "Sweep1" },
                { "Boolean Union", "Solid Union" },
                { "Boolean Difference", "Solid Difference" },
                { "Boolean Intersection", "Solid Intersection" },
                { "Cap", "Cap Holes" },
                { "Fillet", "Fillet Edge" },
                { "Circle", "Circle CNR" },
                { "Multiply", "Multiplication" },
                { "Divide", "Division" },
                { "Add", "Addition" },
                { "Subtract", "Subtraction" },
                { "Domain", "Construct Domain" },
                { "Plane", "Construct Plane" },
                { "Deconstruct", "Deconstruct Point" },
                { "Remap", "Remap Numbers" },
                { "Graph", "Graph Mapper" }
            };

            // Merge with external JSON if present
            try
            {
                string pluginDir = Path.GetDirectoryName(typeof(CommandHandler).Assembly.Location);
                string jsonPath = Path.Combine(pluginDir, "Resources", "gh_component_aliases.json");
                if (File.Exists(jsonPath))
                {
                    // Entries from the JSON file overwrite built-in entries with the same key and
                    // add new ones.
                    var external = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(jsonPath));
                    if (external != null)
                    {
                        foreach (var kv in external) aliases[kv.Key] = kv.Value;
                    }
                }
            }
            catch { /* best-effort */ }

            return aliases;
        }

        /// <summary>Check if Grasshopper is open (does NOT require it). Returns {open: bool}.</summary>
        private static object IsGrasshopperOpen(JObject p)
        {
            // ActiveCanvas is read through reflection; if the property is not found, GetProperty
            // returns null and the result is false.
            bool open = typeof(Grasshopper.Instances).GetProperty("ActiveCanvas")?.GetValue(null) != null;
            return new { open };
        }

        /// <summary>Ensure Grasshopper is loaded; throw a clear error if not. No auto-open.</summary>
        private static void EnsureGrasshopperLoaded()
        {
            // The same reflection test as IsGrasshopperOpen, here turned into an exception.
            bool gh = typeof(Grasshopper.Instances).GetProperty("ActiveCanvas")?.GetValue(null) != null;
            if (!gh)
                throw new InvalidOperationException(
                    "Grasshopper is not open. Type 'Grasshopper' in Rhino's command line to open it, then try again.");
        }

        /// <summary>Build a cache of known-good connection examples from gh_patterns/ JSON files.
        /// The map is keyed by component name: each value lists the component's role + all
        /// connections it participates in (from another component's output, or to another's input).</summary>
        private static Dictionary<string, List<object>> GetGHConnectionExamples()
        {
            // After the first call the cached dictionary is returned unchanged, so pattern files
            // added or edited later are not seen.
            if (_ghConnectionExamples != null) return _ghConnectionExamples;

            _ghConnectionExamples = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string patternsDir = Path.Combine(pluginDir, "Resources", "gh_patterns");
            // Fallback: search the source tree alongside the executable
            if (!Directory.Exists(patternsDir))
                patternsDir = Path.Combine(pluginDir, "..", "..", "..", "plugin", "RhinoMCP", "Resources", "gh_patterns");
            // With no patterns folder, an empty dictionary is cached and returned.
            if (!Directory.Exists(patternsDir)) return _ghConnectionExamples;

            foreach (var file in Directory.GetFiles(patternsDir, "*.json"))
            {
                try
                {
                    var pattern = JObject.Parse(File.ReadAllText(file));
                    // The pattern name falls back to the file name without its extension.
                    string patternName = pattern["name"]?.ToString() ?? Path.GetFileNameWithoutExtension(file);
                    // Build nickname→name lookup from pattern
                    var nicknameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var conns = pattern["connections"] as JArray;
                    var comps = pattern["components"] as JArray;
                    if (comps != null)
                        foreach (var c in comps)
                        {
                            string nick = c["nickname"]?.ToString();
                            string name = c["name"]?.ToString();
                            if (!string.IsNullOrEmpty(nick) && !string.IsNullOrEmpty(name))
                                nicknameMap[nick] = name;
                        }
                    // A pattern without connections contributes nothing.
                    if (conns == null) continue;
                    foreach (var conn in conns)
                    {
                        string from = conn["from"]?.ToString();
                        string fromParam = conn["from_param"]?.ToString();
                        string toNick = conn["to"]?.ToString();
                        string toParam = conn["to_param"]?.ToString();
                        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(toNick)) continue;

                        // Nicknames not listed among the pattern's components are used as
                        // component names unchanged.
                        string soName = nicknameMap.ContainsKey(from) ? nicknameMap[from] : from;
                        string tgtName = nicknameMap.ContainsKey(toNick) ? nicknameMap[toNick] : toNick;

                        if (!_ghConnectionExamples.ContainsKey(soName))
                            _ghConnectionExamples[soName] = new List<object>();
                        // Each connection is recorded twice, under its source and under its
                        // target: a link from nickname "s" (Number Slider) to "ext" (Extrude)
                        // gives an output entry under Number Slider naming Extrude and an input
                        // entry under Extrude naming Number Slider.
                        _ghConnectionExamples[soName].Add(new { role = "output", from_param = fromParam, to_component = tgtName, to_param = toParam, pattern = patternName });

                        if (!_ghConnectionExamples.ContainsKey(tgtName))
                            _ghConnectionExamples[tgtName] = new List<object>();
                        _ghConnectionExamples[tgtName].Add(new { role = "input", from_component = soName, from_param = fromParam, to_param = toParam, pattern = patternName });
                    }
                }
                catch { }
            }
            return _ghConnectionExamples;
        }

        // ─── Grasshopper component catalog (agent self-discovery) ──────────────

        /// <summary>Search installed Grasshopper components by keyword and/or category, with I/O details.</summary>
        private static object ListAvailableGHComponents(JObject p)
        {
            EnsureGrasshopperLoaded();
            var category = p["category"]?.ToString();
            var search = p["search"]?.ToString();
            int limit = p["limit"]?.Value<int>() ?? 50;
            // The limit is clamped to 1..100: 0 becomes 1, 500 becomes 100, and a missing limit
            // gives 50.
            limit = Math.Max(1, Math.Min(100, limit));
            bool includeDetails = p["include_details"]?.Value<bool>() ?? true;

            // Resolve aliases: if the agent types "Extrusion", find "Extrude"
            if (!string.IsNullOrEmpty(search) && _ghAliases.TryGetValue(search, out string resolved))
                search = resolved;

            var allProxies = Instances.ComponentServer.ObjectProxies.ToArray();
            // The key joins each proxy's guid, assembly name, obsolete and exposure flags and
            // description fields, and is passed to GhCatalogSearch.Snapshot with a factory
            // returning the current proxies.
            var snapshotKey = string.Join("|", allProxies
                .Select(proxy => proxy.Guid.ToString() + ":" + (proxy.Type?.Assembly?.FullName ?? "") +
                                 ":" + proxy.Obsolete + ":" + proxy.Exposure + ":" + (proxy.Desc?.Name ?? "") +
                                 ":" + (proxy.Desc?.NickName ?? "") + ":" + (proxy.Desc?.Description ?? "") +
                                 ":" + (proxy.Desc?.Category ?? "") + ":" + (proxy.Desc?.SubCategory ?? "")));
            var filtered = GhCatalogSearch.Snapshot(snapshotKey, () => allProxies)
                // Keep visible search-panel components only; hidden components stay out.
                .Where(proxy => !proxy.Obsolete && proxy.Exposure != GH_Exposure.hidden && proxy.Desc != null)
                .Where(proxy => string.IsNullOrEmpty(category) ||
                                string.Equals(proxy.Desc.Category, category, StringComparison.OrdinalIgnoreCase))
                .Select(proxy =>
                {
                    var desc = proxy.Desc;
                    int rank = GhCatalogSearch.Score(
                        search,
                        desc.Name,
                        desc.NickName,
                        desc.Description,
                        desc.Category,
                        desc.SubCategory);
                    return new { Proxy = proxy, Rank = rank };
                })
                .Where(hit => hit.Rank >= 0)
                // Rank before capping, so a sea of operator categories can't crowd out
                // the Special / Params primitives the agent actually needs.
                .OrderBy(hit => hit.Rank)
                .ThenBy(hit => hit.Proxy.Desc.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(hit => hit.Proxy.Guid)
                .Take(limit)
                .ToArray();

            var results = new List<object>();
            foreach (var hit in filtered)
            {
                var proxy = hit.Proxy;
                var desc = proxy.Desc;
                var entry = JObject.FromObject(new
                {
                    name = desc.Name,
                    nickname = desc.NickName,
                    category = desc.Category,
                    sub_category = desc.SubCategory,
                    description = desc.Description,
                    guid = proxy.Guid.ToString(),
                });

                // Optionally instantiate to get actual inputs/outputs
                if (includeDetails)
                {
                    try
                    {
                        // A temporary instance is created only to read its port lists.
                        var instance = proxy.CreateInstance();
                        var inputs = (instance as IGH_Component)?.Params.Input.ToArray() ?? new IGH_Param[0];
                        // A component gives its own output params; a bare param is listed as its
                        // own single output with no inputs; anything else gives empty lists.
                        var outputs = (instance as IGH_Component)?.Params.Output.ToArray()
                                   ?? ((instance as IGH_Param) != null ? new[] { (IGH_Param)instance } : new IGH_Param[0]);

                        entry["inputs"] = new JArray(inputs.Select(port => port.Name));
                        entry["outputs"] = new JArray(outputs.Select(port => port.Name));
                        entry["input_details"] = JArray.FromObject(inputs.Select((port, index) => DescribeGHPort(port, index)));
                        entry["output_details"] = JArray.FromObject(outputs.Select((port, index) => DescribeGHPort(port, index)));
                        entry["details_available"] = true;
                    }
                    catch
                    {
                        // On any instantiation error the entry is still returned, without port
                        // lists and flagged with this code.
                        entry["details_available"] = false;
                        entry["details_error_code"] = "COMPONENT_INSTANTIATION_FAILED";
                    }
                }

                var conExamples = GetGHConnectionExamples();
                // Wiring examples are looked up by the component's full name, as keyed in
                // GetGHConnectionExamples.
                if (conExamples.TryGetValue(desc.Name, out var entryConns))
                    entry["common_connections"] = JArray.FromObject(entryConns);

                results.Add(entry);
            }

            return new { components = results, count = results.Count };
        }

        /// <summary>Describe a GH input/output port with deterministic indexes for agent wiring.</summary>
        private static object DescribeGHPort(IGH_Param port, int index)
        {
            // index is the port's position in the component's Input or Output list, and guid is
            // the InstanceGuid of the temporary instance's port.
            return new
            {
                index = index,
                name = port.Name,
                nickname = port.NickName,
                type = port.TypeName,
                access = port.Access.ToString(),
                optional = port.Optional,
                guid = port.InstanceGuid.ToString()
            };
        }
    }
}
