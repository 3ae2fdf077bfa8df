/*
 * Builds the JSON tool definitions (name, description and a JSON Schema input_schema) offered to
 * the AI assistant, and picks which subset to send for a given chat mode. GetAll assembles the
 * full list once under _cacheLock, using the Tool, Req and Opt helpers plus four hand-written
 * schemas for nested inputs, and every later GetAll call returns that same cached list.
 * GetEssential, FilterToolsByNames and GetToolsForIntent each start from GetAll and keep the
 * definitions whose names appear in one of the static name sets, in GetAll's order.
 * GetToolsForMode is the entry point: it maps a mode string and flags to one of these subsets and
 * reports the chosen profile name. The essential and name-filtered subsets pass through
 * CompressDescriptions, which shortens long descriptions on copies, so the cached full definitions
 * keep their text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Static catalogue of tool schemas. It holds all state in static fields, so every caller in
    /// the process sees the same cached lists.
    /// </summary>
    public static class ToolDefinitions
    {
        /// <summary>
        /// One lock guards both caches. GetEssential holds it while calling GetAll, which takes it
        /// again on the same thread; this works because a C# lock is re-entrant for the thread that
        /// owns it.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Stays null until the first GetAll finishes building. It is assigned only in GetAll and
        /// never cleared in this class, so the first build, including the script-execution check,
        /// fixes the list's contents from then on. Callers receive this exact List instance, not a
        /// copy.
        /// </summary>
        private static List<JObject> _cachedAll;
        /// <summary>
        /// Filled on the first GetEssential call with the compressed essential subset. It is then
        /// returned as the same instance to every later caller, including the fallbacks in
        /// FilterToolsByNames and GetToolsForIntent.
        /// </summary>
        private static List<JObject> _cachedEssential;

        /// <summary>
        /// Uses the default case-sensitive comparer, so names must match the definitions in GetAll
        /// exactly. A listed name with no definition in the built list adds nothing. For example,
        /// execute_python is absent from the essential subset whenever the script-execution branch
        /// in GetAll was skipped.
        /// </summary>
        private static readonly HashSet<string> EssentialToolNames = new HashSet<string>
        {
            "get_scene_info", "get_object_info", "capture_viewport_image", "get_brep_topology",
            "get_bounding_box",
            "get_layers",
            "measure",
            "add_box", "add_sphere", "add_cylinder", "add_cone", "add_torus", "add_circle",
            "add_line", "add_polyline", "add_arc", "add_point", "add_nurbs_curve", "add_interp_curve",
            "extrude_curve", "revolve", "add_loft", "sweep1", "pipe", "add_planar_surface",
            "boolean_union", "boolean_difference", "boolean_intersection", "fillet_edges", "chamfer_edges",
            "shell", "cap_planar_holes", "join",
            "move_object", "rotate_object", "scale_object", "copy_object", "delete_object", "mirror_object",
            "array_polar", "add_layer", "set_object_layer", "set_object_name",
            "set_object_color", "set_current_layer", "set_display_mode",
            "save_lesson", "get_lessons",
            "execute_plan", "execute_python", "lookup_rhinocommon_docs", "lookup_rhinoscriptsyntax_docs",
        };

        /// <summary>
        /// Declared internal and case-insensitive, so other code in the assembly can test names
        /// against it without caring about case. It covers inspection, documentation lookup, memo
        /// recall and read-only Grasshopper queries. GetToolsForMode passes no skill tools with it,
        /// so consult mode never gains extra tools.
        /// </summary>
        internal static readonly HashSet<string> ConsultToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Scene inspection — core of consult mode
            "get_scene_info", "get_object_info", "get_selected_objects",
            "get_bounding_box", "get_brep_topology", "measure", "capture_viewport_image",
            "filter_objects", "get_layers", "distance_between", "get_document_path",
            "list_documents", "get_mesh_vertices", "evaluate_curve_at", "evaluate_surface_at",
            // RhinoCommon API reference — ground explanations in real method signatures
            "lookup_rhinocommon_docs", "lookup_rhinoscriptsyntax_docs",
            // Cross-turn data retrieval (lets consult follow up on previous turns)
            "recall_memo",
            // Read-only GH state (present so user questions about a wired definition have an answer)
            "is_grasshopper_open", "get_gh_definition_state", "list_grasshopper_components",
            "get_grasshopper_outputs", "list_available_gh_components",
        };

        /// <summary>
        /// Profile for mode "gh". Its own comparer is case-sensitive, but FilterToolsByNames copies
        /// it into a case-insensitive set before matching, so case does not matter in practice.
        /// Skill tools passed alongside it are merged in.
        /// </summary>
        private static readonly HashSet<string> GhAssistToolNames = new HashSet<string>
        {
            "get_scene_info","capture_viewport_image",
            "list_available_gh_components","create_grasshopper_definition_from_json",
            "get_gh_definition_state","add_gh_components","connect_gh_components",
            "disconnect_gh_components","remove_gh_components","refactor_gh_definition",
            "set_grasshopper_input","run_grasshopper_definition","bake_grasshopper_objects",
            "get_grasshopper_outputs","list_grasshopper_components",
            "open_grasshopper_definition","close_grasshopper_definition",
            "execute_python","execute_plan","save_lesson",
        };

        /// <summary>
        /// Floor set for GetToolsForIntent: these 25 names are always allowed there, and the
        /// caller's skill tools and their companions are added on top. Matching uses the default
        /// case-sensitive comparer.
        /// </summary>
        private static readonly HashSet<string> BaseToolNames = new HashSet<string>
        {
            "get_scene_info", "get_object_info", "capture_viewport_image", "get_brep_topology",
            "get_bounding_box", "get_layers",
            "move_object", "rotate_object", "scale_object", "copy_object", "delete_object",
            "add_layer", "set_object_layer", "set_object_name", "set_object_color",
            "set_current_layer", "set_display_mode",
            "cap_planar_holes", "join",
            "save_lesson", "execute_plan", "execute_python", "recall_memo",
            "list_user_skills", "save_user_skill",
        };

        /// <summary>
        /// Returns the full, uncompressed tool list. The list is built on the first call, in
        /// section order, and cached. Later calls skip construction and return the cached instance,
        /// so callers must treat the list and its JObjects as shared and read-only.
        /// </summary>
        public static List<JObject> GetAll()
        {
            // Without the lock, two threads making the first call could both build lists and race
            // on assigning the cache. Holding it for the whole build means exactly one list is
            // created and published.
            lock (_cacheLock)
            {
                // Fast path after the first build. The script-execution setting is not re-read
                // here, so a changed configuration does not alter an already cached list.
                if (_cachedAll != null) return _cachedAll;

                // Built in a local list and published to _cachedAll only after ApplySchemas
                // returns, so a failure midway leaves the cache null and the next call retries the
                // build.
                var list = new List<JObject>();

                // === Scene Tools ===
                list.Add(Tool("get_scene_info", "Get info about the current Rhino document: objects, layers, units."));
                // Object IDs are passed as GUID strings throughout. Tool therefore gives string
                // items to array parameters whose name ends in _ids or whose description mentions
                // GUIDs.
                list.Add(Tool("get_object_info", "Get detailed info about a specific object (type, layer, bounding box, isSolid).",
                    Req("id", "string", "Object GUID")));
                // Both size parameters are optional, so this schema carries no required key. The
                // handler chooses the size when the parameters are omitted.
                list.Add(Tool("capture_viewport_image", "Capture the active viewport as a base64 PNG image.",
                    Opt("width", "integer", "Image width"), Opt("height", "integer", "Image height")));
                list.Add(Tool("save_document", "Save the current document."));
                list.Add(Tool("open_document", "Open a Rhino document.", Req("path", "string", "File path")));
                list.Add(Tool("new_document", "Create a new empty document."));
                list.Add(Tool("save_document_as", "Save document to a new path.", Req("path", "string", "File path")));
                list.Add(Tool("get_document_path", "Get the current document's file path."));

                // === Geometry Creation ===
                list.Add(Tool("add_point", "Add a point.", Req("location", "array", "Point [x,y,z]")));
                // The "from" and "to" arrays match none of Tool's special names, so they get the
                // default number items, which suits an [x,y,z] triple. The schema does not limit
                // the array to three numbers.
                list.Add(Tool("add_line", "Add a line.", Req("from", "array", "[x,y,z]"), Req("to", "array", "[x,y,z]")));
                // The "points" name sends this array to Tool's nested branch, so items are
                // themselves arrays of numbers, e.g. [[0,0,0],[10,0,0],[10,5,0]].
                list.Add(Tool("add_polyline", "Add a polyline through points.",
                    Req("points", "array", "Array of [x,y,z]")));
                list.Add(Tool("add_circle", "Add a circle.",
                    Req("center", "array", "[x,y,z]"), Req("radius", "number", "Radius")));
                // The degree units for the angles live only in the description text. The schema
                // types them as plain numbers with no range.
                list.Add(Tool("add_arc", "Add an arc.",
                    Req("center", "array", "[x,y,z]"), Req("radius", "number", "Radius"),
                    Req("start_angle", "number", "Start angle in degrees"),
                    Req("end_angle", "number", "End angle in degrees")));
                list.Add(Tool("add_ellipse", "Add an ellipse.",
                    Req("center", "array", "[x,y,z]"), Req("radius_x", "number", "X radius"),
                    Req("radius_y", "number", "Y radius")));
                // In the essential subset, CompressDescriptions cuts this at its first period
                // (index 24), so the assistant sees only "Add a box (closed solid)." and loses the
                // cutter advice.
                list.Add(Tool("add_box", "Add a box (closed solid). For walls, rooms, enclosures, or as a boolean cutter for rectangular openings. When using as cutter, make it extend beyond the target.",
                    Req("corner", "array", "Corner [x,y,z]"), Req("x", "number", "Width (X)"),
                    Req("y", "number", "Depth (Y)"), Req("z", "number", "Height (Z)")));
                list.Add(Tool("add_sphere", "Add a sphere.",
                    Req("center", "array", "[x,y,z]"), Req("radius", "number", "Radius")));
                // Same compression path as add_box: the first period sits at index 36, so the
                // essential subset shows "Add a capped cylinder (closed solid)." and drops the
                // advice to extend cutters past both faces.
                list.Add(Tool("add_cylinder", "Add a capped cylinder (closed solid). For columns, pins, mounting posts, or as cutter for round holes. When cutting holes, extend height beyond BOTH target faces.",
                    Req("center", "array", "Base center [x,y,z]"),
                    Req("radius", "number", "Radius"), Req("height", "number", "Height")));
                list.Add(Tool("add_cone", "Add a cone.",
                    Req("center", "array", "Base center [x,y,z]"),
                    Req("radius", "number", "Base radius"), Req("height", "number", "Height")));
                list.Add(Tool("add_torus", "Add a torus.",
                    Req("center", "array", "[x,y,z]"),
                    Req("major_radius", "number", "Major radius"), Req("minor_radius", "number", "Minor radius")));
                // Only "points" is required; "degree" is optional, so the required array is
                // ["points"]. Because of the name, the control points are typed as nested number
                // arrays.
                list.Add(Tool("add_nurbs_curve", "Create curve from control points (curve pulled TOWARD points, not through them). For smooth approximations. For exact point interpolation, use add_interp_curve instead.",
                    Req("points", "array", "Control points"), Opt("degree", "integer", "Curve degree (default 3)")));
                // The "points" name again yields arrays of number arrays. The closed-shape rule,
                // identical first and last points, is stated only in the text and is not enforced
                // by the schema.
                list.Add(Tool("add_interp_curve", "Create smooth curve passing EXACTLY through every point. For profiles, organic outlines, custom shapes. For closed shapes: first and last points identical. Use for revolve profiles, loft cross-sections.",
                    Req("points", "array", "Through-points")));
                list.Add(Tool("offset_curve", "Offset a curve.",
                    Req("id", "string", "Curve GUID"), Req("distance", "number", "Offset distance")));
                // t0 and t1 are typed as numbers with no minimum or maximum. The [0-1] range
                // reaches the assistant only through the parameter descriptions.
                list.Add(Tool("trim_curve", "Trim a curve to a parameter range.",
                    Req("id", "string", "Curve GUID"), Req("t0", "number", "Start param [0-1]"),
                    Req("t1", "number", "End param [0-1]")));
                list.Add(Tool("split_curve_at_parameter", "Split curve at parameter.",
                    Req("id", "string", "Curve GUID"), Req("t", "number", "Split parameter [0-1]")));
                list.Add(Tool("split_curve_at_point", "Split curve at nearest point.",
                    Req("id", "string", "Curve GUID"), Req("point", "array", "[x,y,z]")));
                list.Add(Tool("extend_curve", "Extend a curve.",
                    Req("id", "string", "Curve GUID"), Req("length", "number", "Extension length"),
                    Opt("side", "string", "Which end: 'start' or 'end'")));
                list.Add(Tool("fillet_curves", "Fillet between two curves.",
                    Req("id_a", "string", "First curve"), Req("id_b", "string", "Second curve"),
                    Req("radius", "number", "Fillet radius")));
                list.Add(Tool("project_curve_to_brep", "Project curve onto a brep.",
                    Req("curve_id", "string", "Curve"), Req("brep_id", "string", "Target brep")));
                list.Add(Tool("project_curve_to_plane", "Project curve onto a plane.",
                    Req("curve_id", "string", "Curve"),
                    Req("plane_origin", "array", "Plane origin"), Req("plane_normal", "array", "Plane normal")));
                list.Add(Tool("rebuild_curve", "Rebuild curve with new point count.",
                    Req("id", "string", "Curve"), Req("point_count", "integer", "New control point count"),
                    Req("degree", "integer", "New degree")));
                list.Add(Tool("offset_curve_on_surface", "Offset curve on a surface.",
                    Req("curve_id", "string", "Curve"), Req("face_id", "string", "Surface"),
                    Req("distance", "number", "Offset distance")));
                // The "direction" vector takes the default number items, so a call looks like
                // {"id":"…","direction":[0,0,10]}.
                list.Add(Tool("extrude_curve", "Push a curve along a direction. Closed curve -> solid. Open curve -> open surface (cap_planar_holes if solid needed). Next: cap_planar_holes if needed.",
                    Req("id", "string", "Curve GUID"),
                    Req("direction", "array", "Extrusion vector [x,y,z]")));
                // "ids" is one of Tool's exact string-item names, so the curve GUIDs are typed as
                // strings. The order of the array carries meaning (bottom to top) that only the
                // description conveys.
                list.Add(Tool("add_loft", "Smooth surface skin between cross-section curves. For organic shapes/vases/bottles. Curves in order bottom->top. Result is OPEN — cap_planar_holes to close.",
                    Req("ids", "array", "Curve GUIDs in order")));
                // "shape_ids" ends in _ids, so it becomes a string array, while rail_id is a
                // single string. sweep1 is essential, but sweep2 is not.
                list.Add(Tool("sweep1", "Push cross-section along a path curve. For handles/pipe bends/moldings/rails. Position profile at START of rail. For round pipes, use simpler 'pipe' tool. Result usually open — cap if needed.",
                    Req("rail_id", "string", "Rail/path curve"), Req("shape_ids", "array", "Profile curves at rail start")));
                // Not in the essential set, so this reaches the assistant through the advanced
                // profile, or through GetToolsForIntent when a skill lists it. In that case
                // add_interp_curve, add_nurbs_curve and add_circle are pulled in as companions.
                list.Add(Tool("sweep2", "Sweep profile along TWO rail curves. Use for variable-width surfaces (boat hulls, wing profiles, transitions between different shapes). Profile must touch or be near both rails. For constant-section sweeps, prefer sweep1. For discrete cross-sections without rails, prefer add_loft.",
                    Req("rail1_id", "string", "First rail curve"), Req("rail2_id", "string", "Second rail curve"),
                    Req("shape_ids", "array", "Cross-section profile curves (endpoints should touch both rails)")));
                // The two angle parameters are Opt, so required lists only profile_id, axis_start
                // and axis_end. The defaults of 0 and 360 are stated in the text, not set in the
                // schema.
                list.Add(Tool("revolve", "Spin profile around axis for symmetric objects: cups/bottles/vases/rings/columns. Draw ONLY right-half profile. Closed profile -> solid. Open profile -> open surface (cap needed). Axis typically [0,0,0]->[0,0,1]. Profile must not cross axis and must lie in a plane containing the axis (for Z-axis, draw in XZ or YZ, not XY).",
                    Req("profile_id", "string", "Profile curve (right-half)"),
                    Req("axis_start", "array", "Axis start [x,y,z]"), Req("axis_end", "array", "Axis end [x,y,z]"),
                    Opt("start_angle", "number", "Start angle (default 0)"),
                    Opt("end_angle", "number", "End angle (default 360)")));
                list.Add(Tool("add_patch", "Create a patch surface from curves.",
                    Req("ids", "array", "Curve GUIDs")));
                // Both arrays end in _ids, so each is typed as an array of strings.
                list.Add(Tool("add_network_surface", "Create surface from curve network.",
                    Req("u_curve_ids", "array", "U-direction curve GUIDs"),
                    Req("v_curve_ids", "array", "V-direction curve GUIDs")));
                list.Add(Tool("offset_surface", "Offset a surface.",
                    Req("id", "string", "Surface GUID"), Req("distance", "number", "Offset distance")));
                // "direction" is an integer with no enum. The 0=U and 1=V mapping is carried only
                // in its description.
                list.Add(Tool("extract_isocurve", "Extract isocurve from surface.",
                    Req("id", "string", "Surface"), Req("parameter", "number", "Parameter value"),
                    Req("direction", "integer", "0=U, 1=V")));
                list.Add(Tool("extract_wireframe", "Extract wireframe curves.",
                    Req("id", "string", "Surface/Brep GUID")));
                list.Add(Tool("extrude_curve_to_point", "Extrude curve to a point.",
                    Req("curve_id", "string", "Curve"), Req("point", "array", "Target point [x,y,z]")));
                // "curve_ids" matches the _ids suffix, so this array holds strings.
                list.Add(Tool("add_planar_surface", "Create planar surface from closed curves.",
                    Req("curve_ids", "array", "Curve GUIDs")));

                // === Booleans ===
                list.Add(Tool("boolean_union", "Merge multiple closed solids into one. For assemblies (mug+handle, body+legs). Inputs DELETED. Objects must overlap and be closed (isSolid=true). Next: fillet_edges to smooth junctions.",
                    Req("ids", "array", "Brep GUIDs to union (minimum 2)")));
                // The names first_set and second_set match no special case, but both descriptions
                // contain "GUIDs". Tool lowercases the text and finds "guid", so the items become
                // strings rather than numbers. In the essential subset the text is cut at its
                // first period (index 48), so "Inputs DELETED" is not shown there.
                list.Add(Tool("boolean_difference", "Subtract solids to create openings/cutouts/holes. Inputs DELETED. Both MUST be closed solids. Cutters must fully penetrate — make larger than needed. Next: fillet_edges on opening edges.",
                    Req("first_set", "array", "Brep GUIDs to keep"),
                    Req("second_set", "array", "Brep GUIDs to subtract (cutters)")));
                // Same GUID-in-description rule as boolean_difference, so both sets are typed as
                // string arrays.
                list.Add(Tool("boolean_intersection", "Keep only shared volume. Inputs DELETED. Objects must overlap — verify with get_bounding_box.",
                    Req("first_set", "array", "First set of GUIDs"), Req("second_set", "array", "Second set of GUIDs")));
                // edge_indices has no GUID wording and no special name, so it falls to the default
                // number items. When compressed, only "Round sharp edges." survives, and the
                // get_brep_topology prerequisite is dropped from the essential text.
                list.Add(Tool("fillet_edges", "Round sharp edges. PREREQUISITE: call get_brep_topology first for edge indices. Pick edges by examining positions. If radius too large, fails — try smaller (start 1-2mm).",
                    Req("id", "string", "Brep GUID"), Req("radius", "number", "Fillet radius (typical 2-5mm)"),
                    Req("edge_indices", "array", "Edge index array from get_brep_topology")));
                list.Add(Tool("chamfer_edges", "Bevel edges of a brep. Call get_brep_topology first for edge indices.",
                    Req("id", "string", "Brep"), Req("distance", "number", "Chamfer distance"),
                    Req("edge_indices", "array", "Edge indices")));
                // A single brep ID, not an array. Its description links it to loft, sweep,
                // extrude, boolean and shell, so keep those tool names in sync if any is renamed.
                list.Add(Tool("cap_planar_holes", "Close open breps by adding flat faces at planar openings — makes solid. Call after loft/sweep/extrude. Essential before boolean ops or shell. Verify with get_object_info (isSolid=true).",
                    Req("id", "string", "Brep GUID")));
                list.Add(Tool("split_brep", "Split a brep with another brep.",
                    Req("id", "string", "Brep to split"), Req("cutter_id", "string", "Cutter brep")));
                list.Add(Tool("trim_brep", "Trim a brep with another brep.",
                    Req("id", "string", "Brep to trim"), Req("cutter_id", "string", "Cutter brep")));
                // In the essential subset the first period is at index 46, so only "Hollow out a
                // solid with uniform wall thickness." remains. The face indices are typed as
                // numbers through the default branch.
                list.Add(Tool("shell", "Hollow out a solid with uniform wall thickness. For cups/bowls/vases/enclosures. Input MUST be closed solid. Call get_brep_topology FIRST — remove the face you want open (top=highest Z centroid). Typical: 2mm product, 1.5mm jewelry, 5-10mm architecture.",
                    Req("id", "string", "Brep GUID (must be closed solid)"), Req("thickness", "number", "Wall thickness"),
                    Req("face_indices_to_remove", "array", "Face indices to remove (from get_brep_topology)")));
                // "cap" is an optional boolean, so required is ["curve_id", "radius"]. The default
                // of true is stated only in the description.
                list.Add(Tool("pipe", "Create a tube along a curve with circular cross-section. Simpler than sweep1 for round pipes/rings/bangles. Result is closed solid. For non-circular cross-sections, use sweep1.",
                    Req("curve_id", "string", "Rail curve"), Req("radius", "number", "Pipe radius"),
                    Opt("cap", "boolean", "Cap ends (default true)")));

                // === Transforms ===
                list.Add(Tool("move_object", "Move an object.",
                    Req("id", "string", "Object GUID"), Req("translation", "array", "Translation [dx,dy,dz]")));
                // "center" and "axis" are both default number arrays. All four parameters are
                // required.
                list.Add(Tool("rotate_object", "Rotate an object.",
                    Req("id", "string", "Object GUID"), Req("angle", "number", "Angle in degrees"),
                    Req("center", "array", "Rotation center"), Req("axis", "array", "Rotation axis")));
                list.Add(Tool("scale_object", "Scale an object uniformly.",
                    Req("id", "string", "Object"), Req("origin", "array", "Scale origin [x,y,z]"),
                    Req("x", "number", "X scale factor"), Req("y", "number", "Y scale factor"),
                    Req("z", "number", "Z scale factor")));
                list.Add(Tool("mirror_object", "Mirror an object across a plane.",
                    Req("id", "string", "Object"), Req("plane_origin", "array", "Mirror plane origin"),
                    Req("plane_normal", "array", "Mirror plane normal")));
                list.Add(Tool("copy_object", "Copy an object.",
                    Req("id", "string", "Object GUID"), Opt("translation", "array", "Offset [dx,dy,dz]")));
                // "direction" holds the spacing as well as the direction. It is a plain number
                // array, with count as an integer.
                list.Add(Tool("array_linear", "Create linear array.",
                    Req("id", "string", "Object"), Req("direction", "array", "Direction+spacing [dx,dy,dz]"),
                    Req("count", "integer", "Number of copies")));
                // Per the description, count includes the original, so count 6 yields 5 new copies
                // spread evenly around the full circle. "axis" is optional and falls back to
                // whatever the handler uses.
                list.Add(Tool("array_polar", "Copy object in a circular pattern around a center. For gears/radial patterns/clock faces/bolt holes. Specify count; copies span the full circle. Creates count-1 copies.",
                    Req("id", "string", "Object"),
                    Req("center", "array", "Center point"), Req("count", "integer", "Total count including original"),
                    Opt("axis", "array", "Rotation axis")));
                list.Add(Tool("array_rectangular", "Create rectangular array.",
                    Req("id", "string", "Object"), Req("count_x", "integer", "X count"),
                    Req("count_y", "integer", "Y count"), Req("spacing_x", "number", "X spacing"),
                    Req("spacing_y", "number", "Y spacing")));
                list.Add(Tool("scale_1d", "Scale in one direction.",
                    Req("id", "string", "Object"), Req("factor", "number", "Scale factor"),
                    Req("axis", "array", "Scale direction"), Req("origin", "array", "Scale center")));
                list.Add(Tool("scale_2d", "Scale in two directions.",
                    Req("id", "string", "Object"), Req("origin", "array", "Scale origin [x,y,z]"),
                    Req("normal", "array", "Normal to scale plane"), Req("factor", "number", "Scale factor")));
                // axis and mode are free strings. The allowed values x/y/z and min/center/max
                // appear only in the descriptions and are not an enum.
                list.Add(Tool("align_objects", "Align objects to a reference.",
                    Req("ids", "array", "Object GUIDs"),
                    Req("axis", "string", "Alignment axis: x, y, or z"),
                    Req("mode", "string", "Alignment mode: min, center, or max")));
                list.Add(Tool("distribute_objects", "Distribute objects evenly.",
                    Req("ids", "array", "Object GUIDs"),
                    Req("axis", "string", "Distribution axis: x, y, or z"),
                    Req("spacing", "number", "Spacing between objects")));
                list.Add(Tool("orient_objects", "Orient objects from reference to target.",
                    Req("ids", "array", "Object GUIDs"),
                    Req("ref_origin", "array", "Reference origin"), Req("ref_x_axis", "array", "Reference X axis"),
                    Req("ref_y_axis", "array", "Reference Y axis"), Req("tgt_origin", "array", "Target origin"),
                    Req("tgt_x_axis", "array", "Target X axis"), Req("tgt_y_axis", "array", "Target Y axis")));
                // The "matrix" branch in Tool gives a flat number array. Sixteen values are
                // expected, per the description, but the length is not constrained.
                list.Add(Tool("apply_transform", "Apply a 4x4 transformation matrix.",
                    Req("ids", "array", "Object GUIDs"), Req("matrix", "array", "4x4 matrix as 16 numbers")));

                // === Layers ===
                list.Add(Tool("get_layers", "List every layer in the document (name, color, visibility, parent). Use when the user asks 'list my layers', 'what layers exist', 'show layers'. Takes NO parameters. For objects ON a specific layer, use filter_objects with {layer:\"...\"} instead."));
                // "color" is optional and becomes a number array, e.g. [255,0,0].
                list.Add(Tool("add_layer", "Add a new layer.",
                    Req("name", "string", "Layer name"), Opt("color", "array", "RGB color [r,g,b]")));
                list.Add(Tool("set_current_layer", "Set the current/active layer.",
                    Req("name", "string", "Layer name")));
                list.Add(Tool("delete_layer", "Delete a layer.",
                    Req("name", "string", "Layer name")));
                list.Add(Tool("set_layer_color", "Set layer color.",
                    Req("name", "string", "Layer name"), Req("color", "array", "RGB [r,g,b]")));
                list.Add(Tool("set_layer_visibility", "Show/hide a layer.",
                    Req("name", "string", "Layer name"), Req("visible", "boolean", "Visibility state")));

                // === Object Metadata ===
                list.Add(Tool("get_objects", "List every object in the document with id, name, type, and layer. Use for broad inventory questions: 'what's in my scene', 'list all objects', 'show everything'. Takes NO parameters. For structured scene info (layers, units, counts) prefer get_scene_info. For property-filtered queries use filter_objects. For the current selection use get_selected_objects."));
                // Part of both the essential and base sets, so it is offered in every chat profile
                // except consult.
                list.Add(Tool("delete_object", "Delete an object.",
                    Req("id", "string", "Object GUID")));
                list.Add(Tool("set_object_name", "Set object name.",
                    Req("id", "string", "Object"), Req("name", "string", "Name")));
                list.Add(Tool("set_object_layer", "Move object to a layer.",
                    Req("id", "string", "Object"), Req("layer", "string", "Layer name")));
                list.Add(Tool("set_object_color", "Set object display color.",
                    Req("id", "string", "Object"), Req("color", "array", "RGB [r,g,b]")));
                // Takes no parameters, so Tool emits an empty properties object and no required
                // key. The long description is meant to steer the assistant away from
                // filter_objects for selection questions.
                list.Add(Tool("get_selected_objects", "Return the set of objects currently selected/highlighted in the Rhino viewport. Use this when the user asks about their current selection: 'what's my selection?', 'what do I have selected?', 'what's selected right now?', 'what's highlighted?', 'what did I pick?'. Takes NO parameters. Returns {objects:[{id,name,type},...]}; an empty list means nothing is selected. Do NOT use filter_objects for this — filter_objects queries by properties, not selection state."));
                // This description contrasts join with boolean_union. It is not shortened in
                // GetAll, but in the essential subset it is cut at the first period, "NOT
                // boolean_union".
                list.Add(Tool("join", "Join adjacent curves into polycurve, or open surfaces into polysurface. NOT boolean_union — join connects edges, union merges solids. Curves must touch at endpoints.",
                    Req("ids", "array", "Object GUIDs to join")));
                list.Add(Tool("explode", "Explode a polycurve/block/group.",
                    Req("id", "string", "Object GUID")));
                // "ids" becomes a string array, and the group name is required alongside it.
                list.Add(Tool("create_group", "Create a named group.",
                    Req("ids", "array", "Object GUIDs"), Req("name", "string", "Group name")));
                list.Add(Tool("add_to_group", "Add objects to a group.",
                    Req("group_name", "string", "Group"), Req("object_id", "string", "Object GUID")));
                list.Add(Tool("ungroup", "Ungroup a named group.",
                    Req("group_name", "string", "Group name")));
                // Parameterless, like the other list/get entries without Req or Opt arguments.
                list.Add(Tool("list_groups", "List all groups."));
                list.Add(Tool("remove_from_group", "Remove objects from a group.",
                    Req("group_name", "string", "Group"), Req("object_id", "string", "Object GUID")));
                list.Add(Tool("measure", "Measure an object (length, area, volume).",
                    Req("id", "string", "Object GUID")));
                list.Add(Tool("set_user_text", "Set user text on an object.",
                    Req("id", "string", "Object"), Req("key", "string", "Key"), Req("value", "string", "Value")));
                list.Add(Tool("get_user_text", "Get user text from an object.",
                    Req("id", "string", "Object"), Opt("key", "string", "Specific key, or omit for all")));
                list.Add(Tool("set_document_user_text", "Set document-level user text.",
                    Req("key", "string", "Key"), Req("value", "string", "Value")));
                list.Add(Tool("get_document_user_text", "Get document-level user text.",
                    Opt("key", "string", "Specific key")));
                // Takes the IDs as a string array. The matching deselect_all takes nothing.
                list.Add(Tool("select_objects", "Select objects.",
                    Req("ids", "array", "Object GUIDs")));
                list.Add(Tool("deselect_all", "Deselect all objects."));
                // Every parameter is Opt, so the schema has no required key and an empty argument
                // object is valid. "user_text" is typed as an object, which Tool passes through
                // without further shape, and "color" becomes a number array.
                list.Add(Tool("filter_objects", "Find objects by PROPERTY criteria (type, layer, name, color, user_text). Does NOT return the current selection — use get_selected_objects for that. filter_objects has NO selection/highlighted/picked concept and NO filter_type parameter. Typical uses: 'what's on layer Walls' → {layer:\"Walls\"}; 'find all curves' → {type:\"Curve\"}; 'find objects named handle*' → {name_pattern:\"handle\"}. Omitting all filters returns every object in the document.",
                    Opt("type", "string", "Rhino object type: Curve, Brep, Surface, Mesh, Point, TextDot, Annotation, etc. Matches ObjectType.ToString()."),
                    Opt("layer", "string", "Layer name (exact match, case-insensitive)."),
                    Opt("name_pattern", "string", "Substring match against object name (case-insensitive)."),
                    Opt("color", "array", "RGB color [r,g,b] to match against object display color."),
                    Opt("user_text", "object", "User-text key/value pairs, e.g. {\"role\":\"wall\"}."),
                    Opt("mode", "string", "Combine filters: 'and' (default) or 'or'.")));
                list.Add(Tool("hide_objects", "Hide objects.",
                    Req("ids", "array", "Object GUIDs")));
                list.Add(Tool("lock_objects", "Lock objects.",
                    Req("ids", "array", "Object GUIDs")));

                // === Curve & Brep Analysis ===
                list.Add(Tool("get_bounding_box", "Get bounding box of an object.",
                    Req("id", "string", "Object GUID")));
                // Several other tools name this one as their prerequisite: fillet_edges,
                // chamfer_edges and shell. GetToolsForIntent adds it whenever those are requested.
                list.Add(Tool("get_brep_topology", "Get faces/edges/vertices with indices and positions. CALL BEFORE fillet_edges, chamfer_edges, shell. Use edge positions to identify edges (top edges = both Z near max). Use face normals to find shell face (top = normal [0,0,1]).",
                    Req("id", "string", "Brep GUID")));
                list.Add(Tool("get_curve_control_points", "Get control points of a curve.",
                    Req("id", "string", "Curve GUID")));
                list.Add(Tool("evaluate_curve_at", "Evaluate curve at parameter.",
                    Req("id", "string", "Curve"), Req("t", "number", "Parameter [0-1]")));
                list.Add(Tool("evaluate_surface_at", "Evaluate surface at UV.",
                    Req("id", "string", "Surface"), Req("u", "number", "U parameter"), Req("v", "number", "V parameter")));
                list.Add(Tool("closest_point", "Find closest point on object.",
                    Req("id", "string", "Object"), Req("point", "array", "Test point [x,y,z]")));
                list.Add(Tool("curve_curve_intersection", "Intersect two curves.",
                    Req("id_a", "string", "Curve 1"), Req("id_b", "string", "Curve 2")));
                list.Add(Tool("curve_surface_intersection", "Intersect curve with surface.",
                    Req("curve_id", "string", "Curve"), Req("brep_id", "string", "Surface")));
                list.Add(Tool("divide_curve", "Divide curve into segments.",
                    Req("id", "string", "Curve"), Req("count", "integer", "Number of segments")));
                list.Add(Tool("get_object_centroid", "Get centroid of an object.",
                    Req("id", "string", "Object GUID")));
                list.Add(Tool("distance_between", "Measure distance between two objects.",
                    Req("id_a", "string", "Object 1"), Req("id_b", "string", "Object 2")));
                // object_ids becomes a string array. The minimum of two and the default tolerance
                // of 0.0 are stated only in the description.
                list.Add(Tool("check_collisions", "Check bounding box overlaps between objects. Returns collision pairs with gap distances. Useful for furniture layout, placement verification, and assembly clearance checks.",
                    Req("object_ids", "array", "List of object GUIDs to check (minimum 2)"),
                    Opt("tolerance", "number", "Gap threshold — pairs closer than this are flagged (default 0.0)")));

                // === File I/O ===
                list.Add(Tool("export_file", "Export objects to file.",
                    Req("path", "string", "File path"), Opt("object_ids", "array", "Specific objects to export")));
                // A single required path string. The export counterpart accepts an optional
                // object_ids string array.
                list.Add(Tool("import_file", "Import a file.",
                    Req("path", "string", "File path")));

                // === Annotation ===
                list.Add(Tool("add_text", "Add 3D text.",
                    Req("text", "string", "Text content"), Req("point", "array", "Location [x,y,z]"),
                    Req("height", "number", "Text height")));
                // "points" gets nested number arrays here too, so a leader is a list of [x,y,z]
                // triples.
                list.Add(Tool("add_leader", "Add a leader/callout.",
                    Req("points", "array", "Leader points"), Req("text", "string", "Leader text")));
                list.Add(Tool("add_linear_dimension", "Add a linear dimension.",
                    Req("start", "array", "Start point"), Req("end", "array", "End point"),
                    Req("offset", "number", "Dimension line offset distance")));
                list.Add(Tool("add_aligned_dimension", "Add an aligned dimension.",
                    Req("start", "array", "Start point"), Req("end", "array", "End point"),
                    Req("offset", "number", "Offset distance")));
                // curve_ids is a string array, and pattern_name is optional.
                list.Add(Tool("add_hatch", "Add a hatch pattern.",
                    Req("curve_ids", "array", "Boundary curve GUIDs"),
                    Opt("pattern_name", "string", "Hatch pattern name")));
                list.Add(Tool("add_angular_dimension", "Add angular dimension.",
                    Req("center", "array", "Center"), Req("start", "array", "Start"),
                    Req("end", "array", "End")));
                list.Add(Tool("add_radial_dimension", "Add radial dimension.",
                    Req("arc_id", "string", "Arc or circle GUID"),
                    Opt("offset", "number", "Offset distance"),
                    Opt("is_diameter", "boolean", "Show diameter instead of radius")));
                list.Add(Tool("add_dot", "Add a text dot.",
                    Req("point", "array", "[x,y,z]"), Req("text", "string", "Dot text")));

                // === Camera & View ===
                list.Add(Tool("set_display_mode", "Set viewport display mode.",
                    Req("mode_name", "string", "Mode name: Wireframe, Shaded, Rendered, etc.")));
                // Takes no arguments. It is not in any name set, so it is offered only in the
                // advanced profile or when a skill names it.
                list.Add(Tool("zoom_extents", "Zoom to show all objects."));
                list.Add(Tool("set_view", "Set a standard view.",
                    Req("view_name", "string", "View: Top, Front, Right, Perspective, etc.")));
                list.Add(Tool("set_view_camera", "Set camera position and target.",
                    Req("camera", "array", "Camera position [x,y,z]"), Req("target", "array", "Look-at target [x,y,z]")));
                list.Add(Tool("get_view_info", "Get current view/camera info."));
                list.Add(Tool("zoom_selected", "Zoom to selected objects."));
                list.Add(Tool("add_named_view", "Save current view as named view.",
                    Req("name", "string", "View name")));
                list.Add(Tool("restore_named_view", "Restore a saved named view.",
                    Req("name", "string", "View name")));
                list.Add(Tool("set_background_color", "Set viewport background color.",
                    Req("color", "array", "RGB [r,g,b]")));

                // === Block Management ===
                list.Add(Tool("create_block_definition", "Create a block definition.",
                    Req("name", "string", "Block name"), Req("object_ids", "array", "Object GUIDs"),
                    Req("base_point", "array", "Base point")));
                // "scale" is optional and numeric. "point" is the default number array.
                list.Add(Tool("insert_block", "Insert a block instance.",
                    Req("definition_name", "string", "Block name"), Req("point", "array", "Insertion point"),
                    Opt("scale", "number", "Scale factor")));
                // Parameterless listing tool.
                list.Add(Tool("get_block_definitions", "List all block definitions."));
                list.Add(Tool("explode_block", "Explode a block instance.",
                    Req("id", "string", "Block instance GUID")));

                // === Undo/Redo ===
                list.Add(Tool("undo", "Undo the last operation."));
                list.Add(Tool("redo", "Redo the last undone operation."));
                // "translation" is a default number array, e.g. [5,0,0].
                list.Add(Tool("duplicate_and_transform", "Duplicate and apply transform.",
                    Req("id", "string", "Object"), Req("translation", "array", "Translation vector [x,y,z]")));

                // === Mesh Tools ===
                list.Add(Tool("create_mesh", "Create mesh from vertices and faces.",
                    Req("vertices", "array", "Vertex positions"), Req("faces", "array", "Face index arrays")));
                list.Add(Tool("create_planar_mesh", "Create a planar mesh grid.",
                    Req("curve_id", "string", "Planar boundary curve GUID")));
                list.Add(Tool("mesh_from_surface", "Convert a brep/surface to mesh.",
                    Req("id", "string", "Brep GUID")));
                list.Add(Tool("mesh_boolean_union", "Boolean union of meshes.",
                    Req("ids", "array", "Mesh GUIDs")));
                // first_ids and second_ids both end in _ids, so they are string arrays even though
                // their descriptions do not mention GUIDs.
                list.Add(Tool("mesh_boolean_difference", "Boolean difference of meshes.",
                    Req("first_ids", "array", "Keep mesh"), Req("second_ids", "array", "Subtract meshes")));
                list.Add(Tool("mesh_boolean_intersection", "Boolean intersection of meshes.",
                    Req("first_ids", "array", "First mesh GUIDs"), Req("second_ids", "array", "Second mesh GUIDs")));
                list.Add(Tool("join_meshes", "Join meshes into one.",
                    Req("ids", "array", "Mesh GUIDs")));
                list.Add(Tool("mesh_to_nurbs", "Convert mesh to NURBS.",
                    Req("id", "string", "Mesh GUID")));
                list.Add(Tool("mesh_offset", "Offset a mesh.",
                    Req("id", "string", "Mesh"), Req("distance", "number", "Offset")));
                list.Add(Tool("mesh_subdivide", "Subdivide a mesh.",
                    Req("id", "string", "Mesh"), Opt("levels", "integer", "Subdivision level")));
                list.Add(Tool("mesh_reduce", "Reduce mesh polygon count.",
                    Req("id", "string", "Mesh"), Req("target_count", "integer", "Target face count")));
                list.Add(Tool("mesh_repair", "Repair mesh defects.",
                    Req("id", "string", "Mesh GUID")));
                list.Add(Tool("mesh_smooth", "Smooth a mesh.",
                    Req("id", "string", "Mesh"), Opt("iterations", "integer", "Smoothing iterations")));
                list.Add(Tool("get_mesh_vertices", "Get mesh vertex positions.",
                    Req("id", "string", "Mesh GUID")));
                // vertex_index is an integer and "point" a number array. All three parameters are
                // required.
                list.Add(Tool("set_mesh_vertex", "Set a mesh vertex position.",
                    Req("id", "string", "Mesh"), Req("vertex_index", "integer", "Vertex index"),
                    Req("point", "array", "New position [x,y,z]")));

                // === Material ===
                list.Add(Tool("add_material_to_object", "Add/set material on an object.",
                    Req("id", "string", "Object"), Req("color", "array", "Material color [r,g,b]")));
                list.Add(Tool("add_material_to_layer", "Add/set material on a layer.",
                    Req("layer_name", "string", "Layer name"), Req("color", "array", "Material color [r,g,b]")));
                // The note about copying the layer material describes handler behaviour and is
                // given only as text for the assistant.
                list.Add(Tool("set_material_color", "Set material color. Assigns the object its own material if needed (layer material is copied).",
                    Req("id", "string", "Object"), Req("color", "array", "RGB [r,g,b]")));
                list.Add(Tool("set_material_transparency", "Set material transparency. Assigns the object its own material if needed (layer material is copied).",
                    Req("id", "string", "Object"), Req("transparency", "number", "0.0 (opaque) to 1.0 (transparent)")));
                list.Add(Tool("set_material_shine", "Set material shininess. Assigns the object its own material if needed (layer material is copied).",
                    Req("id", "string", "Object"), Req("shine", "number", "Shininess value")));

                // === CPlane ===
                list.Add(Tool("get_cplane", "Get the current construction plane."));
                // All three vectors are required default number arrays.
                list.Add(Tool("set_cplane", "Set construction plane.",
                    Req("origin", "array", "[x,y,z]"), Req("x_axis", "array", "X direction"),
                    Req("y_axis", "array", "Y direction")));
                list.Add(Tool("set_cplane_to_world", "Reset CPlane to world coordinates.",
                    Req("plane_name", "string", "Plane name: Top, Front, Right, etc.")));
                list.Add(Tool("set_cplane_to_3_points", "Set CPlane from 3 points.",
                    Req("origin", "array", "Origin"), Req("x_point", "array", "X direction point"),
                    Req("y_point", "array", "Y direction point")));

                // === Grasshopper ===
                list.Add(Tool("open_grasshopper_definition", "Open a Grasshopper definition.",
                    Req("file_path", "string", "Path to .gh file")));
                // The GH lifecycle tools in this block key on a definition_id string returned by
                // the open or create tools.
                list.Add(Tool("close_grasshopper_definition", "Close a Grasshopper definition.",
                    Req("definition_id", "string", "Definition ID")));
                // "inputs" is an untyped object, so any key/value map passes the schema.
                list.Add(Tool("run_grasshopper_definition", "Run/recompute a definition.",
                    Req("definition_id", "string", "Definition ID"), Opt("inputs", "object", "Input values dict")));
                list.Add(Tool("get_grasshopper_outputs", "Get outputs from a definition.",
                    Req("definition_id", "string", "Definition ID")));
                list.Add(Tool("set_grasshopper_input", "Set an input value.",
                    Req("definition_id", "string", "Definition"), Req("component_name", "string", "Input component name"),
                    Req("value", "string", "Value")));
                list.Add(Tool("list_grasshopper_components", "List components in a definition.",
                    Req("definition_id", "string", "Definition ID"), Opt("component_type", "string", "Filter: input, output, all")));
                // component_names is one of Tool's explicit string-array names. layer and
                // component_names are optional.
                list.Add(Tool("bake_grasshopper_objects", "Bake GH objects into Rhino.",
                    Req("definition_id", "string", "Definition ID"), Opt("layer", "string", "Target layer"),
                    Opt("component_names", "array", "Specific components to bake")));
                // All parameters are optional, so calling it with {} is valid. The descriptions of
                // the GH creation tools refer back to this one.
                list.Add(Tool("list_available_gh_components", "Discover installed Grasshopper components by category or name search. CALL THIS FIRST before creating definitions to get exact component names and parameter names.",
                    Opt("category", "string", "Filter by category: Params, Maths, Sets, Vector, Curve, Surface, Mesh, Intersect, Transform, Display"),
                    Opt("search", "string", "Search by component name"),
                    Opt("limit", "integer", "Max results (default 50)"),
                    Opt("include_details", "boolean", "Default true includes typed ports; false searches proxy metadata without instantiating components")));
                // This and the next three hand-built entries need nested item schemas, which Tool
                // cannot express because it only types flat parameters and simple array items.
                list.Add(GrasshopperDefinitionTool());
                // The literal "canvas" is the documented alternative to a real definition ID. The
                // schema still accepts any string.
                list.Add(Tool("get_gh_definition_state", "Inspect a GH definition: components, connections, solver errors, current values. Use to debug wiring issues. Works on the USER'S open definition too: pass \"canvas\" to read the hand-built document on the Grasshopper canvas.",
                    Req("definition_id", "string", "Definition ID, or \"canvas\" for the user's open on-canvas document")));
                list.Add(AddGHComponentsTool());
                list.Add(ConnectGHComponentsTool());
                // "nicknames" is an explicit string-array name in Tool.
                list.Add(Tool("remove_gh_components", "Remove components from an existing GH definition by nickname. Use to clean up or replace components.",
                    Req("definition_id", "string", "Definition ID"),
                    Req("nicknames", "array", "Component nicknames to remove")));
                list.Add(Tool("refactor_gh_definition", "Refactor a GH definition: remove disconnected components, re-layout by tier, identify error components. Returns a report of changes made.",
                    Req("definition_id", "string", "Definition ID")));
                // The plan schema leaves step objects untyped, so the step format is described
                // only in its text.
                list.Add(PlanExecutorTool());

                // === Script execution ===
                if (AIConfig.Load().ScriptExecutionEnabled)
                {
                    // This block is reached only if AIConfig.Load() reported script execution
                    // enabled during the first GetAll call. Otherwise execute_python,
                    // execute_csharp and run_command are missing from every profile, even where a
                    // name set lists them.
                    list.Add(Tool("execute_python", "Execute Python code using rhinoscriptsyntax. IronPython 2.7 syntax only (no f-strings, no type hints). Allowed modules are NOT preloaded: import Rhino, System and Grasshopper explicitly when used; use import rhinoscriptsyntax as rs and import scriptcontext as sc. Verify rs.* signatures with lookup_rhinoscriptsyntax_docs and RhinoCommon/GH members with lookup_rhinocommon_docs. Convert IDs explicitly with System.Guid(id_string), sc.doc.Objects.FindId(guid), then obj.Geometry; use Rhino.Geometry.Point3d(x,y,z) for typed point arguments. Set __result__ to JSON primitives/lists/dicts for structured output; print() for diagnostics, never raise exceptions to return values. Good for quick geometry creation and rhinoscriptsyntax operations. Allowed imports: rhinoscriptsyntax, scriptcontext, Rhino, System, Grasshopper, GhPython, clr, math, random, collections, itertools, functools, operator, copy, json, re, time, datetime, traceback, zlib. No file/network/process access — open(), exec(), eval(), subprocess, os.system/popen/remove, socket, urllib, ctypes are blocked; use export_file/import_file/save_document_as for file I/O instead of os/open().",
                        Req("code", "string", "Python code (IronPython 2.7 syntax)")));
                    // Available only under the same setting as execute_python. It sits in no name
                    // set, so it reaches the assistant through the advanced profile or skill
                    // tools.
                    list.Add(Tool("execute_csharp", "Execute C# code using RhinoCommon API. Pre-imported: System, System.Collections.Generic, System.Linq, Rhino, Rhino.Geometry, Rhino.DocObjects, Rhino.Input. Access doc (RhinoDoc) and output (StringBuilder) via globals. Use for complex parametric operations not covered by typed tools. Call lookup_rhinocommon_docs first to verify method signatures. No file/network/process access — System.IO, System.Net, HttpClient, WebClient, Socket, Process, DllImport, Reflection, Activator, Assembly.Load are blocked; use export_file/import_file/save_document_as for file I/O instead.",
                        Req("code", "string", "C# code (RhinoCommon API)")));
                    // The quote and command restrictions are described for the assistant here.
                    // Nothing in this schema enforces them.
                    list.Add(Tool("run_command", "Run a Rhino command string for commands with no typed tool equivalent (e.g. '_ExtractRenderMesh'). command_string must not contain double quotes and cannot invoke _RunPythonScript/_RunScript/ReadCommandFile (use execute_python/execute_csharp instead) or _Export/_SaveAs/_Import (use export_file/save_document_as/import_file instead).",
                        Req("command_string", "string", "Rhino command")));
                }

                // === Self-Improvement ===
                list.Add(Tool("save_lesson",
                    "Save a lesson from user feedback to improve future modeling. Call when the user corrects you or teaches a technique. Categories: correction, tip, preference, pattern.",
                    Req("content", "string", "Concise, actionable lesson"),
                    Opt("category", "string", "correction|tip|preference|pattern"),
                    Opt("trigger", "string", "Keyword to activate this lesson"),
                    Opt("tags", "array", "Tool names or keywords")));
                // Both parameters are optional, so no required key is emitted.
                list.Add(Tool("get_lessons",
                    "Get stored lessons, optionally filtered by relevance to the current task.",
                    Opt("context", "string", "Describe current task for relevance matching"),
                    Opt("all", "boolean", "Return all lessons")));
                // Requires the lesson ID as a string, as returned by get_lessons.
                list.Add(Tool("delete_lesson",
                    "Delete a lesson by ID.",
                    Req("id", "string", "Lesson ID")));

                // === User Skills ===
                list.Add(Tool("list_user_skills",
                    "List all available skills (built-in and user-created). Returns IDs, names, keywords, and source."));
                // The skill travels as a JSON string, not a nested object, so its structure,
                // including the required 'id', is checked by the handler, not by this schema.
                list.Add(Tool("save_user_skill",
                    "Save a skill as a reusable JSON workflow template. The skill JSON must include an 'id' field.",
                    Req("skill_json", "string", "Complete skill JSON with id, name, parameters, steps")));
                // Parameterless.
                list.Add(Tool("export_skills",
                    "Export all user-generated skills to the exports folder for sharing or backup."));
                // skill_id applies only when source is a directory. The schema cannot express that
                // dependency, so it stays optional.
                list.Add(Tool("import_skill",
                    "Import skill(s) from a file path or directory. Validates JSON before saving to user skills.",
                    Req("source", "string", "File path to .json skill or directory containing skill files"),
                    Opt("skill_id", "string", "Specific skill ID to import (when source is a directory)")));
                // destination is optional, and the default folder is stated only in the
                // description.
                list.Add(Tool("export_skill",
                    "Export a single skill to a shareable JSON file with metadata.",
                    Req("skill_id", "string", "ID of the skill to export"),
                    Opt("destination", "string", "Folder path for export (defaults to %APPDATA%/RhinoElnerio/exports/skills/)")));

                // ========== Geometry Preview ==========
                list.Add(Tool("preview_geometry",
                    "Show a wireframe preview of geometry without committing to the document. Call confirm_preview to bake or cancel_preview to discard.",
                    Req("type", "string", "Geometry type: box, sphere, cylinder"),
                    Opt("corner", "array", "[x,y,z] for box"),
                    Opt("width", "number", "Width (box)"),
                    Opt("depth", "number", "Depth (box)"),
                    Opt("height", "number", "Height (box/cylinder)"),
                    Opt("center", "array", "[x,y,z] for sphere"),
                    Opt("radius", "number", "Radius (sphere/cylinder)"),
                    Opt("base", "array", "[x,y,z] for cylinder base")));
                // Works on the preview state left by preview_geometry, so it is meaningful only
                // after that call. The schema takes no arguments.
                list.Add(Tool("confirm_preview",
                    "Commit the current wireframe preview to the document as real geometry."));
                // Also parameterless, and also tied to the pending preview.
                list.Add(Tool("cancel_preview",
                    "Discard the current wireframe preview without committing."));

                // ========== Building Codes ==========
                list.Add(Tool("lookup_building_code",
                    "Look up building code dimensions and requirements (IBC, ADA, IRC). Returns values in millimeters. Use before creating architectural elements to ensure code compliance.",
                    Opt("category", "string", "Category: doors, stairs, ramps, corridors, rooms, windows, structural, parking, elevators, fire_safety"),
                    Opt("standard", "string", "Specific standard within category (e.g., 'ada_accessible', 'residential', 'commercial')")));
                // Parameterless companion of lookup_building_code.
                list.Add(Tool("list_building_codes",
                    "List all available building code categories and their standards."));
                // object_ids is a string array. code_type is a free string whose allowed values
                // are listed in text only.
                list.Add(Tool("validate_against_code",
                    "Validate modeled geometry against building codes. Returns pass/fail with violations and fix suggestions. Use after creating architectural elements.",
                    Req("object_ids", "array", "GUIDs of objects to validate"),
                    Req("code_type", "string", "Element type: doors, stairs, ramps, corridors, rooms, windows"),
                    Opt("standard", "string", "Specific standard (e.g., 'ada_accessible', 'residential', 'commercial')")));
                // The description is concatenated from two literals. Because its first sentence
                // ends before index 60, compression keeps only that sentence.
                list.Add(Tool("lookup_rhinocommon_docs",
                    "Look up RhinoCommon C# API documentation. Search by class name, method name, or keyword. "
                    + "Call this before writing C# scripts with execute_csharp to verify method signatures.",
                    Opt("query", "string", "Search query: class name (e.g. 'Brep'), method name (e.g. 'CreateFromLoft'), or keyword")));
                // Same pattern as the RhinoCommon lookup. query is optional, so an empty call is
                // schema-valid.
                list.Add(Tool("lookup_rhinoscriptsyntax_docs",
                    "Look up rhinoscriptsyntax Python API documentation. Search by method name or keyword. "
                    + "Call this before writing Python scripts with execute_python to verify rs.* method signatures and argument types.",
                    Opt("query", "string", "Search query: method name (e.g. 'AddSphere', 'BooleanUnion', 'MoveObject') or category (e.g. 'Curve', 'Transform')")));

                // ========== BIM Metadata ==========
                list.Add(Tool("set_element_type",
                    "Set BIM-like metadata on an object. Assigns structured properties using a typed schema (wall, door, window, column, slab, stair, room).",
                    Req("id", "string", "Object GUID"),
                    Req("element_type", "string", "Element type: wall, door, window, column, slab, stair, room"),
                    Opt("properties", "object", "Properties matching the schema (e.g., {\"thickness\": 200, \"material\": \"concrete\"})")));
                // Single required ID.
                list.Add(Tool("get_element_type",
                    "Get BIM metadata from an object. Returns the element type and all set properties.",
                    Req("id", "string", "Object GUID")));
                // Parameterless.
                list.Add(Tool("list_bim_schemas",
                    "List all available BIM element type schemas and their properties."));
                // property and value are both optional strings. Their pairing is not enforced by
                // the schema.
                list.Add(Tool("filter_by_element_type",
                    "Find objects by BIM element type, optionally filtered by a property value.",
                    Req("element_type", "string", "Element type: wall, door, window, column, slab, stair, room"),
                    Opt("property", "string", "Property name to filter by"),
                    Opt("value", "string", "Property value to match")));

                // ========== Image-to-Curve ==========
                list.Add(Tool("load_reference_image",
                    "Place an image as a PictureFrame in the viewport for visual reference. Returns pixel dimensions and scale factor.",
                    Req("image_path", "string", "Path to image file (PNG, JPG, BMP, TIFF)"),
                    Opt("width", "number", "World units width (default: 1px = 1 unit)"),
                    Opt("origin", "array", "Placement point [x,y,z]")));
                // All options besides image_path are optional, and their defaults appear only in
                // the descriptions. "origin" becomes a default number array.
                list.Add(Tool("trace_image_to_curves",
                    "Trace image edges to Rhino curves. Auto-detects Vectorize plugin for smooth NURBS; falls back to native marching squares polylines.",
                    Req("image_path", "string", "Path to image file"),
                    Opt("threshold", "integer", "Brightness cutoff 0-255 (default 128)"),
                    Opt("invert", "boolean", "Trace white regions instead of black"),
                    Opt("min_contour_length", "integer", "Skip contours smaller than this (pixels, default 20)"),
                    Opt("simplify_tolerance", "number", "Douglas-Peucker tolerance in pixels (default 2.0)"),
                    Opt("scale", "number", "Pixels-to-world-units multiplier (default 1.0)"),
                    Opt("origin", "array", "World origin [x,y,z]"),
                    Opt("layer", "string", "Target layer name"),
                    Opt("engine", "string", "'auto' (default), 'vectorize', or 'native'")));
                // preset is a free string. The two named values are documented in the text.
                list.Add(Tool("sample_image_region",
                    "Classify image regions by color and create boundary curves on named layers. Use preset='google_maps' for satellite screenshots or 'floor_plan' for architectural drawings.",
                    Req("image_path", "string", "Path to image file"),
                    Opt("sample_grid", "integer", "Grid spacing in pixels (default 10)"),
                    Opt("preset", "string", "'google_maps' or 'floor_plan' for built-in color ranges"),
                    Opt("scale", "number", "Pixels-to-world-units multiplier (default 1.0)"),
                    Opt("origin", "array", "World origin [x,y,z]")));

                // ========== Memos ==========
                list.Add(Tool("recall_memo",
                    "Retrieve stored data from a previous tool call by memo ID.",
                    Req("memo_id", "string", "Memo ID (e.g., 'memo:3')")));

                // ========== Scripted Generation ==========
                list.Add(Tool("generate_script",
                    "Generate a complete RhinoPython script. Returns structured code that will be validated and auto-executed. Use rhinoscriptsyntax (import rhinoscriptsyntax as rs). IronPython 2.7 only (no f-strings, no type hints).",
                    Req("code", "string", "Complete Python script code"),
                    Opt("description", "string", "Brief description of what the script does")));
                // "components" and "connections" are Tool's object-item names, so each array entry
                // is typed only as an object. The documented fields are not checked.
                list.Add(Tool("generate_gh_definition",
                    "Generate a Grasshopper definition as structured JSON. Returns component/connection data that will be validated and built.",
                    Req("components", "array", "Array of component definitions with {name, nickname, position}"),
                    Req("connections", "array", "Array of connections with {from_component, from_param, to_component, to_param}"),
                    Opt("description", "string", "Brief description of the definition")));

                // The finished list is handed to ToolContracts.ApplySchemas before caching, so
                // whatever that call does is seen by every later reader of the cache.
                ToolContracts.ApplySchemas(list);
                // Published only after the full build, so the fast path above never sees a
                // half-built list.
                _cachedAll = list;
                return _cachedAll;
            }
        }

        /// <summary>
        /// Returns the essential subset with compressed descriptions. It is computed once and then
        /// shared, and it is the fallback used by the other selectors when their own filtering
        /// yields too little.
        /// </summary>
        public static List<JObject> GetEssential()
        {
            lock (_cacheLock)
            {
                // Cached instance, returned to every caller.
                if (_cachedEssential != null) return _cachedEssential;

                // Calls GetAll while still holding _cacheLock. The re-entrant lock lets the first
                // call build the full list here if needed.
                var all = GetAll();
                var filtered = new List<JObject>();
                foreach (var tool in all)
                {
                    // A definition without a string name is skipped instead of matched.
                    var name = tool["name"]?.ToString();
                    if (name != null && EssentialToolNames.Contains(name))
                        filtered.Add(tool);
                }
                // Compression works on clones for long descriptions, so the objects shared with
                // _cachedAll are left unchanged.
                _cachedEssential = CompressDescriptions(filtered);

                return _cachedEssential;
            }
        }

        /// <summary>Compress multi-sentence tool descriptions to single-line for reduced token usage.</summary>
        private static List<JObject> CompressDescriptions(List<JObject> tools)
        {
            // Returns a new list of the same length, in the same order as the input.
            var compressed = new List<JObject>(tools.Count);
            foreach (var tool in tools)
            {
                // A missing description reads as null and is kept as-is.
                var desc = tool["description"]?.ToString();
                // Short descriptions, 60 characters or fewer, are added as the original object, so
                // the output can share instances with the cached full list.
                if (desc == null || desc.Length <= 60)
                {
                    compressed.Add(tool);
                    continue;
                }

                // Cloned before editing, so the full list from GetAll keeps the long text.
                var clone = (JObject)tool.DeepClone();
                // Looks for the first period anywhere in the description. A period at index 0 is
                // excluded by the next test.
                int dotIdx = desc.IndexOf('.');
                // Cuts after the first sentence when it ends before index 60, e.g. a period at 46
                // keeps characters 0–46, including the period.
                if (dotIdx > 0 && dotIdx < 60)
                    clone["description"] = desc.Substring(0, dotIdx + 1);
                else
                {
                    // Truncate at the last space at or before position 60
                    int spaceIdx = desc.LastIndexOf(' ', 60);
                    // LastIndexOf searches backward from index 60, which is always in range
                    // because the text is longer than 60. If the nearest space is before index 30
                    // or missing (−1), the cut is made at 60 instead, which may split a word.
                    if (spaceIdx < 30) spaceIdx = 60;
                    // Example: a 100-character description with no early period and its last
                    // qualifying space at 52 becomes its first 52 characters, with trailing
                    // whitespace trimmed, plus ".".
                    clone["description"] = desc.Substring(0, spaceIdx).TrimEnd() + ".";
                }
                compressed.Add(clone);
            }
            return compressed;
        }

        /// <summary>
        /// Chooses a tool list by mode and sets selectedProfile on every path. "consult" and "gh"
        /// win over preferAdvanced. Any other mode, including "chat", falls through to the advanced
        /// or core choice.
        /// </summary>
        public static List<JObject> GetToolsForMode(string mode, HashSet<string> skillTools, bool preferAdvanced, out string selectedProfile)
        {
            // Null or blank modes count as "chat". Trimming and lower-casing make " Consult "
            // match "consult".
            var normalized = string.IsNullOrWhiteSpace(mode) ? "chat" : mode.Trim().ToLowerInvariant();
            // Consult mode ignores skillTools and preferAdvanced and always uses the read-only
            // set.
            if (string.Equals(normalized, "consult", StringComparison.Ordinal))
            {
                selectedProfile = "consult_readonly";
                return FilterToolsByNames(ConsultToolNames, null);
            }

            // GH mode merges the caller's skill tools into the GH assist set.
            if (string.Equals(normalized, "gh", StringComparison.Ordinal))
            {
                selectedProfile = "gh_assist";
                return FilterToolsByNames(GhAssistToolNames, skillTools);
            }

            // Advanced returns the full uncompressed list, the same shared instance as GetAll.
            if (preferAdvanced)
            {
                selectedProfile = "chat_advanced";
                return GetAll();
            }

            // Core chat: skill tools narrow the list through GetToolsForIntent; without them the
            // compressed essential subset is used.
            selectedProfile = "chat_core";
            if (skillTools != null && skillTools.Count > 0)
            {
                return GetToolsForIntent(skillTools);
            }

            // Reached when skillTools is null or empty.
            return GetEssential();
        }

        /// <summary>
        /// Returns definitions allowed by baseNames plus any non-blank skill tool names,
        /// compressed. It falls back to the essential subset when nothing matches.
        /// </summary>
        private static List<JObject> FilterToolsByNames(HashSet<string> baseNames, HashSet<string> skillTools)
        {
            // A fresh case-insensitive copy, so adding skill names never alters the static sets,
            // and lookups ignore case whatever comparer the source set has.
            var allowed = new HashSet<string>(baseNames, StringComparer.OrdinalIgnoreCase);
            if (skillTools != null)
            {
                // Blank or null skill names are dropped so they cannot be added to the set.
                foreach (var name in skillTools.Where(n => !string.IsNullOrWhiteSpace(n)))
                {
                    allowed.Add(name);
                }
            }

            // The full cached list is read outside _cacheLock, but only iterated, so the output
            // keeps GetAll's order.
            var all = GetAll();
            var filtered = new List<JObject>();
            foreach (var tool in all)
            {
                var name = tool["name"]?.ToString();
                // Names that appear in the set but have no definition in GetAll simply produce
                // nothing.
                if (!string.IsNullOrWhiteSpace(name) && allowed.Contains(name))
                {
                    filtered.Add(tool);
                }
            }

            // When nothing matches, the essential list comes back already compressed and shared,
            // not as an empty list.
            return filtered.Count > 0 ? CompressDescriptions(filtered) : GetEssential();
        }

        /// <summary>
        /// Builds a core-chat list around requested skill tools: the base set, the tools
        /// themselves, and companion tools their workflows depend on. Unlike FilterToolsByNames,
        /// the result is not compressed and name matching is case-sensitive.
        /// </summary>
        public static List<JObject> GetToolsForIntent(HashSet<string> skillTools)
        {
            // Nothing requested means the essential subset.
            if (skillTools == null || skillTools.Count == 0)
                return GetEssential();

            // Starts from a copy of BaseToolNames so the static set is not modified by the
            // additions below.
            var allowed = new HashSet<string>(BaseToolNames);
            foreach (var t in skillTools) allowed.Add(t);

            // Adds companions per requested tool. For example, ["shell"] adds get_brep_topology
            // and fillet_edges, and ["sweep2"] adds add_interp_curve, add_nurbs_curve and
            // add_circle.
            foreach (var t in skillTools)
            {
                // Revolve and extrude need a profile curve, so the common curve creators are
                // allowed with them.
                if (t == "revolve" || t == "extrude_curve")
                {
                    allowed.Add("add_interp_curve"); allowed.Add("add_nurbs_curve");
                    allowed.Add("add_circle");
                }
                // Loft and sweeps also consume profile curves and get the same three curve
                // creators.
                if (t == "add_loft" || t == "sweep1" || t == "sweep2")
                {
                    allowed.Add("add_interp_curve"); allowed.Add("add_nurbs_curve");
                    allowed.Add("add_circle");
                }
                // Boolean operations usually need cutter or operand solids, so the box and
                // cylinder primitives are added.
                if (t == "boolean_union" || t == "boolean_difference" || t == "boolean_intersection") { allowed.Add("add_box"); allowed.Add("add_cylinder"); }
                // Edge-based operations need edge indices from topology first.
                if (t == "fillet_edges" || t == "chamfer_edges") allowed.Add("get_brep_topology");
                // Shell needs face indices from topology and is often followed by filleting, so
                // both are included.
                if (t == "shell") { allowed.Add("get_brep_topology"); allowed.Add("fillet_edges"); }
                // Prefix matching catches any create_grasshopper*, add_gh*, connect_gh* or get_gh*
                // name and pulls in the full GH build toolset. Matching is case-sensitive.
                if (t.StartsWith("create_grasshopper") || t.StartsWith("add_gh") || t.StartsWith("connect_gh") || t.StartsWith("get_gh"))
                {
                    allowed.Add("list_available_gh_components"); allowed.Add("create_grasshopper_definition_from_json");
                    allowed.Add("get_gh_definition_state"); allowed.Add("add_gh_components"); allowed.Add("connect_gh_components");
                    allowed.Add("remove_gh_components");
                }
            }

            // Filters the shared full list in its own order. Requested names with no definition
            // are skipped.
            var all = GetAll();
            var filtered = new List<JObject>();
            foreach (var tool in all)
            {
                var name = tool["name"]?.ToString();
                if (name != null && allowed.Contains(name))
                    filtered.Add(tool);
            }
            // Below 15 matches the essential subset is returned instead. At or above it, the
            // uncompressed filtered list is returned.
            return filtered.Count >= 15 ? filtered : GetEssential();
        }

        /// <summary>
        /// Builds create_grasshopper_definition_from_json by hand. Components carry a temporary
        /// integer id, and connections refer to those ids through from/to endpoints.
        /// </summary>
        private static JObject GrasshopperDefinitionTool()
        {
            // Each component must have name and id. No additionalProperties limit is set at this
            // level, so extra keys inside a component are not rejected by the schema.
            var componentSchema = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["name"] = new JObject { ["type"] = "string", ["description"] = "Component name (use exact name from list_available_gh_components)" },
                    ["id"] = new JObject { ["type"] = "integer", ["description"] = "Temporary integer ID for wiring connections" },
                    ["value"] = new JObject { ["type"] = "string", ["description"] = "Value: slider 'min..default..max', panel text, toggle 'true'/'false'" },
                    ["nickname"] = new JObject { ["type"] = "string", ["description"] = "Optional display nickname" },
                    ["code"] = new JObject { ["type"] = "string", ["description"] = "Source code for C# Script or Python Script components" },
                    ["script_inputs"] = new JObject
                    {
                        ["type"] = "array",
                        ["description"] = "Custom input parameters for script components",
                        ["items"] = new JObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JObject
                            {
                                ["name"] = new JObject { ["type"] = "string", ["description"] = "Input parameter name" },
                                ["type"] = new JObject { ["type"] = "string", ["description"] = "Type hint: float, int, point3d, curve, brep, mesh, string, bool" },
                                ["access"] = new JObject { ["type"] = "string", ["description"] = "Access: item, list, tree" }
                            },
                            ["required"] = new JArray("name")
                        }
                    },
                    ["script_outputs"] = new JObject
                    {
                        ["type"] = "array",
                        ["description"] = "Custom output parameters for script components",
                        ["items"] = new JObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JObject
                            {
                                ["name"] = new JObject { ["type"] = "string", ["description"] = "Output parameter name" },
                                ["type"] = new JObject { ["type"] = "string", ["description"] = "Type hint: float, int, point3d, curve, brep, mesh, string, bool" }
                            },
                            ["required"] = new JArray("name")
                        }
                    }
                },
                ["required"] = new JArray("name", "id")
            };

            // An endpoint names a component by its temporary id plus a parameter name. Both are
            // required.
            var connectionSchema = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["id"] = new JObject { ["type"] = "integer", ["description"] = "Component ID from additions" },
                    ["param"] = new JObject { ["type"] = "string", ["description"] = "Parameter name (use 'output' for sliders/panels)" }
                },
                ["required"] = new JArray("id", "param")
            };

            // from and to each get their own DeepClone copy of the endpoint schema instead of
            // sharing one node.
            var connectionsSchema = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["from"] = connectionSchema.DeepClone(),
                    ["to"] = connectionSchema.DeepClone()
                },
                ["required"] = new JArray("from", "to")
            };

            // Only "additions" is required, so a definition with no wiring is valid. The top level
            // rejects unknown keys.
            return new JObject
            {
                ["name"] = "create_grasshopper_definition_from_json",
                ["description"] = "Create a Grasshopper definition from scratch with components and connections. " +
                    "Components are instantiated on the GH canvas and wired together. The definition is interactive — users can adjust sliders. " +
                    "IMPORTANT: Call list_available_gh_components first to get exact names.",
                ["input_schema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["additions"] = new JObject
                        {
                            ["type"] = "array",
                            ["description"] = "Components to add",
                            ["items"] = componentSchema
                        },
                        ["connections"] = new JObject
                        {
                            ["type"] = "array",
                            ["description"] = "Wires between components",
                            ["items"] = connectionsSchema
                        },
                        ["advice"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "Brief description of what this definition does"
                        }
                    },
                    ["required"] = new JArray("additions"),
                    ["additionalProperties"] = false
                }
            };
        }

        /// <summary>
        /// Builds add_gh_components, which extends an existing definition. Compared with the create
        /// tool it adds numeric slider fields and allows a braced GUID as the name, and it has no
        /// connections, since wiring goes through connect_gh_components.
        /// </summary>
        private static JObject AddGHComponentsTool()
        {
            // name and id are still required. The numeric min/max/default fields sit alongside the
            // older 'value' string form.
            var componentSchema = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["name"] = new JObject { ["type"] = "string", ["description"] = "Component name (exact name from list_available_gh_components) or a GUID in braces for unambiguous lookup" },
                    ["id"] = new JObject { ["type"] = "integer", ["description"] = "Temporary integer ID for wiring — MUST be unique per component in this call" },
                    ["value"] = new JObject { ["type"] = "string", ["description"] = "Value: slider 'min..default..max', panel text, toggle 'true'/'false'" },
                    ["min"] = new JObject { ["type"] = "number", ["description"] = "Number Slider minimum (numeric; preferred over 'value' string for sliders)" },
                    ["max"] = new JObject { ["type"] = "number", ["description"] = "Number Slider maximum (numeric; use with 'min')" },
                    ["default"] = new JObject { ["type"] = "number", ["description"] = "Number Slider initial value (numeric; defaults to 'min')" },
                    ["nickname"] = new JObject { ["type"] = "string", ["description"] = "Display nickname (used for future connect/remove)" },
                    ["code"] = new JObject { ["type"] = "string", ["description"] = "Source code for C# Script or Python Script components" },
                    ["script_inputs"] = new JObject
                    {
                        ["type"] = "array",
                        ["description"] = "Custom input parameters for script components",
                        ["items"] = new JObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JObject
                            {
                                ["name"] = new JObject { ["type"] = "string", ["description"] = "Input parameter name" },
                                ["type"] = new JObject { ["type"] = "string", ["description"] = "Type hint: float, int, point3d, curve, brep, mesh, string, bool" },
                                ["access"] = new JObject { ["type"] = "string", ["description"] = "Access: item, list, tree" }
                            },
                            ["required"] = new JArray("name")
                        }
                    },
                    ["script_outputs"] = new JObject
                    {
                        ["type"] = "array",
                        ["description"] = "Custom output parameters for script components",
                        ["items"] = new JObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JObject
                            {
                                ["name"] = new JObject { ["type"] = "string", ["description"] = "Output parameter name" },
                                ["type"] = new JObject { ["type"] = "string", ["description"] = "Type hint: float, int, point3d, curve, brep, mesh, string, bool" }
                            },
                            ["required"] = new JArray("name")
                        }
                    }
                },
                ["required"] = new JArray("name", "id")
            };

            // Requires both definition_id and additions and rejects other top-level keys.
            return new JObject
            {
                ["name"] = "add_gh_components",
                ["description"] = "Add components to an existing GH definition. Use nicknames for connecting later. Supports C# Script and Python Script components with custom code via 'code', 'script_inputs', 'script_outputs' fields.",
                ["input_schema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["definition_id"] = new JObject { ["type"] = "string", ["description"] = "Definition ID" },
                        ["additions"] = new JObject
                        {
                            ["type"] = "array",
                            ["description"] = "Components to add",
                            ["items"] = componentSchema
                        }
                    },
                    ["required"] = new JArray("definition_id", "additions"),
                    ["additionalProperties"] = false
                }
            };
        }

        /// <summary>
        /// Builds connect_gh_components. Endpoints can name a component by nickname or by the
        /// integer id from add_gh_components.
        /// </summary>
        private static JObject ConnectGHComponentsTool()
        {
            // Only "param" is required. Whether nickname or id identifies the component is left to
            // the handler, since the schema requires neither.
            var connectionSchema = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["nickname"] = new JObject { ["type"] = "string", ["description"] = "Component nickname" },
                    ["id"] = new JObject { ["type"] = "integer", ["description"] = "Component ID (for newly added components)" },
                    ["param"] = new JObject { ["type"] = "string", ["description"] = "Parameter name (use 'output' for sliders/panels)" }
                },
                ["required"] = new JArray("param")
            };

            // Same from/to wrapper as the create tool, each side with its own cloned endpoint
            // schema.
            var connectionsSchema = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["from"] = connectionSchema.DeepClone(),
                    ["to"] = connectionSchema.DeepClone()
                },
                ["required"] = new JArray("from", "to")
            };

            // "replace" is optional. The description gives its default as false.
            return new JObject
            {
                ["name"] = "connect_gh_components",
                ["description"] = "Add wire connections between components in an existing GH definition. Reference components by nickname or by the integer id returned from add_gh_components. Set replace=true to clear existing wires on each target input before adding (use this to rewire rather than accumulate).",
                ["input_schema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["definition_id"] = new JObject { ["type"] = "string", ["description"] = "Definition ID" },
                        ["connections"] = new JObject
                        {
                            ["type"] = "array",
                            ["description"] = "Wires to add",
                            ["items"] = connectionsSchema
                        },
                        ["replace"] = new JObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "If true, clear existing wires on each target input before adding (default false)."
                        }
                    },
                    ["required"] = new JArray("definition_id", "connections"),
                    ["additionalProperties"] = false
                }
            };
        }

        /// <summary>
        /// Builds execute_plan. The schema checks only that a plan object with a steps array is
        /// present. Step fields, $ references, conditionals, loops and the stated limits are
        /// described in text for the assistant and are not validated here.
        /// </summary>
        private static JObject PlanExecutorTool()
        {
            // The worked example in the description shows $box.id and $cyl.id feeding the output
            // of earlier steps into boolean_difference.
            return new JObject
            {
                ["name"] = "execute_plan",
                ["description"] = "Execute a multi-step modeling plan in a single turn. "
                    + "The plan is a JSON object with a 'steps' array. Each step calls a named tool. "
                    + "Use $step_id.id to reference the GUID returned by a previous step. "
                    + "Use $step_id.field for other result fields (isSolid, area, etc.). "
                    + "Supports conditionals ({\"if\": \"$body.isSolid == false\", \"then\": [...]}) and loops ({\"loop\": {\"var\": \"i\", \"from\": 0, \"to\": 4}, \"steps\": [...]}). "
                    + "Use $loop.i for loop counter in args. Math: $loop.i * 30 for computed values. "
                    + "Max 50 steps, max 100 loop iterations. No execute_python/execute_csharp allowed. "
                    + "PREFER THIS over individual tool calls for tasks needing 3+ operations. "
                    + "Example: {\"steps\": [{\"id\": \"box\", \"tool\": \"add_box\", \"args\": {\"corner\": [0,0,0], \"x\": 10, \"y\": 10, \"z\": 5}}, {\"id\": \"cyl\", \"tool\": \"add_cylinder\", \"args\": {\"center\": [5,5,-1], \"radius\": 3, \"height\": 8}}, {\"tool\": \"boolean_difference\", \"args\": {\"first_set\": [\"$box.id\"], \"second_set\": [\"$cyl.id\"]}}]}",
                ["input_schema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["plan"] = new JObject
                        {
                            ["type"] = "object",
                            ["description"] = "Plan object with a 'steps' array",
                            ["properties"] = new JObject
                            {
                                ["steps"] = new JObject
                                {
                                    ["type"] = "array",
                                    ["description"] = "Ordered list of tool steps to execute",
                                    ["items"] = new JObject { ["type"] = "object" }
                                }
                            },
                            ["required"] = new JArray((object)"steps")
                        }
                    },
                    ["required"] = new JArray((object)"plan"),
                    ["additionalProperties"] = false
                }
            };
        }

        /// <summary>
        /// Required parameter as a tuple of (name, JSON type, description, true). Tool reads the
        /// fields by position.
        /// </summary>
        private static Tuple<string, string, string, bool> Req(string name, string type, string desc)
        {
            return new Tuple<string, string, string, bool>(name, type, desc, true);
        }

        /// <summary>
        /// Same tuple with the flag false, so Tool leaves the name out of "required".
        /// </summary>
        private static Tuple<string, string, string, bool> Opt(string name, string type, string desc)
        {
            return new Tuple<string, string, string, bool>(name, type, desc, false);
        }

        /// <summary>
        /// Turns a name, description and parameter tuples into one tool definition whose
        /// input_schema is a JSON Schema object that rejects unknown keys. Array parameters get an
        /// items type inferred from their name and description.
        /// </summary>
        private static JObject Tool(string name, string description, params Tuple<string, string, string, bool>[] parameters)
        {
            // The parameter order given by the caller becomes the property order.
            var properties = new JObject();
            var required = new JArray();
            foreach (var p in parameters)
            {
                // The type string is copied verbatim, e.g. "array", "number", "object", without
                // validation.
                var prop = new JObject { ["type"] = p.Item2 };
                // Empty descriptions are left out instead of emitted as "".
                if (!string.IsNullOrEmpty(p.Item3))
                    prop["description"] = p.Item3;
                // Only arrays get an "items" schema. Objects and scalars keep just type and
                // description.
                if (p.Item2 == "array")
                {
                    // Lower-cased copies make the keyword checks case-insensitive.
                    var descLower = (p.Item3 ?? "").ToLowerInvariant();
                    var nameLower = p.Item1.ToLowerInvariant();
                    // Checked first, so GUID wording wins over later rules: "curve_ids", "ids",
                    // "first_set" with "Brep GUIDs to keep", "tags" and "nicknames" all become
                    // string arrays.
                    if (nameLower.EndsWith("_ids") || nameLower == "ids" || descLower.Contains("guid") || descLower.Contains("tags") || nameLower == "tags" || nameLower == "component_names" || nameLower == "nicknames")
                    {
                        prop["items"] = new JObject { ["type"] = "string" };
                    }
                    else if (nameLower == "components" || nameLower == "connections")
                    {
                        // Generated GH component and connection lists are typed only as generic
                        // objects.
                        prop["items"] = new JObject { ["type"] = "object" };
                    }
                    else if (nameLower == "points" || nameLower == "vertices" || nameLower == "faces" || descLower.Contains("array of"))
                    {
                        // Point-like lists become arrays of number arrays. "Array of [x,y,z]"
                        // matches through the description text, and "faces" gives lists of index
                        // arrays.
                        prop["items"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "number" } };
                    }
                    else if (nameLower == "matrix")
                    {
                        // A flat number list, e.g. 16 values for a 4x4 matrix. The length is not
                        // fixed.
                        prop["items"] = new JObject { ["type"] = "number" };
                    }
                    else
                    {
                        // Fallback for everything else, e.g. "corner", "color", "direction" and
                        // "edge_indices", typed as flat number arrays.
                        prop["items"] = new JObject { ["type"] = "number" };
                    }
                }
                // A repeated parameter name keeps only the later definition here, yet is added to
                // "required" once per occurrence.
                properties[p.Item1] = prop;
                // Item4 is the flag set by Req (true) or Opt (false).
                if (p.Item4) required.Add(p.Item1);
            }
            // additionalProperties false makes the schema reject argument names not declared
            // above.
            var schema = new JObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["additionalProperties"] = false
            };
            // Tools with no required parameters carry no "required" key, e.g. get_scene_info
            // yields {type:"object", properties:{}, additionalProperties:false}.
            if (required.Count > 0) schema["required"] = required;
            // Every generated definition has exactly these three keys.
            return new JObject
            {
                ["name"] = name,
                ["description"] = description,
                ["input_schema"] = schema
            };
        }
    }
}
