/*
 * Turns a raster image into Rhino curves in two ways: by tracing the boundaries between dark and
 * light pixels, or by sorting sampled pixel colours into named regions and outlining each one.
 * TraceImageToCurves reads the request and chooses a tracer. One tracer drives an externally
 * loaded Vectorize assembly through reflection. The other is a built-in pipeline of thresholding,
 * marching squares and segment chaining. SampleImageRegion samples a pixel grid and gives each
 * sample to the first matching colour range from a preset, the request or a fallback, then
 * clusters the points and outlines each cluster with a convex hull. Every curve goes into the
 * shared Doc, and each entry point redraws the views once at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Input;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Render;
using Rhino.DocObjects.Tables;
using GH = Grasshopper;
using GhKernel = Grasshopper.Kernel;
using GhDoc = Grasshopper.Kernel.GH_Document;
using GhObj = Grasshopper.Kernel.GH_DocumentObject;
using GhComp = Grasshopper.Kernel.GH_Component;
using GhParam = Grasshopper.Kernel.IGH_Param;
using GhTypes = Grasshopper.Kernel.Types;
using GhContainers = Grasshopper.Kernel.Special;
using GhPanel = Grasshopper.Kernel.Special.GH_Panel;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // Vision API — traces image lines into curves. Prefers Vectorize.dll (full Potrace) if installed.
        // Falls back to native Marching Squares if not.
        private static object TraceImageToCurves(JObject p)
        {
            // image_path is the only required parameter, and a path to a missing file fails before
            // any layer is created.
            string imagePath = SanitizePath(Require(p, "image_path").ToString());
            if (!File.Exists(imagePath)) throw new ArgumentException($"Image file not found: '{imagePath}'");

            // threshold is compared against a 0–255 luminance value, so the default of 128 splits
            // the range in half.
            int threshold = p["threshold"]?.Value<int>() ?? 128;
            bool invert = p["invert"]?.Value<bool>() ?? false;
            int minContourLength = p["min_contour_length"]?.Value<int>() ?? 20;
            double simplifyTolerance = p["simplify_tolerance"]?.Value<double>() ?? 2.0;
            double scale = p["scale"]?.Value<double>() ?? 1.0;
            Point3d origin = p["origin"] != null ? GetPoint(p["origin"])! : Point3d.Origin;
            string? layerName = p["layer"]?.ToString();
            string engine = p["engine"]?.ToString()?.ToLowerInvariant() ?? "auto";

            // -1 means no layer was requested, and the tracers then leave the default layer in the
            // attributes.
            int layerIndex = -1;
            if (!string.IsNullOrEmpty(layerName))
                layerIndex = EnsureLayer(layerName);

            int imageWidth, imageHeight;
            // The image is opened here only to report its size; each tracer opens the file again
            // on its own.
            using (var probe = new Bitmap(imagePath)) { imageWidth = probe.Width; imageHeight = probe.Height; }

            // "vectorize" forces the plugin, "auto" uses it only when the assembly is found, and
            // any other value, such as "native", takes the built-in path.
            bool useVectorize = false;
            if (engine == "vectorize") useVectorize = true;
            else if (engine == "auto") useVectorize = GetVectorizeAssembly() != null;

            List<string> curveIds;
            string method;
            if (useVectorize)
            {
                var asm = GetVectorizeAssembly();
                // Reached only when "vectorize" was forced without the assembly, because "auto"
                // has already checked for it.
                if (asm == null) throw new InvalidOperationException("Vectorize plugin not found. Install from food4rhino or use engine='native'.");
                curveIds = TraceWithVectorize(asm, imagePath, threshold, invert, minContourLength, scale, origin, layerIndex);
                method = "vectorize";
            }
            else
            {
                curveIds = TraceWithMarchingSquares(imagePath, threshold, invert, minContourLength, simplifyTolerance, scale, origin, layerIndex);
                method = "native";
            }

            Doc.Views.Redraw();

            var bbox = BoundingBox.Empty;
            // The bounds are built from the stored document objects, so ids whose objects cannot
            // be found add nothing, and an empty list leaves the box invalid and reports null.
            foreach (var id in curveIds) { if (Guid.TryParse(id, out var gg) && Doc.Objects.FindId(gg) is RhinoObject ro) bbox.Union(ro.Geometry.GetBoundingBox(true)); }

            return new
            {
                curves_created = curveIds.Count,
                curve_ids = curveIds,
                bounding_box = bbox.IsValid ? new { min = new[] { bbox.Min.X, bbox.Min.Y, bbox.Min.Z }, max = new[] { bbox.Max.X, bbox.Max.Y, bbox.Max.Z } } : null,
                image_size = new { width = imageWidth, height = imageHeight },
                method
            };
        }

        /// <summary>
        /// Drives the Vectorize.Potrace type entirely through reflection and converts each traced
        /// contour, a list of Bezier or line segments, into joined Rhino curves. No compile-time
        /// reference to the assembly is needed.
        /// </summary>
        private static List<string> TraceWithVectorize(Assembly asm, string path, int threshold, bool invert, int minContourLength, double scale, Point3d origin, int layerIndex)
        {
            var potraceType = asm.GetType("Vectorize.Potrace");
            if (potraceType == null) throw new InvalidOperationException("Vectorize.Potrace type not found in assembly.");

            var instance = Activator.CreateInstance(potraceType);
            // SetField matches names case-insensitively and skips fields that do not exist, so a
            // renamed field is ignored without an error.
            SetField(potraceType, instance, "Treshold", (double)threshold);
            SetField(potraceType, instance, "curveoptimizing", true);
            // With the default minContourLength of 20 this is Max(2, 2) = 2, and below 30 it never
            // drops under 2.
            SetField(potraceType, instance, "turdsize", Math.Max(2, minContourLength / 10));

            var curveType = asm.GetType("Vectorize.Curve")!;
            // The List<List<Curve>> type is built at runtime so GetMethod can match
            // Potrace_Trace's parameter signature exactly.
            var segmentType = typeof(List<>).MakeGenericType(curveType);
            var curvesType = typeof(List<>).MakeGenericType(segmentType);
            var curvesList = Activator.CreateInstance(curvesType)!;

            using (var bitmap = new Bitmap(path))
            {
                // When inverting, a second bitmap is made, and the finally block disposes only
                // that copy; the using block disposes the original.
                var source = invert ? InvertBitmap(bitmap) : bitmap;
                try
                {
                    var methodInfo = potraceType.GetMethod("Potrace_Trace", new[] { typeof(Bitmap), curvesType });
                    if (methodInfo == null) throw new InvalidOperationException("Potrace_Trace method not found.");
                    methodInfo.Invoke(instance, new object[] { source, curvesList });
                }
                finally { if (invert && source != bitmap) source.Dispose(); }
            }

            var curveIds = new List<string>();
            int totalContours = (int)curvesType.GetProperty("Count")!.GetValue(curvesList)!;
            var curveItem = curvesType.GetProperty("Item")!;
            var kindProp = curveType.GetProperty("Kind")!;
            var toNurb = curveType.GetMethod("ToNurbsCurve")!;
            var toLine = curveType.GetMethod("ToLineCurve")!;
            // The enum value is resolved by name so each segment's Kind can be compared without
            // referencing the enum type.
            var bezierKind = Enum.Parse(asm.GetType("Vectorize.CurveKind")!, "Bezier");

            var attrs = new ObjectAttributes();
            if (layerIndex >= 0) attrs.LayerIndex = layerIndex;

            for (int i = 0; i < totalContours; i++)
            {
                var segments = curveItem.GetValue(curvesList, new object[] { i })!;
                int segCount = (int)segmentType.GetProperty("Count")!.GetValue(segments)!;
                var segItem = segmentType.GetProperty("Item")!;

                // With minContourLength 20, a contour of fewer than 4 segments is skipped; integer
                // division makes any value below 5 a threshold of 0.
                if (segCount < minContourLength / 5) continue;

                var rhinoCurves = new List<Curve>();
                for (int j = 0; j < segCount; j++)
                {
                    var seg = segItem.GetValue(segments, new object[] { j })!;
                    var kind = kindProp.GetValue(seg)!;
                    Curve? rc = null;
                    if (kind.Equals(bezierKind))
                        rc = (NurbsCurve?)toNurb.Invoke(seg, null);
                    else
                        rc = (LineCurve?)toLine.Invoke(seg, null);
                    if (rc != null) rhinoCurves.Add(rc);
                }

                if (rhinoCurves.Count == 0) continue;

                // Segments are joined with a tolerance of 1.0 before scaling, and a contour whose
                // pieces cannot all be joined yields several curves.
                var joined = Curve.JoinCurves(rhinoCurves, 1.0);
                foreach (var curve in joined)
                {
                    if (scale != 1.0 || origin != Point3d.Origin)
                    {
                        // The product applies the scale about the world origin first and the
                        // translation second, so image point (10, 5) with scale 2 and origin (100,
                        // 0, 0) lands at (120, 10, 0).
                        var xf = Transform.Scale(Point3d.Origin, scale);
                        if (origin != Point3d.Origin) xf = Transform.Translation(new Vector3d(origin)) * xf;
                        curve.Transform(xf);
                    }

                    var id = Doc.Objects.AddCurve(curve, attrs);
                    // Failed additions return Guid.Empty and are left out of the result instead of
                    // raising an error.
                    if (id != Guid.Empty) curveIds.Add(id.ToString());
                }
            }

            return curveIds;
        }

        /// <summary>
        /// Sets a public instance field by name when it exists, converting the value to the field's
        /// type first. For example, the int passed for turdsize is converted if that field is
        /// declared as double.
        /// </summary>
        private static void SetField(Type type, object instance, string fieldName, object value)
        {
            var field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (field != null)
            {
                if (field.FieldType != value.GetType()) value = Convert.ChangeType(value, field.FieldType);
                field.SetValue(instance, value);
            }
        }

        /// <summary>
        /// Built-in tracer: it thresholds the image into a boolean grid, extracts boundary segments
        /// cell by cell, chains them into point lists, and then maps each list into model space as
        /// a polyline.
        /// </summary>
        private static List<string> TraceWithMarchingSquares(
            string path, int threshold, bool invert, int minContourLength,
            double simplifyTolerance, double scale, Point3d origin, int layerIndex)
        {
            bool[,] grid;
            int w, h;
            using (var bmp = new Bitmap(path))
            {
                w = bmp.Width; h = bmp.Height;
                grid = ThresholdImage(bmp, threshold, invert);
            }

            var segments = MarchingSquaresExtract(grid, w, h);
            var contours = ChainSegments(segments);

            var curveIds = new List<string>();
            var attrs = new ObjectAttributes();
            if (layerIndex >= 0) attrs.LayerIndex = layerIndex;

            foreach (var contour in contours)
            {
                // Here minContourLength is compared against the point count divided by 5, so the
                // default of 20 drops chains of fewer than 4 points.
                if (contour.Count < minContourLength / 5) continue;

                var pts = new List<Point3d>();
                foreach (var pt in contour)
                {
                    double x2 = pt.X * scale + origin.X;
                    // Image rows grow downward and model Y grows upward, so with h = 100, scale 2
                    // and origin Y 0 a point at row 10 maps to Y = 180.
                    double y2 = (h - pt.Y) * scale + origin.Y;
                    pts.Add(new Point3d(x2, y2, origin.Z));
                }

                var curve = new PolylineCurve(new Polyline(pts));
                // The tolerances are multiplied by scale because the curve is already in model
                // units; curves with 4 or fewer points are kept as they are.
                if (simplifyTolerance > 0 && curve.PointCount > 4)
                {
                    var simplified = curve.Simplify(
                        CurveSimplifyOptions.All,
                        simplifyTolerance * scale,
                        simplifyTolerance * scale * 0.1);
                    // If simplification returns something other than a polyline curve, the
                    // original polyline is kept.
                    if (simplified != null) curve = simplified as PolylineCurve ?? curve;
                }

                var id = Doc.Objects.AddCurve(curve, attrs);
                if (id != Guid.Empty) curveIds.Add(id.ToString());
            }

            return curveIds;
        }

        /// <summary>
        /// Returns a grid indexed [x, y] where true marks a pixel darker than the threshold, or
        /// lighter when invert is set.
        /// </summary>
        private static bool[,] ThresholdImage(Bitmap bmp, int threshold, bool invert)
        {
            int w = bmp.Width, h = bmp.Height;
            var grid = new bool[w, h];
            var rect = new Rectangle(0, 0, w, h);
            // Locking as 32bpp ARGB converts any source format to 4 bytes per pixel, stored in
            // memory in the order blue, green, red, alpha, which is what the offsets below rely
            // on.
            var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Stride can include row padding, so rows are addressed by y * Stride and not by
                // width * 4.
                int bytes = Math.Abs(data.Stride) * h;
                var buf = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, bytes);

                for (int y = 0; y < h; y++)
                {
                    int row = y * data.Stride;
                    for (int x = 0; x < w; x++)
                    {
                        int idx = row + x * 4;
                        int b = buf[idx], gg = buf[idx + 1], r = buf[idx + 2];
                        // Weighted luminance: r=200, g=100, b=50 gives 59.8 + 58.7 + 5.7 = 124.2,
                        // which is below 128 and so counts as dark.
                        bool dark = (0.299 * r + 0.587 * gg + 0.114 * b) < threshold;
                        if (invert) dark = !dark;
                        grid[x, y] = dark;
                    }
                }
            }
            finally { bmp.UnlockBits(data); }
            return grid;
        }

        /// <summary>
        /// A line segment in pixel coordinates between two points that lie on cell edge midpoints.
        /// </summary>
        private record struct Segment2d(double X1, double Y1, double X2, double Y2);

        /// <summary>
        /// Visits every 2×2 block of neighbouring pixels and, from which corners are dark, emits
        /// one or two segments between edge midpoints. A w×h grid has (w-1)×(h-1) cells, hence the
        /// loop bounds.
        /// </summary>
        private static List<Segment2d> MarchingSquaresExtract(bool[,] grid, int w, int h)
        {
            var segments = new List<Segment2d>();
            for (int y = 0; y < h - 1; y++)
            {
                for (int x = 0; x < w - 1; x++)
                {
                    bool tl = grid[x, y], tr = grid[x + 1, y], br = grid[x + 1, y + 1], bl = grid[x, y + 1];
                    // The four bits are tl, tr, br, bl, from high to low; for example, only tl
                    // dark gives 8, which emits a segment from the top midpoint to the left
                    // midpoint.
                    int val = (tl ? 8 : 0) | (tr ? 4 : 0) | (br ? 2 : 0) | (bl ? 1 : 0);
                    // Cells whose corners are all dark (15) or all light (0) hold no boundary.
                    if (val == 0 || val == 15) continue;

                    // Edge midpoints
                    double top = x + 0.5, topY = y;
                    double right = x + 1, rightY = y + 0.5;
                    double bottom = x + 0.5, bottomY = y + 1;
                    double left = x, leftY = y + 0.5;

                    switch (val)
                    {
                        case 1: segments.Add(new Segment2d(left, leftY, bottom, bottomY)); break;
                        case 2: segments.Add(new Segment2d(bottom, bottomY, right, rightY)); break;
                        case 3: segments.Add(new Segment2d(left, leftY, right, rightY)); break;
                        case 4: segments.Add(new Segment2d(right, rightY, top, topY)); break;
                        case 5:
                            // Saddle: 2 diagonal segments
                            if ((tl ? 1 : 0) + (tr ? 1 : 0) + (br ? 1 : 0) + (bl ? 1 : 0) >= 2)
                            { segments.Add(new Segment2d(left, leftY, top, topY)); segments.Add(new Segment2d(bottom, bottomY, right, rightY)); }
                            else { segments.Add(new Segment2d(left, leftY, bottom, bottomY)); segments.Add(new Segment2d(right, rightY, top, topY)); }
                            break;
                        case 6: segments.Add(new Segment2d(bottom, bottomY, top, topY)); break;
                        case 7: segments.Add(new Segment2d(left, leftY, top, topY)); break;
                        case 8: segments.Add(new Segment2d(top, topY, left, leftY)); break;
                        case 9: segments.Add(new Segment2d(top, topY, bottom, bottomY)); break;
                        case 10:
                            // Case 10 has tl and br set, and this branch emits two segments that
                            // cut off the top-right and bottom-left corners separately.
                            if ((tl ? 1 : 0) + (tr ? 1 : 0) + (br ? 1 : 0) + (bl ? 1 : 0) >= 2)
                            { segments.Add(new Segment2d(top, topY, right, rightY)); segments.Add(new Segment2d(left, leftY, bottom, bottomY)); }
                            else { segments.Add(new Segment2d(top, topY, left, leftY)); segments.Add(new Segment2d(bottom, bottomY, right, rightY)); }
                            break;
                        case 11: segments.Add(new Segment2d(top, topY, right, rightY)); break;
                        case 12: segments.Add(new Segment2d(right, rightY, left, leftY)); break;
                        case 13: segments.Add(new Segment2d(right, rightY, bottom, bottomY)); break;
                        case 14: segments.Add(new Segment2d(bottom, bottomY, left, leftY)); break;
                    }
                }
            }
            return segments;
        }

        /// <summary>
        /// Joins segments that share endpoints into point chains. For each unused segment it grows
        /// a chain forward from the end and then backward from the start, consuming each segment at
        /// most once.
        /// </summary>
        private static List<List<Point2d>> ChainSegments(List<Segment2d> segments)
        {
            if (segments.Count == 0) return new List<List<Point2d>>();

            // Coordinates are on a 0.5 grid, so multiplying by 100 keeps them whole: (3.5, 7)
            // becomes 350 * 1000000 + 700 = 350000700.
            long KeyOf(double px, double py) => (long)((long)(px * 100) * 1000000 + (long)(py * 100));

            // Each endpoint key lists every segment touching that point, so a neighbour lookup
            // costs one dictionary probe instead of a scan.
            var pointMap = new Dictionary<long, List<int>>();
            for (int i = 0; i < segments.Count; i++)
            {
                long k1 = KeyOf(segments[i].X1, segments[i].Y1);
                long k2 = KeyOf(segments[i].X2, segments[i].Y2);
                if (!pointMap.ContainsKey(k1)) pointMap[k1] = new();
                pointMap[k1].Add(i);
                if (!pointMap.ContainsKey(k2)) pointMap[k2] = new();
                pointMap[k2].Add(i);
            }

            var used = new bool[segments.Count];
            var result = new List<List<Point2d>>();

            for (int i = 0; i < segments.Count; i++)
            {
                if (used[i]) continue;

                used[i] = true;
                var chain = new List<Point2d>();
                var s = segments[i];
                chain.Add(new Point2d(s.X1, s.Y1));
                chain.Add(new Point2d(s.X2, s.Y2));

                // Extend forward
                bool found = true;
                // Forward growth stops when no unused segment touches the last point, which also
                // ends a closed loop once it returns to its already-used first segment.
                while (found)
                {
                    found = false;
                    var last = chain[chain.Count - 1];
                    long key = KeyOf(last.X, last.Y);
                    if (pointMap.TryGetValue(key, out var candidates))
                    {
                        foreach (int ci in candidates)
                        {
                            if (used[ci]) continue;
                            var seg = segments[ci];
                            double dx1 = seg.X1 - last.X, dy1 = seg.Y1 - last.Y;
                            double dx2 = seg.X2 - last.X, dy2 = seg.Y2 - last.Y;
                            // A squared distance under 0.01 means the points are within 0.1 of
                            // each other, so the chain continues from the segment's other end.
                            if (dx1 * dx1 + dy1 * dy1 < 0.01)
                            { chain.Add(new Point2d(seg.X2, seg.Y2)); used[ci] = true; found = true; break; }
                            if (dx2 * dx2 + dy2 * dy2 < 0.01)
                            { chain.Add(new Point2d(seg.X1, seg.Y1)); used[ci] = true; found = true; break; }
                        }
                    }
                }

                // Extend backward
                found = true;
                // The first segment picked can lie in the middle of an open contour, so the part
                // before it is recovered by growing from the front.
                while (found)
                {
                    found = false;
                    var first = chain[0];
                    long key = KeyOf(first.X, first.Y);
                    if (pointMap.TryGetValue(key, out var candidates))
                    {
                        foreach (int ci in candidates)
                        {
                            if (used[ci]) continue;
                            var seg = segments[ci];
                            double dx1 = seg.X1 - first.X, dy1 = seg.Y1 - first.Y;
                            double dx2 = seg.X2 - first.X, dy2 = seg.Y2 - first.Y;
                            if (dx1 * dx1 + dy1 * dy1 < 0.01)
                            { chain.Insert(0, new Point2d(seg.X2, seg.Y2)); used[ci] = true; found = true; break; }
                            if (dx2 * dx2 + dy2 * dy2 < 0.01)
                            { chain.Insert(0, new Point2d(seg.X1, seg.Y1)); used[ci] = true; found = true; break; }
                        }
                    }
                }

                // A lone segment gives only 2 points and is dropped.
                if (chain.Count >= 3) result.Add(chain);
            }
            return result;
        }

        // Spatial clustering: color-filtered points before curve creation
        // Sample image and detect regions by color, convert to curves.
        // Presets: "google_maps" (building fill, roads, vegetation, water, parking), "floor_plan" (walls, doors).
        private static object SampleImageRegion(JObject p)
        {
            // Like the tracer, this requires image_path and rejects a missing file before any work
            // is done.
            string imagePath = SanitizePath(Require(p, "image_path").ToString());
            if (!File.Exists(imagePath)) throw new ArgumentException($"Image file not found: '{imagePath}'");

            int gridStep = p["sample_grid"]?.Value<int>() ?? 10;
            // A zero or negative step would never advance the sampling loops.
            if (gridStep <= 0) throw new ArgumentException($"sample_grid must be a positive integer, got {gridStep}.");
            double scale = p["scale"]?.Value<double>() ?? 1.0;
            Point3d origin = p["origin"] != null ? GetPoint(p["origin"])! : Point3d.Origin;
            string? preset = p["preset"]?.ToString()?.ToLowerInvariant();

            var colorRanges = GetColorRanges(p, preset);

            int imageWidth, imageHeight;
            var regionPoints = new Dictionary<string, List<Point2d>>();
            // Every range gets an entry up front, so the later lookups by name never miss.
            foreach (var cr in colorRanges) regionPoints[cr.Name] = new List<Point2d>();

            using (var bmp = new Bitmap(imagePath))
            {
                imageWidth = bmp.Width; imageHeight = bmp.Height;
                // Only every gridStep-th pixel in each direction is read, so a 1000×1000 image
                // with step 10 gives 100×100 samples.
                for (int y = 0; y < imageHeight; y += gridStep)
                {
                    for (int x = 0; x < imageWidth; x += gridStep)
                    {
                        var pixel = bmp.GetPixel(x, y);
                        // Saturation is scaled to 0–100 and brightness to 0–255 to match the units
                        // of the ColorRange bounds, while hue stays in degrees.
                        float h = pixel.GetHue(), s = pixel.GetSaturation() * 100, v = pixel.GetBrightness() * 255;

                        // A sample goes to the first matching range only, so list order decides
                        // overlaps; in the map preset a pixel with value 200 and low saturation
                        // falls under Roads, before Parking.
                        foreach (var range in colorRanges)
                        {
                            if (MatchesColorRange(h, s, v, range))
                            { regionPoints[range.Name].Add(new Point2d(x, y)); break; }
                        }
                    }
                }
            }

            var results = new List<object>();
            foreach (var cr in colorRanges)
            {
                var points = regionPoints[cr.Name];
                // A range with fewer than 4 samples produces no layer and no curves.
                if (points.Count < 4) continue;

                int layerIndex = EnsureLayer(cr.Name);
                var attrs = new ObjectAttributes { LayerIndex = layerIndex };
                // The clustering distance is three sample steps, for example 30 pixels when
                // gridStep is 10.
                var subRegions = ClusterPoints(points, gridStep * 3);
                var curveIds = new List<string>();

                foreach (var region in subRegions)
                {
                    if (region.Count < 4) continue;
                    // A hull with fewer than 3 points cannot enclose an area and is skipped.
                    var hull = ConvexHull2d(region);
                    if (hull.Count < 3) continue;

                    var pts = hull.Select(pt => new Point3d(pt.X * scale + origin.X, (imageHeight - pt.Y) * scale + origin.Y, origin.Z)).ToList();
                    // Repeating the first point closes the polyline.
                    pts.Add(pts[0]);
                    var curve = new PolylineCurve(new Polyline(pts));
                    var id = Doc.Objects.AddCurve(curve, attrs);
                    if (id != Guid.Empty) curveIds.Add(id.ToString());
                }

                // Only ranges that produced at least one curve are reported, with a centre taken
                // from all of that range's samples and mapped into model space like the curves.
                if (curveIds.Count > 0)
                {
                    double avgX = points.Average(pt => pt.X) * scale + origin.X;
                    double avgY = (imageHeight - points.Average(pt => pt.Y)) * scale + origin.Y;
                    results.Add(new { region = cr.Name, point_count = points.Count, center = new[] { avgX, avgY, origin.Z }, curve_ids = curveIds });
                }
            }

            Doc.Views.Redraw();
            return new { regions_found = results, image_size = new { width = imageWidth, height = imageHeight }, sample_grid = gridStep, preset = preset ?? "custom" };
        }

        /// <summary>
        /// Picks colour ranges in this order: a known preset, then the request's color_ranges
        /// array, then a dark/light fallback. A preset name wins over any color_ranges given
        /// alongside it.
        /// </summary>
        private static List<ColorRange> GetColorRanges(JObject p, string? preset)
        {
            if (preset == "google_maps")
                return new List<ColorRange>
                {
                    new() { Name = "Buildings", HueMin = 20, HueMax = 50, SatMin = 5, SatMax = 40, ValMin = 180, ValMax = 240 },
                    new() { Name = "Roads", HueMin = 0, HueMax = 360, SatMin = 0, SatMax = 10, ValMin = 200, ValMax = 255 },
                    new() { Name = "Vegetation", HueMin = 60, HueMax = 160, SatMin = 15, SatMax = 80, ValMin = 100, ValMax = 220 },
                    new() { Name = "Water", HueMin = 180, HueMax = 240, SatMin = 20, SatMax = 80, ValMin = 120, ValMax = 230 },
                    new() { Name = "Parking", HueMin = 0, HueMax = 360, SatMin = 0, SatMax = 10, ValMin = 170, ValMax = 200 }
                };
            if (preset == "floor_plan")
                return new List<ColorRange>
                {
                    new() { Name = "Walls", HueMin = 0, HueMax = 360, SatMin = 0, SatMax = 30, ValMin = 0, ValMax = 80 },
                    new() { Name = "Doors", HueMin = 0, HueMax = 360, SatMin = 0, SatMax = 30, ValMin = 80, ValMax = 160 }
                };

            // Each key missing from a custom range defaults to its full span (hue 0–360,
            // saturation 0–100, value 0–255), and a missing name becomes "Region".
            var crDefs = p["color_ranges"] as JArray;
            if (crDefs != null && crDefs.Count > 0)
                return crDefs.Select(r => new ColorRange
                {
                    Name = r["name"]?.ToString() ?? "Region",
                    HueMin = r["hue_min"]?.Value<float>() ?? 0,
                    HueMax = r["hue_max"]?.Value<float>() ?? 360,
                    SatMin = r["sat_min"]?.Value<float>() ?? 0,
                    SatMax = r["sat_max"]?.Value<float>() ?? 100,
                    ValMin = r["val_min"]?.Value<float>() ?? 0,
                    ValMax = r["val_max"]?.Value<float>() ?? 255
                }).ToList();

            // Generic fallback: dark and light regions
            return new List<ColorRange>
            {
                new() { Name = "Dark", HueMin = 0, HueMax = 360, SatMin = 0, SatMax = 100, ValMin = 0, ValMax = 100 },
                new() { Name = "Light", HueMin = 0, HueMax = 360, SatMin = 0, SatMax = 100, ValMin = 200, ValMax = 255 }
            };
        }
    }
}
