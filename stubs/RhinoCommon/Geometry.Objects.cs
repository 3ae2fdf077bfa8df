// Stand-in for RhinoCommon (Rhino.Geometry objects): curves are polylines, surfaces are bilinear quads, breps are
// sets of quad faces, meshes are vertex/face lists. Kernel operations (booleans, fillets, lofts, sweeps, offsets,
// meshing) return plain results made from their inputs. Only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        private UserStrings _userStrings = new UserStrings();
        public abstract ObjectType ObjectType { get; }
        public virtual bool IsValid => true;
        protected abstract IEnumerable<Point3d> BoxPoints();
        protected abstract void ApplyTransform(Transform xf);
        public virtual BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());
        public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(BoxPoints().Select(p => xform * p));
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var bb = BoundingBox.Empty;
            foreach (var p in BoxPoints()) { plane.RemapToPlaneSpace(p, out var m); bb.Union(m); }
            return bb;
        }
        public bool Transform(Transform xform) { ApplyTransform(xform); return true; }
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Rotate(double angleRadians, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angleRadians, axis, center));
        public bool Scale(double factor) => Transform(Geometry.Transform.Scale(Point3d.Origin, factor));
        public GeometryBase Duplicate() { var c = (GeometryBase)MemberwiseClone(); c._userStrings = _userStrings.Clone(); c.CopyInternals(); return c; }
        protected virtual void CopyInternals() { }
        public bool SetUserString(string key, string value) => _userStrings.Set(key, value);
        public string GetUserString(string key) => _userStrings.Get(key);
        public System.Collections.Specialized.NameValueCollection GetUserStrings() => _userStrings.ToCollection();
        /// <summary>
        /// Does nothing: this stub's objects hold no native memory for Dispose to free, unlike
        /// RhinoCommon geometry.
        /// </summary>
        public void Dispose() { }
        internal static double Tol => 1e-9;
    }

    /// <summary>The key/value user text kept on geometry and on object attributes.</summary>
    internal sealed class UserStrings
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        internal bool Set(string key, string value)
        {
            if (value == null) _values.Remove(key); else _values[key] = value;
            return true;
        }
        internal string Get(string key) => _values.TryGetValue(key, out var v) ? v : null;
        internal System.Collections.Specialized.NameValueCollection ToCollection()
        {
            var c = new System.Collections.Specialized.NameValueCollection();
            foreach (var kv in _values) c.Add(kv.Key, kv.Value);
            return c;
        }
        internal UserStrings Clone()
        {
            var copy = new UserStrings();
            foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
            return copy;
        }
    }

    // ---------------------------------------------------------------- points

    public class Point : GeometryBase
    {
        public Point3d Location { get; set; }
        public Point(Point3d location) { Location = location; }
        public override ObjectType ObjectType => ObjectType.Point;
        protected override IEnumerable<Point3d> BoxPoints() { yield return Location; }
        protected override void ApplyTransform(Transform xf) { Location = xf * Location; }
    }

    // ---------------------------------------------------------------- curves

    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    [Flags] public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }

    /// <summary>A curve held as a polyline of points over a parameter domain.</summary>
    public abstract class Curve : GeometryBase
    {
        protected List<Point3d> Pts = new List<Point3d>();
        public override ObjectType ObjectType => ObjectType.Curve;
        public Interval Domain { get; set; } = new Interval(0, 1);
        protected override IEnumerable<Point3d> BoxPoints() => Pts;
        protected override void ApplyTransform(Transform xf) { for (int i = 0; i < Pts.Count; i++) Pts[i] = xf * Pts[i]; }
        protected override void CopyInternals() { Pts = new List<Point3d>(Pts); }
        internal IReadOnlyList<Point3d> Vertices => Pts;
        public override bool IsValid => Pts.Count >= 2;
        public virtual int Degree => 1;
        public bool IsClosed => Pts.Count > 2 && Pts[0].DistanceTo(Pts[Pts.Count - 1]) <= 1e-8;
        public Point3d PointAtStart => Pts.Count > 0 ? Pts[0] : Point3d.Unset;
        public Point3d PointAtEnd => Pts.Count > 0 ? Pts[Pts.Count - 1] : Point3d.Unset;

        private double SegmentPosition(double t)
        {
            double n = Domain.NormalizedParameterAt(t);
            return RhinoMath.Clamp(n, 0, 1) * (Pts.Count - 1);
        }
        public Point3d PointAt(double t)
        {
            if (Pts.Count == 0) return Point3d.Unset;
            if (Pts.Count == 1) return Pts[0];
            double s = SegmentPosition(t);
            int i = Math.Min((int)Math.Floor(s), Pts.Count - 2);
            double f = s - i;
            return Pts[i] + (Pts[i + 1] - Pts[i]) * f;
        }
        public Vector3d TangentAt(double t)
        {
            if (Pts.Count < 2) return Vector3d.Unset;
            double s = SegmentPosition(t);
            int i = Math.Min((int)Math.Floor(s), Pts.Count - 2);
            var v = Pts[i + 1] - Pts[i]; v.Unitize(); return v;
        }
        public double GetLength() { double l = 0; for (int i = 1; i < Pts.Count; i++) l += Pts[i - 1].DistanceTo(Pts[i]); return l; }
        /// <summary>
        /// The subdomain gets the whole length scaled by its share of the domain, while RhinoCommon
        /// measures along the curve. For segments of length 1 and 3 over domain 0..2, the subdomain
        /// 0..1 gives 4 × 0.5 = 2, not 1.
        /// </summary>
        public double GetLength(Interval subdomain) => GetLength() * Math.Abs(Domain.NormalizedParameterAt(subdomain.T1) - Domain.NormalizedParameterAt(subdomain.T0));

        private double ParamAtLength(double length)
        {
            double total = GetLength();
            if (total <= 0) return Domain.T0;
            double acc = 0;
            for (int i = 1; i < Pts.Count; i++)
            {
                double seg = Pts[i - 1].DistanceTo(Pts[i]);
                if (acc + seg >= length)
                {
                    double f = seg == 0 ? 0 : (length - acc) / seg;
                    return Domain.ParameterAt((i - 1 + f) / (Pts.Count - 1));
                }
                acc += seg;
            }
            return Domain.T1;
        }
        public Point3d PointAtNormalizedLength(double length) => PointAt(ParamAtLength(length * GetLength()));

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = Domain.T0;
            if (Pts.Count == 0) return false;
            if (Pts.Count == 1) return true;
            double best = double.MaxValue;
            for (int i = 0; i < Pts.Count - 1; i++)
            {
                var ln = new Line(Pts[i], Pts[i + 1]);
                double f = RhinoMath.Clamp(ln.ClosestParameter(testPoint), 0, 1);
                double d = ln.PointAt(f).DistanceTo(testPoint);
                if (d < best) { best = d; t = Domain.ParameterAt((i + f) / (Pts.Count - 1)); }
            }
            return true;
        }
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            if (!ClosestPoint(testPoint, out t)) return false;
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }
        // Nearest points of two polylines: the nearest pair over all segment pairs.
        public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            pointOnThisCurve = pointOnOtherCurve = Point3d.Unset;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < Pts.Count; i++)
                for (int j = 0; j + 1 < otherCurve.Pts.Count; j++)
                {
                    SegmentClosest(new Line(Pts[i], Pts[i + 1]), new Line(otherCurve.Pts[j], otherCurve.Pts[j + 1]), out var a, out var b);
                    if (a.DistanceTo(b) < best) { best = a.DistanceTo(b); pointOnThisCurve = a; pointOnOtherCurve = b; }
                }
            return best < double.MaxValue;
        }
        // Curves are measured exactly; other geometry against points sampled along this curve.
        public bool ClosestPoints(IEnumerable<GeometryBase> geometry, out Point3d pointOnCurve, out Point3d pointOnObject, out int whichGeometry)
        {
            // Only curves and breps are measured; any other geometry in the list is skipped.
            // RhinoCommon also measures points, surfaces and meshes.
            pointOnCurve = pointOnObject = Point3d.Unset; whichGeometry = -1;
            double best = double.MaxValue; int k = -1;
            foreach (var g in geometry)
            {
                k++;
                Point3d a = Point3d.Unset, b = Point3d.Unset;
                if (g is Curve c) ClosestPoints(c, out a, out b);
                else if (g is Brep brep)
                {
                    double bd = double.MaxValue;
                    foreach (var p in SamplePoints(64)) { var q = brep.ClosestPoint(p); if (q.DistanceTo(p) < bd) { bd = q.DistanceTo(p); a = p; b = q; } }
                }
                if (a.IsValid && b.IsValid && a.DistanceTo(b) < best) { best = a.DistanceTo(b); pointOnCurve = a; pointOnObject = b; whichGeometry = k; }
            }
            return whichGeometry >= 0;
        }
        private IEnumerable<Point3d> SamplePoints(int perSegment)
        {
            for (int i = 0; i + 1 < Pts.Count; i++)
                for (int s = 0; s <= perSegment; s++) yield return Pts[i] + (Pts[i + 1] - Pts[i]) * ((double)s / perSegment);
        }
        private static void SegmentClosest(Line p, Line q, out Point3d onP, out Point3d onQ)
        {
            Vector3d d1 = p.Direction, d2 = q.Direction, r = p.From - q.From;
            double a = d1 * d1, e = d2 * d2, f = d2 * r, s = 0, t = 0;
            if (a <= 1e-12 && e > 1e-12) t = RhinoMath.Clamp(f / e, 0, 1);
            else if (a > 1e-12)
            {
                double c = d1 * r;
                if (e <= 1e-12) s = RhinoMath.Clamp(-c / a, 0, 1);
                else
                {
                    double b = d1 * d2, denom = a * e - b * b;
                    s = denom > 1e-12 ? RhinoMath.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = RhinoMath.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = RhinoMath.Clamp((b - c) / a, 0, 1); }
                }
            }
            onP = p.PointAt(s); onQ = q.PointAt(t);
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByCount(segmentCount, includeEnds);
            points = t?.Select(PointAt).ToArray();
            return t;
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByLength(segmentLength, includeEnds);
            points = t?.Select(PointAt).ToArray();
            return t;
        }
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            var r = new List<double>();
            for (int i = 0; i <= segmentCount; i++)
            {
                if (!includeEnds && (i == 0 || i == segmentCount)) continue;
                r.Add(ParamAtLength(GetLength() * i / segmentCount));
            }
            return r.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double total = GetLength();
            if (segmentLength <= 0 || segmentLength > total) return null;
            var r = new List<double>();
            for (double s = includeEnds ? 0 : segmentLength; s <= total + 1e-9; s += segmentLength) r.Add(ParamAtLength(Math.Min(s, total)));
            return r.ToArray();
        }

        public bool IsPlanar() => IsPlanar(1e-9);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-9);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.WorldXY;
            if (Pts.Count == 0) return false;
            var o = Pts[0];
            Vector3d n = Vector3d.Zero;
            for (int i = 1; i < Pts.Count - 1 && n.IsTiny(1e-12); i++)
                for (int j = i + 1; j < Pts.Count && n.IsTiny(1e-12); j++)
                    n = Vector3d.CrossProduct(Pts[i] - o, Pts[j] - o);
            if (n.IsTiny(1e-12))
            {
                var d = Pts.Count > 1 ? Pts[Pts.Count - 1] - o : Vector3d.XAxis;
                n = Math.Abs(d.Z) < 0.9 * d.Length || d.IsTiny(1e-12) ? Vector3d.ZAxis : Vector3d.XAxis;
                if (!d.IsTiny(1e-12)) n = Vector3d.CrossProduct(d, Vector3d.CrossProduct(n, d));
            }
            plane = new Plane(o, n);
            var pl = plane;
            return Pts.All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tolerance, 1e-9));
        }
        public bool IsLinear(double tolerance)
        {
            if (Pts.Count < 2) return false;
            var ln = new Line(PointAtStart, PointAtEnd);
            return Pts.All(p => ln.DistanceTo(p, false) <= Math.Max(tolerance, 1e-9));
        }
        /// <summary>
        /// The tolerance is ignored and only an ArcCurve is recognised. RhinoCommon also finds arcs
        /// and circles in other curve types within tolerance.
        /// </summary>
        public bool TryGetArc(out Arc arc) { if (this is ArcCurve a) { arc = a.Arc; return true; } arc = default; return false; }
        public bool TryGetArc(out Arc arc, double tolerance) => TryGetArc(out arc);
        public bool TryGetCircle(out Circle circle) { if (this is ArcCurve a && a.IsCompleteCircle) { circle = new Circle(a.Arc.Plane, a.Arc.Radius); return true; } circle = default; return false; }
        public bool TryGetCircle(out Circle circle, double tolerance) => TryGetCircle(out circle);

        public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, 1e-9);
        public PointContainment Contains(Point3d testPoint, Plane plane) => Contains(testPoint, plane, 1e-9);
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            plane.ClosestParameter(testPoint, out var px, out var py);
            var poly = Pts.Select(p => { plane.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }).ToList();
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                var onSeg = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)).DistanceTo(new Point3d(px, py, 0), true);
                if (onSeg <= Math.Max(tolerance, 1e-9)) return PointContainment.Coincident;
                if ((a.Y > py) != (b.Y > py) && px < (b.X - a.X) * (py - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        public bool Reverse() { Pts.Reverse(); return true; }
        public virtual Curve DuplicateCurve() => (Curve)Duplicate();
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromPoints(Pts, Math.Max(1, Degree));
        /// <summary>
        /// The tolerances and lengths are ignored; the result has exactly this curve's vertices.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Pts);

        internal List<Point3d> PointsBetween(double t0, double t1)
        {
            var r = new List<Point3d> { PointAt(t0) };
            double s0 = SegmentPosition(t0), s1 = SegmentPosition(t1);
            for (int i = (int)Math.Floor(s0) + 1; i < s1 && i < Pts.Count; i++) r.Add(Pts[i]);
            r.Add(PointAt(t1));
            return r;
        }
        /// <summary>
        /// When t1 &lt;= t0 this gives null. For a closed curve, RhinoCommon instead returns the
        /// piece that runs across the seam.
        /// </summary>
        public Curve Trim(double t0, double t1) => t1 <= t0 ? null : new PolylineCurve(PointsBetween(t0, t1)) { Domain = new Interval(t0, t1) };
        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);
        public Curve Trim(CurveEnd side, double length)
        {
            if (length >= GetLength()) return null;
            return side == CurveEnd.Start ? Trim(ParamAtLength(length), Domain.T1)
                : side == CurveEnd.End ? Trim(Domain.T0, ParamAtLength(GetLength() - length))
                : Trim(ParamAtLength(length), ParamAtLength(GetLength() - length));
        }
        public Curve[] Split(double t)
        {
            if (t <= Domain.T0 || t >= Domain.T1) return null;
            return new[] { Trim(Domain.T0, t), Trim(t, Domain.T1) };
        }
        public Curve[] Split(IEnumerable<double> t)
        {
            var ps = t.Where(x => x > Domain.T0 && x < Domain.T1).OrderBy(x => x).Distinct().ToList();
            if (ps.Count == 0) return null;
            ps.Insert(0, Domain.T0); ps.Add(Domain.T1);
            return Enumerable.Range(0, ps.Count - 1).Select(i => Trim(ps[i], ps[i + 1])).ToArray();
        }
        public Curve[] Split(Brep cutter, double tolerance, double angleToleranceRadians)
        {
            var hits = Intersect.Intersection.CurveBrep(this, cutter, tolerance, out _, out var pts) ? pts : new Point3d[0];
            return Split(hits.Select(p => { ClosestPoint(p, out var tt); return tt; }));
        }
        /// <summary>
        /// The style is ignored: each end grows straight along its last segment by length, as with
        /// the Line style.
        /// </summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (Pts.Count < 2) return null;
            var r = new List<Point3d>(Pts);
            if (side == CurveEnd.Start || side == CurveEnd.Both) { var d = r[0] - r[1]; d.Unitize(); r[0] = r[0] + d * length; }
            if (side == CurveEnd.End || side == CurveEnd.Both) { int n = r.Count - 1; var d = r[n] - r[n - 1]; d.Unitize(); r[n] = r[n] + d * length; }
            return new PolylineCurve(r);
        }
        /// <summary>
        /// t0 and t1 are ignored, so extending both ends by zero just copies the points.
        /// RhinoCommon extends the curve to cover the given domain.
        /// </summary>
        public Curve Extend(double t0, double t1) => Extend(CurveEnd.Both, 0, CurveExtensionStyle.Line);
        public Curve Rebuild(int pointCount, int degree, bool preserveTangents)
        {
            if (pointCount < 2) return null;
            var r = new List<Point3d>();
            for (int i = 0; i < pointCount; i++) r.Add(PointAtNormalizedLength(i / (double)(pointCount - 1)));
            return NurbsCurve.FromPoints(r, degree);
        }
        /// <summary>Drops vertices within the tolerance of the simplified polyline (Douglas-Peucker).</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            // The options and angle tolerance are ignored. Only vertices are dropped, and no lines
            // or arcs are rebuilt or merged.
            if (Pts.Count < 3) return null;
            var keep = new bool[Pts.Count];
            keep[0] = keep[Pts.Count - 1] = true;
            void Keep(int a, int b)
            {
                int far = -1; double farthest = distanceTolerance;
                for (int i = a + 1; i < b; i++)
                {
                    double d = new Line(Pts[a], Pts[b]).DistanceTo(Pts[i], true);
                    if (d > farthest) { farthest = d; far = i; }
                }
                if (far < 0) return;
                keep[far] = true; Keep(a, far); Keep(far, b);
            }
            Keep(0, Pts.Count - 1);
            var r = Pts.Where((p, i) => keep[i]).ToList();
            return r.Count < Pts.Count ? new PolylineCurve(r) : null;
        }

        /// <summary>
        /// Corner style and tolerance are ignored, and every vertex moves along the bisector of its
        /// two segment offsets by distance / cos of half the turn. A right-angle corner offset by 1
        /// moves about 1.414 and stays sharp. The result is always one curve, with no
        /// self-intersections removed as RhinoCommon does.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (Pts.Count < 2) return null;
            var n = plane.Normal;
            var r = new List<Point3d>();
            for (int i = 0; i < Pts.Count; i++)
            {
                var dPrev = i > 0 ? Pts[i] - Pts[i - 1] : Pts[1] - Pts[0];
                var dNext = i < Pts.Count - 1 ? Pts[i + 1] - Pts[i] : dPrev;
                if (IsClosed && (i == 0 || i == Pts.Count - 1)) { dPrev = Pts[Pts.Count - 1] - Pts[Pts.Count - 2]; dNext = Pts[1] - Pts[0]; }
                dPrev.Unitize(); dNext.Unitize();
                var o1 = Vector3d.CrossProduct(dPrev, n); var o2 = Vector3d.CrossProduct(dNext, n);
                var o = o1 + o2; o.Unitize();
                double c = o * o1; if (Math.Abs(c) < 1e-6) c = 1;
                r.Add(Pts[i] + o * (distance / c));
            }
            return new Curve[] { new PolylineCurve(r) };
        }
        public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            TryGetPlane(out var pl);
            var side = Offset(new Plane(PointAtStart, normal), distance, tolerance, cornerStyle);
            var other = Offset(new Plane(PointAtStart, normal), -distance, tolerance, cornerStyle);
            if (side == null || other == null) return side;
            side[0].ClosestPoint(directionPoint, out var a); other[0].ClosestPoint(directionPoint, out var b);
            return side[0].PointAt(a).DistanceTo(directionPoint) <= other[0].PointAt(b).DistanceTo(directionPoint) ? side : other;
        }
        public Curve[] OffsetOnSurface(Surface surface, double distance, double fittingTolerance)
        {
            // The curve is offset flat, in the plane through its start point normal to the
            // surface's normal at the middle of its domain. It does not follow the surface.
            var n = surface.NormalAt(surface.Domain(0).Mid, surface.Domain(1).Mid);
            return Offset(new Plane(PointAtStart, n), distance, fittingTolerance, CurveOffsetCornerStyle.Sharp);
        }
        public Curve[] OffsetOnSurface(BrepFace face, double distance, double fittingTolerance) => OffsetOnSurface((Surface)face, distance, fittingTolerance);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 1e-6);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
        /// <summary>
        /// Chains greedily from the first remaining curve, adding any curve whose end lies within
        /// the tolerance of either chain end. The result is always PolylineCurves, where
        /// RhinoCommon keeps joined pieces of other types in a PolyCurve.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var pool = inputCurves.Where(c => c != null).Select(c => new List<Point3d>(c.Pts)).ToList();
            var result = new List<Curve>();
            double tol = Math.Max(joinTolerance, 1e-9);
            while (pool.Count > 0)
            {
                var chain = pool[0]; pool.RemoveAt(0);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var c = pool[i];
                        if (chain[chain.Count - 1].DistanceTo(c[0]) <= tol) { chain.AddRange(c.Skip(1)); }
                        else if (!preserveDirection && chain[chain.Count - 1].DistanceTo(c[c.Count - 1]) <= tol) { c.Reverse(); chain.AddRange(c.Skip(1)); }
                        else if (chain[0].DistanceTo(c[c.Count - 1]) <= tol) { chain.InsertRange(0, c.Take(c.Count - 1)); }
                        else if (!preserveDirection && chain[0].DistanceTo(c[0]) <= tol) { c.Reverse(); chain.InsertRange(0, c.Take(c.Count - 1)); }
                        else continue;
                        pool.RemoveAt(i); grew = true; break;
                    }
                }
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }
        /// <summary>
        /// Both factory methods give the same polyline through the points. In RhinoCommon, a
        /// control point curve of degree above 1 passes only near its interior points.
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.FromPoints(points, degree);
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.FromPoints(points, degree);
        /// <summary>
        /// No arc is made: radius, the pick points, trim and arcExtension are ignored, and a
        /// straight line joins curve0's end to curve1's start.
        /// </summary>
        public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1, double radius, bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance)
        {
            var pieces = new List<Curve> { curve0.DuplicateCurve(), new LineCurve(curve0.PointAtEnd, curve1.PointAtStart), curve1.DuplicateCurve() };
            return join ? JoinCurves(pieces, Math.Max(tolerance, 1e-6)) : pieces.ToArray();
        }
        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance) => ProjectToBrep(new[] { curve }, breps, direction, tolerance);
        public static Curve[] ProjectToBrep(IEnumerable<Curve> curves, IEnumerable<Brep> breps, Vector3d direction, double tolerance)
        {
            var result = new List<Curve>();
            foreach (var b in breps)
            {
                var bb = b.GetBoundingBox(true);
                var d = direction; d.Unitize();
                // Onto the brep's box face that faces the projection.
                var top = d * Vector3d.ZAxis < 0 ? bb.Max.Z : bb.Min.Z;
                // Every curve is flattened onto a horizontal plane at that height, whatever the
                // direction. All its points get the box's top or bottom Z instead of landing on
                // the brep's faces.
                var plane = new Plane(new Point3d(0, 0, top), Vector3d.ZAxis);
                foreach (var c in curves) { var p = ProjectToPlane(c, plane); if (p != null) result.Add(p); }
            }
            return result.ToArray();
        }
        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            var c = curve.DuplicateCurve();
            for (int i = 0; i < c.Pts.Count; i++) c.Pts[i] = plane.ClosestPoint(c.Pts[i]);
            return c;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) : this(line.From, line.To) { }
        public LineCurve(Point3d from, Point3d to) { Pts.Add(from); Pts.Add(to); Domain = new Interval(0, from.DistanceTo(to)); }
        public Line Line => new Line(PointAtStart, PointAtEnd);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points) { Pts.AddRange(points); Domain = new Interval(0, Math.Max(1, Pts.Count - 1)); }
        public int PointCount => Pts.Count;
        public static PolylineCurve CreateControlPointCurve(IEnumerable<Point3d> points) => new PolylineCurve(points);
    }

    public class ArcCurve : Curve
    {
        private Arc _arc;
        public ArcCurve(Arc arc) { _arc = arc; Sample(); }
        public ArcCurve(Circle circle) : this(new Arc(circle, new Interval(0, 2 * Math.PI))) { }
                private void Sample()
        {
            Pts.Clear();
            // Length, closest points and intersections come from these 64 chords. A full unit
            // circle therefore measures about 6.2807 rather than 2π (6.2832).
            int n = 64;
            for (int i = 0; i <= n; i++) Pts.Add(_arc.PointAt(_arc.AngleDomain.ParameterAt(i / (double)n)));
            if (IsCompleteCircle) Pts[n] = Pts[0];
            Domain = _arc.AngleDomain;
        }
        public Arc Arc => _arc;
        public double Radius => _arc.Radius;
        public bool IsCompleteCircle => Math.Abs(Math.Abs(_arc.Angle) - 2 * Math.PI) < 1e-9;
        public override int Degree => 2;
        protected override void ApplyTransform(Transform xf) { _arc.Transform(xf); base.ApplyTransform(xf); }
    }

    /// <summary>
    /// Control points are held as polyline vertices and evaluated as straight segments whatever the
    /// degree, so the curve passes through every control point. In RhinoCommon, a curve of degree 2
    /// or more touches only its end control points.
    /// </summary>
    public class NurbsCurve : Curve
    {
        private int _degree = 1;
        public NurbsCurve(int degree, int pointCount) { _degree = degree; for (int i = 0; i < pointCount; i++) Pts.Add(Point3d.Origin); }
        internal NurbsCurve() { }
        public override int Degree => _degree;
        public int Order => _degree + 1;
        public NurbsCurvePointList Points => new NurbsCurvePointList(Pts);
        internal static NurbsCurve FromPoints(IEnumerable<Point3d> points, int degree)
        {
            var c = new NurbsCurve { _degree = Math.Max(1, degree) };
            c.Pts.AddRange(points);
            c.Domain = new Interval(0, 1);
            return c;
        }
        internal static NurbsCurve FromCircle(Circle c) { var a = new ArcCurve(c); return FromSampled(a, 3); }
        internal static NurbsCurve FromArc(Arc arc) { var a = new ArcCurve(arc); return FromSampled(a, 2); }
        private static NurbsCurve FromSampled(Curve c, int degree) { var n = FromPoints(c.Vertices, 1); n._degree = degree; return n; }
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var pts = points.ToList();
            if (periodic && pts.Count > 0) pts.Add(pts[0]);
            return FromPoints(pts, degree);
        }
    }

    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        private readonly List<Point3d> _pts;
        internal NurbsCurvePointList(List<Point3d> pts) { _pts = pts; }
        public int Count => _pts.Count;
        public ControlPoint this[int index] { get => new ControlPoint(_pts[index]); set => _pts[index] = value.Location; }
        public bool SetPoint(int index, Point3d point) { _pts[index] = point; return true; }
        /// <summary>
        /// The weight is ignored, and every control point read back has weight 1.
        /// </summary>
        public bool SetPoint(int index, Point3d point, double weight) { _pts[index] = point; return true; }
        public IEnumerator<ControlPoint> GetEnumerator() => _pts.Select(p => new ControlPoint(p)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }


    public struct ControlPoint
    {
        public ControlPoint(Point3d location) { Location = location; Weight = 1; }
        public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
        public double X => Location.X;
        public double Y => Location.Y;
        public double Z => Location.Z;
    }

    public class PolyCurve : Curve
    {
        private readonly List<Curve> _segments = new List<Curve>();
        public PolyCurve() { }
        public bool Append(Curve curve)
        {
            _segments.Add(curve.DuplicateCurve());
            if (Pts.Count > 0 && curve.Vertices.Count > 0 && Pts[Pts.Count - 1].DistanceTo(curve.Vertices[0]) < 1e-9) Pts.AddRange(curve.Vertices.Skip(1));
            else Pts.AddRange(curve.Vertices);
            return true;
        }
        public Curve[] Explode() => _segments.Select(s => s.DuplicateCurve()).ToArray();
        protected override void ApplyTransform(Transform xf) { base.ApplyTransform(xf); foreach (var s in _segments) s.Transform(xf); }
    }

    // ---------------------------------------------------------------- surfaces and breps

    /// <summary>A surface held as a bilinear quad: corners a (u0,v0), b (u1,v0), c (u1,v1), d (u0,v1).</summary>
    public class Surface : GeometryBase
    {
        internal Point3d A, B, C, D;
        internal Surface(Point3d a, Point3d b, Point3d c, Point3d d) { A = a; B = b; C = c; D = d; }
        public override ObjectType ObjectType => ObjectType.Surface;
        protected override IEnumerable<Point3d> BoxPoints() { yield return A; yield return B; yield return C; yield return D; }
        protected override void ApplyTransform(Transform xf) { A = xf * A; B = xf * B; C = xf * C; D = xf * D; }
        public Interval Domain(int direction) => new Interval(0, direction == 0 ? Math.Max(A.DistanceTo(B), 1e-9) : Math.Max(A.DistanceTo(D), 1e-9));
        /// <summary>
        /// Always false here, even for a full revolution, which RhinoCommon reports as closed.
        /// </summary>
        public bool IsClosed(int direction) => false;
        public Point3d PointAt(double u, double v)
        {
            double s = Domain(0).NormalizedParameterAt(u), t = Domain(1).NormalizedParameterAt(v);
            var ab = A + (B - A) * s; var dc = D + (C - D) * s;
            return ab + (dc - ab) * t;
        }
        public Vector3d NormalAt(double u, double v)
        {
            double s = Domain(0).NormalizedParameterAt(u), t = Domain(1).NormalizedParameterAt(v);
            var du = (B - A) * (1 - t) + (C - D) * t; var dv = (D - A) * (1 - s) + (C - B) * s;
            var n = Vector3d.CrossProduct(du, dv); n.Unitize(); return n;
        }
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            // Projection onto the quad's plane, mapped into its parameters.
            var pl = new Plane(A, B - A, D - A);
            pl.ClosestParameter(testPoint, out var x, out var y);
            var du = B - A; var dv = D - A;
            double lu = du.Length, lv = dv.Length;
            // Projects onto the two edges from corner A separately and clamps each to 0..1. This
            // gives the nearest point only for a rectangular quad, while RhinoCommon finds the
            // nearest point on any surface.
            double pu = lu > 0 ? (testPoint - A) * du / (lu * lu) : 0, pv = lv > 0 ? (testPoint - A) * dv / (lv * lv) : 0;
            u = Domain(0).ParameterAt(RhinoMath.Clamp(pu, 0, 1)); v = Domain(1).ParameterAt(RhinoMath.Clamp(pv, 0, 1));
            return true;
        }
        public Curve IsoCurve(int direction, double constantParameter)
        {
            if (direction == 0) { var d1 = Domain(1); var d0 = Domain(0); return new LineCurve(PointAt(d0.T0, constantParameter), PointAt(d0.T1, constantParameter)); }
            var dd = Domain(1); return new LineCurve(PointAt(constantParameter, dd.T0), PointAt(constantParameter, dd.T1));
        }
        public bool IsPlanar() => IsPlanar(1e-9);
        public bool IsPlanar(double tolerance) => Math.Abs(new Plane(A, B - A, D - A).DistanceTo(C)) <= Math.Max(tolerance, 1e-9);
        public bool TryGetPlane(out Plane plane) { plane = new Plane(A, B - A, D - A); return IsPlanar(); }
        public bool TryGetPlane(out Plane plane, double tolerance) { plane = new Plane(A, B - A, D - A); return IsPlanar(tolerance); }
        public NurbsSurface ToNurbsSurface() => new NurbsSurface(A, B, C, D);
        public Brep ToBrep() => Brep.FromQuads(new[] { new[] { A, B, C, D } });
        public Surface Offset(double distance, double tolerance)
        {
            // All four corners move together along the normal at the middle of the domain, not
            // each along its own normal.
            var n = NormalAt(Domain(0).Mid, Domain(1).Mid) * distance;
            return new NurbsSurface(A + n, B + n, C + n, D + n);
        }
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            // Only the profile's end points are used. An L-shaped profile (0,0,0)-(1,0,0)-(1,1,0)
            // extrudes as one flat quad from (0,0,0) to (1,1,0), not as two walls.
            var a = profile.PointAtStart; var b = profile.PointAtEnd;
            return new NurbsSurface(a, b, b + direction, a + direction);
        }
        public static Surface CreateExtrusionToPoint(Curve profile, Point3d apexPoint)
        {
            var a = profile.PointAtStart; var b = profile.PointAtEnd;
            return new NurbsSurface(a, b, apexPoint, apexPoint);
        }
        internal double QuadArea => (Vector3d.CrossProduct(B - A, D - A).Length + Vector3d.CrossProduct(B - C, D - C).Length) / 2;
    }

    public class NurbsSurface : Surface
    {
        internal NurbsSurface(Point3d a, Point3d b, Point3d c, Point3d d) : base(a, b, c, d) { }
        public int Degree(int direction) => 1;
        public NurbsSurfacePointList Points => new NurbsSurfacePointList(this);
        internal static NurbsSurface FromBrep(Brep b) { var bb = b.GetBoundingBox(true); var c = bb.GetCorners(); return new NurbsSurface(c[0], c[1], c[2], c[3]); }
        public static NurbsSurface CreateFromCorners(Point3d a, Point3d b, Point3d c, Point3d d) => new NurbsSurface(a, b, c, d);
        /// <summary>A surface over the curves' box.</summary>
        public static NurbsSurface CreateNetworkSurface(IEnumerable<Curve> uCurves, int uContinuityStart, int uContinuityEnd, IEnumerable<Curve> vCurves, int vContinuityStart, int vContinuityEnd, double edgeTolerance, double interiorTolerance, double angleTolerance, out int error)
        {
            // The curves only fix a box: the surface is the flat quad through the box's corners 0,
            // 1, 6 and 7. The continuity and tolerance arguments are ignored.
            error = 0;
            var list = uCurves.Concat(vCurves).ToList();
            var bb = BoundingBox.Empty;
            foreach (var c in list) bb.Union(c.GetBoundingBox(true));
            if (!bb.IsValid) { error = 1; return null; }
            var q = bb.GetCorners();
            return new NurbsSurface(q[0], q[1], q[6], q[7]);
        }
    }

    public class NurbsSurfacePointList
    {
        private readonly NurbsSurface _s;
        internal NurbsSurfacePointList(NurbsSurface s) { _s = s; }
        public int CountU => 2;
        public int CountV => 2;
        public ControlPoint GetControlPoint(int u, int v) => new ControlPoint(u == 0 ? (v == 0 ? _s.A : _s.D) : (v == 0 ? _s.B : _s.C));
    }

    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
            : base(plane.PointAt(xExtents.T0, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T1), plane.PointAt(xExtents.T0, yExtents.T1)) { }
    }

    public class RevSurface : Surface
    {
        private RevSurface(Point3d a, Point3d b, Point3d c, Point3d d) : base(a, b, c, d) { }
        private Brep _solid;
        /// <summary>A torus surface: its brep keeps the torus' volume and area.</summary>
        internal static RevSurface FromTorus(Torus t) { var b = t.ToBrep(); var q = b.GetBoundingBox(true).GetCorners(); return new RevSurface(q[0], q[1], q[6], q[7]) { _solid = b }; }
        public new Brep ToBrep() => _solid?.DuplicateBrep() ?? base.ToBrep();
        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution) => Create(revoluteCurve, axisOfRevolution, 0, 2 * Math.PI);
        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        {
            // The profile swept around the axis, held by its bounding box across the axis.
            var bb = revoluteCurve.GetBoundingBox(true);
            // The start and end angles are ignored, so a partial revolution gives the same quad as
            // a full one.
            double r = 0;
            foreach (var p in revoluteCurve.Vertices) r = Math.Max(r, axisOfRevolution.DistanceTo(p, false));
            var axis = axisOfRevolution.Direction; axis.Unitize();
            var pl = new Plane(axisOfRevolution.From, axis);
            double h0 = double.MaxValue, h1 = double.MinValue;
            foreach (var p in revoluteCurve.Vertices) { double h = (p - axisOfRevolution.From) * axis; h0 = Math.Min(h0, h); h1 = Math.Max(h1, h); }
            return new RevSurface(pl.PointAt(-r, -r, h0), pl.PointAt(r, -r, h0), pl.PointAt(r, r, h1), pl.PointAt(-r, r, h1));
        }
    }

    public class BrepFace : Surface
    {
        internal BrepFace(Brep brep, int index, Point3d[] q) : base(q[0], q[1], q[2], q[3]) { Brep = brep; FaceIndex = index; }
        public Brep Brep { get; }
        public int FaceIndex { get; }
        public int[] AdjacentEdges() => Enumerable.Range(0, Brep.Edges.Count).Where(i => Brep.Edges[i].AdjacentFaces().Contains(FaceIndex)).ToArray();
        public Brep DuplicateFace(bool duplicateMeshes) => Brep.FromQuads(new[] { new[] { A, B, C, D } });
        public Surface DuplicateSurface() => new NurbsSurface(A, B, C, D);
        /// <summary>
        /// Returns an unchanged copy of the whole brep; the curves and tolerance are ignored.
        /// </summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance) => Brep.DuplicateBrep();
    }

    public class BrepEdge : Curve
    {
        private readonly List<int> _faces;
        internal BrepEdge(Brep brep, int index, Point3d a, Point3d b, List<int> faces) { Brep = brep; EdgeIndex = index; Pts.Add(a); Pts.Add(b); _faces = faces; }
        public Brep Brep { get; }
        public int EdgeIndex { get; }
        public int[] AdjacentFaces() => _faces.ToArray();
        public EdgeAdjacency Valence => _faces.Count == 1 ? EdgeAdjacency.Naked : _faces.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;
    }

    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

    public class BrepVertex : Point
    {
        internal BrepVertex(int index, Point3d location) : base(location) { }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> _f;
        internal BrepFaceList(List<BrepFace> f) { _f = f; }
        public int Count => _f.Count;
        public BrepFace this[int index] => _f[index];
        public IEnumerator<BrepFace> GetEnumerator() => _f.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly List<BrepEdge> _e;
        internal BrepEdgeList(List<BrepEdge> e) { _e = e; }
        public int Count => _e.Count;
        public BrepEdge this[int index] => _e[index];
        public IEnumerator<BrepEdge> GetEnumerator() => _e.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        private readonly List<BrepVertex> _v;
        internal BrepVertexList(List<BrepVertex> v) { _v = v; }
        public int Count => _v.Count;
        public BrepVertex this[int index] => _v[index];
        public IEnumerator<BrepVertex> GetEnumerator() => _v.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum BlendType { Fillet = 0, Chamfer = 1, Blend = 2 }
    public enum RailType { DistanceFromEdge = 0, RollingBall = 1, DistanceBetweenRails = 2 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }
    public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }
    public enum SweepBlend { Local = 0, Global = 1 }
    public enum SweepRebuild { None = 0, Rebuild = 1, Refit = 2 }
    public enum SweepFrame { Freeform = 0, Roadlike = 1 }

    /// <summary>A boundary representation held as quad faces; volume and area may carry the exact value of the
    /// primitive it was made from (a sphere keeps the sphere's volume, held as a ratio to its quads' value).</summary>
    public class Brep : GeometryBase
    {
        private List<Point3d[]> _quads = new List<Point3d[]>();
        private double _volumeRatio = 1, _areaRatio = 1;
        private List<BrepFace> _faces;
        private List<BrepEdge> _edges;
        private List<BrepVertex> _vertices;
        public Brep() { }
        public override ObjectType ObjectType => ObjectType.Brep;
        protected override IEnumerable<Point3d> BoxPoints() => _quads.SelectMany(q => q);
        protected override void ApplyTransform(Transform xf)
        {
            _quads = _quads.Select(q => q.Select(p => xf * p).ToArray()).ToList();
            _faces = null; _edges = null; _vertices = null;
        }
        protected override void CopyInternals() { _quads = _quads.Select(q => (Point3d[])q.Clone()).ToList(); _faces = null; _edges = null; _vertices = null; }
        public override bool IsValid => _quads.Count > 0;

        internal static Brep FromQuads(IEnumerable<Point3d[]> quads) { var b = new Brep(); b._quads.AddRange(quads.Select(q => (Point3d[])q.Clone())); return b; }
        internal static Brep CreateFromCorners(Point3d[] c)
        {
            // c: 8 corners, bottom 0-3 counter-clockwise, top 4-7 above them.
            return FromQuads(new[]
            {
                new[] { c[0], c[3], c[2], c[1] }, new[] { c[4], c[5], c[6], c[7] },
                new[] { c[0], c[1], c[5], c[4] }, new[] { c[1], c[2], c[6], c[5] },
                new[] { c[2], c[3], c[7], c[6] }, new[] { c[3], c[0], c[4], c[7] },
            });
        }
        internal static Brep CreateFromBox(BoundingBox bb) => bb.IsValid ? CreateFromCorners(bb.GetCorners()) : null;
        /// <summary>A closed primitive held by its box, keeping its exact volume and area.</summary>
        internal static Brep FromSolid(BoundingBox bb, double volume, double area, Point3d center, int faceCount)
        {
            var b = CreateFromBox(bb);
            if (b == null) return null;
            double bv = bb.Volume, ba = bb.Area;
            // A sphere of radius 1 is held by its 2×2×2 box: the volume ratio is 4.18879 / 8 ≈
            // 0.5236, so ExactVolume gives back the sphere's volume from the box's quads.
            b._volumeRatio = bv > 0 && volume > 0 ? volume / bv : 1;
            b._areaRatio = ba > 0 && area > 0 ? area / ba : 1;
            return b;
        }

        private void BuildTopology()
        {
            if (_faces != null) return;
            _faces = new List<BrepFace>(); _edges = new List<BrepEdge>(); _vertices = new List<BrepVertex>();
            var edgeMap = new List<(Point3d a, Point3d b, List<int> faces)>();
            int Vertex(Point3d p)
            {
                for (int i = 0; i < _vertices.Count; i++) if (_vertices[i].Location.DistanceTo(p) < 1e-9) return i;
                _vertices.Add(new BrepVertex(_vertices.Count, p)); return _vertices.Count - 1;
            }
            for (int f = 0; f < _quads.Count; f++)
            {
                var q = _quads[f];
                _faces.Add(new BrepFace(this, f, q));
                for (int k = 0; k < 4; k++)
                {
                    var a = q[k]; var b = q[(k + 1) % 4];
                    if (a.DistanceTo(b) < 1e-9) continue;
                    Vertex(a);
                    int found = edgeMap.FindIndex(e => (e.a.DistanceTo(a) < 1e-9 && e.b.DistanceTo(b) < 1e-9) || (e.a.DistanceTo(b) < 1e-9 && e.b.DistanceTo(a) < 1e-9));
                    if (found >= 0) edgeMap[found].faces.Add(f); else edgeMap.Add((a, b, new List<int> { f }));
                }
            }
            for (int i = 0; i < edgeMap.Count; i++) _edges.Add(new BrepEdge(this, i, edgeMap[i].a, edgeMap[i].b, edgeMap[i].faces));
        }
        public BrepFaceList Faces { get { BuildTopology(); return new BrepFaceList(_faces); } }
        public BrepEdgeList Edges { get { BuildTopology(); return new BrepEdgeList(_edges); } }
        public BrepVertexList Vertices { get { BuildTopology(); return new BrepVertexList(_vertices); } }
        public bool IsSolid { get { BuildTopology(); return _edges.Count > 0 && _edges.All(e => e.AdjacentFaces().Length == 2); } }
        public bool IsManifold { get { BuildTopology(); return _edges.All(e => e.AdjacentFaces().Length <= 2); } }

        internal double QuadVolume()
        {
            double v = 0;
            foreach (var q in _quads)
            {
                // Each quad splits into triangles (0,1,2) and (0,2,3), and the signed volumes of
                // their tetrahedra with the origin are summed. This equals the enclosed volume
                // only when the faces close up and face the same way; for a 2×2×2 box it is 8.
                v += Vector3d.Multiply(new Vector3d(q[0]), Vector3d.CrossProduct(new Vector3d(q[1]), new Vector3d(q[2]))) / 6;
                v += Vector3d.Multiply(new Vector3d(q[0]), Vector3d.CrossProduct(new Vector3d(q[2]), new Vector3d(q[3]))) / 6;
            }
            return Math.Abs(v);
        }
        internal double ExactVolume => QuadVolume() * _volumeRatio;
        internal double ExactArea => _quads.Sum(q => new Surface(q[0], q[1], q[2], q[3]).QuadArea) * _areaRatio;
        internal Point3d CenterPoint { get { var pts = _quads.SelectMany(q => q).ToList(); return pts.Count == 0 ? Point3d.Origin : new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z)); } }
        public double GetVolume() => IsSolid ? ExactVolume : 0;
        public double GetVolume(double relativeTolerance, double absoluteTolerance) => GetVolume();
        public double GetArea() => ExactArea;
        public double GetArea(double relativeTolerance, double absoluteTolerance) => ExactArea;

        public Brep DuplicateBrep() => (Brep)Duplicate();
        public Curve[] DuplicateEdgeCurves() => Edges.Select(e => (Curve)new LineCurve(e.PointAtStart, e.PointAtEnd)).ToArray();
        public Curve[] DuplicateEdgeCurves(bool nakedOnly) => Edges.Where(e => !nakedOnly || e.Valence == EdgeAdjacency.Naked).Select(e => (Curve)new LineCurve(e.PointAtStart, e.PointAtEnd)).ToArray();
        public Curve[] GetWireframe(int density) => DuplicateEdgeCurves();
        public Point3d ClosestPoint(Point3d testPoint)
        {
            Point3d best = Point3d.Unset; double bd = double.MaxValue;
            foreach (var f in Faces) { f.ClosestPoint(testPoint, out var u, out var v); var p = f.PointAt(u, v); double d = p.DistanceTo(testPoint); if (d < bd) { bd = d; best = p; } }
            return best;
        }
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = new ComponentIndex(ComponentIndexType.BrepFace, 0); s = t = 0; normal = Vector3d.ZAxis;
            double bd = double.MaxValue;
            foreach (var f in Faces)
            {
                f.ClosestPoint(testPoint, out var u, out var v); var p = f.PointAt(u, v); double d = p.DistanceTo(testPoint);
                if (d < bd) { bd = d; closestPoint = p; ci = new ComponentIndex(ComponentIndexType.BrepFace, f.FaceIndex); s = u; t = v; normal = f.NormalAt(u, v); }
            }
            return closestPoint.IsValid && (maximumDistance <= 0 || bd <= maximumDistance);
        }
        /// <summary>
        /// Tests the bounding box, not the shape. For a unit sphere held by its box, (0.9,0.9,0.9)
        /// counts as inside though it lies outside the sphere.
        /// </summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => IsSolid && GetBoundingBox(true).Contains(point, strictlyIn);
        public Brep CapPlanarHoles(double tolerance)
        {
            // An open brep is replaced by the solid box around it rather than capped, so an open
            // half-cylinder becomes its full bounding box.
            if (IsSolid) return DuplicateBrep();
            var bb = GetBoundingBox(true);
            if (!bb.IsValid) return null;
            return CreateFromBox(bb);
        }
        /// <summary>
        /// Appends the other brep's faces with no check that they touch, and always returns true.
        /// RhinoCommon returns false when the breps cannot be joined within tolerance.
        /// </summary>
        public bool Join(Brep otherBrep, double tolerance, bool compact) { _quads.AddRange(otherBrep._quads.Select(q => (Point3d[])q.Clone())); _faces = null; return true; }
        public void Compact() { }
        public Brep[] Split(Brep cutter, double intersectionTolerance) => SplitByBox(cutter.GetBoundingBox(true));
        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance) { var bb = BoundingBox.Empty; foreach (var c in cutters) bb.Union(c.GetBoundingBox(true)); return SplitByBox(bb); }
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance) => new[] { DuplicateBrep() };
        /// <summary>
        /// A 10×2×2 box from x 0 to 10, cut by a cutter centred at x 3, gives boxes 0..3 and 3..10
        /// along x. The real shapes of both breps play no part beyond their boxes.
        /// </summary>
        private Brep[] SplitByBox(BoundingBox cutter)
        {
            // Cut across the longest axis at the cutter's centre.
            var bb = GetBoundingBox(true);
            if (!bb.IsValid || !cutter.IsValid || !BoundingBox.Intersection(bb, cutter).IsValid) return new Brep[0];
            var c = cutter.Center; var d = bb.Diagonal;
            BoundingBox a = bb, b = bb;
            if (d.X >= d.Y && d.X >= d.Z && c.X > bb.Min.X && c.X < bb.Max.X) { a.Max = new Point3d(c.X, bb.Max.Y, bb.Max.Z); b.Min = new Point3d(c.X, bb.Min.Y, bb.Min.Z); }
            else if (d.Y >= d.Z && c.Y > bb.Min.Y && c.Y < bb.Max.Y) { a.Max = new Point3d(bb.Max.X, c.Y, bb.Max.Z); b.Min = new Point3d(bb.Min.X, c.Y, bb.Min.Z); }
            else if (c.Z > bb.Min.Z && c.Z < bb.Max.Z) { a.Max = new Point3d(bb.Max.X, bb.Max.Y, c.Z); b.Min = new Point3d(bb.Min.X, bb.Min.Y, c.Z); }
            else return new Brep[0];
            return new[] { CreateFromBox(a), CreateFromBox(b) };
        }
        /// <summary>
        /// Keeps the first box half from Split, the one on the lower-coordinate side of the cut,
        /// whichever side the cutter covers.
        /// </summary>
        public Brep[] Trim(Brep cutter, double intersectionTolerance) { var s = Split(cutter, intersectionTolerance); return s.Length > 0 ? new[] { s[0] } : new Brep[0]; }
        /// <summary>
        /// The plane is ignored; the result is the whole bounding box as a solid.
        /// </summary>
        public Brep[] Trim(Plane cutter, double intersectionTolerance)
        {
            var bb = GetBoundingBox(true);
            return bb.IsValid ? new[] { CreateFromBox(bb) } : new Brep[0];
        }

        private static BoundingBox BoxOf(IEnumerable<Brep> breps) { var bb = BoundingBox.Empty; foreach (var b in breps) if (b != null) bb.Union(b.GetBoundingBox(true)); return bb; }
        private static bool Overlaps(BoundingBox a, BoundingBox b) => a.IsValid && b.IsValid && BoundingBox.Intersection(a, b).IsValid;

        public static Brep CreateFromBox(Box box) => box.ToBrep();
        public static Brep CreateFromBox(IEnumerable<Point3d> corners) { var c = corners.ToArray(); return c.Length == 8 ? CreateFromCorners(c) : null; }
        public static Brep CreateFromSurface(Surface surface) => surface?.ToBrep();
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            if (mesh == null || mesh.Faces.Count == 0) return null;
            var v = mesh.Vertices;
            return FromQuads(mesh.Faces.Select(f => new[] { (Point3d)v[f.A], (Point3d)v[f.B], (Point3d)v[f.C], (Point3d)v[f.D] }));
        }
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var c in inputLoops)
            {
                if (c == null || !c.IsClosed || !c.TryGetPlane(out var pl, Math.Max(tolerance, 1e-6))) continue;
                // The loop's extent in its own plane, as one planar face.
                var box = c.GetBoundingBox(pl);
                result.Add(FromQuads(new[] { new[] { pl.PointAt(box.Min.X, box.Min.Y), pl.PointAt(box.Max.X, box.Min.Y), pl.PointAt(box.Max.X, box.Max.Y), pl.PointAt(box.Min.X, box.Max.Y) } }));
            }
            return result.Count == 0 ? null : result.ToArray();
        }
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var list = breps.Where(b => b != null).ToList();
            if (list.Count < 2) return null;
            // Overlapping boxes merge into one box; the rest stay as they were.
            var groups = new List<(BoundingBox box, List<Brep> members)>();
            foreach (var b in list)
            {
                var bb = b.GetBoundingBox(true);
                var hit = groups.FindIndex(g => Overlaps(g.box, bb));
                if (hit < 0) groups.Add((bb, new List<Brep> { b }));
                else { var g = groups[hit]; g.box.Union(bb); g.members.Add(b); groups[hit] = g; }
            }
            if (groups.Count == list.Count) return null;
            return groups.Select(g => g.members.Count == 1 ? g.members[0].DuplicateBrep() : CreateFromBox(g.box)).ToArray();
        }
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance, bool manifoldOnly) => CreateBooleanUnion(breps, tolerance);
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance);
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance)
        {
            var a = firstBrep.Where(b => b != null).ToList(); var cut = BoxOf(secondBrep);
            if (a.Count == 0 || !a.Any(b => Overlaps(b.GetBoundingBox(true), cut))) return null;
            // The first set, less the cutter's volume where it overlaps.
            return a.Select(b =>
            {
                var r = b.DuplicateBrep();
                var bv = r.QuadVolume();
                var ov = BoundingBox.Intersection(b.GetBoundingBox(true), cut).Volume;
                if (bv > 0) r._volumeRatio = Math.Max(0, (b.ExactVolume - ov) / bv);
                return r;
            }).ToArray();
        }
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance, bool manifoldOnly) => CreateBooleanDifference(firstBrep, secondBrep, tolerance);
        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) => CreateBooleanIntersection(new[] { firstBrep }, new[] { secondBrep }, tolerance);
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance)
        {
            var box = BoundingBox.Intersection(BoxOf(firstBrep), BoxOf(secondBrep));
            // The result is the overlap of the two inputs' boxes, so two overlapping spheres give
            // a box.
            return box.IsValid && box.Volume > 0 ? new[] { CreateFromBox(box) } : null;
        }
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance, bool manifoldOnly) => CreateBooleanIntersection(firstBrep, secondBrep, tolerance);
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance)
        {
            // Only the edge indices are checked; radii and blend settings are ignored, and an
            // unchanged copy comes back.
            if (brep == null || !edgeIndices.Any() || edgeIndices.Any(i => i < 0 || i >= brep.Edges.Count)) return null;
            return new[] { brep.DuplicateBrep() };
        }
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, bool setbackFillets, double tolerance, double angleTolerance)
            => CreateFilletEdges(brep, edgeIndices, startRadii, endRadii, blendType, railType, tolerance);
        public static Brep[] CreateShell(Brep brep, IEnumerable<int> facesToRemove, double distance, double tolerance)
        {
            // facesToRemove is ignored and the shape stays the same. Only the volume drops by an
            // inner box shrunk by distance: a 10-unit cube shelled by 1 reports 1000 − 512 = 488.
            if (brep == null || !brep.IsSolid) return null;
            var r = brep.DuplicateBrep();
            var bb = brep.GetBoundingBox(true); var inner = bb; inner.Inflate(-Math.Abs(distance));
            var qv = r.QuadVolume();
            if (qv > 0 && inner.IsValid) r._volumeRatio = Math.Max(0, (brep.ExactVolume - inner.Volume) / qv);
            return new[] { r };
        }
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            // The result is the box grown by distance on all sides; solid and extend are ignored,
            // and no blends or walls are returned.
            outBlends = new Brep[0]; outWalls = new Brep[0];
            var bb = brep.GetBoundingBox(true); bb.Inflate(distance);
            return bb.IsValid ? new[] { CreateFromBox(bb) } : null;
        }
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            // The shape is the rail's box grown by radius. A straight rail of length 10 with
            // radius 1 reports volume π·10 ≈ 31.42 when capped, and its area is the side area
            // 2π·10 ≈ 62.83 without caps.
            if (rail == null || radius <= 0) return null;
            var bb = rail.GetBoundingBox(true); bb.Inflate(radius);
            double len = rail.GetLength();
            bool capped = cap != PipeCapMode.None;
            return new[] { FromSolidOrOpen(bb, capped, Math.PI * radius * radius * len, 2 * Math.PI * radius * len) };
        }
        private static Brep FromSolidOrOpen(BoundingBox bb, bool solid, double volume, double area)
        {
            if (solid) return FromSolid(bb, volume, area, bb.Center, 3);
            var c = bb.GetCorners();
            // An open tube: the four side faces of its box.
            return FromQuads(new[] { new[] { c[0], c[1], c[5], c[4] }, new[] { c[1], c[2], c[6], c[5] }, new[] { c[2], c[3], c[7], c[6] }, new[] { c[3], c[0], c[4], c[7] } });
        }
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var list = curves.Where(c => c != null).ToList();
            if (list.Count < 2) return null;
            // Faces between consecutive sections, each over the sections' end points.
            var quads = new List<Point3d[]>();
            for (int i = 0; i < list.Count - 1; i++)
            {
                var a = list[i]; var b = list[i + 1];
                quads.Add(new[] { a.PointAtStart, a.PointAtEnd.DistanceTo(a.PointAtStart) < 1e-9 ? a.PointAt(a.Domain.Mid) : a.PointAtEnd, b.PointAtEnd.DistanceTo(b.PointAtStart) < 1e-9 ? b.PointAt(b.Domain.Mid) : b.PointAtEnd, b.PointAtStart });
            }
            return new[] { FromQuads(quads) };
        }
        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance) => CreateFromSweep(rail, new[] { shape }, closed, tolerance);
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance)
        {
            if (rail == null || shapes == null || !shapes.Any()) return null;
            // Sweeps are the four open sides of a box around the rail and shapes. They are never
            // solid, so GetVolume gives 0, and closed is ignored.
            var bb = rail.GetBoundingBox(true);
            foreach (var s in shapes) { var sb = s.GetBoundingBox(true); bb.Union(sb); bb.Union(rail.PointAtEnd + (sb.Max - rail.PointAtStart)); bb.Union(rail.PointAtEnd + (sb.Min - rail.PointAtStart)); }
            return new[] { FromSolidOrOpen(bb, false, 0, 0) };
        }
        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, IEnumerable<Curve> shapes, bool closed, double tolerance)
        {
            if (rail1 == null || rail2 == null) return null;
            var bb = BoundingBox.Union(rail1.GetBoundingBox(true), rail2.GetBoundingBox(true));
            foreach (var s in shapes) bb.Union(s.GetBoundingBox(true));
            return new[] { FromSolidOrOpen(bb, false, 0, 0) };
        }
        /// <summary>A flat patch over the inputs' box at its mid height.</summary>
        public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, Surface startingSurface, int uSpans, int vSpans, bool trim, bool tangency, double pointSpacing, double flexibility, double surfacePull, bool[] fixEdges, double tolerance)
        {
            var bb = BoundingBox.Empty;
            foreach (var g in geometry) if (g != null) bb.Union(g.GetBoundingBox(true));
            if (!bb.IsValid) return null;
            var z = bb.Center.Z; var c = bb.GetCorners();
            return FromQuads(new[] { new[] { new Point3d(c[0].X, c[0].Y, z), new Point3d(c[1].X, c[1].Y, z), new Point3d(c[2].X, c[2].Y, z), new Point3d(c[3].X, c[3].Y, z) } });
        }
        /// <summary>
        /// Always gives one brep holding every input face, whether or not they touch. RhinoCommon
        /// returns one brep per connected group.
        /// </summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var list = brepsToJoin.Where(b => b != null).ToList();
            if (list.Count == 0) return null;
            var r = new Brep();
            foreach (var b in list) r._quads.AddRange(b._quads.Select(q => (Point3d[])q.Clone()));
            return new[] { r };
        }
    }


    public enum ComponentIndexType { InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3, MeshVertex = 11, MeshFace = 13 }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
    }

    public class Extrusion : Surface
    {
        private Brep _brep;
        private Extrusion(Brep brep) : base(Point3d.Origin, Point3d.Origin, Point3d.Origin, Point3d.Origin) { _brep = brep; var bb = brep.GetBoundingBox(true).GetCorners(); A = bb[0]; B = bb[1]; C = bb[6]; D = bb[7]; }
        public override ObjectType ObjectType => ObjectType.Extrusion;
        protected override IEnumerable<Point3d> BoxPoints() => _brep.GetBoundingBox(true).GetCorners();
        protected override void ApplyTransform(Transform xf) { base.ApplyTransform(xf); _brep.Transform(xf); }
        protected override void CopyInternals() { _brep = _brep.DuplicateBrep(); }
        internal static Extrusion FromBrep(Brep b) => new Extrusion(b);
        public new Brep ToBrep() => _brep.DuplicateBrep();
        public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
        public bool IsSolid => _brep.IsSolid;
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null) return null;
            planarCurve.TryGetPlane(out var pl);
            var up = pl.Normal * height;
            var bottom = planarCurve.GetBoundingBox(true);
            var box = bottom; box.Union(bottom.Min + up); box.Union(bottom.Max + up);
            // The area comes from the cross products of the closed outline's vertices. A unit
            // square extruded by 2 gives volume 2 and area 2·1 + 4·2 = 10, and an open curve gives
            // a single wall quad.
            double area = 0;
            if (planarCurve.IsClosed)
            {
                var v = planarCurve.Vertices; var n = Vector3d.Zero;
                for (int i = 0; i < v.Count - 1; i++) n += Vector3d.CrossProduct(new Vector3d(v[i]), new Vector3d(v[i + 1]));
                area = n.Length / 2;
            }
            bool solid = cap && planarCurve.IsClosed;
            var brep = solid ? Brep.FromSolid(box, area * Math.Abs(height), 2 * area + planarCurve.GetLength() * Math.Abs(height), box.Center, 3)
                : Brep.FromQuads(new[] { new[] { planarCurve.PointAtStart, planarCurve.PointAtEnd, planarCurve.PointAtEnd + up, planarCurve.PointAtStart + up } });
            return new Extrusion(brep);
        }
    }

    // ---------------------------------------------------------------- meshes

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0;
        public int this[int index] => index == 0 ? A : index == 1 ? B : index == 2 ? C : D;
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        internal readonly List<Point3f> Items = new List<Point3f>();
        public int Count => Items.Count;
        public Point3f this[int index] { get => Items[index]; set => Items[index] = value; }
        public int Add(double x, double y, double z) { Items.Add(new Point3f((float)x, (float)y, (float)z)); return Items.Count - 1; }
        public int Add(float x, float y, float z) { Items.Add(new Point3f(x, y, z)); return Items.Count - 1; }
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
        public int Add(Point3f vertex) { Items.Add(vertex); return Items.Count - 1; }
        public bool SetVertex(int index, Point3d vertex) { Items[index] = new Point3f((float)vertex.X, (float)vertex.Y, (float)vertex.Z); return true; }
        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));
        public void Clear() => Items.Clear();
        public Point3d[] ToPoint3dArray() => Items.Select(p => (Point3d)p).ToArray();
        public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items = new List<MeshFace>();
        public int Count => Items.Count;
        public MeshFace this[int index] { get => Items[index]; set => Items[index] = value; }
        public int AddFace(int a, int b, int c) { Items.Add(new MeshFace(a, b, c)); return Items.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { Items.Add(new MeshFace(a, b, c, d)); return Items.Count - 1; }
        public int AddFace(MeshFace face) { Items.Add(face); return Items.Count - 1; }
        /// <summary>
        /// Removes nothing here and reports zero fixed faces; RhinoCommon deletes faces of zero
        /// area.
        /// </summary>
        public int RemoveZeroAreaFaces(ref int fixedFaceCount) { fixedFaceCount = 0; return 0; }
        public void Clear() => Items.Clear();
        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshNormalList : IEnumerable<Vector3f>
    {
        internal readonly List<Vector3f> Items = new List<Vector3f>();
        private readonly Mesh _mesh;
        internal MeshNormalList(Mesh mesh) { _mesh = mesh; }
        public int Count => Items.Count;
        public Vector3f this[int index] => Items[index];
        public bool ComputeNormals()
        {
            Items.Clear();
            var acc = new Vector3d[_mesh.Vertices.Count];
            foreach (var f in _mesh.Faces)
            {
                var v = _mesh.Vertices;
                var n = Vector3d.CrossProduct((Point3d)v[f.B] - (Point3d)v[f.A], (Point3d)v[f.C] - (Point3d)v[f.A]);
                acc[f.A] += n; acc[f.B] += n; acc[f.C] += n; if (f.IsQuad) acc[f.D] += n;
            }
            foreach (var a in acc) { var n = a; n.Unitize(); Items.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z)); }
            return true;
        }
        public void Clear() => Items.Clear();
        public IEnumerator<Vector3f> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The mesh's distinct edges, built from its faces.
    public class MeshTopologyEdgeList
    {
        private readonly List<Line> _edges = new List<Line>();
        internal MeshTopologyEdgeList(Mesh mesh)
        {
            var seen = new HashSet<(int, int)>();
            foreach (var f in mesh.Faces)
            {
                var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                for (int i = 0; i < idx.Length; i++)
                {
                    int a = idx[i], b = idx[(i + 1) % idx.Length];
                    if (seen.Add((Math.Min(a, b), Math.Max(a, b)))) _edges.Add(new Line(mesh.Vertices[a], mesh.Vertices[b]));
                }
            }
        }
        public int Count => _edges.Count;
        public Line EdgeLine(int topologyEdgeIndex) => _edges[topologyEdgeIndex];
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters Minimal => new MeshingParameters();
        public double RelativeTolerance { get; set; }
    }

    public class Mesh : GeometryBase
    {
        private MeshVertexList _vertices = new MeshVertexList();
        private MeshFaceList _faces = new MeshFaceList();
        private MeshNormalList _normals;
        public Mesh() { _normals = new MeshNormalList(this); }
        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices => _vertices;
        public MeshFaceList Faces => _faces;
        public MeshNormalList Normals => _normals;
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);
        public override bool IsValid => _vertices.Count > 0 && _faces.Count > 0 && _faces.All(f => f.A < _vertices.Count && f.B < _vertices.Count && f.C < _vertices.Count && f.D < _vertices.Count);
        protected override IEnumerable<Point3d> BoxPoints() => _vertices.Select(p => (Point3d)p);
        protected override void ApplyTransform(Transform xf)
        {
            for (int i = 0; i < _vertices.Count; i++) _vertices.SetVertex(i, xf * (Point3d)_vertices[i]);
        }
        protected override void CopyInternals()
        {
            var v = new MeshVertexList(); v.Items.AddRange(_vertices.Items); _vertices = v;
            var f = new MeshFaceList(); f.Items.AddRange(_faces.Items); _faces = f;
            _normals = new MeshNormalList(this);
        }
        public Mesh DuplicateMesh() => (Mesh)Duplicate();
        public bool IsClosed
        {
            get
            {
                var count = new Dictionary<(int, int), int>();
                foreach (var f in _faces)
                {
                    var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                    for (int k = 0; k < idx.Length; k++) { int a = idx[k], b = idx[(k + 1) % idx.Length]; var key = (Math.Min(a, b), Math.Max(a, b)); count[key] = count.TryGetValue(key, out var c) ? c + 1 : 1; }
                }
                return count.Count > 0 && count.Values.All(c => c == 2);
            }
        }
        /// <summary>
        /// Compact, UnifyNormals and FillHoles change nothing here and just report success or zero.
        /// In RhinoCommon they remove unused vertices, orient faces consistently and close holes.
        /// </summary>
        public bool Compact() => true;
        public bool Append(Mesh other)
        {
            int offset = _vertices.Count;
            _vertices.Items.AddRange(other._vertices.Items);
            foreach (var f in other._faces) _faces.Items.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            return true;
        }
        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }
        public bool UnifyNormals() => true;
        public int UnifyNormals(bool countOnly) => 0;
        public bool FillHoles() => true;
        /// <summary>Keeps the first faces up to the count.</summary>
        public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize)
        {
            if (desiredPolygonCount < 1) return false;
            var keep = _faces.Items.Take(desiredPolygonCount).ToList();
            _faces.Items.Clear(); _faces.Items.AddRange(keep);
            return true;
        }
        /// <summary>
        /// bFixBoundaries, coordinateSystem and plane are ignored, so boundary vertices move too,
        /// and the factor applies along world axes.
        /// </summary>
        public bool Smooth(double smoothFactor, bool bXSmooth, bool bYSmooth, bool bZSmooth, bool bFixBoundaries, SmoothingCoordinateSystem coordinateSystem, Plane plane)
        {
            // Each vertex moves toward the average of its face neighbours.
            var sum = new Vector3d[_vertices.Count]; var n = new int[_vertices.Count];
            foreach (var f in _faces)
            {
                var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                foreach (var i in idx) foreach (var j in idx) if (i != j) { sum[i] += new Vector3d((Point3d)_vertices[j]); n[i]++; }
            }
            for (int i = 0; i < _vertices.Count; i++)
            {
                if (n[i] == 0) continue;
                var p = (Point3d)_vertices[i]; var avg = (Point3d)(sum[i] / n[i]);
                var d = (avg - p) * smoothFactor;
                _vertices.SetVertex(i, new Point3d(bXSmooth ? p.X + d.X : p.X, bYSmooth ? p.Y + d.Y : p.Y, bZSmooth ? p.Z + d.Z : p.Z));
            }
            return true;
        }
        public Mesh Offset(double distance) => Offset(distance, false);
        public Mesh Offset(double distance, bool solidify)
        {
            var m = DuplicateMesh();
            m.Normals.ComputeNormals();
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                var nn = m.Normals[i];
                m.Vertices.SetVertex(i, (Point3d)m.Vertices[i] + new Vector3d(nn.X, nn.Y, nn.Z) * distance);
            }
            // With solidify, the original mesh is only appended; no side faces join the two
            // boundaries as RhinoCommon adds.
            if (solidify) m.Append(this);
            return m;
        }
        public double Volume() => VolumeMassProperties.Compute(this)?.Volume ?? 0;
        /// <summary>
        /// Tests the bounding box rather than the mesh itself. Meshes built from quads here share
        /// no vertices, so they are never closed and this returns false for them.
        /// </summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => IsClosed && GetBoundingBox(true).Contains(point, strictlyIn);
        /// <summary>
        /// Returns the nearest vertex, not the nearest point on a face, so a point above a large
        /// quad's centre gets one of its corners.
        /// </summary>
        public Point3d ClosestPoint(Point3d testPoint)
        {
            Point3d best = Point3d.Unset; double bd = double.MaxValue;
            foreach (var v in _vertices) { double d = ((Point3d)v).DistanceTo(testPoint); if (d < bd) { bd = d; best = v; } }
            return best;
        }
        internal IEnumerable<Point3d[]> Triangles()
        {
            foreach (var f in _faces)
            {
                yield return new[] { (Point3d)_vertices[f.A], (Point3d)_vertices[f.B], (Point3d)_vertices[f.C] };
                if (f.IsQuad) yield return new[] { (Point3d)_vertices[f.A], (Point3d)_vertices[f.C], (Point3d)_vertices[f.D] };
            }
        }

        internal static Mesh FromQuads(IEnumerable<Point3d[]> quads)
        {
            // Each quad gets four vertices of its own, none shared: a box made here has 24
            // vertices, and IsClosed reports false for it, unlike RhinoCommon's box meshes. Area
            // and volume still sum correctly.
            var m = new Mesh();
            foreach (var q in quads)
            {
                int a = m.Vertices.Add(q[0]), b = m.Vertices.Add(q[1]), c = m.Vertices.Add(q[2]), d = m.Vertices.Add(q[3]);
                m.Faces.AddFace(a, b, c, d);
            }
            m.Normals.ComputeNormals();
            return m;
        }
        /// <summary>
        /// xCount, yCount and zCount are ignored; the box always gets one quad per side.
        /// </summary>
        public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount) => CreateFromBrep(Brep.CreateFromBox(box), MeshingParameters.Default)?.FirstOrDefault();
        public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount) => CreateFromBrep(box.ToBrep(), MeshingParameters.Default)?.FirstOrDefault();
        public static Mesh[] CreateFromBrep(Brep brep) => CreateFromBrep(brep, MeshingParameters.Default);
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            return new[] { FromQuads(brep.Faces.Select(f => new[] { f.A, f.B, f.C, f.D })) };
        }
        public static Mesh CreateFromSurface(Surface surface) => FromQuads(new[] { new[] { surface.A, surface.B, surface.C, surface.D } });
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters parameters) => CreateFromSurface(surface);
        public static Mesh CreateFromPlanarBoundary(Curve boundary, MeshingParameters parameters) => CreateFromPlanarBoundary(boundary, parameters, 1e-6);
        public static Mesh CreateFromPlanarBoundary(Curve boundary, MeshingParameters parameters, double tolerance)
        {
            if (boundary == null || !boundary.IsClosed) return null;
            // A fan of triangles from the first vertex.
            var m = new Mesh();
            var v = boundary.Vertices;
            int n = v.Count - 1;
            for (int i = 0; i < n; i++) m.Vertices.Add(v[i]);
            for (int i = 1; i < n - 1; i++) m.Faces.AddFace(0, i, i + 1);
            m.Normals.ComputeNormals();
            return m;
        }
        private static Mesh[] BoolResult(BoundingBox box) => box.IsValid && box.Volume > 0 ? new[] { CreateFromBox(box, 1, 1, 1) } : null;
        private static BoundingBox BoxOf(IEnumerable<Mesh> meshes) { var bb = BoundingBox.Empty; foreach (var m in meshes) if (m != null) bb.Union(m.GetBoundingBox(true)); return bb; }
        /// <summary>
        /// Union is the single box mesh around every input, overlapping or not. Difference returns
        /// unchanged copies of the first set when the boxes overlap.
        /// </summary>
        public static Mesh[] CreateBooleanUnion(IEnumerable<Mesh> meshes) => BoolResult(BoxOf(meshes));
        public static Mesh[] CreateBooleanDifference(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet)
        {
            var a = BoxOf(firstSet); var b = BoxOf(secondSet);
            return BoundingBox.Intersection(a, b).IsValid ? firstSet.Select(m => m.DuplicateMesh()).ToArray() : null;
        }
        public static Mesh[] CreateBooleanIntersection(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet) => BoolResult(BoundingBox.Intersection(BoxOf(firstSet), BoxOf(secondSet)));
    }

    public enum SmoothingCoordinateSystem { World = 0, Object = 1, CPlane = 2 }

    public class SubD : GeometryBase
    {
        private Mesh _mesh;
        private SubD(Mesh mesh) { _mesh = mesh; }
        public override ObjectType ObjectType => ObjectType.SubD;
        protected override IEnumerable<Point3d> BoxPoints() => _mesh.Vertices.Select(p => (Point3d)p);
        protected override void ApplyTransform(Transform xf) => _mesh.Transform(xf);
        protected override void CopyInternals() { _mesh = _mesh.DuplicateMesh(); }
        public static SubD CreateFromMesh(Mesh mesh) => mesh == null ? null : new SubD(mesh.DuplicateMesh());
        public Brep ToBrep() => Brep.CreateFromMesh(_mesh, false);
    }


    // ---------------------------------------------------------------- mass properties

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            // Planarity is not checked. A closed unit square from (0,0,0) fans into two triangles
            // of area 0.5 each, giving area 1 and centroid (0.5,0.5,0).
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var v = closedPlanarCurve.Vertices;
            var n = Vector3d.Zero; var c = Vector3d.Zero; double total = 0;
            var o = v[0];
            for (int i = 1; i < v.Count - 1; i++)
            {
                var cross = Vector3d.CrossProduct(v[i] - o, v[i + 1] - o);
                n += cross;
            }
            var nn = n; nn.Unitize();
            for (int i = 1; i < v.Count - 1; i++)
            {
                double a = Vector3d.CrossProduct(v[i] - o, v[i + 1] - o) * nn / 2;
                total += a;
                c += (new Vector3d(o) + new Vector3d(v[i]) + new Vector3d(v[i + 1])) * (a / 3);
            }
            if (total == 0) return new AreaMassProperties { Area = 0, Centroid = o };
            return new AreaMassProperties { Area = Math.Abs(total), Centroid = (Point3d)(c / total) };
        }
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : new AreaMassProperties { Area = brep.ExactArea, Centroid = brep.CenterPoint };
        public static AreaMassProperties Compute(Surface surface) => surface == null ? null : new AreaMassProperties { Area = surface.QuadArea, Centroid = surface.PointAt(surface.Domain(0).Mid, surface.Domain(1).Mid) };
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null) return null;
            double a = 0; var c = Vector3d.Zero;
            foreach (var t in mesh.Triangles())
            {
                double ta = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length / 2;
                a += ta; c += (new Vector3d(t[0]) + new Vector3d(t[1]) + new Vector3d(t[2])) * (ta / 3);
            }
            return new AreaMassProperties { Area = a, Centroid = a > 0 ? (Point3d)(c / a) : Point3d.Origin };
        }
        public static AreaMassProperties Compute(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Curve c: return Compute(c);
                case Brep b: return Compute(b);
                // Extrusion is tested before Surface, which it derives from, so an extrusion is
                // measured by its brep rather than its corner quad.
                case Extrusion e: return Compute(e.ToBrep());
                case Surface s: return Compute(s);
                case Mesh m: return Compute(m);
                default: return null;
            }
        }
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }
        public static VolumeMassProperties Compute(Brep brep) => brep == null ? null : new VolumeMassProperties { Volume = brep.IsSolid ? brep.ExactVolume : 0, Centroid = brep.CenterPoint };
        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null) return null;
            double v = 0; var c = Vector3d.Zero;
            foreach (var t in mesh.Triangles())
            {
                double tv = Vector3d.Multiply(new Vector3d(t[0]), Vector3d.CrossProduct(new Vector3d(t[1]), new Vector3d(t[2]))) / 6;
                v += tv; c += (new Vector3d(t[0]) + new Vector3d(t[1]) + new Vector3d(t[2])) * (tv / 4);
            }
            return new VolumeMassProperties { Volume = Math.Abs(v), Centroid = v != 0 ? (Point3d)(c / v) : Point3d.Origin };
        }
        public static VolumeMassProperties Compute(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Brep b: return Compute(b);
                case Extrusion e: return Compute(e.ToBrep());
                case Mesh m: return Compute(m);
                default: return null;
            }
        }
    }
}
