/*
 * Handles JSON commands and returns anonymous result objects. The commands list and switch open
 * Rhino documents, keep MCP relay, feedback and intent state, add primitive geometry to the active
 * document, and track Grasshopper definitions by string id. State shared across calls lives in
 * static fields of the class: the declared skill and its timestamp, the map from definition id to
 * GH_Document, the per-definition maps from id to object, the set of adopted canvas ids, the
 * last-used id and the counter that mints new ids. Geometry handlers read inputs through Require
 * and GetPoint, add the object to Doc, redraw and return the new Guid as a string. Grasshopper
 * handlers first resolve a definition through GetGHDefinition, which can adopt the canvas document
 * as a side effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Types.Transforms;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using JToken = Newtonsoft.Json.Linq.JToken;
using Rhino.Render;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Commands;
namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        /// <summary>
        /// Walks every open document, skipping null entries, and flags the one whose runtime serial
        /// matches the active document; with no active document, no entry is flagged. The hint text
        /// depends on whether more than one document is open, and active_port is null when the
        /// plugin instance is null.
        /// </summary>
        private static object ListDocuments(JObject p)
        {
            var active = RhinoDoc.ActiveDoc;
            var docs = new List<object>();
            foreach (var d in RhinoDoc.OpenDocuments())
            {
                if (d == null) continue;
                // A runtime serial number identifies the document only within the current Rhino
                // session, so it is what switch_document expects back.
                uint serial = d.RuntimeSerialNumber;
                docs.Add(new
                {
                    serial_number = serial,
                    name = d.Name ?? "Untitled",
                    path = d.Path ?? "",
                    object_count = d.Objects.Count,
                    is_active = active != null && d.RuntimeSerialNumber == active.RuntimeSerialNumber,
                    model_unit = d.ModelUnitSystem.ToString()
                });
            }
            var plugin = RhinoElnerio.RhinoElnerioPlugin.Instance;
            return new
            {
                documents = docs,
                count = docs.Count,
                active_port = plugin?.ActiveMcpPort,
                hint = docs.Count > 1
                    ? "Use switch_document(serial_number) to activate a different document."
                    : "Only one document is open in this Rhino instance."
            };
        }

        private static object SwitchDocument(JObject p)
        {
            // Value<uint> throws on non-numeric or negative tokens, for example -1. Any conversion
            // failure is rethrown as an ArgumentException carrying a readable message.
            var snToken = Require(p, "serial_number");
            uint serial;
            try { serial = snToken.Value<uint>(); }
            catch { throw new ArgumentException("serial_number must be a positive integer."); }

            var target = RhinoDoc.FromRuntimeSerialNumber(serial);
            if (target == null)
                throw new InvalidOperationException(
                    $"No document with serial_number {serial}. " +
                    "Call list_documents to see available documents.");

            var active = RhinoDoc.ActiveDoc;
            // Returns early with already_active set when the target is already active, so
            // GuidRegistry is left untouched on this path.
            if (active != null && target.RuntimeSerialNumber == active.RuntimeSerialNumber)
                return new
                {
                    activated = target.Name ?? "Untitled",
                    path = target.Path ?? "",
                    object_count = target.Objects.Count,
                    already_active = true
                };

            // Rhino 8+: RhinoDoc.MakeActive(). Use reflection so the same binary
            // compiles and runs in Rhino 7 without a hard dependency on the 8+ API.
            var makeActive = target.GetType().GetMethod("MakeActive",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // GetMethod returns null when the running RhinoDoc type has no public instance
            // MakeActive, and that case becomes an explicit error rather than a silent no-op.
            if (makeActive != null)
            {
                makeActive.Invoke(target, null);
            }
            else
            {
                throw new InvalidOperationException(
                    "Document switching within one Rhino instance is only supported in Rhino 8+. " +
                    "In Rhino 7, open each file in a separate Rhino instance and use switch_rhino_instance(port) to switch between them.");
            }

            // GuidRegistry is cleared only after the active document has actually changed.
            GuidRegistry.Clear();
            return new
            {
                activated = target.Name ?? "Untitled",
                path = target.Path ?? "",
                object_count = target.Objects.Count,
                model_unit = target.ModelUnitSystem.ToString()
            };
        }

        #region Tool Execution
        // Current declared skill for the MCP tool loop, or null if unset / expired.
        internal static string CurrentMcpDeclaredSkill
        {
            // Expiry is lazy and happens only on read. Once more than the TTL has passed since
            // _mcpDeclaredSkillAt, the getter nulls the field and returns null. With a 30-minute
            // TTL and a declaration 31 minutes old, for example, the first read clears it.
            get
            {
                if (string.IsNullOrEmpty(_mcpDeclaredSkill)) return null;
                if (DateTime.UtcNow - _mcpDeclaredSkillAt > _mcpDeclaredSkillTtl)
                {
                    _mcpDeclaredSkill = null;
                    return null;
                }
                return _mcpDeclaredSkill;
            }
        }

        // Non-fatal: returns { recorded:false } if no MCP conversation_id is active.
        private static object SubmitFeedback(JObject p)
        {
            // Rating is optional, and an explicit JSON null counts as absent. Only 0, 1 and 2 are
            // accepted: 3 throws, and a non-integer token makes Value<int> throw.
            var ratingTok = p["rating"];
            int? rating = null;
            if (ratingTok != null && ratingTok.Type != JTokenType.Null)
            {
                int r = ratingTok.Value<int>();
                if (r < 0 || r > 2) throw new ArgumentException("rating must be 0 (bad), 1 (ok) or 2 (good).");
                rating = r;
            }
            string category = p["category"]?.ToString();
            string text = p["text"]?.ToString();
            string conversationId = p["conversation_id"]?.ToString();
            // If the client did not pass the conversation_id, use the one tracked by the telemetry bridge.
            if (string.IsNullOrWhiteSpace(conversationId))
            {
                // Falls back to the conversation id last seen by the telemetry bridge; if that is
                // also blank, the next check returns recorded=false without throwing.
                conversationId = RhinoElnerio.AI.McpTelemetryBridge.LastConversationId;
            }
            if (string.IsNullOrWhiteSpace(conversationId))
                return new { recorded = false, reason = "No active MCP conversation_id; submit at least one tool call first." };

            var signals = new List<string>();
            // implicit_signals is read only when it is a JSON array. Blank or null entries are
            // dropped, so ["a", "", null] yields a single signal.
            var implicitSignals = p["implicit_signals"] as JArray;
            if (implicitSignals != null)
                foreach (var s in implicitSignals)
                {
                    string sv = s?.ToString();
                    if (!string.IsNullOrWhiteSpace(sv)) signals.Add(sv);
                }

            // Both the opted-out case and any exception from loading config or submitting return
            // recorded=false instead of propagating. recorded=true is reached only after
            // SubmitConversationRating returns normally.
            try
            {
                var cfg = AI.AIConfig.Load();
                if (cfg != null && cfg.TelemetryOptIn)
                {
                    using var client = new AI.TelemetryClient(cfg);
                    client.SubmitConversationRating(conversationId, rating, category, text, signals);
                }
                else
                {
                    return new { recorded = false, reason = "Telemetry is opted-out; feedback discarded locally." };
                }
            }
            catch (Exception)
            {
                return new { recorded = false, reason = "Failed to submit feedback." };
            }

            return new
            {
                recorded = true,
                conversation_id = conversationId,
                rating,
                category,
                message = "Feedback recorded. Thank you — this improves the flywheel."
            };
        }

        private static object WaitForUserPrompt(JObject p)
        {
            // Defaults to 300 seconds and clamps any supplied value into 1..1800, so 0 becomes 1
            // and 5000 becomes 1800.
            int timeout = 300;
            var ts = p["timeout_seconds"];
            if (ts != null && ts.Type != JTokenType.Null)
                timeout = Math.Max(1, Math.Min(ts.Value<int>(), 1800));

            try
            {
                var task = RhinoElnerio.UI.ChatPanel
                    .WaitForUserPromptAsync(timeout, System.Threading.CancellationToken.None);
                // Blocks the calling thread until the chat panel delivers a message or the wait
                // ends.
                string msg = task.GetAwaiter().GetResult();
                return new
                {
                    success = true,
                    message = msg,
                    hint = "User message received from Rhino chat panel."
                };
            }
            catch (System.OperationCanceledException)
            {
                // The token passed in is CancellationToken.None, so a cancellation can only come
                // from inside the wait itself, and it is reported as a timeout the client can
                // retry.
                return new
                {
                    success = false,
                    timed_out = true,
                    hint = $"No user message in {timeout}s. Call wait_for_user_prompt again to keep waiting."
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        private static object DisplayAssistantMessage(JObject p)
        {
            // Require rejects a missing text field, and any other token type is rendered through
            // ToString.
            string text = Require(p, "text").ToString();
            // Cap at 16k chars; the panel rendering is for user reading,
            // not machine consumption.
            if (text.Length > 16000) text = text.Substring(0, 16000) + "\n\n[…truncated]";
            UI.ChatPanel.DisplayRelayAssistantMessage(text);
            return new
            {
                success = true,
                rendered_chars = text.Length,
                hint = "Message rendered in Rhino chat panel."
            };
        }

        private static object ExitMcpRelay(JObject p)
        {
            // The result always reports recorded=true, because nothing here inspects what
            // ExitMcpRelay did.
            UI.ChatPanel.ExitMcpRelay();
            return new
            {
                recorded = true,
                reason = "MCP relay mode exited."
            };
        }

        // Clears the cached declared skill.
        private static object MarkContextPrimed(JObject p)
        {
            // Only the skill name is reset; the timestamp stays. This is harmless because
            // CurrentMcpDeclaredSkill checks for an empty name before comparing times.
            _mcpDeclaredSkill = null;
            return new { success = true };
        }

        // Let MCP clients tag their tool calls with a skill_id for downstream stats.
        private static object DeclareIntent(JObject p)
        {
            // The id is trimmed before the length check, so "   " becomes empty and is rejected.
            // An 81-character id is also rejected.
            string skillId = Require(p, "skill_id").ToString().Trim();
            if (skillId.Length == 0 || skillId.Length > 80) throw new ArgumentException("skill_id must be 1..80 chars.");
            string partner = null;
            // Any failure in the warning lookup is swallowed, and partner_gaps is then null.
            try { partner = RhinoElnerio.AI.SkillTracker.FormatWarnings(skillId); } catch { }
            _mcpDeclaredSkill = skillId;
            // Stamping the time restarts the TTL window, so declaring again refreshes an id that
            // was about to expire.
            _mcpDeclaredSkillAt = DateTime.UtcNow;
            return new
            {
                success = true,
                skill_id = skillId,
                expires_in_minutes = (int)_mcpDeclaredSkillTtl.TotalMinutes,
                partner_gaps = partner,
                message = "Intent recorded. Subsequent tool calls in this session will be attributed to this skill for stats tracking."
            };
        }

        private static object AddPoint(JObject p)
        {
            // GetPoint converts the location token. The returned id is Guid.Empty if the document
            // refuses the point.
            var pt = GetPoint(Require(p, "location"));
            Guid id = Doc.Objects.AddPoint(pt);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddLine(JObject p)
        {
            var from = GetPoint(Require(p, "from"));
            var to = GetPoint(Require(p, "to"));
            Guid id = Doc.Objects.AddLine(from, to);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddPolyline(JObject p)
        {
            // Each element of the points array goes through GetPoint in order; the points form one
            // open or closed polyline exactly as listed.
            var points = Require(p, "points").Select(t => GetPoint(t)).ToArray();
            var pl = new Polyline(points);
            Guid id = Doc.Objects.AddPolyline(pl);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddCircle(JObject p)
        {
            var center = GetPoint(Require(p, "center"));
            double r = Require(p, "radius").Value<double>();
            var circle = new Circle(center, r);
            Guid id = Doc.Objects.AddCircle(circle);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddArc(JObject p)
        {
            var center = GetPoint(Require(p, "center"));
            double r = Require(p, "radius").Value<double>();
            // Angles arrive in degrees and are converted to radians, so 90 becomes π/2 ≈ 1.5708.
            // The arc lies on the circle's plane, which is parallel to world XY through center.
            double start = Require(p, "start_angle").Value<double>() * Math.PI / 180;
            double end = Require(p, "end_angle").Value<double>() * Math.PI / 180;
            var arc = new Arc(new Circle(center, r), new Interval(start, end));
            Guid id = Doc.Objects.AddArc(arc);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddBox(JObject p)
        {
            var corner = GetPoint(Require(p, "corner"));
            double sx = Require(p, "x").Value<double>();
            double sy = Require(p, "y").Value<double>();
            double sz = Require(p, "z").Value<double>();

            // The sizes are offsets from the corner along world axes. A corner at (1,2,0) with x=3
            // gives the X interval [1,4], and negative sizes extend the box the other way.
            var box = new Box(Plane.WorldXY,
                new Interval(corner.X, corner.X + sx),
                new Interval(corner.Y, corner.Y + sy),
                new Interval(corner.Z, corner.Z + sz));

            var brep = box.ToBrep();
            Guid id = Doc.Objects.AddBrep(brep);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddSphere(JObject p)
        {
            var center = GetPoint(Require(p, "center"));
            double r = Require(p, "radius").Value<double>();
            var sphere = new Sphere(center, r);
            Guid id = Doc.Objects.AddSphere(sphere);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddCylinder(JObject p)
        {
            // Handle both "center" and "base" parameters
            if (p["center"] == null && p["base"] != null)
            {
                // Writes into the request object itself, so "base" is copied to "center" only when
                // "center" is absent.
                p["center"] = p["base"];
            }
            var center = GetPoint(Require(p, "center"));
            double r = Require(p, "radius").Value<double>();
            double h = Require(p, "height").Value<double>();

            // The base circle is normal to +Z, so the cylinder rises from center by height.
            // ToBrep(true, true) caps both ends to give a closed solid.
            var circle = new Circle(new Plane(center, Vector3d.ZAxis), r);
            var cylinder = new Cylinder(circle, h);
            Guid id = Doc.Objects.AddBrep(cylinder.ToBrep(true, true));
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddCone(JObject p)
        {
            // Handle both "center" and "base" parameters
            if (p["center"] == null && p["base"] != null)
            {
                p["center"] = p["base"];
            }
            var center = GetPoint(Require(p, "center"));
            double r = Require(p, "radius").Value<double>();
            double h = Require(p, "height").Value<double>();

            // The plane origin is the cone's apex, placed height above center with its axis
            // pointing down, so the base circle lands on center. With center (0,0,0) and h=5, the
            // apex is (0,0,5). ToBrep(true) caps the base.
            var plane = new Plane(center + Vector3d.ZAxis * h, -Vector3d.ZAxis);
            var cone = new Cone(plane, h, r);
            Guid id = Doc.Objects.AddBrep(cone.ToBrep(true));
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddEllipse(JObject p)
        {
            var center = GetPoint(Require(p, "center"));
            double rx = Require(p, "radius_x").Value<double>();
            double ry = Require(p, "radius_y").Value<double>();

            var plane = new Plane(center, Vector3d.ZAxis);
            // radius_x is measured along the plane's X axis and radius_y along its Y axis, in a
            // plane through center normal to +Z.
            var ellipse = new Ellipse(plane, rx, ry);
            var ellipseCurve = ellipse.ToNurbsCurve();
            
            if (ellipseCurve == null)
                throw new InvalidOperationException("Failed to create ellipse curve.");

            Guid id = Doc.Objects.AddCurve(ellipseCurve);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object AddTorus(JObject p)
        {
            var center = GetPoint(Require(p, "center"));
            double majorRadius = Require(p, "major_radius").Value<double>();
            double minorRadius = Require(p, "minor_radius").Value<double>();

            var plane = new Plane(center, Vector3d.ZAxis);
            var torus = new Torus(plane, majorRadius, minorRadius);
            // ToRevSurface returns a revolution surface. The as-cast and the null checks turn a
            // failed build into an explicit error instead of adding nothing.
            var surface = torus.ToRevSurface() as Surface;
            
            if (surface == null)
                throw new InvalidOperationException("Failed to create torus surface.");
            
            var brep = surface.ToBrep();
            if (brep == null)
                throw new InvalidOperationException("Failed to convert torus to Brep.");

            Guid id = Doc.Objects.AddBrep(brep);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }
        #endregion

        #region Grasshopper Helpers

        // Helper to check if a definition ID belongs to the live user canvas (tracked, never removed).
        internal static bool IsAdoptedDefinition(string definitionId) =>
            definitionId != null && _adoptedDefinitionIds.Contains(definitionId);

        /// <summary>
        /// Resolution order: "canvas" (any case) forces canvas adoption. A blank id, "current" or
        /// "active" maps to the last used id. Then an exact key match is tried. When exactly one
        /// definition is tracked, it is returned whatever the id was: asking for "gh_9" with only
        /// "gh_1" tracked returns gh_1. With none tracked, the canvas is tried before throwing with
        /// the list of keys.
        /// </summary>
        private static GH_Document GetGHDefinition(string definitionId)
        {
            if (definitionId != null && definitionId.Equals("canvas", StringComparison.OrdinalIgnoreCase))
            {
                var adopted = AdoptActiveCanvasDocument();
                if (adopted != null) return _ghDefinitions[adopted];
                throw new ArgumentException("No Grasshopper document is open on the canvas. Open Grasshopper and load or build a definition first.");
            }
            if (string.IsNullOrWhiteSpace(definitionId) ||
                definitionId.Equals("current", StringComparison.OrdinalIgnoreCase) ||
                definitionId.Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                definitionId = _lastGhDefinitionId;
            }

            // _lastGhDefinitionId may still name a definition that was closed, in which case this
            // lookup fails and resolution falls through to the later cases.
            if (definitionId != null && _ghDefinitions.TryGetValue(definitionId, out var gh))
            {
                return gh;
            }

            if (_ghDefinitions.Count == 1)
            {
                var only = _ghDefinitions.First();
                _lastGhDefinitionId = only.Key;
                return only.Value;
            }

            // No definition tracked yet: fall back to the document on the live Grasshopper canvas.
            if (_ghDefinitions.Count == 0)
            {
                var adopted = AdoptActiveCanvasDocument();
                if (adopted != null) return _ghDefinitions[adopted];
            }

            var hint = _ghDefinitions.Count > 0
                ? " Available: " + string.Join(", ", _ghDefinitions.Keys) + " (or use \"canvas\" for the user's open document)"
                : " No definitions loaded and no document is open on the Grasshopper canvas.";
            throw new ArgumentException("Grasshopper definition '" + (definitionId ?? "(empty)") + "' not found." + hint);
        }

        // Pull the Grasshopper document the user has open on the canvas and track it so canvas-aware ops resolve it. Returns the tracked id, or null if there is no canvas document.
        private static string AdoptActiveCanvasDocument()
        {
            GH_Document canvasDoc = null;
            try
            {
                // Reaches Grasshopper.Instances.ActiveCanvas and its Document through reflection.
                // Any exception on the way means no canvas document.
                var ghInstance = typeof(global::Grasshopper.Instances);
                var canvasProp = ghInstance.GetProperty("ActiveCanvas");
                var canvas = canvasProp?.GetValue(null);
                var docProp = canvas?.GetType().GetProperty("Document");
                canvasDoc = docProp?.GetValue(canvas) as GH_Document;
            }
            catch
            {
                return null;
            }
            // An empty canvas document with zero objects is not adopted, so "canvas" requests then
            // fail with the no-document message.
            if (canvasDoc == null || canvasDoc.ObjectCount == 0)
                return null;

            // Reuse an existing tracked id if this is the same document object; otherwise mint one.
            foreach (var kv in _ghDefinitions)
            {
                // Reference equality finds the same document object already tracked under an
                // existing id. That id is reused and becomes the last used id.
                if (ReferenceEquals(kv.Value, canvasDoc))
                {
                    _lastGhDefinitionId = kv.Key;
                    return kv.Key;
                }
            }

            // Canvas ids share the counter with opened definitions, so numbers never collide:
            // after gh_1, the next canvas id is gh_canvas_2. Adding the id to the adopted set
            // keeps eviction and close from disposing a document the user owns.
            var id = $"gh_canvas_{++_ghDefinitionCounter}";
            _ghDefinitions[id] = canvasDoc;
            _ghObjectIdMaps[id] = new Dictionary<int, IGH_DocumentObject>();
            _adoptedDefinitionIds.Add(id);
            _lastGhDefinitionId = id;
            return id;
        }

        // Helper to get or create id → object mapping for a definition
        private static Dictionary<int, IGH_DocumentObject> GetOrCreateIdMap(string definitionId)
        {
            // The map is created lazily, because OpenGrasshopperDefinition registers a document
            // without creating one.
            if (!_ghObjectIdMaps.TryGetValue(definitionId, out var map))
            {
                map = new Dictionary<int, IGH_DocumentObject>();
                _ghObjectIdMaps[definitionId] = map;
            }
            return map;
        }

        private static object OpenGrasshopperDefinition(JObject p)
        {
            // SanitizePath is applied before the path reaches GH_DocumentIO, and the sanitized
            // value is what the result echoes back.
            string path = SanitizePath(Require(p, "file_path").ToString());
            
            // Grasshopper must already be loaded by the user.
            var ghDocServer = global::Grasshopper.Instances.DocumentServer;
            if (ghDocServer == null)
                throw new InvalidOperationException("Grasshopper is not loaded. Open Grasshopper in Rhino first.");

            var io = new GH_DocumentIO();
            if (!io.Open(path))
                throw new InvalidOperationException("Failed to open Grasshopper file: " + path);
            
            var ghDoc = io.Document;
            if (ghDoc == null)
                throw new InvalidOperationException("Grasshopper document is null after opening.");
            
            // At capacity, one definition is removed before the new one is inserted. It is the
            // first non-adopted key in the dictionary's enumeration order, and it is taken off the
            // document server and disposed. When every tracked definition is adopted, nothing is
            // evicted.
            if (_ghDefinitions.Count >= MaxGHDefinitions)
            {
                // Evict oldest non-adopted definition (never evict live user's canvas document)
                var oldest = _ghDefinitions.Keys.FirstOrDefault(k => !IsAdoptedDefinition(k));
                if (oldest != null)
                {
                    var oldDoc = _ghDefinitions[oldest];
                    var ghDocServerEvict = global::Grasshopper.Instances.DocumentServer;
                    ghDocServerEvict?.RemoveDocument(oldDoc);
                    oldDoc.Dispose();
                    _ghDefinitions.Remove(oldest);
                    _ghObjectIdMaps.Remove(oldest);
                }
            }

            // The counter is incremented before use, so the first opened file is gh_1. The new id
            // becomes the default for later blank or "current" requests.
            var id = $"gh_{++_ghDefinitionCounter}";
            _ghDefinitions[id] = ghDoc;
            _lastGhDefinitionId = id;

            ghDocServer.AddDocument(ghDoc);

            return new { definition_id = id, object_count = ghDoc.ObjectCount, file_path = path };
        }

        private static object CloseGrasshopperDefinition(JObject p)
        {
            string definitionId = Require(p, "definition_id").ToString();
            var ghDoc = GetGHDefinition(definitionId);
            // GetGHDefinition may have substituted a different definition for the requested id,
            // for example through "canvas", "current" or the single-definition fallback. The
            // actual key is therefore found by reference before anything is removed.
            var resolvedDefinitionId = _ghDefinitions.FirstOrDefault(kv => ReferenceEquals(kv.Value, ghDoc)).Key ?? definitionId;
            // Adopted canvas documents are only dropped from tracking and are never removed from
            // the server or disposed. The result reports closed=false with untracked=true.
            if (IsAdoptedDefinition(resolvedDefinitionId))
            {
                _ghDefinitions.Remove(resolvedDefinitionId);
                _ghObjectIdMaps.Remove(resolvedDefinitionId);
                _adoptedDefinitionIds.Remove(resolvedDefinitionId);
                return new
                {
                    definition_id = resolvedDefinitionId,
                    closed = false,
                    untracked = true,
                    hint = "User-owned canvas document untracked; left open on the canvas."
                };
            }
            // Owned definitions are unregistered from the document server, disposed, and dropped
            // from both maps.
            var ghDocServer = global::Grasshopper.Instances.DocumentServer;
            if (ghDocServer != null) ghDocServer.RemoveDocument(ghDoc);
            ghDoc.Dispose();
            _ghDefinitions.Remove(resolvedDefinitionId);
            _ghObjectIdMaps.Remove(resolvedDefinitionId);

            return new { definition_id = resolvedDefinitionId, closed = true };
        }

        private static List<string> GHRuntimeErrors(GH_Document document)
        {
            // Flattens the error-level runtime messages of every active object into one list
            // without naming the source objects.
            return document.Objects.OfType<IGH_ActiveObject>()
                .SelectMany(obj => obj.RuntimeMessages(GH_RuntimeMessageLevel.Error))
                .ToList();
        }

        private static bool GHHasCurrentSolution(GH_Document document)
        {
            // A disabled document, or solutions disabled globally, never counts as solved.
            // Otherwise every active object must be Computed or Failed, which is true for a
            // document with no active objects at all.
            if (!document.Enabled || !GH_Document.EnableSolutions)
                return false;
            return document.Objects.OfType<IGH_ActiveObject>()
                .All(obj => obj.Phase == GH_SolutionPhase.Computed || obj.Phase == GH_SolutionPhase.Failed);
        }

        private static void CaptureGHQuality(
            GH_Document document,
            string operation,
            int? initialErrors = null,
            bool validationAvailable = true)
        {
            // Counts warning messages across active objects. Connections are the sum of
            // SourceCount over component inputs, so each wire is counted once at its receiving
            // end.
            var warnings = document.Objects.OfType<IGH_ActiveObject>()
                .Sum(obj => obj.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count);
            var connections = document.Objects.OfType<IGH_Component>()
                .Sum(obj => obj.Params.Input.Sum(input => input.SourceCount));
            var activeObjects = document.Objects.OfType<IGH_ActiveObject>().ToList();
            validationAvailable = validationAvailable && GHHasCurrentSolution(document);
            var errors = GHRuntimeErrors(document);
            // A Failed phase with no error message still adds a synthetic entry, so a failure
            // never reads as zero errors.
            if (errors.Count == 0 && activeObjects.Any(obj => obj.Phase == GH_SolutionPhase.Failed))
                errors.Add("A component failed without a runtime error message.");
            RhinoElnerio.AI.GhSolveStats.Record(
                document.Objects.Count, connections, errors, warnings, operation,
                initialErrors, validationAvailable);
        }

        private static void SolveGHWithQuality(GH_Document document)
        {
            // The error count is taken before NewSolution, which replaces runtime messages, so it
            // records the state before solving for comparison. The stats are cleared before the
            // solve so that only this run is recorded.
            int initialErrors = GHRuntimeErrors(document).Count;
            RhinoElnerio.AI.GhSolveStats.Clear();
            document.NewSolution(true);
            CaptureGHQuality(document, "solve", initialErrors);
        }

        private static object RunGrasshopperDefinition(JObject p)
        {
            string did = Require(p, "definition_id").ToString();
            var ghDoc = GetGHDefinition(did);

            // Each property of inputs is applied through SetGHComponentValue by name, and all of
            // them are applied before the solve so the solution sees them.
            var inputs = p["inputs"] as JObject;
            if (inputs != null)
            {
                foreach (var prop in inputs.Properties())
                {
                    SetGHComponentValue(ghDoc, prop.Name, prop.Value);
                }
            }

            SolveGHWithQuality(ghDoc);

            var errors = new List<string>();
            // Repeats the error collection with each message prefixed by the object's nickname,
            // which makes it readable for the caller.
            foreach (var obj in ghDoc.Objects)
            {
                if (obj is IGH_ActiveObject ao)
                {
                    foreach (var msg in ao.RuntimeMessages(GH_RuntimeMessageLevel.Error))
                    {
                        errors.Add(obj.NickName + ": " + msg);
                    }
                }
            }

            var outputs = CollectGHOutputs(ghDoc);
            // solved is stricter than has_current_solution: a Failed component still counts as a
            // current solution but prevents solved. definition_id echoes the requested string,
            // such as "canvas", not the resolved key.
            return new
            {
                // solved: no errors and every component computed.
                definition_id = did,
                solved = errors.Count == 0 && GHHasCurrentSolution(ghDoc) && ghDoc.Objects.OfType<IGH_ActiveObject>()
                    .All(obj => obj.Phase == GH_SolutionPhase.Computed),
                has_current_solution = GHHasCurrentSolution(ghDoc),
                outputs,
                errors = errors.Count > 0 ? errors : null
            };
        }
        #endregion
    }
}
