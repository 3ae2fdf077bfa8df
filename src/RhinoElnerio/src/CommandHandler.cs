/*
 * Resolves Grasshopper component and parameter names, lays out a definition's objects in columns
 * by dependency depth, applies slider, panel and toggle values, cleans up a definition, and places
 * a linked reference image in Rhino. Component lookup tries a GUID first, then the _ghAliases
 * table, then case-insensitive exact Name/NickName matches, then FuzzySharp similarity of 50 or
 * more. In both of the last two steps, a single candidate whose type name lacks the "Param_"
 * prefix breaks a tie. Layout numbers the document's objects in order, derives dependency sets
 * from the live input wires, relaxes tiers over repeated passes, then sets each pivot from its
 * tier column and row. RefactorGHDefinition removes unwired objects, collects error messages,
 * solves, and re-lays out through LayoutAndZoom, while GetVectorizeAssembly caches its lookup in
 * the shared _vectorizeAsm/_vectorizeChecked pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Net.Sockets;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Render;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.Display;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System.Drawing;
using Grasshopper.Kernel.Special;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ---------------- Grasshopper ----------------

        /// <summary>
        /// Find a Grasshopper component by name (or nickname/GUID) and create an instance.
        /// Searches the proxies registered with the Grasshopper component server.
        /// </summary>

        private static IGH_DocumentObject ResolveAndCreateComponent(string name)
        {
            // Null or empty names give null rather than an exception, so callers must check the
            // result.
            if (string.IsNullOrEmpty(name)) return null;

            // Without a component server there are no proxies to search, so the result is null.
            var server = Grasshopper.Instances.ComponentServer;
            if (server == null) return null;

            // A GUID names the exact component (see get_component_info / search_components)

            if (Guid.TryParse(name.Trim('{', '}'), out Guid guid))
            {
                // Braces are trimmed before parsing, so "{guid}" and the bare form both work.
                // Obsolete proxies are skipped, but hidden-exposure ones are not, unlike the name
                // searches. A GUID that matches nothing returns null at once instead of falling
                // through to name matching.
                foreach (var p in server.ObjectProxies)
                {
                    if (p.Obsolete) continue;
                    if (p.Guid == guid) return p.CreateInstance();
                }
                return null;
            }

            // Alias (e.g "Sin") maps to the official display name when one exists
            if (_ghAliases.TryGetValue(name, out string alias)) name = alias;

            // Exact matches on Name/NickName. Several are legitimate (the same element in multiple locales),
            // so pick one instead of failing on ambiguity.

            var exactHits = FindAllExactProxies(server, name);
            // A single exact hit is created directly, without the constructor preference.
            if (exactHits.Count == 1) return exactHits[0].CreateInstance();
            if (exactHits.Count > 1)
            {
                // Prefer the constructor of an ambiguous type
                var ctorHit = PreferConstructorProxy(exactHits);
                // For example, a component and a "Param_" parameter both named "Point" resolve to
                // the component. If two or more non-Param candidates remain, this is null and the
                // lookup throws.
                if (ctorHit != null) return ctorHit.CreateInstance();

                // The message lists every exact candidate as "Name=guid", sorted by GUID, so the
                // caller can retry through the GUID branch above.
                throw new ArgumentException("Ambiguous component name. Use a GUID: " +
                    string.Join(", ", exactHits.OrderBy(v => v.Guid).Select(v => v.Desc.Name + "=" + v.Guid)));
            }

            // Fuzzy matching runs only when there were no exact hits at all, and it can also throw
            // on a tie.
            var fuzzyHit = FuzzyFindProxy(server, name);
            if (fuzzyHit != null) return fuzzyHit.CreateInstance();

            return null;
        }

        /// <summary>
        /// Collects every non-obsolete, non-hidden proxy whose Name or NickName equals the name,
        /// ignoring case. A null Desc yields null strings through the null-conditional reads, so
        /// such a proxy never matches.
        /// </summary>
        private static List<IGH_ObjectProxy> FindAllExactProxies(GH_ComponentServer server, string name)
        {
            var matches = new List<IGH_ObjectProxy>();
            foreach (IGH_ObjectProxy proxy in server.ObjectProxies)
            {
                if (proxy.Obsolete) continue;
                // A hidden proxy is therefore reachable only by its GUID.
                if ((int)proxy.Exposure == -1) continue; // Hidden

                string pName = proxy.Desc?.Name;
                string pNick = proxy.Desc?.NickName;

                bool isExact = (!string.IsNullOrEmpty(pName) && pName.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
                               (!string.IsNullOrEmpty(pNick) && pNick.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (isExact) matches.Add(proxy);
            }
            return matches;
        }

        /// <summary>
        /// When a name matches multiple proxies, prefer the one whose Type is a constructor/component (proxies where the Type starts with "Param_") means that its a parameter, not a component (fix for crash when adding parameters as components)
        /// </summary>
        private static IGH_ObjectProxy PreferConstructorProxy(List<IGH_ObjectProxy> candidates)
        {
            // A proxy with no Type counts as the empty string and so survives the filter as a
            // constructor candidate.
            var constructorProxies = candidates.Where(proxy =>
            {
                String type = proxy.Type?.Name ?? "";
                return !type.StartsWith("Param_", StringComparison.OrdinalIgnoreCase);
            }).ToArray();
            // Exactly one survivor is required: zero or several give null, which leaves the caller
            // to report the ambiguity.
            return constructorProxies.Length == 1 ? constructorProxies[0] : null;
        }

        // Returns first non-obsolete object proxy matching name or nickname (case-insensitive)

        private static IGH_ObjectProxy FindProxyByName(GH_ComponentServer server, string name)
        {
            // Unlike FindAllExactProxies, this returns the first match in proxy enumeration order
            // and does not filter out hidden proxies.
            foreach (IGH_ObjectProxy proxy in server.ObjectProxies)
            {
                if (proxy.Obsolete) continue;
                if (proxy.Desc.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return proxy;
                if (proxy.Desc.NickName != null && proxy.Desc.NickName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return proxy;
            }

            return null;
        }

        /// <summary>
        /// Fuzzy search: keeping the best candidates when no exact match. Using FuzzySharp ratio.
        /// So when there's no exact match, I get the Components that are the most similar that's above 50% means
        /// </summary>
        private static IGH_ObjectProxy FuzzyFindProxy(GH_ComponentServer server, string name)
        {
            // FuzzySharp ratios run from 0 to 100, and candidates scoring below 50 are dropped.
            const int MinScore = 50;
            // Both sides are lowercased invariantly, so case never affects the ratio.
            string lower = name.ToLowerInvariant();

            // Each proxy scores the better of its Name and NickName ratios, and a null NickName
            // compares as an empty string. Ordering by score and then by GUID keeps the ranking
            // deterministic.
            var ranked = server.ObjectProxies
                .Where(proxy => !proxy.Obsolete && (int)proxy.Exposure != -1 && proxy.Desc != null)
                .Select(proxy => new
                {
                    Proxy = proxy,
                    Score = Math.Max(
                        FuzzySharp.Fuzz.Ratio(lower, proxy.Desc.Name.ToLowerInvariant()),
                        FuzzySharp.Fuzz.Ratio(lower, (proxy.Desc.NickName ?? "").ToLowerInvariant()))
                })
                .Where(hit => hit.Score >= MinScore)
                .OrderByDescending(hit => hit.Score)
                .ThenBy(hit => hit.Proxy.Guid)
                .ToArray();

            if (ranked.Length == 0) return null;

            // Every proxy sharing the top score is kept; for example, scores 80, 80 and 60 leave
            // two candidates for the constructor tie-break.
            var best = ranked.Where(hit => hit.Score == ranked[0].Score).Select(hit => hit.Proxy).ToList();
            if (best.Count == 1) return best[0];

            // Same preference as exact search: a single constructor wins a tie

            var ctorHit = PreferConstructorProxy(best);
            if (ctorHit != null) return ctorHit;

            // This list follows the ranking's GUID order, because all candidates here share one
            // score.
            throw new ArgumentException("Ambiguous component name. Use a GUID: " +
                string.Join(", ", best.Select(proxy => proxy.Desc.Name + "=" + proxy.Guid)));
        }

        /// <summary>
        /// Case-insensitive equality against either Name or NickName; a null param or a null name
        /// never matches.
        /// </summary>
        private static bool ParamNameMatches(IGH_Param p, string paramName)
        {
            if (p == null || paramName == null) return false;
            if (!string.IsNullOrEmpty(p.Name) && p.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(p.NickName) && p.NickName.Equals(paramName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns 0 to 100, the higher of the two ratios, where an empty name or nickname
        /// contributes 0.
        /// </summary>
        private static int ParamFuzzyScore(IGH_Param p, string paramName)
        {
            if (p == null || string.IsNullOrEmpty(paramName)) return 0;
            string target = paramName.ToLowerInvariant();
            int nameScore = string.IsNullOrEmpty(p.Name) ? 0 : FuzzySharp.Fuzz.Ratio(target, p.Name.ToLowerInvariant());
            int nickScore = string.IsNullOrEmpty(p.NickName) ? 0 : FuzzySharp.Fuzz.Ratio(target, p.NickName.ToLowerInvariant());
            return Math.Max(nameScore, nickScore);
        }

        /// <summary>
        /// A standalone parameter is its own output whatever paramName says. A component's output
        /// is chosen by count, then by the default name, then by exact name, then by fuzzy score.
        /// </summary>
        private static IGH_Param ResolveOutputParam(IGH_DocumentObject obj, string paramName)
        {
            if (obj == null) return null;

            // Direct param objects (Panels, Number Sliders, Toggles, Value Lists...)
            if (obj is IGH_Param directParam && !(obj is IGH_Component))
                return directParam;

            if (obj is IGH_Component component)
            {
                var outputs = component.Params.Output;
                if (outputs == null || outputs.Count == 0) return null;
                // With one output the name is ignored entirely, so even a misspelled name
                // succeeds.
                if (outputs.Count == 1) return outputs[0];

                // An empty name or the literal "output" selects the first output.
                if (string.IsNullOrEmpty(paramName) || paramName.Equals("output", StringComparison.OrdinalIgnoreCase))
                    return outputs[0];

                foreach (var p in outputs)
                    if (ParamNameMatches(p, paramName)) return p;

                // Only a strictly higher score replaces the best, so the earliest output wins
                // ties; for example, scores 60 and 60 pick the first. A best score below 50 gives
                // null rather than a guess.
                IGH_Param best = null;
                int bestScore = 0;
                foreach (var p in outputs)
                {
                    int score = ParamFuzzyScore(p, paramName);
                    if (score > bestScore) { bestScore = score; best = p; }
                }
                return bestScore >= 50 ? best : null;
            }
            return null;
        }

        /// <summary>
        /// Mirrors ResolveOutputParam over Params.Input, with "input" or an empty name meaning the
        /// first input.
        /// </summary>
        private static IGH_Param ResolveInputParam(IGH_DocumentObject obj, string paramName)
        {
            if (obj == null) return null;

            // Direct param objects (Panels, Number Sliders, Toggles, Value Lists...)
            if (obj is IGH_Param directParam && !(obj is IGH_Component))
                return directParam;

            if (obj is IGH_Component component)
            {
                var inputs = component.Params.Input;
                if (inputs == null || inputs.Count == 0) return null;
                // With a single input the name is ignored, even when it matches nothing.
                if (inputs.Count == 1) return inputs[0];

                if (string.IsNullOrEmpty(paramName) || paramName.Equals("input", StringComparison.OrdinalIgnoreCase))
                    return inputs[0]; // primary input

                foreach (var p in inputs)
                    if (ParamNameMatches(p, paramName)) return p;

                // Fuzzy: same threshold as outputs, keeping best above it
                IGH_Param best = null;
                int bestScore = 0;
                foreach (var p in inputs)
                {
                    int score = ParamFuzzyScore(p, paramName);
                    // Ties keep the earlier input, because replacement needs a strictly higher
                    // score.
                    if (score > bestScore) { bestScore = score; best = p; }
                }
                return bestScore >= 50 ? best : null;
            }
            return null;
        }

        // ==================== GH LAYOUT ====================

        private static void ZoomCanvasToFit()
        {
            // ActiveCanvas and ZoomExtents are reached by reflection, and any exception is
            // swallowed, so a failed zoom never stops the caller.
            try
            {
                var activeCanvasProp = typeof(Grasshopper.Instances).GetProperty("ActiveCanvas");
                var activeCanvas = activeCanvasProp?.GetValue(null);
                if (activeCanvas == null) return;
                var zoomMethod = activeCanvas.GetType().GetMethod("ZoomExtents");
                if (zoomMethod != null) zoomMethod.Invoke(activeCanvas, null);
            }
            catch { }
        }

        /// <summary>
        /// Lay out and zoom a parsed definition with connections.
        /// </summary>
        private static void LayoutAndZoom(
            GH_Document ghDoc)
        {
            // Numbers the live objects, places them by tier, then zooms the canvas to them.
            if (ghDoc == null) return;

            // Objects are numbered in document order; tiers come from their wire connections
            var idMap = new Dictionary<int, IGH_DocumentObject>();
            // Ids start at 1 and follow ghDoc.Objects order; null entries are skipped without
            // using up an id.
            int nextId = 1;
            foreach (var obj in ghDoc.Objects)
            {
                if (obj == null) continue;
                idMap[nextId++] = obj;
            }

            // No connection list is passed, because LayoutByTier reads dependencies from the wires
            // themselves.
            LayoutByTier(idMap, null);

            // The zoom runs last, after every pivot has been moved.
            ZoomCanvasToFit();
        }

        /// <summary>
        /// Assign X/Y positions using tier-based layout.
        /// Tiers = longest dependency distance from sources.
        /// </summary>
        private static void LayoutByTier(Dictionary<int, IGH_DocumentObject> idMap, List<GHConnection> unusedConnections)
        {
            // Canvas spacing: columns are 300 apart and rows 100 apart, starting at (50, 50), so
            // tier 2, row 3 lands at (650, 350).
            float startX = 50, startY = 50, xSpacingPerLayer = 300, ySpacingPerRow = 100;

            // ---- Phase 1: Build the graph ----
            // guidToInt maps InstanceGuid -> int index so we can look up connections
            var guidToInt = new Dictionary<Guid, int>();
            // If two entries share an InstanceGuid, the later key wins the mapping.
            foreach (var kv in idMap) guidToInt[kv.Value.InstanceGuid] = kv.Key;

            // adjacency: compDeps[targetIndex] = Set of sourceIndices that feed into it
            var compDeps = new Dictionary<int, HashSet<int>>();
            foreach (var key in idMap.Keys)
                compDeps[key] = new HashSet<int>();

            foreach (var kv in idMap)
            {
                var doc = kv.Value;
                // Get input params so edges through proxy-param connections still create dependencies
                IEnumerable<IGH_Param> inputParams = null;
                // A component contributes all its inputs. A standalone parameter that is not
                // output-kind counts as its own input, so wires into panels or similar objects
                // still create edges.
                if (doc is IGH_Component comp) inputParams = comp.Params.Input;
                else if (doc is IGH_Param p && p.Kind != GH_ParamKind.output) inputParams = new[] { p };

                if (inputParams != null)
                {
                    foreach (var inp in inputParams)
                        foreach (var src in inp.Sources)
                        {
                            // A source param owned by a component maps to its top-level owner's
                            // GUID, so the edge points at the component. Self-edges and sources
                            // outside idMap are ignored.
                            Guid srcId = src.Attributes?.GetTopLevel?.DocObject?.InstanceGuid ?? src.InstanceGuid;
                            if (guidToInt.TryGetValue(srcId, out int srcIndex) && srcIndex != kv.Key)
                                compDeps[kv.Key].Add(srcIndex);
                        }
                }
            }

            // ---- Phase 2: Tier assignment ----
            var tier = new Dictionary<int, int>();
            // Objects with no sources start at tier 0; all others start at -1, which means not yet
            // assigned.
            foreach (var kvp in compDeps)
                tier[kvp.Key] = (kvp.Value.Count == 0) ? 0 : -1;

            bool changed = true;
            int maxPasses = 100;
            int passCount = 0;
            // Once every source has a tier, a pass sets an object one tier above its highest
            // source; for example, A→B, A→C and B→C give A=0, B=1 and C=2. Passes stop when
            // nothing changes or after 100, so objects on a cycle keep -1.
            while (changed && passCount < maxPasses)
            {
                changed = false;
                passCount++;

                foreach (var kvp in compDeps)
                {
                    var compId = kvp.Key;
                    var srcs = kvp.Value;
                    // Sources never change tier, so they are skipped.
                    if (tier[compId] >= 0 && srcs.Count == 0) continue; // source, stays at tier 0

                    // Check if all sources are tiered
                    if (srcs.All(pid => tier.ContainsKey(pid) && tier[pid] >= 0))
                    {
                        int newTier = srcs.Count > 0 ? srcs.Max(pid => tier[pid]) + 1 : 0;
                        if (tier[compId] != newTier)
                        {
                            tier[compId] = newTier;
                            changed = true;
                        }
                    }
                }
            }

            // ---- Phase 3: Initial placement by tier ----
            var tiers = new SortedDictionary<int, List<int>>();
            foreach (var kvp in tier)
            {
                // Unresolved tiers of -1 are clamped into column 0 alongside the sources.
                int lvl = Math.Max(0, kvp.Value);
                if (!tiers.ContainsKey(lvl)) tiers[lvl] = new List<int>();
                tiers[lvl].Add(kvp.Key);
            }

            // Place components in their tiers
            foreach (var kv in tiers)
            {
                int lvl = kv.Key;
                var compList = kv.Value;

                // The row index is the object's position within its tier's list.
                for (int i = 0; i < compList.Count; i++)
                {
                    int compId = compList[i];
                    if (!idMap.TryGetValue(compId, out var doc)) continue;

                    var pt = new System.Drawing.PointF(
                        startX + xSpacingPerLayer * lvl,
                        startY + ySpacingPerRow * i);
                    doc.Attributes.Pivot = pt;
                    // Expiring the layout makes the attributes recompute their bounds around the
                    // new pivot.
                    doc.Attributes.ExpireLayout();
                }
            }
        }

        /// <summary>
        /// Sliders always take the slider path. Panels and toggles are set only when Value is
        /// non-empty, and any other object type is left unchanged.
        /// </summary>
        private static void ApplyComponentValue(IGH_DocumentObject obj, GHAddition add)
        {
            if (obj is GH_NumberSlider sl)
            {
                // Styled sliders get min/max/default explicitly. The API parser's range/value
                // strings misplace the minimum (e.g "0..0.5..1" came out as 1..0.5..0), so those
                // sliders can be off by their whole range. Bare default-only sliders still use the
                // value string, which the API fills in with real bounds
                if (add.Min != null && add.Max != null)
                {
                    // Without a Default the slider starts at Min; for example, Min 0 and Max 10
                    // with no Default build "0..0..10".
                    double startValue = add.Default ?? add.Min.Value;
                    ConfigureSlider(sl, $"{add.Min.Value}..{startValue}..{add.Max.Value}");
                }
                else if (!string.IsNullOrEmpty(add.Value)) ConfigureSlider(sl, add.Value);
                else if (add.Default != null) sl.SetSliderValue((decimal)add.Default.Value);
                return;
            }

            if (obj is GH_Panel panel && !string.IsNullOrEmpty(add.Value))
            {
                panel.UserText = add.Value;
                return;
            }

            if (obj is GH_BooleanToggle toggle && !string.IsNullOrEmpty(add.Value))
            {
                // Any text other than "true", ignoring case, sets the toggle to false.
                toggle.Value = add.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                return;
            }

        }

        /// <summary>
        /// Configure a slider from a spec: "start..value..end" range, or a plain number.
        /// </summary>
        private static void ConfigureSlider(GH_NumberSlider slider, string spec)
        {
            // "start..value..end" splits into three parts. Anything else goes to the plain-number
            // branch, and a spec that does not parse leaves the slider unchanged.
            string[] parts = spec.Split(new[] { ".." }, StringSplitOptions.None);
            if (parts.Length == 3 &&
                decimal.TryParse(parts[0], out decimal a) &&
                decimal.TryParse(parts[1], out decimal b) &&
                decimal.TryParse(parts[2], out decimal c))
            {
                // Whole numbers throughout give an integer slider; any decimal point makes it a float slider
                string decSep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                // Each part is checked for "." or the culture's decimal separator; for example,
                // "0..5..10" gives Integer and "0..0.5..1" gives Float.
                bool allWhole = parts.All(p => (!p.Contains(".") && !p.Contains(decSep)) || p.EndsWith(".."));
                // Minimum comes from the first part and Maximum from the third, with no swap if
                // they arrive reversed.
                slider.Slider.Minimum = a;
                slider.Slider.Maximum = c;
                slider.Slider.Type = allWhole ? GH_SliderAccuracy.Integer : GH_SliderAccuracy.Float;
                slider.SetSliderValue(b);
            }
            else if (decimal.TryParse(spec, out decimal v))
            {
                // A plain number moves only the value; the existing bounds and accuracy stay.
                slider.SetSliderValue(v);
            }
        }




        // ==================== GH REFACTOR ====================

        private static object RefactorGHDefinition(JObject p)
        {
            // Grasshopper must be loaded before the definition is looked up.
            EnsureGrasshopperLoaded();

            string defId = Require(p, "definition_id").ToString();

            GH_Document ghDoc = GetGHDefinition(defId);
            var remarks = new List<string>();
            int nodesRemoved = 0;

            // Identify fully disconnected components (no inputs AND no outputs)
            var toRemove = new List<IGH_DocumentObject>();

            // Candidates are collected first and removed in a second loop, so ghDoc.Objects is not
            // modified while it is being enumerated.
            foreach (var obj in ghDoc.Objects)
            {
                if (obj is IGH_Component comp)
                {
                    // A component counts as disconnected only when no input has a source and no
                    // output has a recipient; one wire on either side keeps it.
                    bool hasInput = comp.Params.Input.Any(inp => inp.Sources.Count > 0);
                    bool hasOutput = comp.Params.Output.Any(outp => outp.Recipients.Count > 0);
                    if (!hasInput && !hasOutput) toRemove.Add(obj);
                }
                else if (obj is IGH_Param param && !(obj is IGH_Component) &&
                         param.Recipients.Count == 0 && param.Sources.Count == 0)
                {
                    toRemove.Add(obj);
                }
            }

            foreach (var obj in toRemove)
            {
                remarks.Add($"Removed disconnected: {obj.NickName} ({obj.Name})");
                ghDoc.RemoveObject(obj, false);
                nodesRemoved++;
            }

            // Collect runtime errors left after cleanup
            var errors = new List<string>();
            // Only error-level messages are gathered, as "NickName: msg; msg", and they are read
            // before the solve below.
            foreach (var obj in ghDoc.Objects)
            {
                if (obj is IGH_ActiveObject active)
                {
                    var msgs = active.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                    if (msgs.Count > 0)
                        errors.Add($"{obj.NickName}: {string.Join("; ", msgs)}");
                }
            }

            // Number the objects and rebuild the connection list
            var connections = new List<GHConnection>();
            var idMap = new Dictionary<int, IGH_DocumentObject>();
            // Ids are assigned as in LayoutAndZoom, from 1 in document order.
            int nextId = 1;
            foreach (var obj in ghDoc.Objects)
            {
                int i = nextId++;
                idMap[i] = obj;
            }

            var guidToId = new Dictionary<Guid, int>();
            foreach (var kv in idMap) guidToId[kv.Value.InstanceGuid] = kv.Key;

            // Only component inputs are scanned, so wires into standalone parameters do not appear
            // in this list.
            foreach (var obj in ghDoc.Objects)
            {
                if (obj is IGH_Component comp)
                {
                    foreach (var inp in comp.Params.Input)
                    {
                        foreach (var src in inp.Sources)
                        {
                            var srcDoc = src.Attributes?.GetTopLevel?.DocObject;
                            if (srcDoc != null &&
                                guidToId.TryGetValue(srcDoc.InstanceGuid, out int srcId) &&
                                guidToId.TryGetValue(obj.InstanceGuid, out int dstId))
                            {
                                connections.Add(new GHConnection
                                {
                                    From = new GHConnectionEnd { Id = srcId },
                                    To = new GHConnectionEnd { Id = dstId }
                                });
                            }
                        }
                    }
                }
            }

            // The count covers every remaining document object, not only components.
            remarks.Add($"Re-laid out {idMap.Count} components");
            // The definition is solved before it is re-laid out and zoomed.
            SolveGHWithQuality(ghDoc);


            LayoutAndZoom(ghDoc);

            // errors is null when empty, and component_count counts the components and standalone
            // parameters that remain after removal.
            return new
            {
                definition_id = defId,
                nodes_removed = nodesRemoved,
                errors = errors.Count > 0 ? errors : null,
                component_count = ghDoc.Objects.Count(o => o is IGH_Component || o is IGH_Param),
                remarks = remarks
            };
        }

        // ==================== reference images ====================

        private static Assembly GetVectorizeAssembly()
        {
            // The lookup runs once; the flag also caches a null result, so a Vectorize assembly
            // loaded later is not seen.
            if (!_vectorizeChecked)
            {
                _vectorizeAsm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "Vectorize");
                _vectorizeChecked = true;
            }
            return _vectorizeAsm;
        }

        private static object LoadReferenceImage(JObject p)
        {
            // The path is sanitized before the existence check and the bitmap load.
            string imagePath = SanitizePath(Require(p, "image_path").ToString());

            if (!System.IO.File.Exists(imagePath))
                throw new ArgumentException("Image file not found: '" + imagePath + "'");

            int pixelWidth;
            int pixelHeight;
            // The bitmap is opened only to read its pixel size and is disposed straight away, so
            // the file is not held open.
            using (var bmp = new System.Drawing.Bitmap(imagePath))
            {
                pixelWidth = bmp.Width;
                pixelHeight = bmp.Height;
            }

            // Height follows the image's aspect ratio; for example, 1000×500 pixels with width 20
            // gives height 10.
            double aspect = (double)pixelHeight / pixelWidth;
            // Without "width", the frame is one model unit per pixel.
            double width = (double)(p["width"] ?? pixelWidth);
            double height = width * aspect;

            // Without "origin", the frame's plane sits at the world origin.
            var origin = p["origin"] != null ? GetPoint(p["origin"]) : Point3d.Origin;

            // Picture frame plane so it faces the top (construction) view
            var plane = new Plane(origin, Vector3d.ZAxis);

            var id = Doc.Objects.AddPictureFrame(plane, imagePath, false, width, height, true, false); // last argument false: the image is linked, not embedded

            if (id == Guid.Empty)
                throw new InvalidOperationException("Failed to create PictureFrame.");

            Doc.Views.Redraw();
            // pixels_per_unit is the pixel width over the model width; 1000 pixels over 20 units
            // gives 50.
            return new
            {
                object_id = id.ToString(),
                pixel_width = pixelWidth,
                pixel_height = pixelHeight,
                width = width,
                height = height,
                pixels_per_unit = pixelWidth / width
            };
        }
    }
}
