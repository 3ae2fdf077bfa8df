/*
 * Looks up a fixed next-step hint for each tool name, separately for success and failure, and
 * rations it. Take first asks HintTracker.IsHintSuppressed. It then counts deliveries per kind and
 * tool under a lock, so each hint comes back at most three times until ResetHintCounts. Tool names
 * match ignoring case.
 */
using System;
using System.Collections.Generic;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Short next-step hints appended to tool results so the model checks its work or recovers from a failure.
    /// A hint is given at most <see cref="MaxHintsPerToolPerSession"/> times per tool until ResetHintCounts
    /// (a new chat), and never for a tool whose hints the model keeps ignoring (HintTracker.IsHintSuppressed).
    /// </summary>
    public static class ToolResultHints
    {
        /// <summary>
        /// The limit is counted per kind, so one tool can give three success hints and three
        /// failure hints.
        /// </summary>
        private const int MaxHintsPerToolPerSession = 3;

        /// <summary>
        /// A tool without an entry here gets no success hint.
        /// </summary>
        private static readonly Dictionary<string, string> SuccessHints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["boolean_union"] = "Hint: check the result is one closed solid with get_brep_topology, or look at it with capture_viewport_image.",
            ["boolean_difference"] = "Hint: check the cut with get_brep_topology or capture_viewport_image before further edits.",
            ["boolean_intersection"] = "Hint: check the result with get_brep_topology; an empty intersection means the inputs did not overlap.",
            ["fillet_edges"] = "Hint: confirm the fillet with capture_viewport_image; the edge indices changed, re-read them with get_brep_topology.",
            ["chamfer_edges"] = "Hint: the edge indices changed; re-read them with get_brep_topology before another edge operation.",
            ["shell"] = "Hint: check the wall with get_brep_topology or capture_viewport_image.",
            ["add_loft"] = "Hint: an open loft can be closed with cap_planar_holes; check it with get_object_info.",
            ["extrude_curve"] = "Hint: an open extrusion can be closed with cap_planar_holes; check it with get_object_info.",
            ["run_grasshopper_definition"] = "Hint: inspect the solved definition with get_gh_definition_state, then bake_grasshopper_objects to keep the geometry.",
            ["add_gh_components"] = "Hint: wire the new components with connect_gh_components, then run_grasshopper_definition.",
            ["execute_python"] = "Hint: verify what the script made with get_scene_info or capture_viewport_image.",
            ["execute_csharp"] = "Hint: verify what the script made with get_scene_info or capture_viewport_image.",
        };

        /// <summary>
        /// A tool without an entry here gets no failure hint.
        /// </summary>
        private static readonly Dictionary<string, string> FailureHints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["boolean_union"] = "Boolean operations need closed solids: check the inputs with get_brep_topology; cap_planar_holes can close open breps.",
            ["boolean_difference"] = "Boolean operations need closed, overlapping solids: check both inputs with get_brep_topology and get_bounding_box.",
            ["boolean_intersection"] = "Boolean operations need closed, overlapping solids: check both inputs with get_brep_topology and get_bounding_box.",
            ["fillet_edges"] = "Try a smaller radius, or read valid edge indices with get_brep_topology.",
            ["chamfer_edges"] = "Try a smaller distance, or read valid edge indices with get_brep_topology.",
            ["shell"] = "Shell needs a closed solid and a thickness smaller than its thinnest part; check it with get_brep_topology.",
            ["move_object"] = "Check the object id with get_scene_info or get_object_info.",
            ["rotate_object"] = "Check the object id with get_scene_info or get_object_info.",
            ["scale_object"] = "Check the object id with get_scene_info or get_object_info.",
            ["delete_objects"] = "Check the object ids with get_scene_info.",
            ["connect_gh_components"] = "Read the component ids and parameter names with get_gh_definition_state.",
            ["run_grasshopper_definition"] = "Read the solver messages with get_gh_definition_state.",
            ["execute_python"] = "Read the error line; look the call up with lookup_rhinoscriptsyntax_docs or lookup_rhinocommon_docs.",
            ["execute_csharp"] = "Read the compiler message; look the call up with lookup_rhinocommon_docs.",
        };

        private static readonly object _lock = new object();
        /// <summary>
        /// Keys are "kind:tool", for example "success:shell". The comparer ignores case, so "SHELL"
        /// and "shell" share a count.
        /// </summary>
        private static readonly Dictionary<string, int> _shownCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reports only whether an entry exists, ignoring the count and suppression. It can be true
        /// while GetSuccessHint returns null.
        /// </summary>
        public static bool HasSuccessHint(string toolName) =>
            !string.IsNullOrEmpty(toolName) && SuccessHints.ContainsKey(toolName);

        /// <summary>The hint to add after a successful call, or null.</summary>
        public static string GetSuccessHint(string toolName) => Take(SuccessHints, toolName, "success");

        /// <summary>The hint to add after a failed call, or null.</summary>
        public static string GetFailureHint(string toolName) => Take(FailureHints, toolName, "failure");

        /// <summary>Starts a new session: every hint may be shown again.</summary>
        public static void ResetHintCounts()
        {
            // Clears both kinds for every tool.
            lock (_lock) _shownCounts.Clear();
        }

        private static string Take(Dictionary<string, string> hints, string toolName, string kind)
        {
            // A null, empty or unknown name returns null without touching any count.
            if (string.IsNullOrEmpty(toolName) || !hints.TryGetValue(toolName, out var hint)) return null;
            try
            {
                // An exception from HintTracker is ignored and the hint is treated as not
                // suppressed.
                if (HintTracker.IsHintSuppressed(toolName)) return null;
            }
            catch { }
            lock (_lock)
            {
                var key = kind + ":" + toolName;
                // A missing key leaves n at 0. On the third call n is 2, so 3 is stored and the
                // hint returned; the fourth call sees 3 and returns null.
                _shownCounts.TryGetValue(key, out var n);
                if (n >= MaxHintsPerToolPerSession) return null;
                // The count rises only when a hint is actually returned, so suppressed calls do
                // not use up the allowance.
                _shownCounts[key] = n + 1;
            }
            return hint;
        }
    }
}
