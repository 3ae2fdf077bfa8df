/*
 * Handlers for JSON command payloads that create or transform geometry in the Rhino document. Each
 * handler reads its fields from the JObject, filling in defaults and converting degrees to
 * radians. It resolves the referenced object ids, runs a RhinoCommon routine, adds or transforms
 * objects in Doc, redraws the views and returns an anonymous object holding the resulting ids. Bad
 * input or a null geometry result is reported by throwing, so nothing is added to the document.
 * SaveUserTechnique instead returns error objects, and on success it writes a file under
 * UserTechniquesDir and registers the technique with TechniqueStore.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using RhinoElnerio.AI;

namespace RhinoElnerio
{

    public static partial class CommandHandler
    {
        // ─── 37. Revolve ───
        private static object Revolve(JObject p)
        {
            // Angles arrive in degrees and are converted to radians; a missing start_angle or
            // end_angle defaults to a full turn from 0 to 360, and 90 becomes π/2.
            var profileId = GetGuid(p, "profile_id");
            var axisStart = GetPoint(Require(p, "axis_start"));
            var axisEnd = GetPoint(Require(p, "axis_end"));
            var startAngle = ((double?)p["start_angle"] ?? 0.0) * Math.PI / 180.0;
            var endAngle = ((double?)p["end_angle"] ?? 360.0) * Math.PI / 180.0;

            var profileObj = FindObjectOrThrow<CurveObject>(profileId);
            var profile = profileObj.CurveGeometry;
            Line axis = new Line(axisStart, axisEnd);

            // --- Three-stage validation ---
            // Stage 1: zero-length axis (points are identical)
            double tol = Doc.ModelAbsoluteTolerance;
            // The check uses the model tolerance, not exact equality: with a tolerance of 0.001,
            // endpoints 0.0005 apart are rejected because the axis Line would have no usable
            // direction.
            if (axisStart.DistanceTo(axisEnd) <= tol)
            {
                throw new InvalidOperationException(
                    "Revolve failed: axis_start and axis_end are identical (zero-length axis).");
            }

            // Stage 2: planarity — is the profile curve flat at all?
            if (!profile.TryGetPlane(out var profilePlane, tol))
            {
                // All later checks measure against profilePlane, so a non-planar profile is
                // rejected before any distance is computed.
                throw new InvalidOperationException(
                    "Revolve failed: profile curve must be planar. " +
                    "For Z-axis revolves (vases/bottles), draw the profile in XZ or YZ, not XY.");
            }

            // Stage 3: containment — both axis points must lie on the profile plane.
            // A line lies in many planes; use the one through the line and the axis.
            if (profile.IsLinear(tol))
            {
                // A straight profile lies in infinitely many planes, so the plane from stage 2 is
                // replaced by the plane through the profile and one axis point. The infinite line
                // (false) is tested so that an axis point lying on the profile's extension is not
                // chosen, since three collinear points define no plane. For a profile from (1,0,0)
                // to (1,0,5) and an axis from the origin up Z, axisStart is 1 away, so the plane
                // is XZ and both axis points then pass.
                Point3d a = profile.PointAtStart, b = profile.PointAtEnd;
                bool startOnLine = new Line(a, b).DistanceTo(axisStart, false) <= tol;
                profilePlane = new Plane(a, b, startOnLine ? axisEnd : axisStart);
            }
            // DistanceTo on a plane is signed, so Abs makes points on either side count the same.
            // A profile at z=0 with an axis from (0,0,0) to (0,0,10) gives distToEnd = 10, which
            // fails.
            double distToStart = Math.Abs(profilePlane.DistanceTo(axisStart));
            double distToEnd = Math.Abs(profilePlane.DistanceTo(axisEnd));

            if (distToStart > tol || distToEnd > tol)
            {
                // Calculate dot product to detect a Z-aligned axis for a more specific hint
                Vector3d d = axisEnd - axisStart;
                // Abs makes an axis pointing up or down count alike, and 0.999 accepts directions
                // within about 2.6 degrees of Z. Unitize cannot fail here because stage 1 already
                // rejected a zero-length axis, but dot stays 0 if it did.
                double dot = 0.0;
                if (d.Unitize()) { dot = Math.Abs(d * Vector3d.ZAxis); }
                string diag = dot > 0.999
                    ? "For Z-axis revolve, profile must be in XZ or YZ plane (all points Y=0 or X=0)."
                    : "Profile plane must contain the revolve axis.";
                throw new InvalidOperationException(
                    $"Revolve failed: profile plane does not contain the axis. {diag}");
            }

            // Both angles are passed in radians, so an end_angle of 180 produces a half
            // revolution.
            Surface revSurf = RevSurface.Create(profile, axis, startAngle, endAngle);
            if (revSurf == null)
            {
                throw new InvalidOperationException("Revolve failed.");
            }

            Brep brep = revSurf.ToBrep();
            if (brep == null)
            {
                throw new InvalidOperationException("Failed to convert revolution surface to Brep.");
            }

            // The revolved brep is added even when capping reports a problem; the response then
            // carries both the new id and the cap error, and the error key is present only when
            // capError is non-null.
            var (objectId, capError) = AddBrepWithAutoCap(brep);
            Doc.Views.Redraw();
            return capError == null
                ? (object)new { result = objectId }
                : new { result = objectId, error = capError };
        }

        // ─── 38. AddPatch ───
        private static object AddPatch(JObject p)
        {
            // Both span counts default to 10 when absent.
            var ids = GetGuids(p, "ids");
            int uSpans = (int?)p["u_spans"] ?? 10;
            int vSpans = (int?)p["v_spans"] ?? 10;

            var geometry = new List<GeometryBase>();
            foreach (var id in ids)
            {
                // Only curves and points are accepted as patch input; the first object of another
                // type aborts the whole command before anything is added.
                var obj = FindObjectOrThrow(id);
                if (obj is CurveObject crv)
                {
                    geometry.Add(crv.CurveGeometry);
                }
                else if (obj is PointObject pt)
                {
                    geometry.Add(pt.PointGeometry);
                }
                else
                {
                    throw new ArgumentException($"Object '{id}' is {obj.ObjectType}, expected Curve or Point.");
                }
            }

            // The patch is fitted to all inputs at once with no starting surface and no fixed
            // edges, using the document tolerance.
            Brep result = Brep.CreatePatch(geometry, null, uSpans, vSpans, true, false, 0.1, 1.0, 1.0, null, Doc.ModelAbsoluteTolerance);
            if (result == null)
            {
                throw new InvalidOperationException("Patch creation failed.");
            }

            var objectId = Doc.Objects.AddBrep(result);
            Doc.Views.Redraw();
            return new { result = objectId.ToString() };
        }

        // ─── 39. AddNetworkSurface ───
        private static object AddNetworkSurface(JObject p)
        {
            var uIds = GetGuids(p, "u_curve_ids");
            var vIds = GetGuids(p, "v_curve_ids");

            // Every id in both lists must resolve to a curve object, otherwise the lookup aborts
            // before any surface is attempted.
            var uCurves = uIds.Select(id => FindObjectOrThrow<CurveObject>(id).CurveGeometry).ToList();
            var vCurves = vIds.Select(id => FindObjectOrThrow<CurveObject>(id).CurveGeometry).ToList();

            double tol = Doc.ModelAbsoluteTolerance;
            double angleTol = Doc.ModelAngleToleranceRadians;

            // The same model absolute tolerance is used for both the edge and the interior fit,
            // together with the document angle tolerance in radians.
            var surface = NurbsSurface.CreateNetworkSurface(uCurves, 1, 0, vCurves, 1, 0, tol, tol, angleTol, out var errorCode);
            // A non-zero error code counts as failure even when a surface came back, and the code
            // is passed on in the message.
            if (surface == null || errorCode != 0)
            {
                throw new InvalidOperationException($"Network surface failed (error code {errorCode}).");
            }

            var objectId = Doc.Objects.AddSurface(surface);
            Doc.Views.Redraw();
            return new { result = objectId.ToString() };
        }

        // ─── 40. OffsetSurface ───
        private static object OffsetSurface(JObject p)
        {
            var id = GetGuid(p, "id");
            var obj = FindObjectOrThrow<BrepObject>(id);
            double dist = (double)Require(p, "distance");
            // solid defaults to false when omitted; distance has no default.
            bool solid = (bool?)p["solid"] ?? false;

            double tol = Doc.ModelAbsoluteTolerance;
            var result = Brep.CreateOffsetBrep(obj.BrepGeometry, dist, solid, true, tol, out var blends, out var walls);
            if (result == null || result.Length == 0)
            {
                throw new InvalidOperationException("Offset surface failed.");
            }

            // Ids are returned as one flat list in a fixed order: offset breps first, then blend
            // breps, then wall breps.
            var ids = new List<string>();
            foreach (var brep in result)
            {
                var objectId = Doc.Objects.AddBrep(brep);
                ids.Add(objectId.ToString());
            }
            if (blends != null)
            {
                foreach (var brep in blends)
                {
                    ids.Add(Doc.Objects.AddBrep(brep).ToString());
                }
            }
            if (walls != null)
            {
                foreach (var brep in walls)
                {
                    ids.Add(Doc.Objects.AddBrep(brep).ToString());
                }
            }

            Doc.Views.Redraw();
            return new { result = ids };
        }

        // ─── 41. ExtractIsocurve ───
        private static object ExtractIsocurve(JObject p)
        {
            var id = GetGuid(p, "id");
            var obj = FindObjectOrThrow(id);
            // direction and parameter are passed unchanged to IsoCurve, so parameter must be given
            // in the surface's own parameter domain.
            int dir = (int)Require(p, "direction");
            double param = (double)Require(p, "parameter");

            Surface geo;
            if (obj is BrepObject brObj)
            {
                // For a brep only the first face is used, so isocurves on other faces of a
                // multi-face brep cannot be extracted, and the parameter refers to that face's
                // domain.
                geo = brObj.BrepGeometry.Faces[0];
            }
            else if (obj is SurfaceObject srObj)
            {
                geo = srObj.SurfaceGeometry;
            }
            else
            {
                throw new ArgumentException($"Object '{id}' is not a surface or brep.");
            }

            var curve = geo.IsoCurve(dir, param);
            if (curve == null)
            {
                throw new InvalidOperationException("IsoCurve extraction failed.");
            }

            var objectId = Doc.Objects.AddCurve(curve);
            Doc.Views.Redraw();
            return new { result = objectId.ToString() };
        }

        // ─── 42. ExtractWireframe ───
        private static object ExtractWireframe(JObject p)
        {
            var id = GetGuid(p, "id");
            var obj = FindObjectOrThrow<BrepObject>(id);
            // density defaults to 1 and is handed directly to GetWireframe.
            int density = (int?)p["density"] ?? 1;

            var curves = obj.BrepGeometry.GetWireframe(density);
            if (curves == null || curves.Length == 0)
            {
                throw new InvalidOperationException("Wireframe extraction produced no curves.");
            }

            // Each wireframe curve becomes its own document object, and the ids keep the order of
            // the returned array.
            var ids = curves.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
            Doc.Views.Redraw();
            return new { result = ids };
        }

        // ─── 43. ExtrudeCurveToPoint ───
        private static object ExtrudeCurveToPoint(JObject p)
        {
            var curveId = GetGuid(p, "curve_id");
            var pt = GetPoint(Require(p, "point"));

            var obj = FindObjectOrThrow<CurveObject>(curveId);

            var surface = Surface.CreateExtrusionToPoint(obj.CurveGeometry, pt);
            if (surface == null)
            {
                throw new InvalidOperationException("Extrusion to point failed.");
            }
            // When the surface cannot be turned into a brep through CreateFromSurface,
            // surface.ToBrep() is used instead; if both return null, a null brep is passed to
            // AddBrep.
            var brep = Brep.CreateFromSurface(surface);
            var result = Doc.Objects.AddBrep(brep ?? surface.ToBrep());
            Doc.Views.Redraw();
            return new { result = result.ToString() };
        }

        // ─── 44. AddPlanarSurface ───
        private static object AddPlanarSurface(JObject p)
        {
            var ids = GetGuids(p, "curve_ids");
            // All curves are passed together so one call can build every planar region from them;
            // a single non-curve id aborts the command before any brep is made.
            var curves = ids.Select(id => FindObjectOrThrow<CurveObject>(id).CurveGeometry).ToArray();

            // Use static method CreatePlanarBreps with tolerance
            var planarBreps = Brep.CreatePlanarBreps(curves, Doc.ModelAbsoluteTolerance);
            if (planarBreps == null || planarBreps.Length == 0)
            {
                throw new InvalidOperationException("Failed to create planar surface. Curves may not be closed or coplanar.");
            }

            var results = new List<string>();
            // One call can yield several breps, and each is added separately with its id returned
            // in order.
            foreach (var brep in planarBreps)
            {
                var objectId = Doc.Objects.AddBrep(brep);
                results.Add(objectId.ToString());
            }

            Doc.Views.Redraw();
            return new { result = results };
        }

        // ─── 45. SaveUserTechnique ───
        //
        // Persist a Technique JSON file to the user-techniques directory and
        // hot-register it with the live TechniqueStore.
        //
        // Payload schema:
        //   { "technique_json": "<the JSON file content as a string>" }
        //
        // The JSON file must include an "id" field. Filename is derived from id.
        //   { result, path, message }
        private static object SaveUserTechnique(JObject p)
        {
            string? json = p["technique_json"]?.ToString();
            if (string.IsNullOrWhiteSpace(json))
                return new { error = "technique_json is required" };

            try
            {
                // Validate by parsing first — fail early on bad JSON.
                var parsed = JObject.Parse(json);
                // The validated id becomes the file name, so saving the same id twice writes to
                // the same path.
                var id = ValidateResourceId(parsed["id"]?.ToString(), "Technique id");
                if (string.IsNullOrEmpty(id))
                    return new { error = "Technique must have an 'id' field" };

                // Filename = <id>.json. Path-safety enforced by BuildSafeFilePath.
                var filename = BuildSafeFilePath(UserTechniquesDir, id + ".json");

                // Write the file atomically as indented JSON.
                AtomicWriteFile(filename, JsonHelper.ToJson(parsed, Formatting.Indented));

                // Hot-register with the running process.
                var technique = JsonConvert.DeserializeObject<Technique>(json);
                // A null deserialization still leaves the file on disk; only the live registration
                // is skipped.
                if (technique != null)
                    TechniqueStore.SaveUserTechnique(technique);

                RhinoApp.WriteLine($"[Rhino Elnerio] Technique saved: {id} → {filename}");
                // If the JSON has no name field, the name in the message is blank, because a null
                // token interpolates as an empty string.
                return new
                {
                    result = id,
                    path = filename,
                    message = $"Technique '{parsed["name"]}' saved. It will be available in future sessions.",
                };
            }
            catch (JsonException jsonEx)
            {
                // Only JsonException is turned into an error object; any other exception from
                // validation or writing propagates to the caller.
                return new { error = "Invalid JSON: " + jsonEx.Message };
            }
        }

        // ─── New Transform Commands ───
        private static object MoveObject(JObject p)
        {
            var id = GetGuid(p, "id");
            // The lookup serves only to fail on an unknown id; its return value is discarded.
            FindObjectOrThrow(id);
            var trans = Transform.Translation(GetVector(Require(p, "translation")));
            // true deletes the original, so the object is moved instead of copied; the response
            // echoes the input id and ignores Transform's return value.
            Doc.Objects.Transform(id, trans, true);
            Doc.Views.Redraw();
            return new { result = id.ToString() };
        }

        private static object RotateObject(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            // The angle is given in degrees (90 becomes π/2) and is applied about axis through
            // center.
            double rad = (double)Require(p, "angle") * Math.PI / 180.0;
            var axis = GetVector(Require(p, "axis"));
            var center = GetPoint(Require(p, "center"));
            var trans = Transform.Rotation(rad, axis, center);
            Doc.Objects.Transform(id, trans, true);
            Doc.Views.Redraw();
            return new { result = id.ToString() };
        }

        private static object ScaleObject(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            var origin = GetPoint(Require(p, "origin"));
            double fx = (double)Require(p, "x");
            double fy = (double)Require(p, "y");
            double fz = (double)Require(p, "z");
            // The plane has its origin at origin and a Z normal, so fz acts along world Z and fx
            // and fy act along the plane's two in-plane axes.
            var trans = Transform.Scale(new Plane(origin, Vector3d.ZAxis), fx, fy, fz);
            Doc.Objects.Transform(id, trans, true);
            Doc.Views.Redraw();
            return new { result = id.ToString() };
        }

        private static object MirrorObject(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            var origin = GetPoint(Require(p, "plane_origin"));
            var normal = GetVector(Require(p, "plane_normal"));
            // The mirror plane passes through plane_origin and is perpendicular to plane_normal.
            var plane = new Plane(origin, normal);
            var trans = Transform.Mirror(plane);
            Doc.Objects.Transform(id, trans, true);
            Doc.Views.Redraw();
            return new { result = id.ToString() };
        }

        private static object ArrayLinear(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            var dir = GetVector(Require(p, "direction"));
            int count = (int)Require(p, "count");
            var ids = new List<string>();
            // The loop runs from 1 to count inclusive, so count is the number of copies besides
            // the original. A direction of (10,0,0) with count 3 places copies at offsets 10, 20
            // and 30. A count of 0 or less makes none.
            for (int i = 1; i <= count; i++)
            {
                var trans = Transform.Translation(dir * i);
                // false keeps the original, so each call makes a copy. A Guid.Empty result is
                // skipped without error, so the list can be shorter than count.
                var newId = Doc.Objects.Transform(id, trans, false);
                if (newId != Guid.Empty) ids.Add(newId.ToString());
            }
            Doc.Views.Redraw();
            return new { result = ids };
        }

        private static object ArrayPolar(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            var center = GetPoint(Require(p, "center"));
            // The rotation axis is optional and defaults to world Z through center.
            var axis = p["axis"] != null ? GetVector(p["axis"]) : Vector3d.ZAxis;
            int count = (int)Require(p, "count");
            var ids = new List<string>();
            // Here count includes the original: count 4 gives a step of 90 degrees and copies at
            // 90, 180 and 270, three in all. Count 1 makes no copies.
            double angle = 2.0 * Math.PI / count;
            for (int i = 1; i < count; i++)
            {
                var trans = Transform.Rotation(angle * i, axis, center);
                var newId = Doc.Objects.Transform(id, trans, false);
                if (newId != Guid.Empty) ids.Add(newId.ToString());
            }
            Doc.Views.Redraw();
            return new { result = ids };
        }

        private static object ArrayRectangular(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            int countX = (int)Require(p, "count_x");
            int countY = (int)Require(p, "count_y");
            // A missing count_z gives a single layer, and a missing spacing_z gives zero spacing.
            int countZ = (int?)p["count_z"] ?? 1;
            double sx = (double)Require(p, "spacing_x");
            double sy = (double)Require(p, "spacing_y");
            double sz = (double)(p["spacing_z"] ?? 0.0);
            var ids = new List<string>();
            for (int i = 0; i < countX; i++)
                for (int j = 0; j < countY; j++)
                    for (int k = 0; k < countZ; k++)
                    {
                        // Grid cell (0,0,0) is where the original already sits, so it is skipped.
                        // A 3 by 2 by 1 grid therefore produces 5 copies.
                        if (i == 0 && j == 0 && k == 0) continue;
                        var trans = Transform.Translation(i * sx, j * sy, k * sz);
                        var newId = Doc.Objects.Transform(id, trans, false);
                        if (newId != Guid.Empty) ids.Add(newId.ToString());
                    }
            Doc.Views.Redraw();
            return new { result = ids };
        }

        private static object Scale1D(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            var origin = GetPoint(Require(p, "origin"));
            var axis = GetVector(Require(p, "axis"));
            double factor = (double)Require(p, "factor");
            // After unitizing, the matrix is identity plus (factor−1)·a·aᵀ. This scales only the
            // component along the axis and leaves the perpendicular directions unchanged. For axis
            // Z and factor 2, only M22 changes, becoming 2. A zero axis adds nothing, so the
            // matrix stays identity.
            axis.Unitize();
            var matrix = Transform.Identity;
            matrix.M00 += (factor - 1.0) * axis.X * axis.X;
            matrix.M01 += (factor - 1.0) * axis.X * axis.Y;
            matrix.M02 += (factor - 1.0) * axis.X * axis.Z;
            matrix.M10 += (factor - 1.0) * axis.Y * axis.X;
            matrix.M11 += (factor - 1.0) * axis.Y * axis.Y;
            matrix.M12 += (factor - 1.0) * axis.Y * axis.Z;
            matrix.M20 += (factor - 1.0) * axis.Z * axis.X;
            matrix.M21 += (factor - 1.0) * axis.Z * axis.Y;
            matrix.M22 += (factor - 1.0) * axis.Z * axis.Z;
            var moveToOrigin = Transform.Translation(-origin.X, -origin.Y, -origin.Z);
            var moveBack = Transform.Translation(origin.X, origin.Y, origin.Z);
            // The rightmost factor applies first: shift origin to zero, scale, then shift back.
            // With origin (0,0,5), axis Z and factor 2, the point (1,1,7) goes to (1,1,2), then
            // (1,1,4), then (1,1,9).
            var combined = moveBack * matrix * moveToOrigin;
            Doc.Objects.Transform(id, combined, true);
            Doc.Views.Redraw();
            return new { result = id.ToString() };
        }

        private static object Scale2D(JObject p)
        {
            var id = GetGuid(p, "id");
            FindObjectOrThrow(id);
            var origin = GetPoint(Require(p, "origin"));
            var normal = GetVector(Require(p, "normal"));
            double factor = (double)Require(p, "factor");
            // The matrix is factor·I + (1−factor)·n·nᵀ, which scales every direction perpendicular
            // to the normal by factor and keeps the normal component. For normal Z and factor 3,
            // M00 = M11 = 3 and M22 = 1. A zero normal leaves factor on the whole diagonal, giving
            // a uniform 3D scale.
            normal.Unitize();
            var matrix = Transform.Identity;
            matrix.M00 = factor + (1.0 - factor) * normal.X * normal.X;
            matrix.M01 = (1.0 - factor) * normal.X * normal.Y;
            matrix.M02 = (1.0 - factor) * normal.X * normal.Z;
            matrix.M10 = (1.0 - factor) * normal.Y * normal.X;
            matrix.M11 = factor + (1.0 - factor) * normal.Y * normal.Y;
            matrix.M12 = (1.0 - factor) * normal.Y * normal.Z;
            matrix.M20 = (1.0 - factor) * normal.Z * normal.X;
            matrix.M21 = (1.0 - factor) * normal.Z * normal.Y;
            matrix.M22 = factor + (1.0 - factor) * normal.Z * normal.Z;
            var moveToOrigin = Transform.Translation(-origin.X, -origin.Y, -origin.Z);
            var moveBack = Transform.Translation(origin.X, origin.Y, origin.Z);
            // The same conjugation as in Scale1D makes origin the fixed point of the scale.
            var combined = moveBack * matrix * moveToOrigin;
            Doc.Objects.Transform(id, combined, true);
            Doc.Views.Redraw();
            return new { result = id.ToString() };
        }

        private static object AlignObjects(JObject p)
        {
            var ids = GetGuids(p, "ids");
            var axis = Require(p, "axis").ToString().ToLowerInvariant();
            var mode = Require(p, "mode").ToString().ToLowerInvariant();
            // Bounding boxes are computed once, before any object moves, so every delta is
            // measured against the starting layout.
            var objects = ids.Select(id =>
            {
                var obj = FindObjectOrThrow(id);
                return (Id: id, Box: obj.Geometry.GetBoundingBox(true));
            }).ToArray();
            // The target is the lowest minimum, the highest maximum, or the mean of the box
            // centers. Centers at x = 0, 4 and 8 give a target of 4. An unknown mode throws before
            // anything moves. An empty id list makes Min, Max or Average throw. An invalid axis
            // throws here from GetAxisValue.
            double target = mode switch
            {
                "min" => objects.Min(b => GetAxisValue(b.Box.Min, axis)),
                "max" => objects.Max(b => GetAxisValue(b.Box.Max, axis)),
                "center" => objects.Average(b => (GetAxisValue(b.Box.Min, axis) + GetAxisValue(b.Box.Max, axis)) / 2.0),
                _ => throw new ArgumentException($"Mode must be 'min', 'center', or 'max', got '{mode}'."),
            };
            foreach (var obj in objects)
            {
                // Mode is already validated, so the default branch here can only be center.
                double current = mode switch
                {
                    "min" => GetAxisValue(obj.Box.Min, axis),
                    "max" => GetAxisValue(obj.Box.Max, axis),
                    _ => (GetAxisValue(obj.Box.Min, axis) + GetAxisValue(obj.Box.Max, axis)) / 2.0,
                };
                double delta = target - current;
                // Objects already within 1e-10 of the target are left alone, though they still
                // count in aligned.
                if (Math.Abs(delta) < 1e-10) continue;
                Vector3d trans = axis switch
                {
                    "x" => new Vector3d(delta, 0, 0),
                    "y" => new Vector3d(0, delta, 0),
                    "z" => new Vector3d(0, 0, delta),
                    _ => throw new ArgumentException($"Axis must be 'x', 'y', or 'z', got '{axis}'."),
                };
                Doc.Objects.Transform(obj.Id, Transform.Translation(trans), true);
            }

            Doc.Views.Redraw();
            return new
            {
                aligned = objects.Length,
                axis,
                mode,
            };
        }

        /// <summary>
        /// The axis string must already be lowercase; any other value throws.
        /// </summary>
        private static double GetAxisValue(Point3d pt, string axis) => axis switch
        {
            "x" => pt.X,
            "y" => pt.Y,
            "z" => pt.Z,
            _ => throw new ArgumentException($"Invalid axis: '{axis}'"),
        };

    }
}
