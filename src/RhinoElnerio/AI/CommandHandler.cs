/*
 * Handlers that take a JObject of parameters and act on the active Rhino document. They space
 * objects evenly along an axis, map them from one plane to another, apply a caller-supplied 4x4
 * matrix, undo or redo, and copy an object in place or with a translation. The geometry handlers
 * look each id up with FindObjectOrThrow and move objects by replacing them through
 * Doc.Objects.Transform. Most handlers redraw the views once and return an anonymous object
 * summarising what was done. The nested types are JSON shapes for Grasshopper additions, script
 * parameters and connections, a planned-wire record, a colour range and string error codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using DocLayer = Rhino.DocObjects.Layer;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ─── Assembly distribution / orientation / apply ──────────────

        private static object DistributeObjects(JObject p)
        {
            var ids = GetGuids(p, "ids");
            var axis = Require(p, "axis").ToString().ToLowerInvariant();
            var spacing = Require(p, "spacing").Value<double>();

            // With fewer than two ids there is nothing to space, so the count is returned without
            // moving anything or redrawing.
            if (ids.Length < 2)
                return new { distributed = ids.Length };

            // Each object is reduced to the midpoint of its accurate bounding box along the axis.
            // Sorting by that midpoint keeps the objects' existing order, and the lowest one stays
            // where it is as the anchor.
            var items = ids
                .Select(id =>
                {
                    var obj = FindObjectOrThrow(id);
                    var bbox = obj.Geometry.GetBoundingBox(accurate: true);
                    var center = (GetAxisValue(bbox.Min, axis) + GetAxisValue(bbox.Max, axis)) / 2.0;
                    return (Id: id, Center: center);
                })
                .OrderBy(x => x.Center)
                .ToArray();

            // Targets are measured between centres, not gaps. For example, centres 0, 3 and 10
            // with spacing 5 give targets 5 and 10, so the second object moves by 2 and the third
            // by 0.
            var pos = items[0].Center;
            for (int i = 1; i < items.Length; i++)
            {
                pos += spacing;
                var delta = pos - items[i].Center;
                // Objects already at their target within the tolerance are not transformed.
                if (Math.Abs(delta) < 0.0000000001) continue;

                // The scalar offset is turned into a translation vector along the chosen axis.
                var (dx, dy, dz) = axis switch
                {
                    "x" => (delta, 0.0, 0.0),
                    "y" => (0.0, delta, 0.0),
                    "z" => (0.0, 0.0, delta),
                    _ => throw new ArgumentException("Axis must be 'x', 'y', or 'z'.")
                };

                // Passing true replaces the original object rather than adding a moved copy.
                Doc.Objects.Transform(items[i].Id, Transform.Translation(dx, dy, dz), true);
            }

            Doc.Views.Redraw();
            return new { distributed = items.Length, axis, spacing };
        }

        private static object OrientObjects(JObject p)
        {
            var ids = GetGuids(p, "ids");

            var refOrigin = GetPoint(Require(p, "ref_origin"));
            var refXAxis = GetVector(Require(p, "ref_x_axis"));
            var refYAxis = GetVector(Require(p, "ref_y_axis"));
            // The reference and target frames are each built from an origin and two axes.
            // PlaneToPlane maps the first frame onto the second, so objects keep their pose
            // relative to the reference frame.
            var refPlane = new Plane(refOrigin, refXAxis, refYAxis);

            var tgtOrigin = GetPoint(Require(p, "tgt_origin"));
            var tgtXAxis = GetVector(Require(p, "tgt_x_axis"));
            var tgtYAxis = GetVector(Require(p, "tgt_y_axis"));
            var tgtPlane = new Plane(tgtOrigin, tgtXAxis, tgtYAxis);

            var xform = Transform.PlaneToPlane(refPlane, tgtPlane);

            // Each id is checked just before it moves. If a later id is missing, the objects
            // earlier in the list have already been transformed.
            foreach (var id in ids)
            {
                FindObjectOrThrow(id);
                Doc.Objects.Transform(id, xform, true);
            }

            Doc.Views.Redraw();
            return new { oriented = ids.Length };
        }

        private static object ApplyTransform(JObject p)
        {
            var ids = GetGuids(p, "ids");
            var matrix = Require(p, "matrix");
            // A flat list is cut into rows of four, so 16 numbers give four rows. If any element
            // is itself an array, the matrix is read as nested rows instead.
            var matrixRows = matrix.All(v => v.Type != JTokenType.Array) // the schema's form: 16 numbers, row by row
                ? Enumerable.Range(0, matrix.Count() / 4).Select(r => matrix.Skip(r * 4).Take(4).Select(v => v.Value<double>()).ToArray()).ToArray()
                : matrix.Select(row => row.Select(v => v.Value<double>()).ToArray()).ToArray();

            // For example, 12 flat numbers give only three rows and are rejected here.
            if (matrixRows.Length != 4 || matrixRows.Any(r => r.Length != 4))
                throw new ArgumentException("Matrix must be 4x4.");

            // All sixteen entries are then overwritten, with row i and column j taken from the
            // parsed input.
            var xform = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    xform[i, j] = matrixRows[i][j];

            foreach (var id in ids)
            {
                FindObjectOrThrow(id);
                Doc.Objects.Transform(id, xform, true);
            }

            Doc.Views.Redraw();
            return new { transformed = ids.Length };
        }

        // ─── Undo / Redo ──────────────────────────────────────────────

        private static object Undo(JObject p)
        {
            // Doc.Undo reports whether an undo step was performed, and that result is returned as
            // success.
            var success = Doc.Undo();
            Doc.Views.Redraw();
            return new { success };
        }

        private static object Redo(JObject p)
        {
            var success = Doc.Redo();
            Doc.Views.Redraw();
            return new { success };
        }

        // ─── Copy ─────────────────────────────────────────────────────

        private static object CopyObject(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);

            // An identity transform with deleteOriginal false adds an unmoved copy. Guid.Empty
            // signals that no copy was added.
            var newId = Doc.Objects.Transform(id, Transform.Identity, deleteOriginal: false);
            if (newId == Guid.Empty)
                throw new InvalidOperationException("Copy failed.");

            Doc.Views.Redraw();
            return new { new_id = newId.ToString() };
        }

        private static object DuplicateAndTransform(JObject p)
        {
            var id = GetGuid(p, "id");
            var translation = GetVector(Require(p, "translation"));

            FindObjectOrThrow(id);

            // For example, a translation of (10, 0, 0) places the copy ten units along x while the
            // original stays in place.
            var xform = Transform.Translation(translation);
            var newId = Doc.Objects.Transform(id, xform, deleteOriginal: false);
            if (newId == Guid.Empty)
                throw new InvalidOperationException("Duplicate and transform failed.");

            Doc.Views.Redraw();
            return new { new_id = newId.ToString() };
        }

        // ─── GH types ─────────────────────────────────────────────────

        private sealed class PlannedGHWire
        {
            /// <summary>
            /// A wire to be made between two document objects: Source is the parameter the wire
            /// leaves from, Target the one it enters, and Index its position.
            /// </summary>
            internal int Index;
            internal IGH_DocumentObject From;
            internal IGH_DocumentObject To;
            internal IGH_Param Source;
            internal IGH_Param Target;
        }

        /// <summary>
        /// JSON description of one Grasshopper item to add. The nullable numeric fields are left
        /// null when the JSON omits them. Id is the integer that connection ends use to refer to
        /// this item.
        /// </summary>
        private class GHAddition
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("id")]
            public int? Id { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }

            [JsonProperty("nickname")]
            public string Nickname { get; set; }

            [JsonProperty("code")]
            public string Code { get; set; }

            [JsonProperty("script_inputs")]
            public List<ScriptParam> ScriptInputs { get; set; }

            [JsonProperty("script_outputs")]
            public List<ScriptParam> ScriptOutputs { get; set; }

            [JsonProperty("min")]
            public double? Min { get; set; }

            [JsonProperty("max")]
            public double? Max { get; set; }

            [JsonProperty("default")]
            public double? Default { get; set; }
        }

        /// <summary>
        /// Name, type and access of one script input or output, all taken as raw strings from the
        /// JSON.
        /// </summary>
        private class ScriptParam
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("access")]
            public string Access { get; set; }
        }

        /// <summary>
        /// A link between two additions. Each end names an addition by integer id and a parameter
        /// by name or nickname.
        /// </summary>
        private class GHConnection
        {
            [JsonProperty("from")]
            public GHConnectionEnd? From { get; set; }

            [JsonProperty("to")]
            public GHConnectionEnd? To { get; set; }
        }

        private class GHConnectionEnd
        {
            [JsonProperty("id")]
            public int? Id { get; set; }

            [JsonProperty("param")]
            public string? Param { get; set; }

            [JsonProperty("nickname")]
            public string? Nickname { get; set; }
        }

        // ─── Geometry / colour helper types ───────────────────────────

        private class ColorRange
        {
            /// <summary>
            /// A named range with lower and upper bounds for hue, saturation and value.
            /// </summary>
            public string Name;
            public float HueMin;
            public float HueMax;
            public float SatMin;
            public float SatMax;
            public float ValMin;
            public float ValMax;
        }

        // ─── Error codes ──────────────────────────────────────────────

        public static class ErrorCodes
        {
            /// <summary>
            /// Fixed string codes used to label error kinds.
            /// </summary>
            public const string InvalidParams = "INVALID_PARAMS";
            public const string UnknownParameter = "UNKNOWN_PARAMETER";
            public const string ObjectNotFound = "OBJECT_NOT_FOUND";
            public const string TypeMismatch = "TYPE_MISMATCH";
            public const string OperationFailed = "OPERATION_FAILED";
            public const string RuntimeUnavailable = "RUNTIME_UNAVAILABLE";
            public const string MissingImport = "MISSING_IMPORT";
            public const string SandboxViolation = "SANDBOX_VIOLATION";
            public const string ScriptFailed = "SCRIPT_FAILED";
            public const string Timeout = "TIMEOUT";
            public const string InternalError = "INTERNAL_ERROR";
        }
    }
}
