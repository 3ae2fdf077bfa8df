/*
 * Maps a free-text tool failure message to a short category token by testing lowercase substrings
 * in a fixed order, so the first matching rule wins and reordering the checks changes results.
 * RecoveryHint reuses Classify and turns a subset of those tokens into fixed advice text for the
 * model. Neither method keeps any state.
 */
using System;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Classifies a failed tool execution into a stable, model-actionable category.
    /// </summary>
    public static class ToolErrorClassifier
    {
        /// <summary>Returns a stable error_type token, or null when the text is empty.</summary>
        public static string Classify(string error)
        {
            // Only null or empty text yields null; whitespace-only text falls through every check
            // and returns "other".
            if (string.IsNullOrEmpty(error)) return null;

            // Lowercasing once with invariant culture lets every pattern below be written in
            // lowercase and match regardless of the message's casing or the current culture.
            string e = error.ToLowerInvariant();

            // ---- Capability & environment ----
            if (e.Contains("api reference data not found")) return "api_reference_unavailable";
            // The "could not load" branch needs "microsoft.codeanalysis" as well, so a failure to
            // load some other assembly is not treated as a missing runtime.
            if (e.Contains("runtime unavailable")
                || e.Contains("python execution is unavailable")
                || e.Contains("python runtime is not available")
                || (e.Contains("could not load") && e.Contains("microsoft.codeanalysis"))) return "runtime_unavailable";

            // ---- Sandbox & safety ----
            if (e.Contains("disallowed operation")
                || e.Contains("disallowed import")
                || e.Contains("blocked by sandbox")
                || e.Contains("sandbox violation")
                || e.Contains("operation is not permitted")) return "sandbox_violation";

            // ---- Script runtime mistakes ----
            if (e.Contains("missing required import")
                || e.Contains("no module named")
                || e.Contains("importerror:")
                || e.Contains("name 'system' is not defined")
                || e.Contains("name 'rhino' is not defined")) return "missing_import";

            // Runs after the import checks, so "NameError: name 'rhino' is not defined" is already
            // classified as missing_import and only other undefined names reach this token.
            if (e.Contains("nameerror:") || e.Contains("unboundlocalerror:")) return "undefined_name";

            // ---- Viewport, document & script shape ----
            if (e.Contains("viewport capture rate limited")) return "viewport_rate_limit";
            // Both parts are needed: "grasshopper" plus either phrase, so a message that merely
            // mentions Grasshopper does not match.
            if (e.Contains("grasshopper") && (e.Contains("not open") || e.Contains("no grasshopper document")))
                return "grasshopper_not_open";
            // "View 'Top' not found" starts with "view '" and lands here; without this earlier
            // check the generic "not found" rule further down would return id_not_found.
            if (e.StartsWith("view '") && e.Contains("not found")) return "view_not_found";
            // Needs "truncated" together with "script" or "code", and is checked before the syntax
            // rule so a cut-off script is not reported as a plain syntax error.
            if (e.Contains("truncated") && (e.Contains("script") || e.Contains("code"))) return "truncated_code";
            // "syntax" matches anywhere, so "SyntaxError: invalid syntax" and any compiler text
            // containing the word both become script_syntax.
            if (e.Contains("syntax") || e.Contains("compilation failed") || e.Contains("unexpected token"))
                return "script_syntax";

            // ---- Model not following the I/O contract ----
            if (e.Contains("not json serializable") || e.Contains("result serialization failed"))
                return "result_serialization";
            // Matches only the Python exception prefixes including the trailing colon.
            if (e.Contains("unicodedecodeerror:") || e.Contains("unicodeencodeerror:")) return "text_encoding";

            // All attribute or missing-member failures enter this block and always leave it with
            // one of three tokens.
            if (e.Contains("attributeerror:") || e.Contains("has no attribute") || e.Contains("missingmethod"))
            {
                // Grasshopper is tested before Rhino, so a message naming both becomes
                // gh_api_mismatch.
                if (e.Contains("grasshopper") || e.Contains("gh_document")) return "gh_api_mismatch";
                // "AttributeError: 'Brep' object has no attribute 'Foo'" lowercases to contain
                // "brep" and returns rhinocommon_mismatch.
                if (e.Contains("rhino") || e.Contains("brep") || e.Contains("point3d")) return "rhinocommon_mismatch";
                return "api_attribute_mismatch";
            }

            // An attribute error that also says "wrong type" was already classified above, because
            // the earlier block returns first.
            if (e.Contains("typeerror:") || e.Contains("wrong type") || e.Contains("expected curve")
                || e.Contains("expected brep")) return "wrong_type";

            // ---- Result meaning / geometry soundness ----
            if (e.Contains("no geometry") || e.Contains("geometry not found")) return "missing_geometry";
            // Checked after missing_geometry, so "no geometry" wins when a message contains both
            // phrases.
            if (e.Contains("empty result") || e.Contains("returned no result")) return "empty_result";
            if (e.Contains("not solid") || e.Contains("not closed")) return "not_solid";
            // The three named boolean variants match anywhere, but "boolean failed" only at the
            // very start of the message.
            if (e.Contains("boolean difference failed") || e.Contains("boolean union failed")
                || e.Contains("boolean intersection failed") || e.StartsWith("boolean failed")) return "boolean_failed";
            // "Don't overlap" is matched here, before the later "overlapping" rule, so disjoint
            // inputs and self-overlapping inputs get separate tokens.
            if (e.Contains("don't overlap") || e.Contains("gap between")) return "no_overlap";

            // ---- Identity & preconditions ----
            if (e.Contains("not found") || e.Contains("does not exist")) return "id_not_found";
            // Any mention of "fillet" lands here unless an earlier rule such as "not found"
            // already matched; "radius too large" is caught before the generic "too large" range
            // check.
            if (e.Contains("fillet") || e.Contains("radius too large")) return "fillet_failed";
            // "edge index out of range" matches here and so never reaches parameter_out_of_range.
            if (e.Contains("edge") && e.Contains("index")) return "invalid_edge";

            // ---- Input & request shape ----
            if (e.Contains("timeout")) return "timeout";
            // "self-intersect" also covers "self-intersecting" and "self-intersection" because
            // matching is by substring.
            if (e.Contains("overlapping") || e.Contains("self-intersect")) return "overlapping_geometry";
            if (e.Contains("degenerate") || e.Contains("zero-length") || e.Contains("duplicate point"))
                return "degenerate_input";
            // The last specific rule; "too large" and "too small" are broad, so any more specific
            // category must stay above it.
            if (e.Contains("valueerror:") || e.Contains("out of range") || e.Contains("too large")
                || e.Contains("too small")) return "parameter_out_of_range";

            // Every non-empty message that no rule matched gets "other", never null.
            return "other";
        }

        /// <summary>
        /// A corrective hint steering the model away from circular tool choices.
        /// Returns null when no actionable advice applies.
        /// </summary>
        public static string RecoveryHint(string error)
        {
            // A null or empty error makes Classify return null, which matches no case label and
            // reaches the default branch.
            switch (Classify(error))
            {
                case "api_reference_unavailable":
                    return "The installed Elnerio package is missing its API reference files. Do not retry this lookup or refresh object IDs. Use named tools with known schemas; repair or update Elnerio to restore offline documentation.";
                case "sandbox_violation":
                    return "This operation is blocked in both script runtimes. Do not retry it in C# or bypass the restriction. For file operations use import_file, export_file, save_document or save_document_as; otherwise use supported named tools and allowed imports.";
                case "runtime_unavailable":
                    return "Do not retry this runtime. Use named tools; use another script runtime only after verifying it is available.";
                case "missing_import":
                    return "Allowed modules are not preloaded. Add the exact import/binding required, then retry the corrected script once.";
                case "undefined_name":
                    return "Define the missing name or import its exact type explicitly (for example, from Rhino.Geometry import Point3d). Do not assume globals are preloaded.";
                case "wrong_type":
                    return "For named tools, check the object type with get_object_info. For scripts, verify the signature: Python requires import System, import Rhino and import scriptcontext as sc; use System.Guid(id_string), sc.doc.Objects.FindId(guid), obj.Geometry and Rhino.Geometry.Point3d(x,y,z). C# uses new Guid(id_string), doc.Objects.FindId(guid) and new Point3d(x,y,z).";
                case "rhinocommon_mismatch":
                // The three attribute-mismatch tokens share one hint pointing to the documentation
                // lookup tools.
                case "gh_api_mismatch":
                case "api_attribute_mismatch":
                    return "Verify the member and overload for the installed Rhino/GH version with lookup_rhinocommon_docs; use lookup_rhinoscriptsyntax_docs for rs.*. Change the approach rather than guessing another member.";
                case "result_serialization":
                    return "Return JSON primitives (numbers, strings, lists, dictionaries) through __result__; convert Rhino/GH values explicitly. Use print() for diagnostics, not raised exceptions.";
                case "viewport_rate_limit":
                    return "Wait the reported remaining cooldown before the next capture; continue non-capture work meanwhile.";
                case "view_not_found":
                    return "Use get_scene_info to inspect available views, or omit view_name to capture the active view.";
                case "grasshopper_not_open":
                    return "Open or select the intended Grasshopper definition before inspecting or editing it.";
                // Tokens such as timeout, not_solid, fillet_failed and other have no hint here, so
                // callers get null for them as well as for empty input.
                default:
                    return null;
            }
        }
    }
}
