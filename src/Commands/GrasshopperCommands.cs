/*
 * Applies, removes and reports wiring between objects of a Grasshopper definition, and sets up
 * script components. ApplyGHWires resolves each requested connection with ResolveConnectionEnd,
 * checks the planned edges for cycles against a snapshot from CollectGHGraph, then connects them
 * in order through WireBatchReplacement, stopping at the first failure and undoing new edges that
 * have become cyclic. DisconnectGHComponents and RemoveGHComponents change the document and then
 * call SolveGHWithQuality and LayoutAndZoom. GetGHDefinitionState reads every object without
 * changing wiring. ConfigureScriptComponent uses reflection to set script code and registers typed
 * ports built by CreateTypedParam and SetParamAccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ===================== GH: WIRE =====================

        private static List<JObject> ApplyGHWires(GH_Document doc, List<GHConnection> connections,
            Dictionary<int, IGH_DocumentObject> idMap,
            Dictionary<string, IGH_DocumentObject> nickMap,
            bool replace,
            List<string> warnings)
        {
            // results gets exactly one entry per requested connection, in request order, so
            // results[i] always matches connections[i]; wires holds only the connections that
            // resolved, each carrying its original index.
            var results = new List<JObject>();
            var wires = new List<PlannedGHWire>();

            for (int i = 0; i < connections.Count; i++)
            {
                // The entry is created with ok=false and added before validation, so a connection
                // that throws still gets a result at its own index.
                var wire = new JObject { ["index"] = i, ["ok"] = false };
                results.Add(wire);
                try
                {
                    var conn = connections[i];
                    // A null element in the list is caught here by the null-conditional check and
                    // reported as INVALID_CONNECTION rather than throwing a
                    // NullReferenceException.
                    if (conn?.From == null || conn.To == null) throw new ArgumentException("Both endpoints are required.");
                    var src = ResolveConnectionEnd(conn.From, idMap, nickMap);
                    var dst = ResolveConnectionEnd(conn.To, idMap, nickMap);
                    if (src == null || dst == null) throw new ArgumentException("Component endpoint not found. Use an ID or unique nickname.");
                    var srcParam = ResolveOutputParam(src, conn.From.Param);
                    var dstParam = ResolveInputParam(dst, conn.To.Param);
                    if (srcParam == null || dstParam == null) throw new ArgumentException("Port not found. Inspect component ports before repair.");
                    wire["source_id"] = src.InstanceGuid.ToString();
                    wire["target_id"] = dst.InstanceGuid.ToString();
                    // The reported port index falls back to 0 when the endpoint is not an
                    // IGH_Component, such as a standalone parameter object.
                    wire["source_port"] = JToken.FromObject(DescribeGHPort(srcParam, (src as IGH_Component)?.Params.Output.IndexOf(srcParam) ?? 0));
                    wire["target_port"] = JToken.FromObject(DescribeGHPort(dstParam, (dst as IGH_Component)?.Params.Input.IndexOf(dstParam) ?? 0));
                    wires.Add(new PlannedGHWire { Index = i, From = src, To = dst, Source = srcParam, Target = dstParam });
                }
                catch (Exception ex) { wire["error_code"] = "INVALID_CONNECTION"; wire["error"] = ex.Message; warnings.Add($"Wire {i}: {ex.Message}"); }
            }

            // The snapshot is taken before any wire is applied, and the recovery path later uses
            // it to tell edges this call added from edges that were already there.
            var existing = CollectGHGraph(doc);
            // Planned edges use the same three keys that CollectGHGraph produces (source object,
            // target object, target input parameter), so planned and existing edges can be
            // compared field by field.
            var planned = wires.Select(w => new GhWireGraph.Edge { Index = w.Index, From = w.From.InstanceGuid.ToString(), To = w.To.InstanceGuid.ToString(), Input = w.Target.InstanceGuid.ToString() }).ToArray();
            // cyclic is checked by wire index below, so the result of Rejected is used as the set
            // of planned indices to refuse; the replace flag is passed through.
            var cyclic = GhWireGraph.Rejected(existing, planned, replace);
            // The batch receives the replace flag; its Connect return value becomes the added or
            // already_connected status.
            var batch = new WireBatchReplacement<IGH_Param>(replace);

            foreach (var wire in wires)
            {
                // The lookup uses wire.Index, not the loop position, because wires skips failed
                // entries: if connection 1 failed to resolve, wires holds indices 0 and 2, and the
                // second wire writes into results[2].
                var json = results[wire.Index];
                if (cyclic.Contains(wire.Index))
                {
                    json["error_code"] = "CYCLIC_CONNECTION"; json["error"] = "Wire would introduce a cycle in the proposed graph."; warnings.Add($"Wire {wire.Index}: cycle rejected.");
                }
                else
                {
                    try
                    {
                        // Connect is given callbacks to read the target's current sources, clear
                        // them and add one source, so whether existing sources are kept is left to
                        // the batch and the replace flag.
                        bool added = batch.Connect(wire.Target.InstanceGuid, wire.Source,
                            () => wire.Target.Sources.ToArray(),
                            wire.Target.RemoveAllSources,
                            item =>
                            {
                                wire.Target.AddSource(item);
                                // A source that AddSource did not keep is turned into an
                                // exception, so it is reported as CONNECTION_FAILED rather than as
                                // success.
                                if (!wire.Target.Sources.Contains(item)) throw new InvalidOperationException("Grasshopper did not retain the requested source.");
                            });
                        json["ok"] = true;
                        json["status"] = added ? "added" : "already_connected";
                    }
                    catch (Exception ex)
                    {
                        json["error_code"] = "CONNECTION_FAILED"; json["error"] = ex.Message; warnings.Add($"Wire {wire.Index}: {ex.Message}");
                        // Later wires are marked but keep ok=false and get no status, because the
                        // break below means they are never attempted.
                        foreach (var later in wires.Where(w => w.Index > wire.Index)) { results[later.Index]["error_code"] = "DEPENDENCY_CHANGED"; results[later.Index]["error"] = "Earlier wiring failed; inspect the graph before repairing this index."; }
                        try
                        {
                            // created holds the wires up to and including the failing one that are
                            // now present but were absent from the pre-batch snapshot, which means
                            // the edges this call added.
                            var created = wires.Where(w => w.Index <= wire.Index && w.Target.Sources.Contains(w.Source) && !existing.Any(e => e.From == w.From.InstanceGuid.ToString() && e.To == w.To.InstanceGuid.ToString() && e.Input == w.Target.InstanceGuid.ToString())).Select(w => new GhWireGraph.Edge { Index = w.Index, From = w.From.InstanceGuid.ToString(), To = w.To.InstanceGuid.ToString(), Input = w.Target.InstanceGuid.ToString() }).ToArray();
                            // The current graph minus the created edges serves as the baseline,
                            // and the created edges are checked again as planned edges with
                            // replace off; any that would now close a cycle, for example against
                            // an edge the failed Connect left in place, are removed.
                            foreach (int badIndex in GhWireGraph.Rejected(CollectGHGraph(doc).Where(e => !created.Any(n => n.From == e.From && n.To == e.To && n.Input == e.Input)), created, false))
                            {
                                var bad = wires.First(w => w.Index == badIndex);
                                bad.Target.RemoveSource(bad.Source);
                                // Removal is verified, and a failure jumps to the recovery catch,
                                // which leaves any remaining bad edges in place.
                                if (bad.Target.Sources.Contains(bad.Source)) throw new InvalidOperationException("Source removal could not be verified.");
                                results[badIndex]["ok"] = false; results[badIndex]["status"] = "reverted"; results[badIndex]["error_code"] = "BATCH_DEPENDENCY_CHANGED"; results[badIndex]["error"] = "This new source was removed because an earlier failure restored an edge that would make it cyclic.";
                            }
                        }
                        catch (Exception recoveryError) { json["error_code"] = "CYCLE_REPAIR_FAILED"; warnings.Add("Graph recovery requires inspection: " + recoveryError.Message); }
                        // Processing stops at the first connection failure; every later index
                        // keeps its DEPENDENCY_CHANGED marking.
                        break;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Builds one edge per source of each input: a component contributes all its input
        /// parameters, a standalone parameter counts as its own input, and any other object
        /// contributes nothing. Index is left at its default.
        /// </summary>
        private static List<GhWireGraph.Edge> CollectGHGraph(GH_Document doc)
        {
            var edges = new List<GhWireGraph.Edge>();
            foreach (var obj in doc.Objects)
            {
                IGH_Param[] targets = (obj as IGH_Component)?.Params.Input.ToArray() ?? (obj is IGH_Param parameterTarget ? new[] { parameterTarget } : new IGH_Param[0]);
                foreach (IGH_Param input in targets)
                    foreach (IGH_Param source in input.Sources)
                    {
                        // From is the top-level owner of the source parameter, so a component's
                        // output maps to the component's ID; a source with no attributes or no
                        // top-level object is left out of the graph.
                        IGH_DocumentObject sourceObject = source.Attributes?.GetTopLevel?.DocObject;
                        if (sourceObject != null)
                        {
                            edges.Add(new GhWireGraph.Edge { From = sourceObject.InstanceGuid.ToString(), To = obj.InstanceGuid.ToString(), Input = input.InstanceGuid.ToString() });
                        }
                    }
            }
            return edges;
        }

        // ===================== GH: ADVANCED =====================

        private static object DisconnectGHComponents(JObject p)
        {
            // Runs in two phases, clear_all_on first and then the per-connection list, and both
            // count into removed.
            EnsureGrasshopperLoaded();
            var id = Require(p, "definition_id").ToString();
            var doc = GetGHDefinition(id);
            var connectionsToken = p["connections"];
            var idMap = GetOrCreateIdMap(id);
            // Nicknames are matched case-insensitively here, with entries added through
            // GhEndpointResolver.AddName.
            var nickMap = new Dictionary<string, IGH_DocumentObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var obj in doc.Objects)
            {
                // Null entries in the document's object list are skipped, so they add no nickname.
                if (obj == null) continue;
                var nkObj = obj.NickName;
                GhEndpointResolver.AddName(nickMap, nkObj, obj);
            }
            var warnings = new List<string>();
            int removed = 0;

            // Clear all on specific objects
            var clearAll = p["clear_all_on"] as JArray;
            if (clearAll != null)
            {
                foreach (var nk in clearAll)
                {
                    // Each clear_all_on entry is looked up only as a nickname, since the endpoint
                    // is built with Nickname and no ID.
                    var target = ResolveConnectionEnd(new GHConnectionEnd { Nickname = nk.ToString() }, idMap, nickMap);
                    var comp = target as IGH_Component;
                    if (comp != null)
                    {
                        foreach (var param in comp.Params.Input)
                        {
                            if (param.Sources.Count > 0)
                            {
                                // The count is taken before clearing: a component whose inputs
                                // have 2 and 1 sources adds 3.
                                removed += param.Sources.Count;
                                param.RemoveAllSources();
                            }
                        }
                    }
                    else if (target is IGH_Param prm)
                    {
                        if (prm.Sources.Count > 0) { removed += prm.Sources.Count; prm.RemoveAllSources(); }
                    }
                    else
                    {
                        warnings.Add($"clear_all_on: target '{nk}' not found.");
                    }
                }
            }

            // Per-connection disconnection
            if (connectionsToken != null)
            {
                // Entries without both endpoints are skipped silently, while unresolved objects or
                // ports produce warnings.
                var conns = connectionsToken.ToObject<List<GHConnection>>();
                foreach (var conn in conns)
                {
                    if (conn?.From == null || conn.To == null) continue;
                    var src = ResolveConnectionEnd(conn.From, idMap, nickMap);
                    var dst = ResolveConnectionEnd(conn.To, idMap, nickMap);
                    if (src == null || dst == null)
                    {
                        warnings.Add($"Disconnect skipped: {DescribeEnd(conn.From)}→{DescribeEnd(conn.To)} not found.");
                        continue;
                    }
                    var srcParam = ResolveOutputParam(src, conn.From.Param);
                    var dstParam = ResolveInputParam(dst, conn.To.Param);
                    if (srcParam == null || dstParam == null)
                    {
                        warnings.Add($"Disconnect skipped: param not found for {DescribeEnd(conn.From)}→{DescribeEnd(conn.To)}.");
                        continue;
                    }
                    // Only an existing link is removed and counted; a requested link that is not
                    // present is neither counted nor warned about.
                    if (dstParam.Sources.Contains(srcParam))
                    {
                        dstParam.RemoveSource(srcParam);
                        removed++;
                    }
                }
            }

            // Solving and layout run even when nothing was removed.
            SolveGHWithQuality(doc);
            LayoutAndZoom(doc);

            return new
            {
                definition_id = id,
                connections_removed = removed,
                warnings = warnings.Count > 0 ? warnings : (object)null
            };
        }

        private static IGH_DocumentObject ResolveConnectionEnd(GHConnectionEnd end,
            Dictionary<int, IGH_DocumentObject> idMap,
            Dictionary<string, IGH_DocumentObject> nickMap)
        {
            // A null end resolves to null, which callers treat as not found.
            return end == null ? null : GhEndpointResolver.Resolve(end.Id, end.Nickname, idMap, nickMap);
        }

        private static string DescribeEnd(GHConnectionEnd end)
        {
            if (end == null) return "(null)";
            // The nickname takes precedence in messages, and the ID is shown only when the
            // nickname is empty.
            if (!string.IsNullOrEmpty(end.Nickname)) return $"'{end.Nickname}'";
            return $"id={end.Id}";
        }

        private static object RemoveGHComponents(JObject p)
        {
            EnsureGrasshopperLoaded();
            var id = Require(p, "definition_id").ToString();
            var doc = GetGHDefinition(id);
            var nicknames = Require(p, "nicknames").ToObject<List<string>>();
            int removed = 0;

            foreach (var nickname in nicknames)
            {
                // Matching uses ordinal, case-sensitive equality, unlike the case-insensitive map
                // in DisconnectGHComponents, and every object sharing the nickname is removed.
                // ToList takes a snapshot so the collection is not changed while it is enumerated.
                var toRemove = doc.Objects.Where(o => o.NickName == nickname).ToList();
                foreach (var obj in toRemove)
                {
                    doc.RemoveObject(obj, false);
                    // A nickname repeated in the request removes nothing the second time, because
                    // its objects are already gone.
                    removed++;
                }
            }

            SolveGHWithQuality(doc);
            LayoutAndZoom(doc);

            return new
            {
                definition_id = id,
                removed = removed
            };
        }

        private static object GetGHDefinitionState(JObject p)
        {
            EnsureGrasshopperLoaded();
            var id = Require(p, "definition_id").ToString();
            var doc = GetGHDefinition(id);

            var components = new List<object>();
            var connections = new List<object>();
            var errors = new List<string>();
            var warns = new List<string>();
            foreach (var obj in doc.Objects)
            {
                // type is the runtime class name of the object, not its Grasshopper category.
                var objInfo = new Dictionary<string, object>
                {
                    ["nickname"] = obj.NickName,
                    ["name"] = obj.Name,
                    ["type"] = obj.GetType().Name
                };
                var active = obj as IGH_ActiveObject;
                if (active != null)
                {
                    // Errors and warnings are flattened into two lists across all objects, each
                    // prefixed with the owning nickname.
                    foreach (var message in active.RuntimeMessages(GH_RuntimeMessageLevel.Error)) errors.Add(obj.NickName + ": " + message);
                    foreach (var message in active.RuntimeMessages(GH_RuntimeMessageLevel.Warning)) warns.Add(obj.NickName + ": " + message);
                }

                // Extract slider values
                if (obj is Grasshopper.Kernel.Special.GH_NumberSlider slider)
                {
                    // CurrentValue is a decimal and is cast to double for the JSON result.
                    objInfo["value"] = (double)slider.CurrentValue;
                }
                else if (obj is Grasshopper.Kernel.Special.GH_BooleanToggle toggle)
                {
                    objInfo["value"] = toggle.Value;
                }
                else if (obj is Grasshopper.Kernel.Special.GH_Panel panel)
                {
                    objInfo["value"] = panel.UserText;
                }

                // Get outputs connections if it's a component
                if (obj is IGH_Component comp)
                {
                    var inputs = new List<string>();
                    var outputs = new List<string>();
                    var links = new List<object>();
                    foreach (var input in comp.Params.Input)
                    {
                        inputs.Add(input.Name);
                        foreach (var src in input.Sources)
                        {
                            var sourceComponent = src.Attributes?.GetTopLevel?.DocObject;
                            links.Add(new
                            {
                                from = sourceComponent?.NickName ?? "?",
                                from_port = src.Name,
                                to = obj.NickName,
                                to_port = input.Name
                            });
                        }
                    }
                    foreach (var output in comp.Params.Output) outputs.Add(output.Name);
                    objInfo["inputs"] = inputs;
                    objInfo["outputs"] = outputs;
                    // Each port is described with its position in the input or output list.
                    objInfo["input_details"] = comp.Params.Input.Select((v, i) => DescribeGHPort(v, i)).ToArray();
                    objInfo["output_details"] = comp.Params.Output.Select((v, i) => DescribeGHPort(v, i)).ToArray();
                    objInfo["id"] = comp.InstanceGuid.ToString();
                    connections.AddRange(links);
                }

                components.Add(objInfo);
            }

            // CaptureGHQuality is called with the "inspection" tag before the result is built.
            CaptureGHQuality(doc, "inspection");

            return new
            {
                definition_id = id,
                components = components,
                connections = connections,
                errors = errors.Count > 0 ? errors : null,
                warnings = warns.Count > 0 ? warns : null,
                has_solution = GHHasCurrentSolution(doc),
                component_count = components.Count
            };
        }

        // ===================== GH: HELPERS =====================

        private static void ConfigureScriptComponent(IGH_DocumentObject obj, GHAddition add, List<string> warnings)
        {
            // Nothing happens when there is no code and no port definitions, so ordinary
            // components are not touched.
            if (string.IsNullOrEmpty(add.Code) && add.ScriptInputs == null && add.ScriptOutputs == null)
                return;

            var typeName = obj.GetType().FullName ?? obj.GetType().Name;
            // Script kind is detected by substrings of the type's full name; a type matching
            // neither set only produces a warning, and only when code was supplied.
            bool isCS = typeName.Contains("CSScript") || typeName.Contains("CSharp")
                     || typeName.Contains("ScriptComponents.Component_CSNET_Script");
            bool isPython = typeName.Contains("Python") || typeName.Contains("ZuiPython")
                        || typeName.Contains("Python3Component");

            if (!isCS && !isPython)
            {
                if (!string.IsNullOrEmpty(add.Code))
                    warnings.Add($"Component '{add.Name}' (id={add.Id}) is not a script component — 'code' field ignored.");
                return;
            }

            try
            {
                // Set source code via reflection
                if (!string.IsNullOrEmpty(add.Code))
                {
                    bool codeSet = false;
                    // Writable properties are tried in this order, and the first one found
                    // receives the code.
                    foreach (var propName in new[] { "ScriptSource", "SourceCode", "Code", "ScriptCode" })
                    {
                        var prop = obj.GetType().GetProperty(propName);
                        if (prop != null && prop.CanWrite)
                        {
                            prop.SetValue(obj, add.Code);
                            codeSet = true;
                            break;
                        }
                    }
                    if (!codeSet)
                    {
                        // If no property fits, these instance fields, public or not, are tried in
                        // order as a fallback.
                        foreach (var fieldName in new[] { "m_script_source", "m_source", "_code" })
                        {
                            var field = obj.GetType().GetField(fieldName,
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                            if (field != null)
                            {
                                field.SetValue(obj, add.Code);
                                codeSet = true;
                                break;
                            }
                        }
                    }
                    // The solution is expired only when the code was actually set, so the new
                    // source takes effect on the next solve.
                    if (!codeSet)
                        warnings.Add($"Could not set source code on script component '{add.Name}' (id={add.Id}). Component type: {typeName}");
                    else if (obj is IGH_ActiveObject activeScript)
                        activeScript.ExpireSolution(false);
                }

                // Add input parameter definitions
                if (add.ScriptInputs != null && obj is IGH_Component scriptComp)
                {
                    foreach (var sp in add.ScriptInputs)
                    {
                        try
                        {
                            // An input with no type defaults to "float", which CreateTypedParam
                            // maps to Param_Number.
                            var param = CreateTypedParam(sp.Type ?? "float", sp.Name, isInput: true);
                            if (param != null)
                            {
                                // Access is set only on inputs; outputs keep the default access of
                                // their parameter type.
                                SetParamAccess(param, sp.Access);
                                scriptComp.Params.RegisterInputParam(param);
                            }
                        }
                        catch (Exception exInParam)
                        {
                            warnings.Add($"Failed to add script input '{sp.Name}': {exInParam.Message}");
                        }
                    }
                }

                // Add output parameter definitions
                if (add.ScriptOutputs != null && obj is IGH_Component scriptCompOut)
                {
                    foreach (var sp in add.ScriptOutputs)
                    {
                        try
                        {
                            // An output with no type defaults to "object", which falls through to
                            // Param_GenericObject.
                            var param = CreateTypedParam(sp.Type ?? "object", sp.Name, isInput: false);
                            if (param != null)
                            {
                                scriptCompOut.Params.RegisterOutputParam(param);
                            }
                        }
                        catch (Exception exOutParam)
                        {
                            warnings.Add($"Failed to add script output '{sp.Name}': {exOutParam.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"Script configuration error on '{add.Name}' (id={add.Id}): {ex.Message}");
            }
        }

        private static IGH_Param CreateTypedParam(string typeHint, string name, bool isInput)
        {
            IGH_Param param;
            // Matching ignores case, and a null or unknown hint gives Param_GenericObject; both
            // "surface" and "brep" give Param_Brep.
            switch ((typeHint ?? "").ToLowerInvariant())
            {
                case "int": case "integer": param = new Grasshopper.Kernel.Parameters.Param_Integer(); break;
                case "float": case "double": case "number": param = new Grasshopper.Kernel.Parameters.Param_Number(); break;
                case "boolean": case "bool": param = new Grasshopper.Kernel.Parameters.Param_Boolean(); break;
                case "string": case "text": param = new Grasshopper.Kernel.Parameters.Param_String(); break;
                case "point3d": case "point": param = new Grasshopper.Kernel.Parameters.Param_Point(); break;
                case "vector": case "vector3d": param = new Grasshopper.Kernel.Parameters.Param_Vector(); break;
                case "curve": param = new Grasshopper.Kernel.Parameters.Param_Curve(); break;
                case "surface": case "brep": param = new Grasshopper.Kernel.Parameters.Param_Brep(); break;
                case "mesh": param = new Grasshopper.Kernel.Parameters.Param_Mesh(); break;
                case "plane": param = new Grasshopper.Kernel.Parameters.Param_Plane(); break;
                case "line": param = new Grasshopper.Kernel.Parameters.Param_Line(); break;
                case "geometry": param = new Grasshopper.Kernel.Parameters.Param_Geometry(); break;
                default: param = new Grasshopper.Kernel.Parameters.Param_GenericObject(); break;
            }
            // Name and NickName are both set to the given name, so the port's label and its lookup
            // name match.
            param.Name = name;
            param.NickName = name;
            return param;
        }

        private static void SetParamAccess(IGH_Param param, string access)
        {
            // A null or empty access leaves the parameter's access unchanged, while any other
            // unrecognised value sets item access.
            if (string.IsNullOrEmpty(access)) return;
            switch (access.ToLowerInvariant())
            {
                case "list": param.Access = GH_ParamAccess.list; break;
                case "tree": param.Access = GH_ParamAccess.tree; break;
                default: param.Access = GH_ParamAccess.item; break;
            }
        }
    }
}
