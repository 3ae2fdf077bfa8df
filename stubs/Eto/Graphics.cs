// Stand-in for Eto.Drawing painting types: a Graphics that draws nothing, brushes, pens and paths that keep their values.
using System;
using System.Collections.Generic;

namespace Eto.Drawing
{
    public struct RectangleF
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float Left => X;
        public float Top => Y;
        public float Right => X + Width;
        public float Bottom => Y + Height;
    }

    public abstract class Brush : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class SolidBrush : Brush
    {
        public Color Color { get; set; }
        public SolidBrush(Color color) { Color = color; }
    }

    public sealed class Graphics
    {
        public void FillEllipse(Brush brush, float x, float y, float width, float height) { }
        public void FillEllipse(Color color, float x, float y, float width, float height) { }
        public void FillPath(Color color, GraphicsPath path) { }
        public void DrawPath(Pen pen, GraphicsPath path) { }
        public void SaveTransform() { }
        public void RestoreTransform() { }
        public void TranslateTransform(float x, float y) { }
        public void RotateTransform(float angle) { }
        public void ScaleTransform(float scale) { }
    }

    public enum PenLineCap { Butt, Round, Square }

    public sealed class Pen : IDisposable
    {
        public Color Color { get; set; }
        public float Thickness { get; set; }
        public PenLineCap LineCap { get; set; }
        public Pen(Color color, float thickness = 1f) { Color = color; Thickness = thickness; }
        public void Dispose() { }
    }

    /// <summary>A path that keeps its figures' points.</summary>
    public sealed class GraphicsPath : IDisposable
    {
        public List<PointF> Points { get; } = new List<PointF>();
        public void MoveTo(float x, float y) => Points.Add(new PointF(x, y));
        public void LineTo(float x, float y) => Points.Add(new PointF(x, y));
        /// <summary>
        /// Keeps only the start and end points and drops both control points, whereas an Eto path
        /// keeps the curve itself.
        /// </summary>
        public void AddBezier(PointF start, PointF control1, PointF control2, PointF end) { Points.Add(start); Points.Add(end); }
        /// <summary>
        /// Adds nothing here, while in Eto closing a figure joins its last point back to its first.
        /// </summary>
        public void CloseFigure() { }
        public void Dispose() { }
    }
}
