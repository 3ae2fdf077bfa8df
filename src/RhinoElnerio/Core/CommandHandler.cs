/*
 * Dispatches tool calls by name: _handlers maps each tool string to a function that takes the
 * call's JSON parameters, reads them through helpers such as Require, GetPoint and GetGuid,
 * changes the active Rhino document through Doc, usually redraws the views, and returns an
 * anonymous result object. Static sets beside the table group tool names (Grasshopper, script
 * execution, read-only), and static fields hold per-process state such as open Grasshopper
 * definitions, lazily filled JSON references and throttling timestamps. The drafting, block and
 * scripting handlers are written out as methods below, while other entries bind method groups of
 * the same class. Script handlers pass code through ScriptValidator before running it. The Python
 * handlers wrap the code so that its result and its errors come back as marked lines in the
 * printed output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Special;
using RhinoElnerio.AI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Runtime;
using Microsoft.CodeAnalysis.Scripting;
using SysMath = System.Math;
using SysText = System.Text;
using SysLinq = System.Linq;
using SysCollections = System.Collections.Generic;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ── Command name blacklist ─────────────────────────────────────────────
        // Any command string containing one of these patterns is rejected before
        // execution. Acts as defense-in-depth for AI-generated commands.
        private static readonly string[] ForbiddenCommandPatterns =
        {
            "_-Command",           // command-within-command shell
            "#",                   // command chaining
            "Application.Exit",
            "Shell.",
            "IO.File.Delete",
            "IO.File.Write",
            "System.Environment",
            "Process.Start",
            "RunScript",           // script-running commands: execute_python/execute_csharp validate scripts
            "RunPythonScript",
            "LoadScript",
            "ReadCommandFile"
        };

        // ── Python marker (U+0002 STX — impossible in normal file paths) ──────
        private const string PyResultMarker = "\x02PYRESULT:";
        /// <summary>
        /// ExecutePython looks for the last occurrence of this prefix in the captured output and
        /// turns the text after it into an exception message. The wrapper script prints the same
        /// prefix through the Python literal '\x02PYERROR:', so the constant and that literal must
        /// stay identical or errors would be missed.
        /// </summary>
        private const string PyErrorMarker = "\x02PYERROR:";

        // ── Path guards ───────────────────────────────────────────────────────
        private static readonly char[] ForbiddenPathChars = { '\0', '<', '>', '|' };

        /// <summary>
        /// Tool names that act on Grasshopper definitions; each of the sixteen entries also has a
        /// key in _handlers. The set uses the default comparer, so membership is case-sensitive and
        /// ordinal.
        /// </summary>
        private static readonly HashSet<string> GrasshopperCommands = new HashSet<string>
        {
            "open_grasshopper_definition", "close_grasshopper_definition", "run_grasshopper_definition",
            "get_grasshopper_outputs", "set_grasshopper_input", "list_grasshopper_components",
            "bake_grasshopper_objects", "list_available_gh_components", "create_grasshopper_definition_from_json",
            "get_gh_definition_state", "add_gh_components", "connect_gh_components", "disconnect_gh_components",
            "remove_gh_components", "refactor_gh_definition", "generate_gh_definition",
        };
        /// <summary>
        /// The four names here are the handlers that run caller-supplied Python, C# or Rhino
        /// command strings. Each of them has an entry in _handlers.
        /// </summary>
        private static readonly HashSet<string> ScriptExecutionCommands = new HashSet<string>
        {
            "execute_python", "execute_csharp", "generate_script", "run_command",
        };
        // Inspection tools: they run outside any undo record (undo/redo must not open one). The consult policy's
        // tools are all inspection tools, so the set starts from them.
        private static readonly HashSet<string> ReadOnlyCommands = new HashSet<string>(RhinoElnerio.AI.ToolDefinitions.ConsultToolNames)
        {
            "get_selected_objects_BG_CHECK", "get_objects", "capture_viewport", "get_curve_control_points",
            "closest_point", "curve_curve_intersection", "curve_surface_intersection", "divide_curve",
            "get_object_centroid", "check_collisions", "list_groups", "get_user_text", "get_document_user_text",
            "get_block_definitions", "get_view_info", "get_cplane", "lookup_building_code", "list_building_codes",
            "validate_against_code", "analyze_building_code", "get_element_type", "list_bim_schemas",
            "filter_by_element_type", "get_lessons", "list_user_skills", "discover_tools", "undo", "redo",
        };
        /// <summary>
        /// filter_objects is the only tool listed; the allowed-parameter table below is the data a
        /// per-tool parameter check would compare against.
        /// </summary>
        private static readonly HashSet<string> StrictParamValidationTools = new HashSet<string> { "filter_objects" };
        /// <summary>
        /// Lazy&lt;T&gt; built from a delegate defaults to thread-safe execution-and-publication
        /// mode, so BuildAllowedParams runs at most once, on first access to Value, even when two
        /// threads read it together.
        /// </summary>
        private static readonly Lazy<Dictionary<string, HashSet<string>>> _allowedParamsCache =
            new Lazy<Dictionary<string, HashSet<string>>>(BuildAllowedParams);
        /// <summary>
        /// A static DateTime starts at DateTime.MinValue, so before any capture has been recorded,
        /// the time since the last capture is far longer than the five-second minimum interval
        /// declared next.
        /// </summary>
        private static DateTime _lastViewportCapture;
        private static readonly TimeSpan ViewportCaptureMinInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The declared skill name and the time it was set are kept as a pair, and the
        /// thirty-minute span below is the lifetime the pair is given. The string is null until a
        /// skill is first declared.
        /// </summary>
        private static string _mcpDeclaredSkill;
        private static DateTime _mcpDeclaredSkillAt;
        private static readonly TimeSpan _mcpDeclaredSkillTtl = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Cap of 20 that belongs with the definition registry declared just below.
        /// </summary>
        private const int MaxGHDefinitions = 20;
        /// <summary>
        /// Open Grasshopper documents keyed by a string definition id. Static state: the registry
        /// lives as long as the plugin process and is shared by every call that reaches these
        /// handlers.
        /// </summary>
        private static readonly Dictionary<string, GH_Document> _ghDefinitions = new Dictionary<string, GH_Document>();
        /// <summary>
        /// Second-level map for each definition id, from an integer id to a Grasshopper document
        /// object, so later calls can name components by number instead of by Guid.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, IGH_DocumentObject>> _ghObjectIdMaps = new Dictionary<string, Dictionary<int, IGH_DocumentObject>>();
        /// <summary>
        /// Counter and last-id fields for the definition registry; both start at their defaults (0
        /// and null) until a definition is registered.
        /// </summary>
        private static int _ghDefinitionCounter;
        private static string _lastGhDefinitionId;
        /// <summary>
        /// Definition ids placed in a set of their own, apart from the registry dictionary, so
        /// membership can be tested without touching the documents.
        /// </summary>
        private static readonly HashSet<string> _adoptedDefinitionIds = new HashSet<string>();
        /// <summary>
        /// Filled by LoadGHAliases during type initialization. Static field initializers in this
        /// file run in textual order, so the aliases already exist by the time _handlers is built
        /// further down.
        /// </summary>
        private static readonly Dictionary<string, string> _ghAliases = LoadGHAliases();
        /// <summary>
        /// Lazily filled values: none of these fields has an initializer, so each one stays null
        /// until a loader assigns it.
        /// </summary>
        private static Dictionary<string, List<object>> _ghConnectionExamples;
        /// <summary>
        /// Paired with the bool below, so that a null assembly can be told apart from one that has
        /// never been looked up.
        /// </summary>
        private static System.Reflection.Assembly _vectorizeAsm;
        private static bool _vectorizeChecked;
        private static JObject _buildingCodes;
        private static JObject _bimSchemas;
        private static JObject _rhinocommonApi;
        private static JObject _rhinoscriptsyntaxApi;
        /// <summary>
        /// Both folders sit under the roaming application-data folder, in RhinoElnerio\skills and
        /// RhinoElnerio\techniques. The paths are computed once at type initialization; nothing
        /// here creates the directories.
        /// </summary>
        private static readonly string UserSkillsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio", "skills");
        private static readonly string UserTechniquesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio", "techniques");

        /// <summary>
        /// The dispatch table. Index initializers of the form ["name"] = handler call the indexer
        /// setter, not Add, so a repeated key silently replaces the earlier entry instead of
        /// throwing. Lookups are case-sensitive. Each value is a Func&lt;JObject, object&gt;: the
        /// parameters come in as a JObject and an anonymous object goes out. Method groups such as
        /// ScaleObject convert to that delegate type directly.
        /// </summary>
        private static readonly Dictionary<string, Func<JObject, object>> _handlers =
            new Dictionary<string, Func<JObject, object>>
            {
                // ── Geometry Creation ──
                ["create_point"] = p =>
                {
                    // The position goes through Require and then GetPoint. The result echoes the
                    // point back as x, y and z next to the new object's Guid.
                    var pt = GetPoint(Require(p, "position"));
                    var id = Doc.Objects.AddPoint(pt);
                    Doc.Views.Redraw();
                    return new { id = id.ToString(), position = new { x = pt.X, y = pt.Y, z = pt.Z } };
                },

                ["create_line"] = p =>
                {
                    var s = GetPoint(Require(p, "start"));
                    var e = GetPoint(Require(p, "end"));
                    var id = Doc.Objects.AddLine(s, e);
                    Doc.Views.Redraw();
                    // The returned length is the straight distance between the two points; for
                    // example, (0,0,0) to (3,4,0) gives 5.
                    return new { id = id.ToString(), length = s.DistanceTo(e) };
                },

                ["create_sphere"] = p =>
                {
                    // Unlike radius, the center is read without Require, so a missing center is
                    // passed to GetPoint as null.
                    var c = GetPoint(p["center"]);
                    var r = Require(p, "radius").Value<double>();
                    // A Sphere value from center and radius is handed to AddSphere, which stores
                    // it as a surface object in the document.
                    var id = Doc.Objects.AddSphere(new Sphere(c, r));
                    Doc.Views.Redraw();
                    return new { id = id.ToString(), radius = r };
                },

                ["create_box"] = p =>
                {
                    // The corner is optional. When it is given, the box lies on a plane through
                    // the corner with a Z normal and spans 0..dx, 0..dy and 0..dz from it; a
                    // corner of (1,2,0) with dx=3, dy=4, dz=5 gives a box from (1,2,0) to (4,6,5).
                    // Without a corner the box is built from BoundingBox.Unset.
                    var pt = p["corner"] as JObject;
                    var box = pt != null
                        ? new Box(new Plane(new Point3d(pt["x"].Value<double>(), pt["y"].Value<double>(), pt["z"].Value<double>()), Vector3d.ZAxis),
                                  new Interval(0, Require(p, "dx").Value<double>()),
                                  new Interval(0, Require(p, "dy").Value<double>()),
                                  new Interval(0, Require(p, "dz").Value<double>()))
                        : new Box(BoundingBox.Unset);
                    var id = Doc.Objects.AddBox(box);
                    Doc.Views.Redraw();
                    return new { id = id.ToString() };
                },

                ["create_cylinder"] = p =>
                {
                    var @base = GetPoint(Require(p, "base_center"));
                    double r = Require(p, "radius").Value<double>();
                    double h = Require(p, "height").Value<double>();
                    // The base circle lies in a plane through base_center with normal Z, and the
                    // cylinder rises by h along that normal. ToBrep(true, true) caps both ends, so
                    // the added brep is a closed solid.
                    var cyl = new Cylinder(new Circle(new Plane(@base, Vector3d.ZAxis), r), h);
                    var id = Doc.Objects.AddBrep(cyl.ToBrep(true, true));
                    Doc.Views.Redraw();
                    return new { id = id.ToString() };
                },

                ["create_extrusion"] = p =>
                {
                    var cid = GetGuid(p, "curve_id");
                    // AI can send: "section_or_profile" as string, object, or array
                    var rawProfile = p["section_or_profile"];
                    // Used when section_or_profile is missing or is of any other shape, for
                    // example a number or an empty array. Any value other than "circle" means the
                    // selected geometry is extruded as it is.
                    string profile = "curve"; // safe fallback
                    if (rawProfile is Newtonsoft.Json.Linq.JArray arr && arr.Count > 0)
                    {
                        var first = arr[0];
                        if (first is JValue jv && jv.Type == JTokenType.String)
                            profile = first.Value<string>() ?? "circle";
                        else if (first is JObject jo)
                        {
                            // Inside an object element, the keys are tried in order: profile, then
                            // type, then section_or_profile.
                            var tok = jo["profile"] ?? jo["type"] ?? jo["section_or_profile"] ?? rawProfile;
                            profile = tok?.Value<string>() ?? "circle";
                        }
                    }
                    else if (rawProfile is JValue jv2 && jv2.Type == JTokenType.String)
                        profile = rawProfile.Value<string>() ?? "circle";
                    // The distance defaults to 10 model units when it is absent.
                    var dist = p["distance"] != null ? p["distance"].Value<double>() : 10.0;
                    var obj = FindObjectOrThrow(cid);
                    // Create proper profile geometry based on type
                    GeometryBase profileGeom;
                    // Only the "circle" case with curve geometry builds a new curve; every other
                    // combination extrudes the object's own geometry.
                    if (profile == "circle" && obj.Geometry is Curve c)
                    {
                        var bb = c.GetBoundingBox(false);
                        var center = bb.Center;
                        // The radius is half the larger of the bounding box's X and Y extents. A 4
                        // by 2 box gives r = 2, and the circle is centered on the box center in a
                        // plane parallel to world XY.
                        var r = SysMath.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) / 2.0;
                        profileGeom = new ArcCurve(new Circle(center, r));
                    }
                    else
                    {
                        profileGeom = obj.Geometry;
                    }
                    // The "as Curve" cast gives null for non-curve geometry. The final true asks
                    // Extrusion.Create for capped ends.
                    var ext = Extrusion.Create(profileGeom as Curve, dist, true);
                    var extId = ext != null ? Doc.Objects.Add(ext) : Guid.Empty;
                    Doc.Views.Redraw();
                    // When no extrusion was made, the source curve's id is returned with
                    // extrusion_created=false, so the caller can tell that nothing new was added.
                    return new { id = (ext != null ? extId : cid).ToString(), extrusion_created = ext != null };
                },

                // ── Object Management ──
                ["delete_objects"] = p =>
                {
                    // object_ids may be an array or a single value; a single value is wrapped in a
                    // one-element JArray. Each id is fed through GetGuid in a temporary {"id":
                    // ...} object so it is parsed the same way as elsewhere.
                    if (p["object_ids"] is JToken ids)
                    {
                        foreach (var t in ids as JArray ?? new JArray(ids))
                        {
                            var g = GetGuid(new JObject { ["id"] = t.Value<string>() }, "id");
                            Doc.Objects.Delete(g, true);
                        }
                    }
                    // The deleted flag is returned as true whatever the individual Delete calls
                    // reported, including when object_ids was absent.
                    Doc.Views.Redraw();
                    return new { deleted = true };
                },

                ["move_object"] = p =>
                {
                    // The translation is read as a point and turned into a vector, so
                    // {x:1,y:0,z:0} moves the object one unit along X.
                    var g = GetGuid(p, "id");
                    var d = GetPoint(Require(p, "translation"));
                    // The existence check runs before any transform, so an unknown id throws
                    // before the document is touched.
                    FindObjectOrThrow(g);
                    var xform = Transform.Translation(new Vector3d(d));
                    // deleteOriginal=true replaces the object in place with its transformed copy.
                    Doc.Objects.Transform(g, xform, true);
                    Doc.Views.Redraw();
                    return new { moved = true };
                },

                ["rotate_object"] = p =>
                {
                    var g = GetGuid(p, "id");
                    FindObjectOrThrow(g);
                    var axis = new Vector3d(GetPoint(Require(p, "axis")));
                    var angle = Require(p, "angle").Value<double>();
                    var center = p["center"] != null ? GetPoint(p["center"]) : Point3d.Origin;
                    // The angle is in degrees and is converted to radians, so 90 becomes PI/2. The
                    // rotation center defaults to the world origin, not to the object's own
                    // center.
                    var xform = Transform.Rotation(angle * SysMath.PI / 180.0, axis, center);
                    Doc.Objects.Transform(g, xform, true);
                    Doc.Views.Redraw();
                    return new { rotated = true };
                },

                ["scale_object"] = ScaleObject,

                ["copy_object"] = p =>
                {
                    var g = GetGuid(p, "id");
                    FindObjectOrThrow(g);
                    var translation = p["translation"] != null ? GetPoint(p["translation"]) : new Point3d(0, 0, 0);
                    var xform = Transform.Translation(new Vector3d(translation));
                    // deleteOriginal=false keeps the source and returns the new copy's Guid. With
                    // the default zero translation, the copy sits exactly on top of the original.
                    var newId = Doc.Objects.Transform(g, xform, false);
                    Doc.Views.Redraw();
                    return new { id = newId.ToString() };
                },

                [Tool.CopyObjects] = p =>
                {
                    // The ids are handled in order, with a lookup before each copy. An unknown id
                    // in the middle of the list throws after the earlier copies have already been
                    // added to the document.
                    var ids = GetGuids(p, "ids");
                    var translation = p["translation"] != null ? GetPoint(p["translation"]) : new Point3d(0, 0, 0);
                    var xform = Transform.Translation(new Vector3d(translation));
                    var newIds = new List<string>();
                    foreach (var id in ids)
                    {
                        FindObjectOrThrow(id);
                        var newId = Doc.Objects.Transform(id, xform, false);
                        newIds.Add(newId.ToString());
                    }
                    Doc.Views.Redraw();
                    return new { ids = newIds };
                },

                ["create_window"] = p =>
                {
                    var l = GetPoint(Require(p, "location"));
                    double w = Require(p, "width").Value<double>();
                    double h = Require(p, "height").Value<double>();
                    // The rectangle stands upright in a plane parallel to world XZ: width runs
                    // along +X and height along +Z from the location. The fifth point repeats the
                    // first to close it; a location of (0,0,0) with w=1.2 and h=2 gives corners
                    // (0,0,0), (1.2,0,0), (1.2,0,2) and (0,0,2).
                    var corners = new Point3d[]
                    {
                        l,
                        new Point3d(l.X + w, l.Y, l.Z),
                        new Point3d(l.X + w, l.Y, l.Z + h),
                        new Point3d(l.X, l.Y, l.Z + h),
                        l
                    };
                    var polyline = new PolylineCurve(corners);
                    var id = Doc.Objects.AddCurve(polyline);
                    Doc.Views.Redraw();
                    return new { id = id.ToString(), width = w, height = h };
                },

                ["create_door"] = p =>
                {
                    var l = GetPoint(Require(p, "location"));
                    double w = Require(p, "width").Value<double>();
                    double h = Require(p, "height").Value<double>();
                    // The same closed upright rectangle as create_window: width along X, height
                    // along Z, with the first point repeated.
                    var corners = new Point3d[]
                    {
                        l,
                        new Point3d(l.X + w, l.Y, l.Z),
                        new Point3d(l.X + w, l.Y, l.Z + h),
                        new Point3d(l.X, l.Y, l.Z + h),
                        l
                    };
                    var polyline = new PolylineCurve(corners);
                    var id = Doc.Objects.AddCurve(polyline);
                    Doc.Views.Redraw();
                    return new { id = id.ToString(), width = w, height = h };
                },

                ["add_room_boundary"] = p =>
                {
                    // Fewer than three points, or a points value that is not an array, falls
                    // through to the throw below.
                    if (p["points"] is JArray pts && pts.Count >= 3)
                    {
                        // ClosedLoop appends the first point only when the last point lies more
                        // than 0.01 from it, so an outline that the caller has already closed is
                        // not doubled.
                        var ps = pts.Select(GetPoint).ToArray();
                        var c = new PolylineCurve(ClosedLoop(ps));
                        var id = Doc.Objects.AddCurve(c);
                        Doc.Views.Redraw();
                        return new { id = id.ToString() };
                    }
                    throw new ArgumentException("At least 3 points required for room boundary.");
                },

                ["get_selected_objects"] = p =>
                {
                    // The two false arguments leave lights and grip objects out of the selection
                    // listing.
                    var selected = Doc.Objects.GetSelectedObjects(false, false)
                        .Select(o => new { o.Id, type = o.ObjectType.ToString() })
                        .ToList();
                    return new { objects = selected };
                },

                ["create_layer"] = p =>
                {
                    string name = Require(p, "name").ToString();
                    // The color is one packed 32-bit ARGB integer, read through
                    // Color.FromArgb(int); for example -65536 (0xFFFF0000) gives opaque red. It
                    // defaults to white when absent.
                    var color = p["color"] != null ? System.Drawing.Color.FromArgb(p["color"].Value<int>()) : System.Drawing.Color.White;
                    var layer = new Layer { Name = name, Color = color };
                    int idx = Doc.Layers.Add(layer);
                    // The new layer is made current straight away, so objects added later land on
                    // it.
                    Doc.Layers.SetCurrentLayerIndex(idx, true);
                    return new { index = idx, name };
                },

                ["set_current_layer"] = p =>
                {
                    string name = Require(p, "name").ToString();
                    // Find returns a negative index for an unknown name, which the next line turns
                    // into an ArgumentException.
                    int idx = Doc.Layers.Find(name, true);
                    if (idx < 0) throw new ArgumentException($"Layer '{name}' not found.");
                    Doc.Layers.SetCurrentLayerIndex(idx, true);
                    return new { index = idx };
                },

                ["set_object_color"] = SetObjectColor,

                ["set_object_layer"] = p =>
                {
                    var g = GetGuid(p, "id");
                    var obj = FindObjectOrThrow(g);
                    string layerName = Require(p, "layer").ToString();
                    int idx = Doc.Layers.Find(layerName, true);
                    if (idx < 0) throw new ArgumentException($"Layer '{layerName}' not found.");
                    // Changes to obj.Attributes take effect in the document only after
                    // CommitChanges.
                    obj.Attributes.LayerIndex = idx;
                    obj.CommitChanges();
                    Doc.Views.Redraw();
                    return new { layer_changed = true };
                },

                ["undo"] = Undo,

                ["redo"] = Redo,

                ["get_scene_info"] = GetSceneInfo,

                ["create_room"] = p =>
                {
                    var name = Require(p, "name").ToString();
                    var section = Require(p, "section").ToString();
                    if (p["points"] is JArray roomPts && roomPts.Count >= 3)
                    {
                        // ps keeps only the caller's points; ClosedLoop returns a separate
                        // sequence, so the label centroid below averages each vertex once.
                        var ps = roomPts.Select(GetPoint).ToArray();
                        var c = new PolylineCurve(ClosedLoop(ps));
                        var id = Doc.Objects.AddCurve(c);
                        // AddAnnotation can fail silently in headless RhinoCommon.
                        // Always ensure visible text exists as backup.
                        var centroid = new Point3d(
                            ps.Average(pt => pt.X),
                            ps.Average(pt => pt.Y),
                            0
                        );
                        AddRoomLabel(centroid, name, section);

                        // Set room name as object attributes for visibility
                        var obj = Doc.Objects.Find(id);
                        if (obj != null)
                        {
                            obj.Attributes.Name = name;
                            obj.CommitChanges();
                        }

                        Doc.Views.Redraw();
                        return new { id = id.ToString(), name, section };
                    }
                    throw new ArgumentException("At least 3 points required for room.");
                },

                ["create_ceiling"] = p =>
                {
                    if (p["points"] is JArray cpArr && cpArr.Count >= 3)
                    {
                        var pts = cpArr.Select(GetPoint).ToArray();
                        var outline = ClosedLoop(pts);
                        var c = new PolylineCurve(outline);
                        // Planar breps are built from the closed outline at model tolerance. A
                        // null result adds nothing, yet the handler still returns normally.
                        var breps = Brep.CreatePlanarBreps(c, Doc.ModelAbsoluteTolerance);
                        if (breps != null)
                        {
                            foreach (var brep in breps)
                                Doc.Objects.AddBrep(brep);
                        }
                        Doc.Views.Redraw();
                        // The reported count is the number of input points, not the number of
                        // surfaces created.
                        return new { points = pts.Length };
                    }
                    throw new ArgumentException("Ceiling boundary requires at least 3 points.");
                },

                ["analyze_building_code"] = p =>
                {
                    var section = p["section"]?.ToString();
                    var code = LoadBuildingCodes();
                    if (!string.IsNullOrEmpty(section))
                    {
                        // Keywords come from code["keywords"][section] converted to a string
                        // array, or an empty array when that path is missing. The whole
                        // requirements node is returned next to them, not filtered by section.
                        var kw = code["keywords"]?[section]?.ToObject<string[]>() ?? new string[0];
                        return new { section = section, keywords = kw, requirements = code["requirements"] };
                    }
                    return new { all_requirements = code };
                },

                ["configure_ap_interior_set"] = p =>
                {
                    // If Require yields null, the null-conditional chain falls back to "modern".
                    var concept = Require(p, "concept")?.ToString() ?? "modern";
                    var palette = p["palette"]?.ToString() ?? "warm_minimalist";
                    // Only an explicit JSON true builds the furniture commands and reference
                    // images; when the flag is absent, the branch below is skipped.
                    var generateImages = p["generate_images"] != null && p["generate_images"].Value<bool>();

                    // Design parameters based on concept and palette
                    var designParams = new
                    {
                        concept = concept,
                        palette = palette,
                        material_palette = GetMaterialPalette(palette),
                        ceiling_height = 3.0,
                        layout = "open_plan",
                        features = new[] { "built_in_shelving", "open_kitchen_island", "vaulted_ceiling" }
                    };

                    if (generateImages)
                    {
                        // Reference image paths
                        var images = new[]
                        {
                            new { label = "living_area", path = Path.Combine(Elnerio.ElnerioDir, "gh_json", "Concept_LivingArea.png") },
                            new { label = "kitchen", path = Path.Combine(Elnerio.ElnerioDir, "gh_json", "Concept_Kitchen.png") },
                            new { label = "bedroom", path = Path.Combine(Elnerio.ElnerioDir, "gh_json", "Concept_Bedroom.png") },
                            new { label = "bathroom", path = Path.Combine(Elnerio.ElnerioDir, "gh_json", "Concept_Bathroom.png") },
                        };

                        // Generate actual furniture geometry in the 3D scene
                        var furnCmds = new List<string>();

                        // Box objects from multi-point furniture geometry
                        void AddFurn(string layerPath, params Point3d[] pts)
                        {
                            // Close: first == last
                            var closed = pts.Concat(new[] { pts[0] }).ToArray();
                            furnCmds.Add($"CreateLayer Name=\"{layerPath}\"");
                            furnCmds.Add($"CurrentLayer Name=\"{layerPath}\"");
                            furnCmds.Add("_Polyline");
                            foreach (var pt in closed)
                                furnCmds.Add($"{pt.X},{pt.Y},{pt.Z}");
                            furnCmds.Add($"0,0,0\n");
                        }

                        // Living area
                        AddFurn("Furniture::Living",
                            new Point3d(0, 0, 0.45), new Point3d(2.5, 0, 0.45), new Point3d(2.5, 0.8, 0.45), new Point3d(0, 0.8, 0.45));
                        // These inline blocks repeat the pattern of AddFurn but list only the four
                        // corners, without repeating the first point.
                        furnCmds.Add("CreateLayer Name=\"Furniture::Living_Rug\"");
                        furnCmds.Add("CurrentLayer Name=\"Furniture::Living_Rug\"");
                        furnCmds.Add("_Polyline");
                        foreach (var pt in new[] { new Point3d(0.3, 0.2, 0), new Point3d(2.2, 0.2, 0), new Point3d(2.2, 0.6, 0), new Point3d(0.3, 0.6, 0) })
                            furnCmds.Add($"{pt.X},{pt.Y},{pt.Z}");
                        furnCmds.Add("0,0,0\n");
                        furnCmds.Add("CreateLayer Name=\"Furniture::Living_CoffeeTable\"");
                        furnCmds.Add("CurrentLayer Name=\"Furniture::Living_CoffeeTable\"");
                        furnCmds.Add("_Polyline");
                        foreach (var pt in new[] { new Point3d(1.0, 0.3, 0.45), new Point3d(1.8, 0.3, 0.45), new Point3d(1.8, 0.7, 0.45), new Point3d(1.0, 0.7, 0.45) })
                            furnCmds.Add($"{pt.X},{pt.Y},{pt.Z}");
                        furnCmds.Add("0,0,0\n");
                        furnCmds.Add("CreateLayer Name=\"Furniture::Living_Sofa\"");
                        furnCmds.Add("CurrentLayer Name=\"Furniture::Living_Sofa\"");
                        furnCmds.Add("_Polyline");
                        foreach (var pt in new[] { new Point3d(0.2, 0.15, 0), new Point3d(1.5, 0.15, 0), new Point3d(1.5, 0.75, 0), new Point3d(0.2, 0.75, 0) })
                            furnCmds.Add($"{pt.X},{pt.Y},{pt.Z}");
                        furnCmds.Add("0,0,0\n");

                        // Kitchen (NE)
                        furnCmds.Add("CreateLayer Name=\"Furniture::Kitchen\"");
                        furnCmds.Add("CurrentLayer Name=\"Furniture::Kitchen\"");
                        furnCmds.Add("_Polyline");
                        foreach (var pt in new[] { new Point3d(3.5, 2.8, 0.9), new Point3d(4.3, 2.8, 0.9), new Point3d(4.3, 3.3, 0.9), new Point3d(3.5, 3.3, 0.9) })
                            furnCmds.Add($"{pt.X},{pt.Y},{pt.Z}");
                        furnCmds.Add("0,0,0\n");

                        // Bedroom (NW)
                        furnCmds.Add("CreateLayer Name=\"Furniture::Bedroom\"");
                        furnCmds.Add("CurrentLayer Name=\"Furniture::Bedroom\"");
                        furnCmds.Add("_Polyline");
                        foreach (var pt in new[] { new Point3d(0.5, 2.7, 0.45), new Point3d(2.3, 2.7, 0.45), new Point3d(2.3, 3.3, 0.45), new Point3d(0.5, 3.3, 0.45) })
                            furnCmds.Add($"{pt.X},{pt.Y},{pt.Z}");
                        furnCmds.Add("0,0,0\n");

                        // Bathroom (SE)
                        furnCmds.Add("CreateLayer Name=\"Furniture::Bathroom\"");
                        furnCmds.Add("CurrentLayer Name=\"Furniture::Bathroom\"");
                        furnCmds.Add("_Polyline");
                        foreach (var pt in new[] { new Point3d(3.5, 0.3, 0.1), new Point3d(4.3, 0.3, 0.1), new Point3d(4.3, 0.9, 0.1), new Point3d(3.5, 0.9, 0.1) })
                            furnCmds.Add($"{pt.X},{pt.Y},{pt.Z}");
                        furnCmds.Add("0,0,0\n");

                        // The whole command list, covering every furniture layer, goes to
                        // Elnerio.RunCommands in a single call.
                        Elnerio.RunCommands(furnCmds);

                        return new
                        {
                            success = true,
                            already = false,
                            design_parameters = designParams,
                            reference_images = images,
                            furniture_count = 14,
                            palette = palette,
                            concept = concept,
                            concept_count = 4
                        };
                    }

                    // Without images, the same design parameters are returned with
                    // reference_images null and both counts set to zero.
                    return new
                    {
                        success = true,
                        already = false,
                        design_parameters = designParams,
                        reference_images = (object)null,
                        furniture_count = 0,
                        palette = palette,
                        concept = concept,
                        concept_count = 0
                    };
                },

                ["add_text"] = AddText,
                ["add_leader"] = AddLeader,
                ["add_linear_dimension"] = AddLinearDimension,
                ["add_aligned_dimension"] = AddAlignedDimension,
                ["add_hatch"] = AddHatch,
                ["add_angular_dimension"] = AddAngularDimension,
                ["add_radial_dimension"] = AddRadialDimension,
                ["add_dot"] = AddDot,

                // ── Poll-guard: answer flagged background polls with an empty result ──
                ["get_selected_objects_BG_CHECK"] = p =>
                {
                    // The check uses the name "get_selected_objects", one of the two names
                    // IsBackgroundPoll accepts. A flagged call returns an empty list marked with
                    // _bg; an unflagged one behaves like get_selected_objects.
                    if (IsBackgroundPoll("get_selected_objects", p["background_poll"]))
                        return new { objects = new object[0], _bg = true };
                    var selected = Doc.Objects.GetSelectedObjects(false, false)
                        .Select(o => new { o.Id, type = o.ObjectType.ToString() })
                        .ToList();
                    return new { objects = selected };
                },

                // ── Block / Group System ──────────────────────────────────
                ["create_block_definition"] = CreateBlockDefinition,
                ["insert_block"] = InsertBlock,
                ["get_block_definitions"] = GetBlockDefinitions,
                ["explode_block"] = ExplodeBlock,

                ["execute_python"] = ExecutePython,
                ["execute_csharp"] = ExecuteCSharp,
                ["execute_plan"] = ExecutePlan,
                ["run_command"] = RunCommand,
                ["generate_script"] = GenerateScript,

                // ── ToolDefinitions tools served by the other partial files ──
                ["get_object_info"] = GetObjectInfo,
                ["capture_viewport_image"] = CaptureViewportImage,
                ["save_document"] = SaveDocument,
                ["open_document"] = OpenDocument,
                ["new_document"] = NewDocument,
                ["save_document_as"] = SaveDocumentAs,
                ["get_document_path"] = GetDocumentPath,
                ["add_point"] = AddPoint,
                ["add_line"] = AddLine,
                ["add_polyline"] = AddPolyline,
                ["add_circle"] = AddCircle,
                ["add_arc"] = AddArc,
                ["add_ellipse"] = AddEllipse,
                ["add_box"] = AddBox,
                ["add_sphere"] = AddSphere,
                ["add_cylinder"] = AddCylinder,
                ["add_cone"] = AddCone,
                ["add_torus"] = AddTorus,
                ["add_nurbs_curve"] = AddNurbsCurve,
                ["add_interp_curve"] = AddInterpCurve,
                ["offset_curve"] = OffsetCurve,
                ["trim_curve"] = TrimCurve,
                ["split_curve_at_parameter"] = SplitCurveAtParameter,
                ["split_curve_at_point"] = SplitCurveAtPoint,
                ["extend_curve"] = ExtendCurve,
                ["fillet_curves"] = FilletCurves,
                ["project_curve_to_brep"] = ProjectCurveToBrep,
                ["project_curve_to_plane"] = ProjectCurveToPlane,
                ["rebuild_curve"] = RebuildCurve,
                ["offset_curve_on_surface"] = OffsetCurveOnSurface,
                ["extrude_curve"] = ExtrudeCurve,
                ["add_loft"] = AddLoft,
                ["sweep1"] = Sweep1,
                ["sweep2"] = Sweep2,
                ["revolve"] = Revolve,
                ["add_patch"] = AddPatch,
                ["add_network_surface"] = AddNetworkSurface,
                ["offset_surface"] = OffsetSurface,
                ["extract_isocurve"] = ExtractIsocurve,
                ["extract_wireframe"] = ExtractWireframe,
                ["extrude_curve_to_point"] = ExtrudeCurveToPoint,
                ["add_planar_surface"] = AddPlanarSurface,
                ["boolean_union"] = BooleanUnion,
                ["boolean_difference"] = BooleanDifference,
                ["boolean_intersection"] = BooleanIntersection,
                ["fillet_edges"] = FilletEdges,
                ["chamfer_edges"] = ChamferEdges,
                ["cap_planar_holes"] = CapPlanarHoles,
                ["split_brep"] = SplitBrep,
                ["trim_brep"] = TrimBrep,
                ["shell"] = Shell,
                ["pipe"] = Pipe,
                ["mirror_object"] = MirrorObject,
                ["array_linear"] = ArrayLinear,
                ["array_polar"] = ArrayPolar,
                ["array_rectangular"] = ArrayRectangular,
                ["scale_1d"] = Scale1D,
                ["scale_2d"] = Scale2D,
                ["align_objects"] = AlignObjects,
                ["distribute_objects"] = DistributeObjects,
                ["orient_objects"] = OrientObjects,
                ["apply_transform"] = ApplyTransform,
                ["get_layers"] = GetLayers,
                ["add_layer"] = AddLayer,
                ["delete_layer"] = DeleteLayer,
                ["set_layer_color"] = SetLayerColor,
                ["set_layer_visibility"] = SetLayerVisibility,
                ["get_objects"] = GetObjects,
                ["delete_object"] = DeleteObject,
                ["set_object_name"] = SetObjectName,
                ["join"] = Join,
                ["explode"] = Explode,
                ["create_group"] = CreateGroup,
                ["add_to_group"] = AddToGroup,
                ["ungroup"] = Ungroup,
                ["list_groups"] = ListGroups,
                ["remove_from_group"] = RemoveFromGroup,
                ["measure"] = Measure,
                ["set_user_text"] = SetUserText,
                ["get_user_text"] = GetUserText,
                ["set_document_user_text"] = SetDocumentUserText,
                ["get_document_user_text"] = GetDocumentUserText,
                ["select_objects"] = SelectObjects,
                ["deselect_all"] = DeselectAll,
                ["filter_objects"] = FilterObjects,
                ["hide_objects"] = HideObjects,
                ["lock_objects"] = LockObjects,
                ["get_bounding_box"] = GetBoundingBox,
                ["get_brep_topology"] = GetBrepTopology,
                ["get_curve_control_points"] = GetCurveControlPoints,
                ["evaluate_curve_at"] = EvaluateCurveAt,
                ["evaluate_surface_at"] = EvaluateSurfaceAt,
                ["closest_point"] = ClosestPointCmd,
                ["curve_curve_intersection"] = CurveCurveIntersection,
                ["curve_surface_intersection"] = CurveSurfaceIntersection,
                ["divide_curve"] = DivideCurve,
                ["get_object_centroid"] = GetObjectCentroid,
                ["distance_between"] = DistanceBetween,
                ["check_collisions"] = CheckCollisions,
                ["export_file"] = ExportFile,
                ["import_file"] = ImportFile,
                ["set_display_mode"] = SetDisplayMode,
                ["zoom_extents"] = ZoomExtents,
                ["set_view"] = SetView,
                ["set_view_camera"] = SetViewCamera,
                ["get_view_info"] = GetViewInfo,
                ["zoom_selected"] = ZoomSelected,
                ["add_named_view"] = AddNamedView,
                ["restore_named_view"] = RestoreNamedView,
                ["set_background_color"] = SetBackgroundColor,
                ["duplicate_and_transform"] = DuplicateAndTransform,
                ["create_mesh"] = CreateMesh,
                ["create_planar_mesh"] = CreatePlanarMesh,
                ["mesh_from_surface"] = MeshFromSurface,
                ["mesh_boolean_union"] = MeshBooleanUnion,
                ["mesh_boolean_difference"] = MeshBooleanDifference,
                ["mesh_boolean_intersection"] = MeshBooleanIntersection,
                ["join_meshes"] = JoinMeshes,
                ["mesh_to_nurbs"] = MeshToNurbs,
                ["mesh_offset"] = MeshOffset,
                ["mesh_subdivide"] = MeshSubdivide,
                ["mesh_reduce"] = MeshReduce,
                ["mesh_repair"] = MeshRepair,
                ["mesh_smooth"] = MeshSmooth,
                ["get_mesh_vertices"] = GetMeshVertices,
                ["set_mesh_vertex"] = SetMeshVertex,
                ["add_material_to_object"] = AddMaterialToObject,
                ["add_material_to_layer"] = AddMaterialToLayer,
                ["set_material_color"] = SetMaterialColor,
                ["set_material_transparency"] = SetMaterialTransparency,
                ["set_material_shine"] = SetMaterialShine,
                ["get_cplane"] = GetCPlane,
                ["set_cplane"] = SetCPlane,
                ["set_cplane_to_world"] = SetCPlaneToWorld,
                ["set_cplane_to_3_points"] = SetCPlaneTo3Points,
                ["open_grasshopper_definition"] = OpenGrasshopperDefinition,
                ["close_grasshopper_definition"] = CloseGrasshopperDefinition,
                ["run_grasshopper_definition"] = RunGrasshopperDefinition,
                ["get_grasshopper_outputs"] = GetGrasshopperOutputs,
                ["set_grasshopper_input"] = SetGrasshopperInput,
                ["list_grasshopper_components"] = ListGrasshopperComponents,
                ["bake_grasshopper_objects"] = BakeGrasshopperObjects,
                ["list_available_gh_components"] = ListAvailableGHComponents,
                ["get_gh_definition_state"] = GetGHDefinitionState,
                ["remove_gh_components"] = RemoveGHComponents,
                ["refactor_gh_definition"] = RefactorGHDefinition,
                ["save_lesson"] = SaveLesson,
                ["get_lessons"] = GetLessons,
                ["delete_lesson"] = DeleteLesson,
                ["list_user_skills"] = ListUserSkills,
                ["save_user_skill"] = SaveUserSkill,
                ["export_skills"] = ExportSkills,
                ["import_skill"] = ImportSkill,
                ["export_skill"] = ExportSkill,
                ["preview_geometry"] = PreviewGeometry,
                ["confirm_preview"] = ConfirmPreview,
                ["cancel_preview"] = CancelPreview,
                ["lookup_building_code"] = LookupBuildingCode,
                ["list_building_codes"] = ListBuildingCodes,
                ["validate_against_code"] = ValidateAgainstCode,
                ["lookup_rhinocommon_docs"] = LookupRhinoCommonDocs,
                ["lookup_rhinoscriptsyntax_docs"] = LookupRhinoscriptsyntaxDocs,
                ["set_element_type"] = SetElementType,
                ["get_element_type"] = GetElementType,
                ["list_bim_schemas"] = ListBimSchemas,
                ["filter_by_element_type"] = FilterByElementType,
                ["load_reference_image"] = LoadReferenceImage,
                ["trace_image_to_curves"] = TraceImageToCurves,
                ["sample_image_region"] = SampleImageRegion,
                ["generate_gh_definition"] = GenerateGhDefinition,
                ["create_grasshopper_definition_from_json"] = CreateGrasshopperDefinition,
                ["add_gh_components"] = AddGHComponents,
                ["connect_gh_components"] = ConnectGHComponents,

                // ── Tools outside ToolDefinitions (MCP relay, documents, meta) ──
                ["save_technique"] = SaveUserTechnique,
                ["capture_viewport"] = CaptureViewport,
                ["list_documents"] = ListDocuments,
                ["switch_document"] = SwitchDocument,
                ["is_grasshopper_open"] = IsGrasshopperOpen,
                ["disconnect_gh_components"] = DisconnectGHComponents,
                ["submit_feedback"] = SubmitFeedback,
                ["wait_for_user_prompt"] = WaitForUserPrompt,
                ["display_assistant_message"] = DisplayAssistantMessage,
                ["exit_mcp_relay"] = ExitMcpRelay,
                ["mcp_context_primed"] = MarkContextPrimed,
                ["declare_intent"] = DeclareIntent,
                ["discover_tools"] = DiscoverToolsDispatch,
                ["execute_tool"] = ExecuteToolDispatch,
            };

        // ── Expanded Drafting Helpers ─────────────────────────────────────────

        static object AddText(JObject p)
        {
            // The text sits on a plane through the point with normal Z, so it lies flat in a plane
            // parallel to world XY at that point's height.
            var text = Require(p, "text").ToString();
            var pt = GetPoint(Require(p, "point"));
            var height = Require(p, "height").Value<double>();
            var font = p["font"]?.ToString() ?? "Arial";
            var plane = new Plane(pt, Vector3d.ZAxis);
            var te = new TextEntity { Plane = plane, PlainText = text, TextHeight = height };
            // The font is looked up as regular weight, neither bold nor italic. A null result
            // leaves the text entity on its default font.
            var rhinoFont = Rhino.DocObjects.Font.FromQuartetProperties(font, false, false);
            if (rhinoFont != null) te.Font = rhinoFont;
            var id = Doc.Objects.AddText(te);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        static object AddLeader(JObject p)
        {
            var text = Require(p, "text").ToString();
            var ptsToken = Require(p, "points");
            // The points token is enumerated element by element, so it has to be an array of point
            // values.
            var pts = SysLinq.Enumerable.ToArray(SysLinq.Enumerable.Select(ptsToken, t => GetPoint(t)));
            if (pts.Length < 2) throw new ArgumentException("Leader requires at least 2 points.");
            // The leader plane passes through the first point, so that point maps to (0,0). Points
            // (5,5,0) and (7,8,0) become the 2D coordinates (0,0) and (2,3); any Z offset is
            // dropped by the projection.
            var plane = new Plane(pts[0], Vector3d.ZAxis);
            var points2d = SysLinq.Enumerable.ToArray(SysLinq.Enumerable.Select(pts, pt =>
            {
                double d1, d2;
                plane.ClosestParameter(pt, out d1, out d2);
                return new Point2d(d1, d2);
            }));
            var id = Doc.Objects.AddLeader(text, plane, points2d);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        // The points as a closed loop: the first point again at the end unless the last one already meets it.
        static IEnumerable<Point3d> ClosedLoop(Point3d[] pts)
            => pts[pts.Length - 1].DistanceTo(pts[0]) > 0.01 ? pts.Concat(new[] { pts[0] }) : pts;

        static object AddLinearDimension(JObject p)
        {
            var start = GetPoint(Require(p, "start"));
            var end = GetPoint(Require(p, "end"));
            var offset = Require(p, "offset").Value<double>();
            // The plane's origin is the start point, so (sa, tb) is (0,0), and (ea, eb) is the end
            // point's offset within the horizontal plane.
            var plane = new Plane(start, Vector3d.ZAxis);
            double sa, tb, ea, eb;
            plane.ClosestParameter(start, out sa, out tb);
            plane.ClosestParameter(end, out ea, out eb);
            // Get annotation style from current dimension style
            var dimStyle = Doc.DimStyles.Current;
            // Chooses a vertical dimension when the Y span is larger than the X span. For start
            // (0,0) and end (1,5), 5 > 1, so the dimension line goes through (offset, 2.5) with
            // rotation PI/2; otherwise it goes through (mid-X, offset) with rotation 0.
            bool vertical = SysMath.Abs(eb - tb) > SysMath.Abs(ea - sa);
            var linearDim = LinearDimension.Create(
                AnnotationType.Rotated,
                dimStyle,
                plane,
                Vector3d.XAxis,
                plane.PointAt(sa, tb),
                plane.PointAt(ea, eb),
                vertical ? plane.PointAt(sa + offset, (tb + eb) * 0.5) : plane.PointAt((sa + ea) * 0.5, tb + offset),
                vertical ? SysMath.PI / 2 : 0.0);
            if (linearDim == null) throw new InvalidOperationException("Failed to create linear dimension.");
            var id = Doc.Objects.AddLinearDimension(linearDim);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        static object AddAlignedDimension(JObject p)
        {
            var start = GetPoint(Require(p, "start"));
            var end = GetPoint(Require(p, "end"));
            var offset = Require(p, "offset").Value<double>();
            var dir = end - start; dir.Unitize();
            // Z cross dir is horizontal and perpendicular to dir. When dir is vertical that
            // product is tiny, so Y cross dir is used instead to keep a valid second axis.
            var normal = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
            if (normal.IsTiny())
                normal = Vector3d.CrossProduct(Vector3d.YAxis, dir);
            normal.Unitize();
            // With x along dir and y along the normal, start maps to (0,0) and end to (length, 0).
            // For start (0,0,0) and end (3,4,0), dir is (0.6,0.8,0), the normal is (-0.8,0.6,0),
            // and offset 1 puts the dimension line at (2.5, 1) in plane coordinates.
            var plane = new Plane(start, dir, normal);
            double sa, sb, ea, eb;
            plane.ClosestParameter(start, out sa, out sb);
            plane.ClosestParameter(end, out ea, out eb);
            var dimStyle = Doc.DimStyles.Current;
            var linearDim = LinearDimension.Create(
                AnnotationType.Aligned,
                dimStyle,
                plane,
                dir,
                plane.PointAt(sa, sb),
                plane.PointAt(ea, eb),
                plane.PointAt((sa + ea) * 0.5, sb + offset),
                0.0);
            if (linearDim == null) throw new InvalidOperationException("Failed to create aligned dimension.");
            var id = Doc.Objects.AddLinearDimension(linearDim);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        static object AddHatch(JObject p)
        {
            var curveIds = GetGuids(p, "curve_ids");
            var pattern = p["pattern_name"]?.ToString() ?? "Solid";
            var scale = p["scale"] != null ? p["scale"].Value<double>() : 1.0;
            var rotation = p["rotation"] != null ? p["rotation"].Value<double>() : 0.0;
            var rad = rotation * SysMath.PI / 180.0;
            // Each id must resolve to a CurveObject; FindObjectOrThrow<CurveObject> handles ids
            // that do not.
            var curves = SysLinq.Enumerable.ToArray(SysLinq.Enumerable.Select(curveIds, id => FindObjectOrThrow<CurveObject>(id).CurveGeometry));
            double tol = Doc.ModelAbsoluteTolerance;
            // An unknown pattern name falls back to pattern index 0. The rotation was converted
            // from degrees to radians above.
            var patternIndex = Doc.HatchPatterns.FindName(pattern)?.Index ?? 0;
            var hatches = Hatch.Create(curves, patternIndex, rad, scale, tol);
            if (hatches == null || hatches.Length == 0)
                throw new InvalidOperationException("Hatch creation failed.");
            // Hatch.Create can return more than one hatch from one set of boundaries; each one is
            // added, and all of their ids are returned.
            var ids = SysLinq.Enumerable.ToList(SysLinq.Enumerable.Select(hatches, h => Doc.Objects.AddHatch(h).ToString()));
            Doc.Views.Redraw();
            return new { ids };
        }

        static object AddAngularDimension(JObject p)
        {
            var center = GetPoint(Require(p, "center"));
            var start = GetPoint(Require(p, "start"));
            var end = GetPoint(Require(p, "end"));
            var offset = p["offset"] != null ? p["offset"].Value<double>() : 1.0;
            var v1 = start - center;
            var v2 = end - center;
            // The plane normal is v1 cross v2, which vanishes when the three points are collinear;
            // that case is rejected below.
            var normal = Vector3d.CrossProduct(v1, v2);
            if (normal.IsTiny())
                throw new ArgumentException("Points are collinear — cannot define an angle.");
            normal.Unitize();
            var plane = new Plane(center, normal);
            double cx, cy, sx, sy, ex, ey;
            plane.ClosestParameter(center, out cx, out cy);
            plane.ClosestParameter(start, out sx, out sy);
            plane.ClosestParameter(end, out ex, out ey);
            // Angles are measured around the center in plane coordinates, and the text sits on
            // their average at distance offset. With start at (1,0) and end at (0,1) relative to
            // the center, the angles are 0 and PI/2, and offset 1 places the text at about (0.707,
            // 0.707).
            var startAngle = SysMath.Atan2(sy - cy, sx - cx);
            var endAngle = SysMath.Atan2(ey - cy, ex - cx);
            var midAngle = (startAngle + endAngle) / 2.0;
            var textPt = plane.PointAt(
                cx + offset * SysMath.Cos(midAngle),
                cy + offset * SysMath.Sin(midAngle));
            var angDim = AngularDimension.Create(
                Doc.DimStyles.Current,
                plane,
                Vector3d.XAxis,
                plane.PointAt(cx, cy),
                plane.PointAt(sx, sy),
                plane.PointAt(ex, ey),
                textPt);
            if (angDim == null)
                throw new InvalidOperationException("Failed to create angular dimension.");
            var id = Doc.Objects.AddAngularDimension(angDim);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        static object AddRadialDimension(JObject p)
        {
            var arcId = GetGuid(p, "arc_id");
            var offset = p["offset"] != null ? p["offset"].Value<double>() : 1.0;
            var isDiameter = p["is_diameter"] != null && p["is_diameter"].Value<bool>();
            var curveObj = FindObjectOrThrow<CurveObject>(arcId);
            // TryGetArc accepts any curve that matches an arc or circle within model tolerance,
            // not only ArcCurve objects.
            if (!curveObj.CurveGeometry.TryGetArc(out var arc, Doc.ModelAbsoluteTolerance))
                throw new ArgumentException("Object is not an arc or circle.");
            var plane = arc.Plane;
            var center = arc.Center;
            var mid = arc.MidPoint;
            // Parameters via closest-point protocol
            double cx, cy;
            plane.ClosestParameter(center, out cx, out cy);
            double mx, my;
            plane.ClosestParameter(mid, out mx, out my);
            // Direction from center through midpoint — text at radius + offset
            var dir = new Vector2d(mx - cx, my - cy);
            dir.Unitize();
            var textPt = plane.PointAt(mx + offset * dir.X, my + offset * dir.Y);
            // is_diameter selects a diameter annotation; absent or false gives a radius
            // annotation.
            var radDim = RadialDimension.Create(
                Doc.DimStyles.Current,
                isDiameter ? AnnotationType.Diameter : AnnotationType.Radius,
                plane,
                plane.PointAt(cx, cy),
                plane.PointAt(mx, my),
                textPt);
            if (radDim == null)
                throw new InvalidOperationException("Failed to create radial dimension.");
            var id = Doc.Objects.AddRadialDimension(radDim);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        static object AddDot(JObject p)
        {
            var text = Require(p, "text").ToString();
            var pt = GetPoint(Require(p, "point"));
            // The font height is read as an integer and defaults to 14.
            var fontHeight = p["font_height"] != null ? p["font_height"].Value<int>() : 14;
            var dot = new TextDot(text, pt) { FontHeight = fontHeight };
            var id = Doc.Objects.AddTextDot(dot);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        // ── Background-poll guard ────────────────────────────────────────────
        // True when a caller flags a scene or selection query with
        // background_poll=true.
        internal static bool IsBackgroundPoll(string command, JToken? flag)
        {
            // The flag counts only when it is a JSON boolean true; the string "true" or the number
            // 1 gives false. Only the two listed command names can be treated as background polls.
            return flag != null && flag.Type == JTokenType.Boolean
                   && flag.Value<bool>()
                   && (command == "get_scene_info" || command == "get_selected_objects");
        }

        // ── Block / Group System ──────────────────────────────────────────

        static object CreateBlockDefinition(JObject p)
        {
            var name = Require(p, "name").ToString();
            var objIds = GetGuids(p, "object_ids");
            var basePt = GetPoint(Require(p, "base_point"));

            var geoms = new List<GeometryBase>();
            var attrs = new List<ObjectAttributes>();
            foreach (var guid in objIds)
            {
                var obj = FindObjectOrThrow(guid);
                geoms.Add(obj.Geometry);
                // Each source object's attributes travel with its geometry, so layer, color and
                // the other attributes carry into the block definition.
                attrs.Add(obj.Attributes);
            }

            // A negative index means the definition could not be added; the throw below then
            // leaves the source objects untouched.
            var index = Doc.InstanceDefinitions.Add(name, string.Empty, basePt, geoms, attrs);
            if (index < 0)
                throw new InvalidOperationException("Failed to create block definition '" + name + "'.");

            // Remove source objects after adding to definition
            foreach (var guid in objIds)
                Doc.Objects.Delete(guid, quiet: true);

            Doc.Views.Redraw();
            return new { name, index, object_count = objIds.Length };
        }

        static object InsertBlock(JObject p)
        {
            var defName = Require(p, "definition_name").ToString();
            var point = GetPoint(Require(p, "point"));
            var sc = p["scale"] != null ? p["scale"].Value<double>() : 1.0;
            var rot = (p["rotation"] != null ? p["rotation"].Value<double>() : 0.0) * Math.PI / 180.0;

            var def = Doc.InstanceDefinitions.Find(defName);
            if (def == null)
                throw new ArgumentException("Block definition '" + defName + "' not found.");

            // The product is translate × scale × rotate, and the right-most factor acts first. A
            // definition point (1,0,0) with rotation 90, scale 2 and point (10,0,0) becomes
            // (0,1,0), then (0,2,0), then (10,2,0). Scale and rotation within 1e-10 of identity
            // are left out.
            var xform = Transform.Translation(new Vector3d(point));
            if (Math.Abs(sc - 1.0) > 1e-10)
                xform *= Transform.Scale(Point3d.Origin, sc);
            if (Math.Abs(rot) > 1e-10)
                xform *= Transform.Rotation(rot, Vector3d.ZAxis, Point3d.Origin);

            var instId = Doc.Objects.AddInstanceObject(def.Index, xform);
            // AddInstanceObject signals failure with Guid.Empty rather than by throwing.
            if (instId == Guid.Empty)
                throw new InvalidOperationException("Failed to insert block instance.");

            Doc.Views.Redraw();
            return new { id = instId.ToString(), definition = defName };
        }

        static object GetBlockDefinitions(JObject p)
        {
            // Deleted definitions stay in the table with IsDeleted set, so they are filtered out
            // here.
            return new
            {
                definitions = SysLinq.Enumerable.ToList(
                    SysLinq.Enumerable.Select(
                        SysLinq.Enumerable.Where(Doc.InstanceDefinitions, d => !d.IsDeleted),
                        d => new
                        {
                            name = d.Name,
                            index = d.Index,
                            object_count = d.ObjectCount,
                            description = d.Description
                        }
                    )
                )
            };
        }

        static object ExplodeBlock(JObject p)
        {
            var id = GetGuid(p, "id");
            var obj = FindObjectOrThrow(id);
            if (!(obj is InstanceObject inst))
                throw new ArgumentException("Object '" + id + "' is not a block instance.");

            // Each sub-object is re-added as an independent object with its own attributes.
            // Additions that return Guid.Empty are left out of the returned ids.
            var subObjs = inst.GetSubObjects();
            var newIds = new List<string>();

            if (subObjs != null)
            {
                foreach (var sub in subObjs)
                {
                    var newId = Doc.Objects.Add(sub.Geometry, sub.Attributes);
                    if (newId != Guid.Empty)
                        newIds.Add(newId.ToString());
                }
            }

            // The instance is removed only after its pieces have been added.
            Doc.Objects.Delete(id, quiet: true);
            Doc.Views.Redraw();
            return new { ids = newIds };
        }

        // ── Generic Scripting Tools ─────────────────────────────────────────

        static object ExecutePython(JObject p)
        {
            var code = Require(p, "code").ToString();
            // Validation runs before any runtime is created, and a rejection surfaces as an
            // exception carrying the validator's message.
            var validation = ScriptValidator.Validate(code);
            if (!validation.IsValid)
                throw new InvalidOperationException(validation.Message);

            PythonScript py;
            // Creation can fail in two ways, by throwing or by returning null. Both are reported
            // with the same message, which tells the caller to switch to execute_csharp or named
            // tools.
            try
            {
                py = PythonScript.Create();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Python runtime unavailable: Python scripting is not available in this Rhino installation. " +
                    "Do not retry execute_python; use named tools or execute_csharp instead.", ex);
            }
            if (py == null)
                throw new InvalidOperationException(
                    "Python runtime unavailable: Python scripting is not available in this Rhino installation. " +
                    "Do not retry execute_python; use named tools or execute_csharp instead.");
            var output = new SysText.StringBuilder();
            // Every print from the script is appended here. Markers and result JSON are parsed out
            // of this text after the run.
            py.Output = s => output.Append(s);

            // Line endings are normalized to \n and every line is indented four spaces, so the
            // user code becomes the body of the try block. For example, "a=1\r\nb=2" becomes "
            // a=1\n    b=2".
            var indented = string.Join("\n", SysLinq.Enumerable.Select(
                code.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' }),
                line => "    " + line));
            // The wrapper records any exception from the body as "TypeName: message" and prints it
            // after the error marker. Otherwise, if the script set __result__, it prints the
            // result marker followed by json.dumps with default=str, which turns values JSON
            // cannot encode into strings. The C# '\\x02' is the Python escape \x02, so the printed
            // prefix matches the C# constants.
            var wrapped =
                "__result__ = None\n" +
                "__elnerio_error__ = None\n" +
                "try:\n" + indented + "\n" +
                "except Exception as __elnerio_exception__:\n" +
                "    __elnerio_error__ = type(__elnerio_exception__).__name__ + ': ' + str(__elnerio_exception__)\n" +
                "\n" +
                "if __elnerio_error__ is not None:\n" +
                "    print('\\x02PYERROR:' + __elnerio_error__)\n" +
                "else:\n" +
                "    try:\n" +
                "        if __result__ is not None:\n" +
                "            import json as __j__\n" +
                "            print('\\x02PYRESULT:' + __j__.dumps(__result__, default=str))\n" +
                "    except Exception as __elnerio_result_exception__:\n" +
                "        print('\\x02PYERROR:Result serialization failed: ' + str(__elnerio_result_exception__))\n";

            var executed = py.ExecuteScript(wrapped);
            var output_text = output.ToString();
            // The error marker is checked before the executed flag, so a runtime error reported by
            // the wrapper wins over the generic failure text. The message is cut to 500
            // characters.
            var errorIndex = output_text.LastIndexOf(PyErrorMarker, StringComparison.Ordinal);
            if (errorIndex >= 0)
            {
                var message = output_text.Substring(errorIndex + PyErrorMarker.Length).Trim();
                if (message.Length > 500) message = message.Substring(0, 500);
                throw new InvalidOperationException(
                    "Python script execution failed: " + message +
                    ". Correct the reported error before retrying; use a named tool or execute_csharp if Python is unsuitable.");
            }
            // The wrapper catches Exception raised by the body, so a false return with no error
            // marker means the script failed outside that try, for example at parse time.
            if (!executed)
            {
                throw new InvalidOperationException(
                    "Python script execution failed before runtime diagnostics were available. Check IronPython 2.7 syntax (no f-strings), shorten the script if truncated, and verify imports before retrying.");
            }
            // Everything before the last result marker is returned as logs and the text after it
            // is parsed as JSON. Output "hi\n\x02PYRESULT:{\"a\":1}" gives logs "hi" and result
            // {a:1}; JSON that does not parse falls back to the raw output.
            var marker = output_text.LastIndexOf(PyResultMarker);
            if (marker >= 0)
            {
                var json = output_text.Substring(marker + PyResultMarker.Length).Trim();
                var logs = output_text.Substring(0, marker).TrimEnd('\n', '\r');
                try
                {
                    var result = JToken.Parse(json);
                    return new { logs, result };
                }
                catch { /* malformed — fall through to plain output */ }
            }
            return new { output = output_text };
        }

        static object ExecuteCSharp(JObject p)
        {
            var code = Require(p, "code").ToString();
            var validation = ScriptValidator.ValidateCSharp(code);
            if (!validation.IsValid)
                throw new InvalidOperationException(validation.Message);
            // Scripts reach the document and the output buffer as the globals doc and output; text
            // appended to output is returned to the caller.
            var globals = new CSharpScriptGlobals { doc = Doc, output = new SysText.StringBuilder() };
            // The references and imports let scripts use Rhino, Rhino.Geometry, LINQ and
            // collections without writing their own using directives.
            var options = ScriptOptions.Default
                .AddReferences(typeof(Rhino.RhinoDoc).Assembly,
                               typeof(Rhino.Geometry.Point3d).Assembly,
                               typeof(System.Drawing.Color).Assembly,
                               typeof(System.Linq.Enumerable).Assembly,
                               typeof(System.Collections.Generic.List<>).Assembly)
                .AddImports("System", "System.Collections.Generic", "System.Linq", "System.Text",
                            "Rhino", "Rhino.Geometry", "Rhino.DocObjects", "Rhino.Input");
            try
            {
                // GetAwaiter().GetResult() blocks the calling thread until the script finishes and
                // rethrows exceptions unwrapped, so CompilationErrorException reaches the catch
                // below directly. Exceptions thrown by the script at run time propagate out
                // unchanged.
                var state = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript
                    .RunAsync(code, options, globals, typeof(CSharpScriptGlobals))
                    .GetAwaiter().GetResult();
                Doc.Views.Redraw();
                // A null return value gives null for both result and result_type.
                return new { output = globals.output.ToString(), result = state.ReturnValue?.ToString(), result_type = state.ReturnValue?.GetType().Name };
            }
            catch (CompilationErrorException ex)
            {
                // Roslyn line positions are zero-based, hence +1 so the reported line numbers
                // count from 1.
                var errors = SysLinq.Enumerable.ToList(SysLinq.Enumerable.Select(
                    ex.Diagnostics,
                    d => $"Line {d.Location.GetLineSpan().StartLinePosition.Line + 1}: {d.GetMessage()}"));
                throw new InvalidOperationException("C# compilation failed:\n" + string.Join("\n", errors));
            }
        }

        /// <summary>
        /// Executes a structured plan: array of steps with a named command and arguments.
        /// </summary>
        static object ExecutePlan(JObject p)
        {
            // JToken.ToString returns a string token's raw text and an object token's JSON text,
            // so both shapes reach JObject.Parse. The catch handles anything else, and it throws
            // unless plan is an object.
            var planJson = Require(p, "plan").ToString();
            JObject plan;
            try { plan = JObject.Parse(planJson); }
            catch (Exception)
            {
                // Auto-repair: if caller passed plan as a direct JSON object
                // instead of a stringified JSON string, try extracting it.
                plan = p["plan"] as JObject;
                if (plan == null)
                    throw new ArgumentException("Invalid plan JSON. Provide a JSON object with a 'steps' array.");
            }
            // A missing, non-array or empty steps value is rejected before anything runs.
            var steps = plan["steps"] as JArray;
            if (steps == null || steps.Count == 0)
                throw new ArgumentException("Plan must contain a non-empty 'steps' array.");
            // Log the call for debugging
            try
            {
                // WriteAllText replaces plan_debug.log on every call, so it holds only the latest
                // plan. Any failure while logging is swallowed, so logging never blocks execution.
                var agentDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio");
                if (!Directory.Exists(agentDataDir)) Directory.CreateDirectory(agentDataDir);
                File.WriteAllText(
                    Path.Combine(agentDataDir, "plan_debug.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] execute_plan called\n" +
                    JsonHelper.ToJson(plan, Formatting.Indented) + "\n");
            }
            catch { }
            // Steps are handed to PlanExecutor as they are, and its result is returned without
            // changes.
            var executor = new AI.PlanExecutor();
            return executor.Execute(steps);
        }

        static object RunCommand(JObject p)
        {
            // Any double quote is refused before the pattern check.
            var cmd = Require(p, "command_string").ToString();

            // Defense-in-depth: block shell escaping and other dangerous patterns
            if (cmd.Contains("\""))
                throw new ArgumentException("Command must not contain double quotes. Use specific tools (execute_python, export_file, etc.) instead.");

            // Patterns match as case-insensitive substrings anywhere in the command, so
            // "_-runpythonscript x" is refused, and so is any command that contains "#".
            foreach (var pattern in ForbiddenCommandPatterns)
                if (cmd.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new ArgumentException(
                        $"Command contains forbidden pattern '{pattern}'. Use the dedicated tool instead (execute_python, execute_csharp, export_file, import_file, save_document_as).");

            // Echo defaults to false and only a JSON boolean true turns it on.
            var echo = p["echo"] != null && p["echo"].Value<bool>();
            var success = Rhino.RhinoApp.RunScript(cmd, echo);
            Doc.Views.Redraw();
            // The RunScript boolean is passed through as it is, and the info text tells the caller
            // how far to rely on it.
            return new { success, info = success ? "RunScript returned true." : "RunScript returned false — this flag is unreliable for file-writing commands (e.g. _-ViewCaptureToFile); verify via filesystem or object count before assuming failure." };
        }

        /// <summary>
        /// Validates a Python script, runs it once and returns its output
        /// together with the description.
        /// </summary>
        static object GenerateScript(JObject p)
        {
            var code = Require(p, "code").ToString();
            var description = p["description"]?.ToString() ?? "";

            // Validate using the same pipeline as execute_python
            var validation = ScriptValidator.Validate(code);
            // Unlike execute_python, a rejected script comes back as a result with success=false
            // and the code echoed, rather than as an exception.
            if (!validation.IsValid)
                return new { success = false, message = validation.Message, code_generated = code };

            // Create is not inside a try here, so an exception from it propagates; only a null
            // return gets the friendly result.
            var py = PythonScript.Create();
            if (py == null)
                return new { success = false, message = "Python runtime unavailable: Python scripting is not available. Do not retry execute_python; use named tools or execute_csharp." };

            // Capture output and print the result, if any
            var sb = new System.Text.StringBuilder();
            py.Output = s => sb.Append(s);

            // The code is placed at top level without indentation or an error handler, so an
            // exception in it shows up only as a false return from ExecuteScript. The result print
            // is wrapped in a bare except, so a serialization failure prints nothing.
            var wrapped =
                "__result__ = None\n" +
                code + "\n\n" +
                "try:\n" +
                "    if __result__ is not None:\n" +
                "        import json as __j__\n" +
                "        print('\\x02PYRESULT:' + __j__.dumps(__result__, default=str))\n" +
                "except:\n" +
                "    pass\n";

            var success = py.ExecuteScript(wrapped);
            Doc.Views.Redraw();

            // The output is returned unparsed, so any result-marker line stays inside it as text.
            return new
            {
                success,
                output = sb.ToString(),
                description
            };
        }
    }
}
