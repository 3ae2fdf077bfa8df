using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>Tool names grouped by what they leave in the document.</summary>
    internal static class ToolSets
    {
        /// <summary>Tools whose result is one solid or surface object (its id is in the result).</summary>
        internal static readonly HashSet<string> SolidCreationTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "add_box", "add_sphere", "add_cylinder", "add_cone", "add_torus",
            "create_box", "create_sphere", "create_cylinder", "create_extrusion",
            "extrude_curve", "extrude_curve_to_point", "revolve", "add_loft", "sweep1", "sweep2", "pipe",
            "shell", "cap_planar_holes", "fillet_edges", "chamfer_edges",
            "boolean_union", "boolean_difference", "boolean_intersection"
        };

        /// <summary>Tools that add new geometry to the document.</summary>
        internal static readonly HashSet<string> CreationTools = new HashSet<string>(
            SolidCreationTools.Concat(new[]
            {
                "add_point", "add_line", "add_polyline", "add_circle", "add_arc", "add_ellipse",
                "add_nurbs_curve", "add_interp_curve", "add_planar_surface", "add_patch", "add_network_surface",
                "offset_curve", "offset_surface", "create_point", "create_line", "create_window", "create_door",
                "create_room", "create_ceiling", "add_room_boundary", "create_mesh", "create_planar_mesh",
                "mesh_from_surface", "add_text", "add_dot", "add_leader", "add_hatch", "insert_block"
            }), StringComparer.OrdinalIgnoreCase);
    }
}
