/*
 * Carries out the solid-modelling requests in this partial class: booleans, fillets, chamfers,
 * capping, split, trim, shell, pipe, extrude, loft and sweeps. Each handler reads ids and numbers
 * from the JObject request, fetches document geometry through the shared lookup helpers, and calls
 * a RhinoCommon Brep builder with the model's absolute tolerance. When the builder returns null or
 * nothing, the handler throws before touching the document. On success, editing handlers delete
 * their source object and add the results, while creating handlers keep their input curves. Every
 * handler then redraws the views and returns an anonymous object with success and data, sometimes
 * with a message.
 */
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ================================================================
        // BOOLEAN OPERATIONS
        // ================================================================
        private static object PerformTwoSetBoolean(JObject p, string operationName,
            Func<IEnumerable<Brep>, IEnumerable<Brep>, double, Brep[]> booleanFunc)
        {
            // The legacy single-pair form (id plus cutter_id) is turned into one-element first_set
            // and second_set arrays, written back into p itself, so the later code only has to
            // read those two keys.
            if (p["first_set"] == null && p["id"] != null && p["cutter_id"] != null)
            {
                p["first_set"] = new JArray(p["id"].ToString());
                p["second_set"] = new JArray(p["cutter_id"].ToString());
            }
            else if (p["first_set"] == null)
            {
                // Fallback form: an ids array with exactly two entries becomes a one-against-one
                // boolean. Any other count leaves first_set unset, and that case is left to
                // GetGuids.
                var ids = p["ids"] as JArray;
                if (ids != null && ids.Count == 2)
                {
                    p["first_set"] = new JArray(ids[0].ToString());
                    p["second_set"] = new JArray(ids[1].ToString());
                }
            }

            // A set given as a bare string, e.g. "first_set": "abc", is wrapped into ["abc"] so
            // GetGuids always receives an array.
            foreach (string key in new[] { "first_set", "second_set" })
            {
                if (p[key] != null && p[key].Type == JTokenType.String)
                {
                    p[key] = new JArray(p[key].ToString());
                }
            }

            Guid[] idsA = GetGuids(p, "first_set");
            Guid[] idsB = GetGuids(p, "second_set");

            var setA = idsA.Select(id => FindObjectOrThrow<BrepObject>(id).BrepGeometry).ToArray();
            var setB = idsB.Select(id => FindObjectOrThrow<BrepObject>(id).BrepGeometry).ToArray();

            // Runs before any boolean attempt, so whatever this check rejects is stopped before
            // the retry levels run.
            CheckBooleanOverlap(setA, setB, operationName);

            double tol = Doc.ModelAbsoluteTolerance;

            // When the second set is coaxially contained in the first, nudge
            // its operands by 0.1 units before the first attempt.
            bool coaxialContained = IsCoaxialContained(setA, setB);
            // effectiveB is the operand used by levels 1 and 2. It stays the original breps unless
            // the coaxial case swaps in shifted copies.
            Brep[] effectiveB = setB;
            if (coaxialContained)
            {
                // The shift is 0.1 model units along both X and Y, with Z left unchanged. The
                // operation works on duplicates, so the breps in the document stay where they are
                // until the result replaces them.
                const double nudge = 0.1;
                var nudgeT = Transform.Translation(nudge, nudge, 0);
                effectiveB = setB.Select(b =>
                {
                    var copy = b.DuplicateBrep();
                    copy.Transform(nudgeT);
                    return copy;
                }).ToArray();
            }

            // Level 1: original attempt
            var result = booleanFunc(setA, effectiveB, tol);

            // Level 2: tolerance relaxation (only when tol is small)
            if ((result == null || result.Length == 0) && tol < 0.01)
            {
                // Relaxes the tolerance tenfold, e.g. 0.001 becomes 0.01. With tol at 0.01 or
                // above this level is skipped.
                result = booleanFunc(setA, effectiveB, tol * 10.0);
            }

            // Level 3: small-shift fallback. Skip if the coaxial case already
            // applied the same shift in level 1.
            if (result == null || result.Length == 0)
            {
                // When coaxialContained is true, level 1 already used this same 0.1 shift at the
                // unrelaxed tolerance, so repeating it would give nothing new.
                if (!coaxialContained)
                {
                    const double containmentNudge = 0.1;
                    var nudgeT2 = Transform.Translation(containmentNudge, containmentNudge, 0);
                    var shiftedB = setB.Select(b =>
                    {
                        var copy = b.DuplicateBrep();
                        copy.Transform(nudgeT2);
                        return copy;
                    }).ToArray();
                    // From here on the output is built from the shifted copy of the second set, so
                    // that part of the result keeps the 0.1 offset in X and Y.
                    result = booleanFunc(setA, shiftedB, tol);
                }
            }

            // Level 4: large-shift probe with a relaxed tolerance. Its result is
            // only reported in the diagnostics and never replaces the originals.
            bool largeShiftSucceeds = false;
            if (result == null || result.Length == 0)
            {
                // A 1.0-unit shift in X and Y, ten times the earlier nudge. Its result only sets
                // the largeShiftSucceeds flag that appears in the error text below.
                var bigNudge = Transform.Translation(1.0, 1.0, 0);
                var bigShiftedB = setB.Select(b =>
                {
                    var copy = b.DuplicateBrep();
                    copy.Transform(bigNudge);
                    return copy;
                }).ToArray();
                // The tolerance is at least 0.01: tol 0.001 gives 0.01, and tol 0.05 gives 0.5.
                var bigShiftResult = booleanFunc(setA, bigShiftedB, Math.Max(tol * 10.0, 0.01));
                largeShiftSucceeds = bigShiftResult != null && bigShiftResult.Length > 0;
            }

            // All levels failed — diagnose and throw
            if (result == null || result.Length == 0)
            {
                // Bounding boxes start empty and take the union of every non-null brep, so the
                // message shows the overall extent of each set. For an empty set the box stays
                // empty.
                var bbA = BoundingBox.Empty;
                foreach (var b in setA) if (b is not null) bbA.Union(b.GetBoundingBox(true));
                var bbB = BoundingBox.Empty;
                foreach (var b in setB) if (b is not null) bbB.Union(b.GetBoundingBox(true));
                // A null brep counts as not solid. All() on an empty set returns true.
                bool solidA = setA.All(b => b?.IsSolid == true);
                bool solidB = setB.All(b => b?.IsSolid == true);
                throw new InvalidOperationException(
                    $"{operationName} failed — source objects have NOT been deleted. " +
                    $"[DIAG: first({idsA.Length}): solid={solidA}, bb=[{bbA.Min.X:F1},{bbA.Min.Y:F1},{bbA.Min.Z:F1}]-[{bbA.Max.X:F1},{bbA.Max.Y:F1},{bbA.Max.Z:F1}]; " +
                    $"second({idsB.Length}): solid={solidB}, bb=[{bbB.Min.X:F1},{bbB.Min.Y:F1},{bbB.Min.Z:F1}]-[{bbB.Max.X:F1},{bbB.Max.Y:F1},{bbB.Max.Z:F1}]; " +
                    $"coaxial={coaxialContained}, tol={tol}, largeShiftSucceeds={largeShiftSucceeds}]");
            }

            // Success — delete originals only after we have a result
            foreach (var id in idsA.Concat(idsB))
            {
                // The originals are deleted only after a result exists, so any thrown error above
                // leaves both input sets in the document. The ids are also removed from
                // GuidRegistry.
                Doc.Objects.Delete(id, true);
                GuidRegistry.Unregister(id);
            }

            // Each result brep is added as a new object, and its id is returned as a string in the
            // order the boolean produced them.
            var resultIds = result.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { success = true, data = resultIds };
        }

        // ================================================================
        // FILLET EDGES
        // ================================================================
        private static object FilletEdges(JObject p)
        {
            Guid id = GetGuid(p, "id");
            // Each token in edge_indices is read as an int index into the brep's edge list.
            var edgeIndices = Require(p, "edge_indices").Select(t => t.Value<int>()).ToArray();
            double radius = Require(p, "radius").Value<double>();

            var brep = FindObjectOrThrow<BrepObject>(id).BrepGeometry;
            double tol = Doc.ModelAbsoluteTolerance;

            // The start and end radius arrays both hold the same value for every edge, which gives
            // a constant-radius fillet. E.g. three edges at radius 2 give [2,2,2] for each.
            var radii1 = edgeIndices.Select(_ => radius).ToArray();
            var radii2 = edgeIndices.Select(_ => radius).ToArray();

            // The rail is measured as a distance from the edge. The builder may return more than
            // one brep, and all of them are added.
            var result = Brep.CreateFilletEdges(brep, edgeIndices, radii1, radii2,
                BlendType.Fillet, RailType.DistanceFromEdge, tol);

            if (result == null || result.Length == 0)
                throw new InvalidOperationException("Fillet edges failed.");

            // The source brep is replaced only once the fillet has succeeded.
            Doc.Objects.Delete(id, true);
            var ids = result.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { success = true, data = ids };
        }

        // ================================================================
        // CAP PLANAR HOLES
        // ================================================================
        private static object CapPlanarHoles(JObject p)
        {
            Guid id = GetGuid(p, "id");
            var brep = FindObjectOrThrow<BrepObject>(id).BrepGeometry;
            // A null return is treated as "nothing to cap", and the source object is left
            // unchanged.
            var capped = brep.CapPlanarHoles(Doc.ModelAbsoluteTolerance);
            if (capped == null)
                throw new InvalidOperationException("Cap planar holes failed — no planar openings found.");
            // The capped copy replaces the original as a new object, so the returned id differs
            // from the input id.
            Doc.Objects.Delete(id, true);
            var newId = Doc.Objects.AddBrep(capped);
            Doc.Views.Redraw();
            return new { success = true, data = newId.ToString() };
        }

        // ================================================================
        // CHAMFER EDGES
        // ================================================================
        private static object ChamferEdges(JObject p)
        {
            Guid id = GetGuid(p, "id");
            var edgeIndices = Require(p, "edge_indices").Select(t => t.Value<int>()).ToArray();
            double distance = Require(p, "distance").Value<double>();

            var brep = FindObjectOrThrow<BrepObject>(id).BrepGeometry;
            double tol = Doc.ModelAbsoluteTolerance;

            // One array serves as both the start and end distance, so every chamfer is symmetric
            // at the same distance.
            var radii = edgeIndices.Select(_ => distance).ToArray();

            // This uses the same builder as FilletEdges, with BlendType.Chamfer selecting a flat
            // bevel instead of a round.
            var result = Brep.CreateFilletEdges(brep, edgeIndices, radii, radii,
                BlendType.Chamfer, RailType.DistanceFromEdge, tol);

            if (result == null || result.Length == 0)
                throw new InvalidOperationException("Chamfer edges failed.");

            Doc.Objects.Delete(id, true);
            var ids = result.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { success = true, data = ids };
        }

        // ================================================================
        // SPLIT BREP
        // ================================================================
        private static object SplitBrep(JObject p)
        {
            Guid id = GetGuid(p, "id");
            Guid cutterId = GetGuid(p, "cutter_id");

            var brepObj = FindObjectOrThrow<BrepObject>(id);
            var cutterObj = FindObjectOrThrow<BrepObject>(cutterId);
            double tol = Doc.ModelAbsoluteTolerance;

            // Splits the target brep with the cutter brep. Only the target is replaced by the
            // pieces, and the cutter stays in the document.
            var result = brepObj.BrepGeometry.Split(cutterObj.BrepGeometry, tol);
            if (result == null || result.Length == 0)
                throw new InvalidOperationException("Split brep failed — objects may not intersect.");

            Doc.Objects.Delete(id, true);
            var ids = result.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { success = true, data = ids };
        }

        // ================================================================
        // TRIM BREP
        // ================================================================
        private static object TrimBrep(JObject p)
        {
            Guid id = GetGuid(p, "id");
            Guid cutterId = GetGuid(p, "cutter_id");
            // keep_side defaults to 0 when absent, so by default only the first trimmed piece is
            // kept.
            int keepSide = p["keep_side"]?.Value<int>() ?? 0;

            var brepObj = FindObjectOrThrow<BrepObject>(id);
            var cutterObj = FindObjectOrThrow<BrepObject>(cutterId);
            double tol = Doc.ModelAbsoluteTolerance;

            // As with split, the cutter object is left in place and only the target is replaced.
            var result = brepObj.BrepGeometry.Trim(cutterObj.BrepGeometry, tol);
            if (result == null || result.Length == 0)
                throw new InvalidOperationException("Trim brep failed — objects may not intersect.");

            // An in-range keep_side keeps just that piece and returns a single id string. E.g.
            // with two pieces, keep_side 1 keeps the second.
            if (keepSide >= 0 && keepSide < result.Length)
            {
                Doc.Objects.Delete(id, true);
                var newId = Doc.Objects.AddBrep(result[keepSide]);
                Doc.Views.Redraw();
                return new { success = true, data = newId.ToString() };
            }

            // An out-of-range keep_side, such as -1 or 5 for two pieces, keeps every piece and
            // returns a list of ids instead.
            Doc.Objects.Delete(id, true);
            var ids = result.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { success = true, data = ids };
        }

        // ================================================================
        // SHELL / OFFSET
        // ================================================================
        private static object Shell(JObject p)
        {
            Guid id = GetGuid(p, "id");
            // These are indices of the faces that are opened up to form the shell. The thickness
            // value is passed to CreateShell as given.
            var faceIndices = Require(p, "face_indices_to_remove").Select(t => t.Value<int>()).ToArray();
            double thickness = Require(p, "thickness").Value<double>();

            var brep = FindObjectOrThrow<BrepObject>(id).BrepGeometry;
            double tol = Doc.ModelAbsoluteTolerance;

            var result = Brep.CreateShell(brep, faceIndices, thickness, tol);

            if (result == null || result.Length == 0)
                throw new InvalidOperationException("Shell creation failed.");

            // The shelled result replaces the source brep only after the builder has returned
            // something.
            Doc.Objects.Delete(id, true);
            var ids = result.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { success = true, data = ids };
        }

        // ================================================================
        // PIPE
        // ================================================================
        private static object Pipe(JObject p)
        {
            Guid curveId = GetGuid(p, "curve_id");
            double radius = Require(p, "radius").Value<double>();
            // cap defaults to true, which gives flat end caps. Passing false leaves the pipe ends
            // open.
            bool cap = p["cap"]?.Value<bool>() ?? true;

            var curve = FindObjectOrThrow<CurveObject>(curveId).CurveGeometry;
            double tol = Doc.ModelAbsoluteTolerance;
            double angleTol = Doc.ModelAngleToleranceRadians;

            var capMode = cap ? PipeCapMode.Flat : PipeCapMode.None;
            // Local blending is off and rail fitting is on, using the model's distance and angle
            // tolerances. The rail curve is kept in the document.
            var result = Brep.CreatePipe(curve, radius, false, capMode, true, tol, angleTol);

            if (result == null || result.Length == 0)
                throw new InvalidOperationException("Pipe creation failed.");

            var ids = result.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { success = true, data = ids };
        }

        // ================================================================
        // EXTRUDE CURVE TO BREP
        // ================================================================
        /// <summary>
        /// If the brep is open, cap planar holes and return the watertight version.
        /// Returns the original brep and a cap count of 0 if already solid or capping fails.
        /// </summary>
        private static (Brep brep, int capped) AutoCapIfOpen(Brep brep)
        {
            // A null or already solid brep is passed through with a cap count of 0.
            if (brep == null || brep.IsSolid)
                return (brep, 0);

            var capped = brep.CapPlanarHoles(Doc.ModelAbsoluteTolerance);
            if (capped != null && capped.IsSolid)
            {
                // The cap count is the number of faces added. E.g. an open tube with 1 face capped
                // into 3 faces gives 2.
                int capCount = capped.Faces.Count - brep.Faces.Count;
                return (capped, capCount);
            }

            // If capping fails or still leaves the brep open, the partly capped copy is discarded
            // and the original is returned.
            return (brep, 0);
        }

        /// <summary>
        /// Add a brep to the document. If it's an open shell, auto-cap planar
        /// openings to produce a watertight solid. Returns a status message
        /// if capping was applied or if the result is still open.
        /// </summary>
        private static (string id, string message) AddBrepWithAutoCap(Brep brep)
        {
            var (finalBrep, capCount) = AutoCapIfOpen(brep);
            // The brep added here is the capped version when capping produced a solid, otherwise
            // the brep as it came in.
            var guid = Doc.Objects.AddBrep(finalBrep);

            string msg = null;
            // A positive cap count gives the "auto-capped" note, and a still-open result gives the
            // open-surface note. A brep that was solid from the start gets no message (null).
            if (capCount > 0)
                msg = $"Auto-capped {capCount} planar opening(s). Object is now a closed solid.";
            else if (!finalBrep.IsSolid)
                msg = "Note: result is an open surface (not a closed solid).";

            return (guid.ToString(), msg);
        }

        /// <summary>
        /// Sweeps the curve along the direction vector, converts the surface to a brep and
        /// auto-caps it. The source curve is kept in the document.
        /// </summary>
        private static object ExtrudeCurve(JObject p)
        {
            var curveObj = FindObjectOrThrow<CurveObject>(GetGuid(p, "id"));
            var dir = GetVector(Require(p, "direction"));

            // The extrusion length equals the length of the direction vector, so the vector
            // carries both the heading and the distance.
            var extrusion = Surface.CreateExtrusion(curveObj.CurveGeometry, dir);
            if (extrusion == null) throw new InvalidOperationException("Extrusion failed.");

            var brep = Brep.CreateFromSurface(extrusion);
            if (brep == null) throw new InvalidOperationException("Failed to convert extrusion to Brep.");

            var (id, msg) = AddBrepWithAutoCap(brep);
            Doc.Views.Redraw();

            // The message field appears in the response only when AddBrepWithAutoCap produced one.
            return msg != null
                ? new { success = true, data = id, message = msg }
                : new { success = true, data = id };
        }

        // ================================================================
        // LOFT
        // ================================================================
        private static object AddLoft(JObject p)
        {
            var guids = GetGuids(p, "ids");
            // The curves are lofted in the order their ids appear in the request.
            var curves = guids.Select(id => FindObjectOrThrow<CurveObject>(id).CurveGeometry).ToArray();

            var closed = false;
            // The start and end points are left unset, the loft type is Normal, and the loft is
            // open.
            var breps = Brep.CreateFromLoft(
                curves,
                Point3d.Unset,
                Point3d.Unset,
                LoftType.Normal,
                closed);
            if (breps == null || breps.Length == 0)
                throw new InvalidOperationException("Loft produced no result.");

            var resultIds = new List<string>();
            var messages = new List<string>();
            foreach (var brep in breps)
            {
                // Each loft brep is added and auto-capped on its own, e.g. an open loft between
                // two closed planar profiles can come back as a capped solid.
                var (id, msg) = AddBrepWithAutoCap(brep);
                resultIds.Add(id);
                if (msg != null) messages.Add(msg);
            }

            Doc.Views.Redraw();
            // When several breps produced notes, only the first message is returned.
            return messages.Count > 0
                ? new { success = true, data = resultIds, message = messages[0] }
                : new { success = true, data = resultIds };
        }

        // ================================================================
        // SWEEP 1 (single rail)
        // rail_id: the single rail curve
        // shape_ids: cross-section curves (in order along the rail)
        // ================================================================
        private static object Sweep1(JObject p)
        {
            // A single rail with one or more cross-sections. The closed flag is read from the
            // request and defaults to false.
            var railId = GetGuid(p, "rail_id");
            var shapeIds = GetGuids(p, "shape_ids");
            bool closed = p["closed"]?.Value<bool>() ?? false;
            var rail = FindObjectOrThrow<CurveObject>(railId).CurveGeometry;
            var crossSections = shapeIds.Select(id => FindObjectOrThrow<CurveObject>(id).CurveGeometry).ToArray();

            // The rail and section curves are kept in the document, and only the new breps are
            // added.
            var breps = Brep.CreateFromSweep(rail, crossSections, closed, Doc.ModelAbsoluteTolerance);
            if (breps == null || breps.Length == 0)
                throw new InvalidOperationException("Sweep1 produced no result.");

            var resultIds = new List<string>();
            var messages = new List<string>();
            foreach (var brep in breps)
            {
                // Each swept brep goes through the same auto-cap step as the loft results.
                var (id, msg) = AddBrepWithAutoCap(brep);
                resultIds.Add(id);
                if (msg != null) messages.Add(msg);
            }

            Doc.Views.Redraw();
            // As in AddLoft, only the first message is reported even when several breps produced
            // one.
            return messages.Count > 0
                ? new { success = true, data = resultIds, message = messages[0] }
                : new { success = true, data = resultIds };
        }

        // ================================================================
        // SWEEP 2 (two rails)
        // rail1_id, rail2_id: the two rail curves
        // shape_ids: cross-section curves (in order along the rails)
        // ================================================================
        private static object Sweep2(JObject p)
        {
            // Two rails with one or more cross-sections. Otherwise this mirrors Sweep1, including
            // the default of closed = false.
            var rail1Id = GetGuid(p, "rail1_id");
            var rail2Id = GetGuid(p, "rail2_id");
            var shapeIds = GetGuids(p, "shape_ids");
            bool closed = p["closed"]?.Value<bool>() ?? false;
            var rail1 = FindObjectOrThrow<CurveObject>(rail1Id).CurveGeometry;
            var rail2 = FindObjectOrThrow<CurveObject>(rail2Id).CurveGeometry;
            var crossSections = shapeIds.Select(id => FindObjectOrThrow<CurveObject>(id).CurveGeometry).ToArray();

            // This RhinoCommon overload takes both rails, and the sections are passed in the order
            // given in shape_ids.
            var breps = Brep.CreateFromSweep(rail1, rail2, crossSections, closed, Doc.ModelAbsoluteTolerance);
            if (breps == null || breps.Length == 0)
                throw new InvalidOperationException("Sweep2 produced no result.");

            var resultIds = new List<string>();
            var messages = new List<string>();
            foreach (var brep in breps)
            {
                // Results are auto-capped and added one by one, and their ids are collected in
                // builder order.
                var (id, msg) = AddBrepWithAutoCap(brep);
                resultIds.Add(id);
                if (msg != null) messages.Add(msg);
            }

            Doc.Views.Redraw();
            // The response shape matches Sweep1: a list of ids, plus the first message if there is
            // one.
            return messages.Count > 0
                ? new { success = true, data = resultIds, message = messages[0] }
                : new { success = true, data = resultIds };
        }
    }
}
