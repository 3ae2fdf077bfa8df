/*
 * Runs two checks after GHJsonToGh.Execute. EvaluateCanvasQuality counts definition components
 * named in no connection. It then uses the tool's id_map GUIDs to count placed canvas components
 * that failed or whose outputs all hold no data. CollectSolverErrors merges the message lists of
 * the tool result without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>How well a placed definition came out on the canvas.</summary>
    public sealed class GhQualityStats
    {
        /// <summary>Components that failed or produced no data at all after the solve.</summary>
        public int BaseGeometryFailures { get; set; }
        /// <summary>Components of a multi-component definition that no wire reaches or leaves.</summary>
        public int DisconnectedComponents { get; set; }
    }

    /// <summary>Checks on a definition placed by <see cref="GHJsonToGh"/>: canvas quality and solver errors.</summary>
    public static class SystemDrawingBitmapHelper
    {
        public static GhQualityStats EvaluateCanvasQuality(GHJsonToGh converter)
        {
            var stats = new GhQualityStats();
            if (converter == null) return stats;

            var components = (converter.Definition?.Components ?? new List<GHComponentDef>()).Where(c => c != null).ToList();
            // A single-component definition is never counted as disconnected.
            if (components.Count > 1)
            {
                var wired = new HashSet<string>(StringComparer.Ordinal);
                foreach (var conn in converter.Definition.Connections ?? new List<GHConnectionDef>())
                {
                    if (conn?.From != null) wired.Add(conn.From);
                    if (conn?.To != null) wired.Add(conn.To);
                }
                // Connections are read from the definition by name, including wires GHJsonToGh
                // skipped. With A→B wired and C unwired the count is 1, and a component with a
                // null Id always counts.
                stats.DisconnectedComponents = components.Count(c => c.Id == null || !wired.Contains(c.Id));
            }

            // An exception while reading the canvas keeps the failures counted up to that point.
            try
            {
                var placed = new HashSet<Guid>();
                // Only id_map values that parse as GUIDs are matched. Without any, or without an
                // active canvas, BaseGeometryFailures stays 0.
                if (converter.ToolResult?["id_map"] is JObject idMap)
                    foreach (var prop in idMap.Properties())
                        if (Guid.TryParse(prop.Value?.ToString(), out var g)) placed.Add(g);
                var doc = Grasshopper.Instances.ActiveCanvas?.Document;
                if (doc != null && placed.Count > 0)
                {
                    foreach (var comp in doc.Objects.OfType<IGH_Component>().Where(o => placed.Contains(o.InstanceGuid)))
                    {
                        bool failed = comp.Phase == GH_SolutionPhase.Failed;
                        // A component with no output parameters is never counted as empty.
                        bool empty = comp.Params.Output.Count > 0 &&
                                     comp.Params.Output.All(p => p.VolatileData == null || p.VolatileData.DataCount == 0);
                        if (failed || empty) stats.BaseGeometryFailures++;
                    }
                }
            }
            catch { }
            return stats;
        }

        /// <summary>The runtime errors the solve reported, without repeats.</summary>
        public static List<string> CollectSolverErrors(GHJsonToGh converter)
        {
            var errors = new List<string>();
            var result = converter?.ToolResult;
            if (result == null) return errors;

            void AddAll(JToken token)
            {
                if (token is JArray arr)
                    foreach (var t in arr)
                    {
                        var s = t?.ToString();
                        // Keeps the order of first appearance and drops blank entries.
                        if (!string.IsNullOrWhiteSpace(s) && !errors.Contains(s)) errors.Add(s);
                    }
            }

            // Top-level runtimeMessages come first, then solve.runtime_messages. solve.message is
            // added only when an error_code is also present.
            AddAll(result["runtimeMessages"]);
            if (result["solve"] is JObject solve)
            {
                AddAll(solve["runtime_messages"]);
                if (solve["error_code"] != null && solve["message"] != null)
                {
                    var msg = solve["message"].ToString();
                    if (!errors.Contains(msg)) errors.Add(msg);
                }
            }
            return errors;
        }
    }
}
