// Stand-in for RhinoCommon (Rhino.Geometry annotations, hatches, block references): plain holders of the points and
// text they are made from. Only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public struct Vector2d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public bool Unitize() { double l = Length; if (l <= 0) return false; X /= l; Y /= l; return true; }
    }

    public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }

    /// <summary>Text and dimensions: a plane and the points that place them.</summary>
    public abstract class AnnotationBase : GeometryBase
    {
        protected List<Point3d> Anchors = new List<Point3d>();
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        public double TextHeight { get; set; } = 1.0;
        public Font Font { get; set; }
        public override ObjectType ObjectType => ObjectType.Annotation;
        protected override IEnumerable<Point3d> BoxPoints() => Anchors.Count > 0 ? Anchors : new List<Point3d> { Plane.Origin };
        protected override void ApplyTransform(Transform xf)
        {
            var p = Plane; p.Transform(xf); Plane = p;
            for (int i = 0; i < Anchors.Count; i++) Anchors[i] = xf * Anchors[i];
        }
        protected override void CopyInternals() { Anchors = new List<Point3d>(Anchors); }
    }

    public class TextEntity : AnnotationBase
    {
        public TextEntity() { }
    }

    public class Leader : AnnotationBase
    {
        internal Leader(Plane plane, IEnumerable<Point3d> points, string text) { Plane = plane; Anchors.AddRange(points); PlainText = text; }
    }

    public abstract class Dimension : AnnotationBase
    {
        public double NumericValue { get; protected set; }
    }

    public class LinearDimension : Dimension
    {
        /// <summary>
        /// dimtype, dimStyle, horizontal and rotationInPlane are ignored, and NumericValue is the
        /// straight 3D distance between the points. For (0,0,0) and (3,4,0) it is 5 even for a
        /// Rotated dimension, which in RhinoCommon measures only along its rotated direction.
        /// </summary>
        public static LinearDimension Create(AnnotationType dimtype, DimensionStyle dimStyle, Plane plane, Vector3d horizontal, Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane)
        {
            if (defpoint1.DistanceTo(defpoint2) <= 0) return null;
            var d = new LinearDimension { Plane = plane, NumericValue = defpoint1.DistanceTo(defpoint2) };
            d.Anchors.AddRange(new[] { defpoint1, defpoint2, dimlinepoint });
            return d;
        }
    }

    public class AngularDimension : Dimension
    {
        public static AngularDimension Create(DimensionStyle dimStyle, Plane plane, Vector3d horizontal, Point3d centerpoint, Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint)
        {
            double a = Vector3d.VectorAngle(defpoint1 - centerpoint, defpoint2 - centerpoint);
            if (!RhinoMath.IsValidDouble(a)) return null;
            var d = new AngularDimension { Plane = plane, NumericValue = RhinoMath.ToDegrees(a) };
            d.Anchors.AddRange(new[] { centerpoint, defpoint1, defpoint2, dimlinepoint });
            return d;
        }
    }

    public class RadialDimension : Dimension
    {
        public static RadialDimension Create(DimensionStyle dimStyle, AnnotationType dimtype, Plane plane, Point3d centerPoint, Point3d radiusPoint, Point3d dimlinePoint)
        {
            double r = centerPoint.DistanceTo(radiusPoint);
            if (r <= 0) return null;
            var d = new RadialDimension { Plane = plane, NumericValue = dimtype == AnnotationType.Diameter ? 2 * r : r };
            d.Anchors.AddRange(new[] { centerPoint, radiusPoint, dimlinePoint });
            return d;
        }
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;
        public override ObjectType ObjectType => ObjectType.TextDot;
        protected override IEnumerable<Point3d> BoxPoints() { yield return Point; }
        protected override void ApplyTransform(Transform xf) { Point = xf * Point; }
    }

    public class Hatch : GeometryBase
    {
        private Curve _boundary;
        private Hatch(Curve boundary, int patternIndex, double rotation, double scale) { _boundary = boundary.DuplicateCurve(); PatternIndex = patternIndex; PatternRotation = rotation; PatternScale = scale; }
        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; }
        public override ObjectType ObjectType => ObjectType.Hatch;
        protected override IEnumerable<Point3d> BoxPoints() => _boundary.Vertices;
        protected override void ApplyTransform(Transform xf) => _boundary.Transform(xf);
        protected override void CopyInternals() { _boundary = _boundary.DuplicateCurve(); }
        /// <summary>
        /// tolerance (at least 1e-6) is used only for the planarity test. Each closed planar curve
        /// becomes its own hatch, whereas RhinoCommon treats curves inside others as holes.
        /// </summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            var r = curves.Where(c => c != null && c.IsClosed && c.IsPlanar(Math.Max(tolerance, 1e-6)))
                .Select(c => new Hatch(c, hatchPatternIndex, rotationRadians, scale)).ToArray();
            return r.Length == 0 ? null : r;
        }
    }

    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        internal BoundingBox DefinitionBox = BoundingBox.Empty;
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        protected override IEnumerable<Point3d> BoxPoints()
        {
            if (!DefinitionBox.IsValid) { yield return Xform * Point3d.Origin; yield break; }
            foreach (var c in DefinitionBox.GetCorners()) yield return Xform * c;
        }
        protected override void ApplyTransform(Transform xf) { Xform = xf * Xform; }
    }
}
