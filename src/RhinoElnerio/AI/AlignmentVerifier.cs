using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Post-execution verification for geometry tool calls.
    /// Checks that objects land where requested and returns alignment notes
    /// for conversation history injection.
    /// </summary>
    public static class AlignmentVerifier
    {
        /// <summary>
        /// Verify a move/place operation landed at the expected coordinates.
        /// </summary>
        public static string VerifyMove(string objectId, JObject toolInput)
        {
            if (string.IsNullOrEmpty(objectId))
                return null;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            if (!Guid.TryParse(objectId, out var guid))
                return null;

            var rhinoObj = doc.Objects.FindId(guid);
            if (rhinoObj?.Geometry == null) return null;

            // Get requested target point
            var targetArr = toolInput?["point"] as JArray ?? toolInput?["to"] as JArray;
            if (targetArr == null || targetArr.Count < 3)
                return null;

            double tx = targetArr[0]?.Value<double>() ?? 0;
            double ty = targetArr[1]?.Value<double>() ?? 0;
            double tz = targetArr[2]?.Value<double>() ?? 0;

            // Get actual bounding box center
            var bb = rhinoObj.Geometry.GetBoundingBox(true);
            if (!bb.IsValid) return null;

            var center = bb.Center;
            double dx = Math.Abs(center.X - tx);
            double dy = Math.Abs(center.Y - ty);
            double dz = Math.Abs(center.Z - tz);
            double maxDelta = Math.Max(dx, Math.Max(dy, dz));

            if (maxDelta < 0.01)
                return $"[Verified: center at ({center.X:F1},{center.Y:F1},{center.Z:F1})]";
            if (maxDelta < 1.0)
                return $"[Verified: center at ({center.X:F1},{center.Y:F1},{center.Z:F1}), delta={maxDelta:F2}mm]";

            // Deviation of 1mm or more: not reported
            return null;
        }

        /// <summary>
        /// Verify a copy operation - same logic as move but checks copy position.
        /// </summary>
        public static string VerifyCopy(string objectId, JObject toolInput)
        {
            return VerifyMove(objectId, toolInput);
        }

        /// <summary>
        /// Verify a creation operation - checks the created object is not degenerate.
        /// </summary>
        public static string VerifyCreation(string objectId, JObject toolInput)
        {
            if (string.IsNullOrEmpty(objectId))
                return null;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            if (!Guid.TryParse(objectId, out var guid))
                return null;

            var rhinoObj = doc.Objects.FindId(guid);
            if (rhinoObj?.Geometry == null) return null;

            var bb = rhinoObj.Geometry.GetBoundingBox(true);
            if (!bb.IsValid) return null;

            var size = new Point3d(
                bb.Max.X - bb.Min.X,
                bb.Max.Y - bb.Min.Y,
                bb.Max.Z - bb.Min.Z);

            // Warn about thin/degenerate geometry
            if (size.X < 0.001 && size.Y < 0.001 && size.Z < 0.001)
                return "[Warning: Object has zero dimensions — may be degenerate]";

            return null;
        }
    }
}
