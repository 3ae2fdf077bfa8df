/*
 * Curve-editing commands that each take a JSON parameter object, look up curves or breps in the
 * active document by GUID, run a RhinoCommon curve operation, and add the results back as new
 * document objects. Trim, split, extend and rebuild delete the source curve only after the
 * operation has succeeded, then add the replacements. Offset, projection and offset-on-surface
 * leave their inputs in place. Fillet deletes both inputs only when trimming or joining is
 * requested. Each command redraws all views and returns the new object IDs as strings.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoElnerio;

public static partial class CommandHandler
{
    private static object OffsetCurve(JObject p)
    {
        var curve = FindObjectOrThrow<CurveObject>(GetGuid(p, "id"));
        double distance = Require(p, "distance").Value<double>();
        // Offsets always happen in the world XY plane, whatever plane the curve lies in.
        var plane = Plane.WorldXY;
        // corner_style is optional and defaults to Sharp. It is parsed case-insensitively, so
        // "round" and "Round" both match.
        var cornerStyleStr = p["corner_style"]?.ToString() ?? "Sharp";
        if (!Enum.TryParse<CurveOffsetCornerStyle>(cornerStyleStr, true, out var cornerStyle))
            throw new ArgumentException($"Invalid corner_style: '{cornerStyleStr}'. Use None, Sharp, Round, Smooth, or Chamfer.");
        // One offset can yield several curves, and each one becomes its own document object.
        var offsets = curve.CurveGeometry.Offset(plane, distance, Doc.ModelAbsoluteTolerance, cornerStyle);
        if (offsets is null || offsets.Length == 0)
            throw new InvalidOperationException("Offset produced no result.");
        var ids = offsets.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids };
    }

    private static object TrimCurve(JObject p)
    {
        var objId = GetGuid(p, "id");
        var obj = FindObjectOrThrow<CurveObject>(objId);
        var curve = obj.CurveGeometry;
        double t0 = Require(p, "t0").Value<double>();
        double t1 = Require(p, "t1").Value<double>();
        var domain = curve.Domain;
        // t0 and t1 are normalized: 0 is the start of the domain and 1 is the end. For a domain of
        // [2,6], t0=0.25 maps to 3 and t1=0.75 maps to 5.
        double lo = domain.ParameterAt(t0);
        double hi = domain.ParameterAt(t1);
        var trimmed = curve.Trim(lo, hi);
        if (trimmed is null)
            throw new InvalidOperationException("Trim failed — the parameter range may be invalid.");
        // The delete comes after the trim check, so a failed trim leaves the original curve
        // untouched. The trimmed curve is added with a new ID.
        Doc.Objects.Delete(objId, quiet: true);
        var id = Doc.Objects.AddCurve(trimmed);
        Doc.Views.Redraw();
        return new { id = id.ToString() };
    }

    private static object SplitCurveAtParameter(JObject p)
    {
        var objId = GetGuid(p, "id");
        var obj = FindObjectOrThrow<CurveObject>(objId);
        var curve = obj.CurveGeometry;
        double t = Require(p, "t").Value<double>();
        var domain = curve.Domain;
        // t is normalized in the same way as in TrimCurve, so 0.5 splits at the middle of the
        // parameter domain. That is not always the middle of the arc length.
        double at = domain.ParameterAt(t);
        var parts = curve.Split(at);
        if (parts is null || parts.Length == 0)
            throw new InvalidOperationException("Split failed — the parameter may be at an endpoint.");
        Doc.Objects.Delete(objId, quiet: true);
        var ids = parts.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids };
    }

    private static object SplitCurveAtPoint(JObject p)
    {
        var objId = GetGuid(p, "id");
        var obj = FindObjectOrThrow<CurveObject>(objId);
        var curve = obj.CurveGeometry;
        var pt = GetPoint(Require(p, "point"));
        // ClosestPoint returns a raw domain parameter rather than a normalized one, so t goes
        // straight to Split.
        if (!curve.ClosestPoint(pt, out double t))
            throw new InvalidOperationException("Could not find closest point on curve.");
        var parts = curve.Split(t);
        if (parts is null || parts.Length == 0)
            throw new InvalidOperationException("Split failed — the point may be at an endpoint.");
        Doc.Objects.Delete(objId, quiet: true);
        var ids = parts.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids };
    }

    private static object ExtendCurve(JObject p)
    {
        var objId = GetGuid(p, "id");
        var obj = FindObjectOrThrow<CurveObject>(objId);
        var curve = obj.CurveGeometry;
        double length = Require(p, "length").Value<double>();
        // side is optional, defaults to "end" and is matched case-insensitively.
        var sideStr = (p["side"]?.ToString() ?? "end").ToLowerInvariant();
        var extended = curve;
        if (sideStr is "start" or "both")
        {
            // For "both", the start extension runs first, and the end extension is then applied to
            // that already-extended curve.
            extended = extended.Extend(CurveEnd.Start, length, CurveExtensionStyle.Smooth);
            if (extended is null) throw new InvalidOperationException("Extend at start failed.");
        }

        if (sideStr is "end" or "both")
        {
            extended = extended.Extend(CurveEnd.End, length, CurveExtensionStyle.Smooth);
            if (extended is null) throw new InvalidOperationException("Extend at end failed.");
        }

        // The original is deleted only after every requested extension has succeeded.
        Doc.Objects.Delete(objId, quiet: true);
        var id = Doc.Objects.AddCurve(extended);
        Doc.Views.Redraw();
        return new { id = id.ToString() };
    }

    private static object FilletCurves(JObject p)
    {
        var idA = GetGuid(p, "id_a");
        var idB = GetGuid(p, "id_b");
        double radius = Require(p, "radius").Value<double>();
        var curveA = FindObjectOrThrow<CurveObject>(idA).CurveGeometry;
        var curveB = FindObjectOrThrow<CurveObject>(idB).CurveGeometry;
        bool join = p["join"]?.Value<bool>() ?? true;
        bool trim = p["trim"]?.Value<bool>() ?? true;
        // The points at half the arc length of each curve tell CreateFilletCurves which parts of
        // the two curves to keep near the fillet.
        Point3d pointA = curveA.PointAtNormalizedLength(0.5);
        Point3d pointB = curveB.PointAtNormalizedLength(0.5);
        var fillets = Curve.CreateFilletCurves(
            curveA, pointA, curveB, pointB,
            radius, join, trim, true,
            Doc.ModelAbsoluteTolerance, Doc.ModelAngleToleranceRadians);
        if (fillets is null || fillets.Length == 0)
            throw new InvalidOperationException("Fillet curves failed.");
        var ids = fillets.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
        // With both trim and join false, the originals stay and only the fillet result is added.
        if (trim || join)
        {
            Doc.Objects.Delete(idA, quiet: true);
            Doc.Objects.Delete(idB, quiet: true);
        }
        Doc.Views.Redraw();
        return new { ids };
    }

    private static object ProjectCurveToBrep(JObject p)
    {
        var curveId = GetGuid(p, "curve_id");
        var brepId = GetGuid(p, "brep_id");
        var curve = FindObjectOrThrow<CurveObject>(curveId).CurveGeometry;
        var brep = FindObjectOrThrow<BrepObject>(brepId).BrepGeometry;
        // The projection direction is fixed to the world Z axis, so the curve is projected
        // straight down or up onto the brep.
        var direction = Vector3d.ZAxis;
        var projected = Curve.ProjectToBrep(curve, new[] { brep }, direction, Doc.ModelAbsoluteTolerance);
        if (projected is null || projected.Length == 0)
            throw new InvalidOperationException("Projection produced no result.");
        var ids = projected.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids };
    }

    private static object ProjectCurveToPlane(JObject p)
    {
        var curveId = GetGuid(p, "curve_id");
        var origin = GetPoint(Require(p, "plane_origin"));
        var normal = GetVector(Require(p, "plane_normal"));
        var curve = FindObjectOrThrow<CurveObject>(curveId).CurveGeometry;
        // The plane comes from an origin and a normal; the resulting curve is added alongside the
        // source curve.
        var plane = new Plane(origin, normal);
        var projected = Curve.ProjectToPlane(curve, plane);
        if (projected is null)
            throw new InvalidOperationException("Projection to plane failed.");
        var id = Doc.Objects.AddCurve(projected);
        Doc.Views.Redraw();
        return new { id = id.ToString() };
    }

    private static object RebuildCurve(JObject p)
    {
        var id = GetGuid(p, "id");
        var obj = FindObjectOrThrow<CurveObject>(id);
        // The curve is converted to NURBS first so that Rebuild can set the control point count
        // and degree for any curve type.
        var nurbs = obj.CurveGeometry.ToNurbsCurve();
        int pointCount = Require(p, "point_count").Value<int>();
        int degree = Require(p, "degree").Value<int>();
        // The third argument keeps the end tangents of the original curve.
        var rebuilt = nurbs.Rebuild(pointCount, degree, true);
        if (rebuilt is null)
            throw new InvalidOperationException("Rebuild failed.");
        Doc.Objects.Delete(id, quiet: true);
        var newId = Doc.Objects.AddCurve(rebuilt);
        Doc.Views.Redraw();
        return new { id = newId.ToString() };
    }

    private static object OffsetCurveOnSurface(JObject p)
    {
        var curveId = GetGuid(p, "curve_id");
        var faceId = GetGuid(p, "face_id");
        double distance = Require(p, "distance").Value<double>();
        var curve = FindObjectOrThrow<CurveObject>(curveId).CurveGeometry;
        var brep = FindObjectOrThrow<BrepObject>(faceId).BrepGeometry;
        // Only the first face of the brep is used, so a multi-face brep is treated as its face 0.
        var face = brep.Faces[0];
        var offset = curve.OffsetOnSurface(face, distance, Doc.ModelAbsoluteTolerance);
        if (offset is null || offset.Length == 0)
            throw new InvalidOperationException("Offset on surface produced no result.");
        var ids = offset.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids };
    }
}
