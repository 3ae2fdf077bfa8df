// Stand-in for RhinoCommon (Rhino.Geometry value types): plain vector arithmetic, only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public void Transform(Transform xf) { this = xf * this; }
        /// <summary>
        /// Any index other than 0 or 1 reads or writes Z here, so [3] or [-1] act on Z without
        /// error, while RhinoCommon throws IndexOutOfRangeException for an index outside 0 to 2.
        /// </summary>
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d a, double s) => new Point3d(a.X * s, a.Y * s, a.Z * s);
        public static Point3d operator *(double s, Point3d a) => a * s;
        public static Point3d operator /(Point3d a, double s) => new Point3d(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Point3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }


    public struct Vector3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public double DistanceTo(Point2d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tol = 1e-12) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool Unitize()
        {
            double l = Length;
            if (l <= 0 || double.IsNaN(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xf) { this = xf * this; }
        public bool Rotate(double angle, Vector3d axis) { this = Geometry.Transform.Rotation(angle, axis, Point3d.Origin) * this; return true; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d Multiply(double t, Vector3d v) => v * t;
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double la = a.Length, lb = b.Length;
            if (la == 0 || lb == 0) return RhinoMath.UnsetValue;
            double c = Multiply(a, b) / (la * lb);
            return Math.Acos(Math.Max(-1, Math.Min(1, c)));
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static double operator *(Vector3d a, Vector3d b) => Multiply(a, b);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119385e-8;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
    }

    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double Mid => (T0 + T1) / 2;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
    }

    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 == 0 ? 0 : Vector3d.Multiply(p - From, d) / l2;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = RhinoMath.Clamp(t, 0, 1);
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public bool Transform(Transform xf) { From = xf * From; To = xf * To; return true; }
        public LineCurve ToNurbsCurve() => new LineCurve(this);
    }

    public struct Plane
    {
        private Vector3d _x, _y, _z;
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get => _x; set => _x = value; }
        public Vector3d YAxis { get => _y; set => _y = value; }
        public Vector3d ZAxis { get => _z; set => _z = value; }
        public Vector3d Normal => _z;
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            _z = normal; _z.Unitize();
            var helper = Math.Abs(_z.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            if (Math.Abs(_z.Z) >= 0.9) helper = Vector3d.XAxis;
            _x = Vector3d.CrossProduct(helper, _z);
            if (Math.Abs(_z.X) < 1e-12 && Math.Abs(_z.Y) < 1e-12) _x = _z.Z >= 0 ? Vector3d.XAxis : -Vector3d.XAxis;
            _x.Unitize();
            _y = Vector3d.CrossProduct(_z, _x); _y.Unitize();
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            _x = xDirection; _x.Unitize();
            _z = Vector3d.CrossProduct(xDirection, yDirection); _z.Unitize();
            _y = Vector3d.CrossProduct(_z, _x); _y.Unitize();
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Plane(Plane other) { this = other; }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, _x = Vector3d.Unset, _y = Vector3d.Unset, _z = Vector3d.Unset };
        public bool IsValid => Origin.IsValid && _z.IsValid && !_z.IsZero;
        public Point3d PointAt(double u, double v) => Origin + _x * u + _y * v;
        public Point3d PointAt(double u, double v, double w) => Origin + _x * u + _y * v + _z * w;
        public bool ClosestParameter(Point3d p, out double u, out double v)
        {
            var d = p - Origin; u = d * _x; v = d * _y; return true;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out var u, out var v); return PointAt(u, v); }
        public double DistanceTo(Point3d p) => (p - Origin) * _z;
        public bool RemapToPlaneSpace(Point3d p, out Point3d mapped)
        {
            var d = p - Origin; mapped = new Point3d(d * _x, d * _y, d * _z); return true;
        }
        public bool Transform(Transform xf)
        {
            var o = xf * Origin;
            var xp = xf * (Origin + _x); var yp = xf * (Origin + _y);
            this = new Plane(o, xp - o, yp - o);
            return true;
        }
        public override string ToString() => $"Origin={Origin} XAxis={_x} YAxis={_y} ZAxis={_z}";
    }

    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonal) : this()
        {
            M00 = M11 = M22 = M33 = diagonal;
        }
        public static Transform Identity => new Transform(1);
        /// <summary>
        /// This is always true here, even when an entry is NaN, infinite or RhinoMath.UnsetValue,
        /// while RhinoCommon reports false for a matrix holding any such number.
        /// </summary>
        public bool IsValid => true;

        /// <summary>
        /// Row and column are folded into r * 4 + c with no range check. (0, 5) lands on M11 and
        /// anything past 14 lands on M33, so a bad index reads or writes some entry silently, while
        /// RhinoCommon throws IndexOutOfRangeException for a row or column outside 0 to 3.
        /// </summary>
        public double this[int row, int col]
        {
            get => Get(row, col);
            set => Set(row, col, value);
        }
        private double Get(int r, int c)
        {
            switch (r * 4 + c)
            {
                case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                case 12: return M30; case 13: return M31; case 14: return M32; default: return M33;
            }
        }
        private void Set(int r, int c, double v)
        {
            switch (r * 4 + c)
            {
                case 0: M00 = v; break; case 1: M01 = v; break; case 2: M02 = v; break; case 3: M03 = v; break;
                case 4: M10 = v; break; case 5: M11 = v; break; case 6: M12 = v; break; case 7: M13 = v; break;
                case 8: M20 = v; break; case 9: M21 = v; break; case 10: M22 = v; break; case 11: M23 = v; break;
                case 12: M30 = v; break; case 13: M31 = v; break; case 14: M32 = v; break; default: M33 = v; break;
            }
        }

        public static Transform Translation(Vector3d v) { var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t; }
        public static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));

        public static Transform Scale(Point3d anchor, double factor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), factor, factor, factor);
        public static Transform Scale(Plane plane, double xFactor, double yFactor, double zFactor)
        {
            // Into plane space, scale, back out.
            var toPlane = ChangeBasis(Plane.WorldXY, plane);
            var fromPlane = ChangeBasis(plane, Plane.WorldXY);
            var s = Identity; s.M00 = xFactor; s.M11 = yFactor; s.M22 = zFactor;
            return fromPlane * s * toPlane;
        }

        public static Transform Rotation(double angleRadians, Point3d center) => Rotation(angleRadians, Vector3d.ZAxis, center);
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
        {
            var a = axis; a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            return Translation(new Vector3d(center)) * r * Translation(-new Vector3d(center));
        }
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d center)
        {
            var a = startDirection; var b = endDirection; a.Unitize(); b.Unitize();
            var axis = Vector3d.CrossProduct(a, b);
            double angle = Vector3d.VectorAngle(a, b);
            if (axis.IsTiny(1e-12))
            {
                if (angle < 1e-12) return Identity;
                axis = Math.Abs(a.X) < 0.9 ? Vector3d.CrossProduct(a, Vector3d.XAxis) : Vector3d.CrossProduct(a, Vector3d.YAxis);
            }
            return Rotation(angle, axis, center);
        }

        public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.Normal);
        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            var n = normalToMirrorPlane; n.Unitize();
            var m = Identity;
            m.M00 = 1 - 2 * n.X * n.X; m.M01 = -2 * n.X * n.Y; m.M02 = -2 * n.X * n.Z;
            m.M10 = -2 * n.Y * n.X; m.M11 = 1 - 2 * n.Y * n.Y; m.M12 = -2 * n.Y * n.Z;
            m.M20 = -2 * n.Z * n.X; m.M21 = -2 * n.Z * n.Y; m.M22 = 1 - 2 * n.Z * n.Z;
            var p = new Vector3d(pointOnMirrorPlane);
            return Translation(p) * m * Translation(-p);
        }

        /// <summary>Maps plane0 onto plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => ChangeBasis(plane1, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, plane0);

        /// <summary>Coordinates in plane0 → coordinates in plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // world point of plane0 coords (u,v,w): O0 + u X0 + v Y0 + w Z0; then project onto plane1 axes.
            var from = Identity;
            from.M00 = plane0.XAxis.X; from.M01 = plane0.YAxis.X; from.M02 = plane0.ZAxis.X; from.M03 = plane0.Origin.X;
            from.M10 = plane0.XAxis.Y; from.M11 = plane0.YAxis.Y; from.M12 = plane0.ZAxis.Y; from.M13 = plane0.Origin.Y;
            from.M20 = plane0.XAxis.Z; from.M21 = plane0.YAxis.Z; from.M22 = plane0.ZAxis.Z; from.M23 = plane0.Origin.Z;
            var to = Identity;
            to.M00 = plane1.XAxis.X; to.M01 = plane1.XAxis.Y; to.M02 = plane1.XAxis.Z;
            to.M10 = plane1.YAxis.X; to.M11 = plane1.YAxis.Y; to.M12 = plane1.YAxis.Z;
            to.M20 = plane1.ZAxis.X; to.M21 = plane1.ZAxis.Y; to.M22 = plane1.ZAxis.Z;
            var o = new Vector3d(plane1.Origin);
            to.M03 = -(to.M00 * o.X + to.M01 * o.Y + to.M02 * o.Z);
            to.M13 = -(to.M10 * o.X + to.M11 * o.Y + to.M12 * o.Z);
            to.M23 = -(to.M20 * o.X + to.M21 * o.Y + to.M22 * o.Z);
            return to * from;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform(0);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a.Get(i, k) * b.Get(k, j);
                    r.Set(i, j, s);
                }
            return r;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                               (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                               (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }
        public static Vector3d operator *(Transform m, Vector3d v) =>
            new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
                         m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
                         m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);


    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3d Diagonal => Max - Min;
        public double Volume { get { var d = Diagonal; return IsValid ? d.X * d.Y * d.Z : 0; } }
        public double Area { get { var d = Diagonal; return IsValid ? 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X) : 0; } }
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b)
        {
            if (!b.IsValid) return;
            Union(b.Min); Union(b.Max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { var r = a; r.Union(b); return r; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(
                new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
        public bool Contains(BoundingBox b) => Contains(b.Min) && Contains(b.Max);
        public void Inflate(double amount) { Inflate(amount, amount, amount); }
        public void Inflate(double x, double y, double z)
        {
            Min = new Point3d(Min.X - x, Min.Y - y, Min.Z - z);
            Max = new Point3d(Max.X + x, Max.Y + y, Max.Z + z);
        }
        public Point3d[] GetCorners()
        {
            var a = Min; var b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
            };
        }
        public Point3d ClosestPoint(Point3d p) => new Point3d(RhinoMath.Clamp(p.X, Min.X, Max.X), RhinoMath.Clamp(p.Y, Min.Y, Max.Y), RhinoMath.Clamp(p.Z, Min.Z, Max.Z));
        public bool Transform(Transform xf)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners().Select(c => xf * c));
            return true;
        }
        public Brep ToBrep() => Brep.CreateFromBox(this);
        public override string ToString() => $"{Min} - {Max}";
    }

    public struct Box
    {
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
        public Box(BoundingBox bbox)
        {
            Plane = Plane.WorldXY;
            X = new Interval(bbox.Min.X, bbox.Max.X); Y = new Interval(bbox.Min.Y, bbox.Max.Y); Z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }
        public Box(Plane basePlane, IEnumerable<Point3d> points) : this()
        {
            Plane = basePlane;
            var bb = BoundingBox.Empty;
            foreach (var p in points) { basePlane.RemapToPlaneSpace(p, out var m); bb.Union(m); }
            X = new Interval(bb.Min.X, bb.Max.X); Y = new Interval(bb.Min.Y, bb.Max.Y); Z = new Interval(bb.Min.Z, bb.Max.Z);
        }
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.Length != 0 && Y.Length != 0 && Z.Length != 0;
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public double Area => 2 * Math.Abs(X.Length * Y.Length + Y.Length * Z.Length + Z.Length * X.Length);
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));
        public Point3d[] GetCorners()
        {
            var p = Plane; var x = X; var y = Y; var z = Z;
            return new[]
            {
                p.PointAt(x.T0, y.T0, z.T0), p.PointAt(x.T1, y.T0, z.T0), p.PointAt(x.T1, y.T1, z.T0), p.PointAt(x.T0, y.T1, z.T0),
                p.PointAt(x.T0, y.T0, z.T1), p.PointAt(x.T1, y.T0, z.T1), p.PointAt(x.T1, y.T1, z.T1), p.PointAt(x.T0, y.T1, z.T1),
            };
        }
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public bool Transform(Transform xf)
        {
            var c = GetCorners().Select(q => xf * q).ToArray();
            var xa = c[1] - c[0]; var ya = c[3] - c[0]; var za = c[4] - c[0];
            Plane = new Plane(c[0], xa, ya);
            X = new Interval(0, xa.Length); Y = new Interval(0, ya.Length); Z = new Interval(0, za.Length);
            return true;
        }
        public Brep ToBrep() => Brep.CreateFromCorners(GetCorners());
    }

    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Circle(Plane plane, Point3d center, double radius) : this(new Plane(center, plane.XAxis, plane.YAxis), radius) { }
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.Normal;
        public double Diameter => 2 * Radius;
        public bool IsValid => Radius > 0 && Plane.IsValid;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        /// <summary>
        /// The box is built from 64 sampled points on the circle, not computed exactly as in
        /// RhinoCommon. For a circle in a plane parallel to world XY, the angles 0, π/2, π and 3π/2
        /// are among the samples, so the box is exact. For a tilted circle, an extreme can fall
        /// between samples and the box can come out slightly too small.
        /// </summary>
        public BoundingBox BoundingBox { get { var c = this; return new BoundingBox(Enumerable.Range(0, 64).Select(i => c.PointAt(i * Math.PI * 2 / 64))); } }
        public bool Transform(Transform xf)
        {
            var p = Plane; p.Transform(xf);
            var r = (xf * PointAt(0)).DistanceTo(xf * Center);
            Plane = p; Radius = r; return true;
        }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromCircle(this);
    }

    public struct Arc
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            // Circle through three points.
            var a = startPoint; var b = pointOnInterior; var c = endPoint;
            var ab = b - a; var ac = c - a;
            var n = Vector3d.CrossProduct(ab, ac);
            double d = 2 * n.SquareLength;
            if (d == 0) { Plane = new Plane(a, Vector3d.ZAxis); Radius = 0; AngleDomain = new Interval(0, 0); return; }
            var centerOffset = (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / d;
            var center = a + centerOffset;
            var x = a - center;
            var pl = new Plane(center, x, Vector3d.CrossProduct(n, x));
            Plane = pl; Radius = x.Length;
            double Angle(Point3d p) { pl.ClosestParameter(p, out var u, out var v); var t = Math.Atan2(v, u); return t < 0 ? t + 2 * Math.PI : t; }
            AngleDomain = new Interval(0, Angle(c));
        }
        public Point3d Center => Plane.Origin;
        public double Angle => AngleDomain.Length;
        public double Length => Math.Abs(Angle) * Radius;
        public bool IsValid => Radius > 0 && Angle != 0;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        /// <summary>
        /// The box comes from 33 points spaced evenly over AngleDomain, ends included, not computed
        /// exactly as in RhinoCommon. An extreme of the arc that falls between two samples is
        /// missed, so the box can be slightly too small.
        /// </summary>
        public BoundingBox BoundingBox { get { var a = this; return new BoundingBox(Enumerable.Range(0, 33).Select(i => a.PointAt(a.AngleDomain.ParameterAt(i / 32.0)))); } }
        public bool Transform(Transform xf)
        {
            var p = Plane; p.Transform(xf);
            Radius = (xf * PointAt(0)).DistanceTo(xf * Center); Plane = p; return true;
        }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromArc(this);
    }

    public struct Ellipse
    {
        public Plane Plane { get; set; }
        public double Radius1 { get; set; }
        public double Radius2 { get; set; }
        public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
        public Point3d PointAt(double t) => Plane.PointAt(Radius1 * Math.Cos(t), Radius2 * Math.Sin(t));
        public NurbsCurve ToNurbsCurve() { var e = this; return NurbsCurve.FromPoints(Enumerable.Range(0, 65).Select(i => e.PointAt(i * 2 * Math.PI / 64)), 1); }
    }

    public struct Sphere
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        public Sphere(Plane equatorialPlane, double radius) { Center = equatorialPlane.Origin; Radius = radius; }
        public bool IsValid => Radius > 0 && Center.IsValid;
        public double Diameter => 2 * Radius;
        public BoundingBox BoundingBox => new BoundingBox(Center - new Vector3d(Radius, Radius, Radius), Center + new Vector3d(Radius, Radius, Radius));
        public Brep ToBrep() => Brep.FromSolid(BoundingBox, 4.0 / 3.0 * Math.PI * Radius * Radius * Radius, 4 * Math.PI * Radius * Radius, Center, 1);
    }

    public struct Cylinder
    {
        public Circle BaseCircle { get; set; }
        public double Height1 { get; set; }
        public double Height2 { get; set; }
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; Height1 = 0; Height2 = height; }
        public Cylinder(Circle baseCircle) : this(baseCircle, 0) { }
        public double TotalHeight => Height2 - Height1;
        public Vector3d Axis => BaseCircle.Normal;
        public Point3d Center => BaseCircle.Center;
        public bool IsValid => BaseCircle.IsValid && TotalHeight != 0;
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            var c = BaseCircle; var h = TotalHeight; var r = c.Radius;
            var bb = c.BoundingBox;
            var top = c; top.Transform(Transform.Translation(c.Normal * Height2));
            var bot = c; bot.Transform(Transform.Translation(c.Normal * Height1));
            var box = BoundingBox.Union(top.BoundingBox, bot.BoundingBox);
            bool solid = capBottom && capTop;
            double area = 2 * Math.PI * r * Math.Abs(h) + (capBottom ? Math.PI * r * r : 0) + (capTop ? Math.PI * r * r : 0);
            var center = c.Center + c.Normal * ((Height1 + Height2) / 2);
            return Brep.FromSolid(box, solid ? Math.PI * r * r * Math.Abs(h) : 0, area, center, 1 + (capBottom ? 1 : 0) + (capTop ? 1 : 0));
        }
    }

    public struct Cone
    {
        public Plane Plane { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }
        public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
        public bool IsValid => Radius > 0 && Height != 0;
        public Brep ToBrep(bool capBottom)
        {
            // The apex is at the plane's origin, the base circle a height along its normal.
            var c = new Circle(new Plane(Plane.Origin + Plane.Normal * Height, Plane.XAxis, Plane.YAxis), Radius);
            var bb = c.BoundingBox; bb.Union(Plane.Origin);
            double slant = Math.Sqrt(Radius * Radius + Height * Height);
            double area = Math.PI * Radius * slant + (capBottom ? Math.PI * Radius * Radius : 0);
            return Brep.FromSolid(bb, capBottom ? Math.PI * Radius * Radius * Math.Abs(Height) / 3 : 0, area, Plane.Origin + Plane.Normal * (Height * 3 / 4), capBottom ? 2 : 1);
        }
    }

    public struct Torus
    {
        public Plane Plane { get; set; }
        public double MajorRadius { get; set; }
        public double MinorRadius { get; set; }
        public Torus(Plane basePlane, double majorRadius, double minorRadius) { Plane = basePlane; MajorRadius = majorRadius; MinorRadius = minorRadius; }
        public bool IsValid => MajorRadius > 0 && MinorRadius > 0 && MinorRadius < MajorRadius;
        public Brep ToBrep()
        {
            var outer = new Circle(Plane, MajorRadius + MinorRadius).BoundingBox;
            var bb = BoundingBox.Union(outer, outer);
            bb.Union(Plane.Origin + Plane.Normal * MinorRadius); bb.Union(Plane.Origin - Plane.Normal * MinorRadius);
            double vol = 2 * Math.PI * Math.PI * MajorRadius * MinorRadius * MinorRadius;
            double area = 4 * Math.PI * Math.PI * MajorRadius * MinorRadius;
            return Brep.FromSolid(bb, vol, area, Plane.Origin, 1);
        }
        public RevSurface ToRevSurface() => RevSurface.FromTorus(this);
    }


    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public Polyline(int capacity) : base(capacity) { }
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) < 1e-9;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public BoundingBox BoundingBox => new BoundingBox(this);
        public void Transform(Transform xf) { for (int i = 0; i < Count; i++) this[i] = xf * this[i]; }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromPoints(this, 1);
    }
}
