/*
 * Builds, extends and rewires Grasshopper definitions from JSON requests, then solves each one and
 * reports a status summary. A create request validates the requested components, instantiates
 * them, wires them, stores the document under a generated "gh_N" id, shows it on the canvas and
 * solves it. The add and connect requests look up a stored document by that id and reuse its saved
 * map from request ids to components, so ids given at creation stay valid for later wiring. All
 * three share one solve-and-summarise step, which decides the reported contract status together
 * with the counts of created components and wires.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using RhinoElnerio;
using RhinoElnerio.AI;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using Eto.Forms;
using Eto.Drawing;
using System;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ------------------------------------------------------------------
        private static object CreateGrasshopperDefinition(JObject p)
        {
            EnsureGrasshopperLoaded();
            GhSolveStats.Clear();

            // The additions list is required, while connections and advice are optional; missing
            // connections become an empty list, so a component-only definition still solves.
            var additions   = Require(p, "additions");
            var connToken   = p["connections"];
            var advice      = p["advice"]?.ToString();

            var addList     = additions.ToObject<List<GHAddition>>();
            var connList    = connToken?.ToObject<List<GHConnection>>() ?? new List<GHConnection>();
            var warnings    = new List<string>();

            var doc = new GH_Document();
            doc.Properties.ProjectFileName = advice ?? "AI-Generated Definition";

            var idMap = new Dictionary<int, IGH_DocumentObject>();
            var names = new Dictionary<string, IGH_DocumentObject>(StringComparer.OrdinalIgnoreCase);
            int addedCount  = 0;
            // Fallback keys start high so they are unlikely to clash with ids the caller chose.
            // For example, if two additions both ask for id 1, the first keeps 1 and the second is
            // stored under 100000.
            int autoIdCounter = 100000;
            // Collect authored ids; duplicates make connections ambiguous.
            // Script components are also checked for static authoring defects.
            var seenAuthoredIds = new HashSet<int>();
            foreach (var a in addList)
            {
                // An id of 0 is left out of the duplicate check, so several additions with id 0
                // raise no warning. The later mapping still gives the first one key 0 and the rest
                // fallback keys.
                if (a?.Id != null && a.Id.Value != 0
                    && !seenAuthoredIds.Add(a.Id.Value))
                {
                    warnings.Add($"Duplicate component id {a.Id} — connections may attach to the wrong component.");
                }

                var name = a?.Name ?? "";
                // A name counts as a script component if it contains "Python" or "Script" in any
                // letter case; only those go on to the code checks below.
                var isScript = name.IndexOf("Python", System.StringComparison.OrdinalIgnoreCase) >= 0
                               || name.IndexOf("Script", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isScript) continue;

                if (string.IsNullOrWhiteSpace(a?.Code) &&
                    (a?.ScriptInputs != null || a?.ScriptOutputs != null))
                {
                    warnings.Add($"Script component '{name}' (id={a?.Id}) declares script inputs/outputs but has no code.");
                }

                if (!string.IsNullOrWhiteSpace(a?.Code))
                {
                    try
                    {
                        var scriptResult = ScriptValidator.Validate(a.Code);
                        if (!scriptResult.IsValid)
                        {
                            warnings.Add($"Script component '{name}' (id={a?.Id}): {scriptResult.Message}");
                        }
                    }
                    catch
                    {
                        // Validation requires Roslyn; if unavailable, skip validation.
                    }
                }
            }

            foreach (var ghAdd in addList)
            {
                try
                {
                    // Each addition is created on its own inside the try, so one failure adds a
                    // warning and the loop moves on to the rest.
                    var obj = ResolveAndCreateComponent(ghAdd.Name);
                    if (obj == null)
                    {
                        warnings.Add($"Component not found: '{ghAdd.Name}'");
                        // Leave nothing in the dictionary; connections to this id will fail
                        // cleanly instead of silently going to a placeholder.
                        continue;
                    }

                    ApplyComponentValue(obj, ghAdd);

                    if (!string.IsNullOrEmpty(ghAdd.Nickname))
                        obj.NickName = ghAdd.Nickname;

                    // Value, nickname and script setup run before AddObject, so the object enters
                    // the document fully configured.
                    ConfigureScriptComponent(obj, ghAdd, warnings);

                    doc.AddObject(obj, false, int.MaxValue);
                    addedCount++;

                    // An authored id is used only if no earlier component already holds it.
                    // Otherwise, and also when no id is given, the object goes under the next
                    // fallback key, so it stays in the map but cannot be reached by its authored
                    // id.
                    if (ghAdd.Id != null && !idMap.ContainsKey(ghAdd.Id.Value))
                        idMap[ghAdd.Id.Value] = obj;
                    else
                        idMap[autoIdCounter++] = obj;
                    // Nicknames go into a dictionary that ignores letter case, so the wiring step
                    // can resolve endpoints by name as well as by id.
                    GhEndpointResolver.AddName(names, obj.NickName, obj);
                }
                catch (Exception ex)
                {
                    warnings.Add($"Failed to create '{ghAdd.Name}' (id={ghAdd.Id}): {ex.Message}");
                }
            }

            // Wiring runs with replace set to false, so existing wires are never removed here.
            // Each result carries a status, an ok flag and possibly an error code, which the solve
            // and status logic read later.
            var wireResults = ApplyGHWires(doc, connList, idMap, names, false, warnings);
            var addedWireCount = wireResults.Count(w => (string)w["status"] == "added");

            // Proactively unload the oldest definition when storage is full.
            // Definitions the current agent conversation already depends on are
            // skipped so the oldest unreferenced one is purged instead.
            if (_ghDefinitions.Count >= MaxGHDefinitions)
            {
                // Only one definition is removed per call, and only when the store is at or above
                // its limit. This picks the first key in dictionary enumeration order that the
                // adoption check does not protect. If every stored definition is protected,
                // nothing is removed and the store grows past the limit.
                string evictId = _ghDefinitions.Keys.FirstOrDefault(k => !IsAdoptedDefinition(k));
                if (evictId != null)
                {
                    var old = _ghDefinitions[evictId];
                    // The document is removed from the document server before Dispose, so nothing
                    // is left registered to a disposed object. The matching id map is removed too,
                    // keeping both dictionaries keyed alike.
                    Instances.DocumentServer?.RemoveDocument(old);
                    old.Dispose();
                    _ghDefinitions.Remove(evictId);
                    _ghObjectIdMaps.Remove(evictId);
                }
            }

            // The counter is pre-incremented, so the first definition made is "gh_1". The new id
            // also becomes the last-used definition.
            string definitionId = $"gh_{++_ghDefinitionCounter}";
            _ghDefinitions[definitionId] = doc;
            _ghObjectIdMaps[definitionId] = idMap;
            _lastGhDefinitionId = definitionId;

            // Push document into the running Grasshopper canvas context
            var ghServer = Instances.DocumentServer;
            ghServer?.AddDocument(doc);

            // Solving runs after the document is registered with the server, and before the canvas
            // switch and layout.
            var solve = SolveGHForResult(doc, wireResults);

            // Switch the canvas to show our new document.
            // The active canvas is reached through reflection.
            try
            {
                var activeCanvas = typeof(Grasshopper.Instances).GetProperty("ActiveCanvas")?.GetValue(null);
                if (activeCanvas != null)
                {
                    var docProp = activeCanvas.GetType().GetProperty("Document");
                    docProp?.SetValue(activeCanvas, doc);
                }
            }
            catch (Exception) { }
            try
            {
                LayoutAndZoom(doc);
            }
            catch (Exception layoutEx)
            {
                warnings.Add("Layout unavailable: " + layoutEx.Message);
            }

            // Runtime errors reported by the components after solving.
            var runtimeMessages = new List<string>();
            // Only error-level messages are collected here, each prefixed with the component's
            // nickname. This is separate from the solve summary's own message list.
            foreach (var obj in doc.Objects)
            {
                if (obj is IGH_ActiveObject active)
                {
                    foreach (var message in active.RuntimeMessages(GH_RuntimeMessageLevel.Error))
                        runtimeMessages.Add(obj.NickName + ": " + message);
                }
            }

            CaptureGHQuality(doc, "create", null, true);

            var response = new
            {
                definition_id    = definitionId,
                components_added = addedCount,
                id_map           = idMap.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value.InstanceGuid.ToString()),
                wires_added      = addedWireCount,
                solution_current = GHHasCurrentSolution(doc),
                wires_requested  = connList.Count,
                wires_failed     = wireResults.Count(w => !(bool)w["ok"]),
                wire_results     = wireResults,
                solve,
                contract_status  = !((bool?)solve["success"]).GetValueOrDefault() ? "partial"
                    : addedCount < addList.Count
                    ? (addedCount > 0 ? "partial" : "failed")
                    : wireResults.Any(w => !(bool)w["ok"])
                        ? wireResults.Any(w => (bool)w["ok"]) ? "partial" : "failed"
                        : "succeeded",
                cycle_detected = false,
                repair_hint      = "Repair only failed wire indexes. Successful wires are retained.",
                warnings         = warnings.Count > 0 ? warnings : null,
                runtimeMessages  = runtimeMessages.Count > 0 ? runtimeMessages : null
            };

            return response;
        }

        private static object AddGHComponents(JObject p)
        {
            EnsureGrasshopperLoaded();
            var definitionId = Require(p, "definition_id").ToString();
            var doc    = GetGHDefinition(definitionId);
            var addList = Require(p, "additions").ToObject<List<GHAddition>>();
            // Reuses the map stored at creation, so new fallback keys must avoid every key already
            // in it.
            var idMap = GetOrCreateIdMap(definitionId);

            var warnings = new List<string>();
            int addedCount = 0;
            int autoIdCounter = 200000;
            while (idMap.ContainsKey(autoIdCounter)) autoIdCounter++;

            foreach (var ghAdd in addList)
            {
                try
                {
                    var obj = ResolveAndCreateComponent(ghAdd.Name);
                    if (obj == null)
                    {
                        warnings.Add("Component not found: '" + ghAdd.Name + "'");
                        continue;
                    }
                    ApplyComponentValue(obj, ghAdd);
                    if (!string.IsNullOrEmpty(ghAdd.Nickname)) obj.NickName = ghAdd.Nickname;
                    ConfigureScriptComponent(obj, ghAdd, warnings);
                    doc.AddObject(obj, false, int.MaxValue);
                    addedCount++;
                    // This follows the same id rule as creation, but added components are neither
                    // wired nor given name entries here. A later connect call finds them by id, or
                    // by nickname once it rebuilds its name lookup.
                    if (ghAdd.Id != null && !idMap.ContainsKey(ghAdd.Id.Value))
                        idMap[ghAdd.Id.Value] = obj;
                    else
                        idMap[autoIdCounter++] = obj;
                }
                catch (Exception ex)
                {
                    warnings.Add($"Failed to create '{ghAdd.Name}' (id={ghAdd.Id}): {ex.Message}");
                }
            }

            var solve = SolveGHForResult(doc);

            return new
            {
                definition_id    = definitionId,
                components_added = addedCount,
                id_map           = idMap.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value.InstanceGuid.ToString()),
                components_requested = addList.Count,
                components_failed = addList.Count - addedCount,
                contract_status = addedCount == 0 && addList.Count > 0
                    ? "failed"
                    : (addedCount >= addList.Count && ((bool?)solve["success"]).GetValueOrDefault() ? "succeeded" : "partial"),
                solve,
                cycle_detected    = false,
                warnings          = warnings.Count > 0 ? warnings : null
            };
        }

        private static object ConnectGHComponents(JObject p)
        {
            EnsureGrasshopperLoaded();
            var definitionId = Require(p, "definition_id").ToString();
            var doc   = GetGHDefinition(definitionId);
            var connList = Require(p, "connections").ToObject<List<GHConnection>>();
            // The replace flag is false when absent and is passed straight to the wiring step.
            bool replace = (p["replace"] == null) ? false : p["replace"].Value<bool>();
            var idMap = GetOrCreateIdMap(definitionId);

            // The name lookup is rebuilt from every object now in the document, so components
            // added by earlier add calls can be wired by nickname. Null entries are skipped.
            var names = new Dictionary<string, IGH_DocumentObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in doc.Objects)
            {
                if (o == null) continue;
                var nick = o.NickName;
                GhEndpointResolver.AddName(names, nick, o);
            }

            var warnings = new List<string>();
            var results = ApplyGHWires(doc, connList, idMap, names, replace, warnings);
            var added = results.Count(w => (string)w["status"] == "added");
            var already = results.Count(w => (string)w["status"] == "already_connected");

            var solve = SolveGHForResult(doc, results);
            try
            {
                LayoutAndZoom(doc);
            }
            catch (Exception layoutEx)
            {
                warnings.Add("Layout unavailable: " + layoutEx.Message);
            }

            return new
            {
                definition_id    = definitionId,
                wires_added      = added,
                solution_current = GHHasCurrentSolution(doc),
                wires_requested = connList.Count,
                wires_failed = results.Count(w => !(bool)w["ok"]),
                wire_results = results,
                solve,
                contract_status = (bool)solve["success"]
                    ? (results.Any(w => !(bool)w["ok"])
                        ? (results.Any(w => (bool)w["ok"]) ? "partial" : "failed")
                        : "succeeded")
                    : "partial",
                cycle_detected = false,
                repair_hint = "Repair only failed wire indexes. Successful wires are retained.",
                wires_replaced  = replace,
                already_connected = already,
                warnings         = warnings.Count > 0 ? warnings : null
            };
        }

        // Solves the document and returns a summary of the outcome.
        // A failed cycle repair skips solving altogether.
        private static JObject SolveGHForResult(GH_Document document, List<JObject> wires = null)
        {
            // The cycle-repair check runs only when wire results are passed in; the add call
            // passes none, so it always goes on to solve.
            if (wires != null && wires.Any(w => (string)w["error_code"] == "CYCLE_REPAIR_FAILED"))
            {
                return JObject.FromObject(new
                {
                    success                      = false,
                    runtime_status               = "unknown",
                    solution_current             = false,
                    guidance                     = "Wiring recovery could not verify the graph. Inspect it before solving."
                });
            }
            try
            {
                SolveGHWithQuality(document);
                var current = GHHasCurrentSolution(document);
                var messages = GHRuntimeErrors(document);
                // A component in the Failed phase with no error message still makes the solve
                // count as failed, because a placeholder message is added to the list.
                if (messages.Count == 0 && document.Objects.OfType<IGH_ActiveObject>()
                    .Any(obj => obj.Phase == GH_SolutionPhase.Failed))
                    messages.Add("A component failed without a runtime error message.");
                return JObject.FromObject(new
                {
                    success                      = current && messages.Count == 0,
                    solution_current             = current,
                    runtime_messages             = messages,
                    runtime_status               = !current ? "unknown" : messages.Count == 0 ? "succeeded" : "failed"
                });
            }
            catch (Exception solveEx)
            {
                // An exception while solving is turned into a result instead of being thrown, so
                // edits made earlier in the request stay in the stored document.
                return JObject.FromObject(new
                {
                    success          = false,
                    contract_status  = "failed",
                    solution_current = false,
                    error_code       = "SOLVE_FAILED",
                    message          = solveEx.Message,
                    guidance         = "Graph edits are retained. Inspect the definition before repairing the solve."
                });
            }
        }
    }
}
