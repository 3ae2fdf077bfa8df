using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoElnerio.UI;

/// <summary>
/// Draws preview geometry as an overlay in the viewport until it is
/// cleared or baked into the active document. A singleton so that the
/// preview can be set and baked from different places.
/// </summary>
public class PreviewConduit : DisplayConduit
{
    private static PreviewConduit _instance;
    public static PreviewConduit Instance => _instance ??= new PreviewConduit();

    private readonly List<GeometryBase> _geometry = new List<GeometryBase>();
    private readonly object _lock = new object();

    /// <summary>True while there is at least one geometry pending to draw or bake.</summary>
    public bool HasPreview
    {
        get { lock (_lock) return _geometry.Count > 0; }
    }

    private static readonly Color PreviewColor = Color.FromArgb(0, 200, 220);

    /// <summary>Replaces the preview geometry, turns the overlay on and redraws.</summary>
    public void SetPreview(List<GeometryBase> geometry)
    {
        lock (_lock)
        {
            _geometry.Clear();
            if (geometry != null)
                _geometry.AddRange(geometry);
        }
        Enabled = true;
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>Removes the geometry and hides the preview.</summary>
    public void Clear()
    {
        lock (_lock) _geometry.Clear();
        Enabled = false;
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>Adds the preview geometry to the active document, clears the preview and returns the new object ids.</summary>
    public List<Guid> BakeToDocument()
    {
        var ids = new List<Guid>();
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return ids;

        lock (_lock)
        {
            foreach (var geom in _geometry)
            {
                if (geom == null) continue;
                var id = doc.Objects.Add(geom);
                if (id != Guid.Empty) ids.Add(id);
            }
            _geometry.Clear();
        }

        Enabled = false;
        doc.Views.Redraw();
        return ids;
    }

    protected override void DrawOverlay(DrawEventArgs e)
    {
        lock (_lock)
        {
            foreach (var geom in _geometry)
            {
                if (geom == null) continue;

                if (geom is Curve curve)
                    e.Display.DrawCurve(curve, PreviewColor, 2);
                else if (geom is Brep brep)
                    e.Display.DrawBrepWires(brep, PreviewColor, 1);
                else if (geom is Mesh mesh)
                    e.Display.DrawMeshWires(mesh, PreviewColor);
                else if (geom is Surface surface)
                {
                    var surfBrep = surface.ToBrep();
                    if (surfBrep != null)
                        e.Display.DrawBrepWires(surfBrep, PreviewColor, 1);
                }
                else if (geom is Rhino.Geometry.Point pt)
                    e.Display.DrawPoint(pt.Location, PointStyle.X, 5, PreviewColor);
            }
        }
    }
}
