// Stand-in for RhinoCommon (Rhino.Display, Rhino.ApplicationSettings): one view per document with a camera, a
// construction plane and a display mode; capture draws a plain bitmap (background and each object's box outline,
// seen along the camera). Only the members Rhino Elnerio calls.
using System;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7 }

    public class DisplayModeDescription
    {
        private static readonly DisplayModeDescription[] _modes =
            new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic" }
            .Select(n => new DisplayModeDescription(n)).ToArray();
        /// <summary>
        /// A new random Id is made on each run, whereas the built-in display modes in Rhino keep
        /// the same Id from session to session.
        /// </summary>
        private DisplayModeDescription(string name) { EnglishName = name; Id = Guid.NewGuid(); }
        public string EnglishName { get; }
        public string LocalName => EnglishName;
        public Guid Id { get; }
        public static DisplayModeDescription FindByName(string englishName) =>
            _modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public class RhinoViewport
    {
        private Plane _cplane = Plane.WorldXY;
        internal RhinoViewport(RhinoDoc doc, string name) { Doc = doc; Name = name; Id = Guid.NewGuid(); DisplayMode = DisplayModeDescription.FindByName("Wireframe"); }
        internal RhinoDoc Doc;
        public string Name { get; set; }
        public Guid Id { get; }
        public DisplayModeDescription DisplayMode { get; set; }
        public Point3d CameraLocation { get; private set; } = new Point3d(50, -50, 50);
        public Point3d CameraTarget { get; private set; } = Point3d.Origin;
        public Vector3d CameraDirection => CameraTarget - CameraLocation;
        public Vector3d CameraUp { get; private set; } = Vector3d.ZAxis;
        public double Camera35mmLensLength { get; set; } = 50;
        public bool IsParallelProjection { get; private set; }
        public bool IsPerspectiveProjection => !IsParallelProjection;
        public Plane ConstructionPlane() => _cplane;
        public void SetConstructionPlane(Plane plane) { _cplane = plane; }
        /// <summary>
        /// The flag is ignored here: given true, Rhino also moves the target to keep the camera
        /// direction, but this only moves the camera.
        /// </summary>
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation) { CameraLocation = cameraLocation; }
        /// <summary>
        /// This also ignores its flag: given true, Rhino moves the camera along with the target,
        /// but here only the target moves.
        /// </summary>
        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation) { CameraTarget = targetLocation; }
        public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation) { CameraTarget = targetLocation; CameraLocation = cameraLocation; return true; }
        public bool SetProjection(DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
        {
            double d = Math.Max(CameraLocation.DistanceTo(CameraTarget), 1);
            var t = CameraTarget;
            switch (projection)
            {
                case DefinedViewportProjection.Top: CameraLocation = t + Vector3d.ZAxis * d; CameraUp = Vector3d.YAxis; break;
                case DefinedViewportProjection.Bottom: CameraLocation = t - Vector3d.ZAxis * d; CameraUp = Vector3d.YAxis; break;
                case DefinedViewportProjection.Front: CameraLocation = t - Vector3d.YAxis * d; CameraUp = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Back: CameraLocation = t + Vector3d.YAxis * d; CameraUp = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Left: CameraLocation = t - Vector3d.XAxis * d; CameraUp = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Right: CameraLocation = t + Vector3d.XAxis * d; CameraUp = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Perspective: CameraLocation = t + new Vector3d(1, -1, 1) * (d / Math.Sqrt(3)); CameraUp = Vector3d.ZAxis; break;
                default: return false;
            }
            IsParallelProjection = projection != DefinedViewportProjection.Perspective;
            if (!string.IsNullOrEmpty(viewName)) Name = viewName;
            if (updateConstructionPlane && IsParallelProjection) _cplane = new Plane(Point3d.Origin, CameraLocation - CameraTarget);
            return true;
        }
        private bool ZoomTo(BoundingBox bb)
        {
            if (!bb.IsValid) return false;
            var dir = CameraDirection; if (!dir.Unitize()) dir = new Vector3d(-1, 1, -1) / Math.Sqrt(3);
            double r = Math.Max(bb.Diagonal.Length / 2, 1e-3);
            CameraTarget = bb.Center;
            // Unlike Rhino, this ignores lens and view size: the camera backs off 2.5
            // half-diagonals, so a box with a 10-unit diagonal puts it 12.5 units from the box
            // center.
            CameraLocation = bb.Center - dir * (r * 2.5);
            return true;
        }
        public bool ZoomExtents()
        {
            var bb = BoundingBox.Empty;
            foreach (var o in Doc.Objects) if (o.Visible) bb.Union(o.Geometry.GetBoundingBox(true));
            return ZoomTo(bb);
        }
        public bool ZoomExtentsSelected()
        {
            var bb = BoundingBox.Empty;
            foreach (var o in Doc.Objects.GetSelectedObjects(false, false)) bb.Union(o.Geometry.GetBoundingBox(true));
            return ZoomTo(bb);
        }
    }

    /// <summary>A saved camera (named views).</summary>
    public class ViewportInfo
    {
        private readonly Point3d _location, _target;
        private readonly double _lens;
        public ViewportInfo(RhinoViewport rhinoViewport) { _location = rhinoViewport.CameraLocation; _target = rhinoViewport.CameraTarget; _lens = rhinoViewport.Camera35mmLensLength; }
        public Point3d CameraLocation => _location;
        internal void ApplyTo(RhinoViewport vp) { vp.SetCameraLocations(_target, _location); vp.Camera35mmLensLength = _lens; }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name) { Document = doc; MainViewport = new RhinoViewport(doc, name); }
        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport => MainViewport;
        public Guid ActiveViewportID => MainViewport.Id;
        /// <summary>
        /// Does nothing here, whereas Rhino redraws the view.
        /// </summary>
        public void Redraw() { }

                /// <summary>Draws the background and each visible object's box outline, seen along the camera.</summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            if (size.Width <= 0 || size.Height <= 0) return null;
            var vp = MainViewport;
            var bmp = new Bitmap(size.Width, size.Height);
            var dir = vp.CameraDirection; if (!dir.Unitize()) dir = -Vector3d.ZAxis;
            var up = vp.CameraUp;
            var right = Vector3d.CrossProduct(dir, up); if (!right.Unitize()) right = Vector3d.XAxis;
            up = Vector3d.CrossProduct(right, dir); up.Unitize();
            var objs = Document.Objects.Where(o => o.Visible).ToList();
            var all = BoundingBox.Empty;
            foreach (var o in objs) all.Union(o.Geometry.GetBoundingBox(true));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);
                if (!all.IsValid) return bmp;
                var corners = all.GetCorners();
                double minX = corners.Min(c => new Vector3d(c) * right), maxX = corners.Max(c => new Vector3d(c) * right);
                double minY = corners.Min(c => new Vector3d(c) * up), maxY = corners.Max(c => new Vector3d(c) * up);
                // Every view is captured as a parallel projection scaled to fit all visible
                // objects at 80%, ignoring camera distance and lens: a 10 by 5 extent in a 400 by
                // 300 image gives 0.8 × min(40, 60) = 32 pixels per unit.
                double scale = 0.8 * Math.Min(size.Width / Math.Max(maxX - minX, 1e-9), size.Height / Math.Max(maxY - minY, 1e-9));
                PointF Project(Point3d p) => new PointF(
                    (float)(size.Width / 2.0 + (new Vector3d(p) * right - (minX + maxX) / 2) * scale),
                    (float)(size.Height / 2.0 - (new Vector3d(p) * up - (minY + maxY) / 2) * scale));
                int[][] edges = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 }, new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 4 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
                foreach (var o in objs)
                {
                    var c = o.Geometry.GetBoundingBox(true).GetCorners();
                    using (var pen = new Pen(o.Attributes.DrawColor(Document), 1))
                        foreach (var e in edges) g.DrawLine(pen, Project(c[e[0]]), Project(c[e[1]]));
                }
            }
            return bmp;
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(160, 160, 160);
    }
}

namespace Rhino.Display
{
    public enum PointStyle { Simple = 0, ControlPoint = 1, ActivePoint = 2, X = 3 }

    /// <summary>Draws nothing: the stand-in's views are not drawn, so a conduit only keeps its Enabled state.</summary>
    public abstract class DisplayConduit
    {
        public bool Enabled { get; set; }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
    }

    public class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public class DisplayPipeline
    {
        public void DrawCurve(Geometry.Curve curve, Color color, int thickness) { }
        public void DrawBrepWires(Geometry.Brep brep, Color color, int wireDensity) { }
        public void DrawMeshWires(Geometry.Mesh mesh, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
    }
}
