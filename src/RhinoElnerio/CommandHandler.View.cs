/*
 * Commands for the viewport, scene and document that read or change the active document's views
 * and files and return anonymous objects for serialization. Most view commands work on the active
 * view and fail when there is none. The two capture commands share the static _lastViewportCapture
 * timestamp with ViewportCaptureMinInterval, so a capture through either command throttles both.
 * GetSceneInfo and NewDocument also keep GuidRegistry in step with the document, and file commands
 * pass caller-supplied paths through SanitizePath before using them.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoElnerio;

public static partial class CommandHandler
{
    private static object SetDisplayMode(JObject p)
    {
        var modeName = Require(p, "mode_name").ToString();
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        // Modes are looked up by name. The response echoes the name as given, not the canonical
        // name of the mode that was found.
        var mode = DisplayModeDescription.FindByName(modeName);
        if (mode is null)
            throw new ArgumentException(
                $"Display mode '{modeName}' not found. Common modes: Wireframe, Shaded, Rendered, Ghosted, XRay, Artistic, Pen.");
        view.ActiveViewport.DisplayMode = mode;
        view.Redraw();
        return new { mode_name = modeName };
    }

    private static object ZoomExtents(JObject p)
    {
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        view.ActiveViewport.ZoomExtents();
        view.Redraw();
        return new { success = true };
    }

    private static object SetView(JObject p)
    {
        // Lowercasing makes the match case-insensitive, and the lowercased name is what gets
        // returned.
        var viewName = Require(p, "view_name").ToString().ToLowerInvariant();
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        var viewport = view.ActiveViewport;
        switch (viewName)
        {
            case "top": viewport.SetProjection(DefinedViewportProjection.Top, null, false); break;
            case "bottom": viewport.SetProjection(DefinedViewportProjection.Bottom, null, false); break;
            case "front": viewport.SetProjection(DefinedViewportProjection.Front, null, false); break;
            case "back": viewport.SetProjection(DefinedViewportProjection.Back, null, false); break;
            case "left": viewport.SetProjection(DefinedViewportProjection.Left, null, false); break;
            case "right": viewport.SetProjection(DefinedViewportProjection.Right, null, false); break;
            case "perspective": viewport.SetProjection(DefinedViewportProjection.Perspective, null, false); break;
            default:
                throw new ArgumentException($"Unknown view: '{viewName}'. Use Top, Bottom, Front, Back, Left, Right, or Perspective.");
        }
        view.Redraw();
        return new { view_name = viewName };
    }

    private static object SetViewCamera(JObject p)
    {
        var cameraLocation = GetPoint(Require(p, "camera"));
        var target = GetPoint(Require(p, "target"));
        double? lensLength = p["lens_length"]?.Value<double>();

        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        var viewport = view.ActiveViewport;
        // SetCameraLocations takes the target first and the camera location second.
        viewport.SetCameraLocations(target, cameraLocation);
        if (lensLength.HasValue)
            viewport.Camera35mmLensLength = lensLength.Value;
        view.Redraw();
        return new
        {
            camera = new[] { cameraLocation.X, cameraLocation.Y, cameraLocation.Z },
            target = new[] { target.X, target.Y, target.Z },
            lens_length = viewport.Camera35mmLensLength
        };
    }

    private static object GetViewInfo(JObject p)
    {
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        var viewport = view.ActiveViewport;
        var loc = viewport.CameraLocation;
        var tgt = viewport.CameraTarget;
        return new
        {
            camera = new[] { loc.X, loc.Y, loc.Z },
            target = new[] { tgt.X, tgt.Y, tgt.Z },
            lens_length = viewport.Camera35mmLensLength,
            display_mode = viewport.DisplayMode?.EnglishName ?? "Unknown",
            projection = viewport.IsParallelProjection ? "parallel" : "perspective",
            view_name = view.ActiveViewport.Name
        };
    }

    private static object ZoomSelected(JObject p)
    {
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");

        // Optional: select specific objects by ID before zooming
        var idsToken = p["ids"];
        // Without ids, the zoom uses whatever is already selected. With ids, the selection is
        // cleared first so that only the listed objects frame the view.
        if (idsToken is not null)
        {
            Doc.Objects.UnselectAll();
            // A single non-array value is wrapped in a JArray so that one ID and a list of IDs
            // follow the same path.
            foreach (var idToken in idsToken as JArray ?? new JArray(idsToken))
            {
                // new Guid throws FormatException on a malformed string. Objects listed before the
                // bad one stay selected.
                var obj = FindObjectOrThrow(new Guid(idToken.ToString()));
                obj.Select(true);
            }
        }

        view.ActiveViewport.ZoomExtentsSelected();
        view.Redraw();
        return new { success = true };
    }

    private static object AddNamedView(JObject p)
    {
        var name = Require(p, "name").ToString();
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        var viewportId = view.ActiveViewportID;
        // The name is added as a named view of the active viewport, and its index in the
        // named-view table is returned.
        int index = Doc.NamedViews.Add(name, viewportId);
        return new { name, index };
    }

    private static object RestoreNamedView(JObject p)
    {
        var name = Require(p, "name").ToString();
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        // FindByName returns a negative index when no named view has that name.
        int index = Doc.NamedViews.FindByName(name);
        if (index < 0) throw new ArgumentException($"Named view '{name}' not found.");
        var viewport = view.ActiveViewport;
        Doc.NamedViews.Restore(index, viewport);
        view.Redraw();
        return new { name, restored = true };
    }

    private static object SetBackgroundColor(JObject p)
    {
        var colorToken = Require(p, "color");
        // color must be an array of at least three integers in RGB order.
        int r = colorToken[0].Value<int>();
        int g = colorToken[1].Value<int>();
        int b = colorToken[2].Value<int>();
        // Use Rhino's viewport background color setting
        Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = System.Drawing.Color.FromArgb(r, g, b);
        Doc.Views.Redraw();
        return new { color = new[] { r, g, b } };
    }

    private static object CaptureViewportImage(JObject p)
    {
        // Rate limit: enforce minimum interval between captures
        var elapsed = DateTime.UtcNow - _lastViewportCapture;
        if (elapsed < ViewportCaptureMinInterval)
        {
            // Worked example: with a 5 s interval and 1.2 s elapsed, 3.8 s remain, rounded up to
            // 4. The value is also placed in ex.Data so that callers can read it without parsing
            // the message.
            var waitSeconds = Math.Ceiling((ViewportCaptureMinInterval - elapsed).TotalSeconds);
            var ex = new InvalidOperationException(
                $"Viewport capture rate limited (min 5s between captures). " +
                $"Last capture was {elapsed.TotalSeconds:F1}s ago. Retry after {waitSeconds:F0}s.");
            ex.Data["retry_after_seconds"] = waitSeconds;
            throw ex;
        }

        int width = p["width"]?.Value<int>() ?? 800;
        int height = p["height"]?.Value<int>() ?? 600;
        var viewName = p["view_name"]?.ToString();
        var displayMode = p["display_mode"]?.ToString();
        var transparent = p["transparent"]?.Value<bool>() ?? false;

        RhinoView view;
        if (!string.IsNullOrEmpty(viewName))
        {
            // The second argument turns off case sensitivity when looking up the view's main
            // viewport name.
            view = Doc.Views.Find(viewName, false) ?? throw new ArgumentException($"View '{viewName}' not found.");
        }
        else
        {
            view = Doc.Views.ActiveView ?? throw new InvalidOperationException("No active viewport.");
        }

        // Optionally switch display mode for this capture
        DisplayModeDescription? originalMode = null;
        if (!string.IsNullOrEmpty(displayMode))
        {
            // The mode is validated before anything changes. An unknown name therefore fails
            // without touching the view, and there is nothing to restore.
            var mode = DisplayModeDescription.FindByName(displayMode);
            if (mode is null) throw new ArgumentException($"Display mode '{displayMode}' not found.");
            originalMode = view.ActiveViewport.DisplayMode;
            view.ActiveViewport.DisplayMode = mode;
            // The view is redrawn so that the capture renders in the new mode.
            view.Redraw();
        }

        try
        {
            var size = new System.Drawing.Size(width, height);
            var bitmap = view.CaptureToBitmap(size);
            if (bitmap is null)
                throw new InvalidOperationException("Viewport capture failed.");

            using var ms = new MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The timestamp is updated only after a successful encode, so failed captures do not
            // start a new wait period.
            _lastViewportCapture = DateTime.UtcNow;
            return new { base64 = Convert.ToBase64String(ms.ToArray()), width, height };
        }
        finally
        {
            // Restore original display mode
            if (originalMode is not null)
            {
                view.ActiveViewport.DisplayMode = originalMode;
                view.Redraw();
            }
        }
    }

    private static object GetSceneInfo(JObject p)
    {
        int limit = p["limit"]?.Value<int>() ?? 100;

        // Registry entries for deleted objects are purged before listing, so the registry matches
        // the document's live objects.
        GuidRegistry.PurgeDeleted(Doc);

        var layers = Doc.Layers.Where(l => l is not null && !l.IsDeleted).Select(l => new
        {
            name = l.Name,
            visible = l.IsVisible,
            locked = l.IsLocked
        }).ToList();

        // limit is applied after deleted objects are filtered out. object_count below still
        // reports Doc.Objects.Count, so it can exceed the length of the list.
        var objects = Doc.Objects.Where(o => o != null && !o.IsDeleted).Take(limit).Select(o =>
        {
            // "Default" is reported when the layer index is missing, out of range, or throws on
            // lookup.
            string layerName = "Default";
            try
            {
                int layerIdx = o.Attributes?.LayerIndex ?? -1;
                if (layerIdx >= 0 && layerIdx < Doc.Layers.Count)
                {
                    var layer = Doc.Layers[layerIdx];
                    if (layer is not null)
                        layerName = layer.Name;
                }
            }
            catch { /* skip objects with invalid layer references */ }

            return new
            {
                id = o.Id.ToString(),
                name = o.Attributes?.Name,
                type = o.ObjectType.ToString(),
                layer = layerName
            };
        }).ToList();

        return new
        {
            layer_count = Doc.Layers.Count,
            object_count = Doc.Objects.Count,
            unit_system = Doc.ModelUnitSystem.ToString(),
            model_abs_tolerance = Doc.ModelAbsoluteTolerance,
            layers,
            objects
        };
    }

    private static object CaptureViewport(JObject p)
    {
        // Rate limit: enforce minimum interval between captures
        var elapsed = DateTime.UtcNow - _lastViewportCapture;
        // Same throttle as CaptureViewportImage, and both read and write the same timestamp.
        if (elapsed < ViewportCaptureMinInterval)
        {
            var waitSeconds = Math.Ceiling((ViewportCaptureMinInterval - elapsed).TotalSeconds);
            var ex = new InvalidOperationException(
                $"Viewport capture rate limited (min 5s between captures). " +
                $"Last capture was {elapsed.TotalSeconds:F1}s ago. Retry after {waitSeconds:F0}s.");
            ex.Data["retry_after_seconds"] = waitSeconds;
            throw ex;
        }

        int width = p["width"]?.Value<int>() ?? 800;
        int height = p["height"]?.Value<int>() ?? 600;
        var view = Doc.Views.ActiveView;
        if (view is null) throw new InvalidOperationException("No active viewport.");
        var size = new System.Drawing.Size(width, height);
        var bitmap = view.CaptureToBitmap(size);
        if (bitmap is null) throw new InvalidOperationException("Viewport capture failed.");
        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        _lastViewportCapture = DateTime.UtcNow;
        // Unlike CaptureViewportImage, this always uses the active view and its current mode, and
        // it returns only the image data.
        return new { base64 = Convert.ToBase64String(ms.ToArray()) };
    }

    private static object SaveDocument(JObject p)
    {
        string? path = p["path"]?.ToString();
        if (string.IsNullOrEmpty(path))
        {
            // With no path given, the document's existing path is used as-is. SanitizePath is
            // applied only to caller-supplied paths.
            path = Doc.Path;
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("No file path available. Provide a 'path' parameter.");
        }
        else
        {
            path = SanitizePath(path);
        }
        if (!Doc.WriteFile(path, new Rhino.FileIO.FileWriteOptions()))
            throw new InvalidOperationException($"Failed to save document to '{path}'.");
        return new { path };
    }

    private static object OpenDocument(JObject p)
    {
        string path = SanitizePath(Require(p, "path").ToString());
        // alreadyOpen reports whether the file was already open instead of newly loaded.
        var doc = Rhino.RhinoDoc.Open(path, out bool alreadyOpen);
        if (doc is null)
            throw new InvalidOperationException($"Failed to open document: '{path}'.");
        return new { name = doc.Name, already_open = alreadyOpen };
    }

    private static object NewDocument(JObject p)
    {
        string? templatePath = p["template_path"]?.ToString();

        Rhino.RhinoDoc? doc;
        if (!string.IsNullOrEmpty(templatePath))
        {
            templatePath = SanitizePath(templatePath);
            doc = Rhino.RhinoDoc.Create(templatePath);
        }
        else
        {
            // A null template creates a document without a template file.
            doc = Rhino.RhinoDoc.Create(null);
        }
        if (doc is null)
            throw new InvalidOperationException("Failed to create new document.");
        // The GUID registry is cleared only after the new document exists, so a failed create
        // leaves it intact.
        GuidRegistry.Clear();
        return new { name = doc.Name };
    }

    private static object SaveDocumentAs(JObject p)
    {
        string path = SanitizePath(Require(p, "path").ToString());
        if (!Doc.WriteFile(path, new Rhino.FileIO.FileWriteOptions()))
            throw new InvalidOperationException($"Failed to save document to '{path}'.");
        return new { path };
    }

    private static object GetDocumentPath(JObject p)
    {
        var path = Doc.Path;
        // An unsaved document has no path. It is reported as an empty string, and is_saved is
        // derived from whether a path exists.
        return new
        {
            path = path ?? "",
            name = Doc.Name,
            is_saved = !string.IsNullOrEmpty(path),
            unit_system = Doc.ModelUnitSystem.ToString(),
            model_abs_tolerance = Doc.ModelAbsoluteTolerance
        };
    }
}
