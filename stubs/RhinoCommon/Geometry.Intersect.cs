// Stand-in for RhinoCommon (Rhino.Geometry.Intersect): intersections of the polylines and quads the stand-in
// geometry is made of. Only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public bool IsOverlap { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }
        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        private static bool SegmentSegment(Point3d a0, Point3d a1, Point3d b0, Point3d b1, double tol, out double s, out double t)
        {
            var u = a1 - a0; var v = b1 - b0; var w = a0 - b0;
            double a = u * u, b = u * v, c = v * v, d = u * w, e = v * w, den = a * c - b * b;
            s = den < 1e-14 ? 0 : RhinoMath.Clamp((b * e - c * d) / den, 0, 1);
            t = c < 1e-14 ? 0 : RhinoMath.Clamp((b * s + e) / c, 0, 1);
            s = a < 1e-14 ? 0 : RhinoMath.Clamp((b * t - d) / a, 0, 1);
            return (a0 + u * s).DistanceTo(b0 + v * t) <= Math.Max(tol, 1e-9);
        }

        /// <summary>
        /// Every pair of polyline segments is tested and overlapTolerance is not used. No event is
        /// ever marked as an overlap, while RhinoCommon reports overlapping stretches as overlap
        /// events.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            var pa = curveA.Vertices; var pb = curveB.Vertices;
            for (int i = 0; i < pa.Count - 1; i++)
                for (int j = 0; j < pb.Count - 1; j++)
                {
                    if (!SegmentSegment(pa[i], pa[i + 1], pb[j], pb[j + 1], tolerance, out var s, out var t)) continue;
                    var p = pa[i] + (pa[i + 1] - pa[i]) * s;
                    if (events.Any(ev => ev.PointA.DistanceTo(p) <= Math.Max(tolerance, 1e-9))) continue;
                    events.Add(new IntersectionEvent
                    {
                        PointA = p,
                        ParameterA = curveA.Domain.ParameterAt((i + s) / (pa.Count - 1)),
                        ParameterB = curveB.Domain.ParameterAt((j + t) / (pb.Count - 1)),
                    });
                }
            return new CurveIntersections(events);
        }

        /// <summary>Where the curve's segments cross the brep's quad faces (each face split into two triangles).</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            // overlapCurves always comes back empty and the method always returns true.
            // RhinoCommon returns the curve's stretches that lie on the brep as overlaps.
            overlapCurves = new Curve[0];
            var hits = new List<Point3d>();
            var pts = curve.Vertices;
            foreach (var f in brep.Faces)
            {
                foreach (var tri in new[] { new[] { f.A, f.B, f.C }, new[] { f.A, f.C, f.D } })
                {
                    var n = Vector3d.CrossProduct(tri[1] - tri[0], tri[2] - tri[0]);
                    if (n.IsTiny(1e-14)) continue;
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        var d = pts[i + 1] - pts[i];
                        double den = n * d;
                        if (Math.Abs(den) < 1e-14) continue;
                        double s = n * (tri[0] - pts[i]) / den;
                        if (s < 0 || s > 1) continue;
                        var p = pts[i] + d * s;
                        var c0 = Vector3d.CrossProduct(tri[1] - tri[0], p - tri[0]) * n;
                        var c1 = Vector3d.CrossProduct(tri[2] - tri[1], p - tri[1]) * n;
                        var c2 = Vector3d.CrossProduct(tri[0] - tri[2], p - tri[2]) * n;
                        if (c0 < 0 || c1 < 0 || c2 < 0) continue;
                        if (!hits.Any(h => h.DistanceTo(p) <= Math.Max(tolerance, 1e-9))) hits.Add(p);
                    }
                }
            }
            intersectionPoints = hits.ToArray();
            return true;
        }
    }
}
