/*
 * Static command handlers that each take a JObject of request parameters, resolve document objects
 * by GUID through FindObjectOrThrow and GetGuid, run RhinoCommon geometry queries and return
 * anonymous objects whose snake_case members form the reply. Required keys are read with Require,
 * optional ones fall back to defaults such as Doc.ModelAbsoluteTolerance, and bad input ends in
 * ArgumentException or InvalidOperationException rather than a partial result. Alongside the
 * handlers sit standalone helpers for HSV colour matching, 2D point clustering and convex hulls,
 * layer lookup-or-create and bitmap inversion. ExportFile works through the shared selection state
 * of the document and clears it both before and after running the export script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace RhinoElnerio;

public static partial class CommandHandler
{
    /// <summary>
    /// All bounds are inclusive. Only hue can wrap; saturation and value must lie between their min
    /// and max. For a wrapped range with min 350 and max 10, a hue of 355 passes the first test and
    /// 5 passes the second, while 180 fails both.
    /// </summary>
    private static bool MatchesColorRange(float hue, float sat, float val, ColorRange r)
    {
        bool hueMatch = r.HueMin <= r.HueMax
            ? hue >= r.HueMin && hue <= r.HueMax
            : hue >= r.HueMin || hue <= r.HueMax; // wraps around (e.g. red: 350-10)
        return hueMatch && sat >= r.SatMin && sat <= r.SatMax && val >= r.ValMin && val <= r.ValMax;
    }

    /// <summary>
    /// Greedy spatial-hash clustering: groups nearby points into connected components.
    /// </summary>
    private static List<List<Point2d>> ClusterPoints(List<Point2d> points, double maxDist)
    {
        var clusters = new List<List<Point2d>>();
        var visited = new bool[points.Count];
        // Cells are at least maxDist wide, because truncation toward zero makes the cell at 0 even
        // wider. So any neighbour within maxDist lies in the same or an adjacent cell, and the 3x3
        // search below finds every candidate.
        double cellSize = maxDist;
        var grid = new Dictionary<long, List<int>>();

        for (int i = 0; i < points.Count; i++)
        {
            long gx = (long)(points[i].X / cellSize);
            long gy = (long)(points[i].Y / cellSize);
            // Different cells can share a key, for example (0, 100000) and (1, 0). That only adds
            // extra candidates to a bucket, and each candidate is still distance-checked before it
            // joins a cluster.
            long key = gx * 100000 + gy;
            if (!grid.ContainsKey(key)) grid[key] = new List<int>();
            grid[key].Add(i);
        }

        for (int i = 0; i < points.Count; i++)
        {
            // Breadth-first flood fill. A point is marked visited when it is enqueued, so it
            // enters at most one cluster and is never queued twice.
            if (visited[i]) continue;

            var cluster = new List<Point2d>();
            var queue = new Queue<int>();
            queue.Enqueue(i);
            visited[i] = true;

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                cluster.Add(points[idx]);

                long gx = (long)(points[idx].X / cellSize);
                long gy = (long)(points[idx].Y / cellSize);

                for (long dx = -1; dx <= 1; dx++)
                {
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        long key = (gx + dx) * 100000 + (gy + dy);
                        if (!grid.ContainsKey(key)) continue;
                        foreach (int ni in grid[key])
                        {
                            if (visited[ni]) continue;
                            // Joining is transitive. With maxDist 1, A–B at 1.0 and B–C at 1.0 put
                            // A and C in one cluster even though they are 2.0 apart.
                            double dist = points[idx].DistanceTo(points[ni]);
                            if (dist <= maxDist)
                            {
                                visited[ni] = true;
                                queue.Enqueue(ni);
                            }
                        }
                    }
                }
            }

            // Components with fewer than 4 points are discarded. Their points stay marked visited,
            // so they never join a later cluster either.
            if (cluster.Count >= 4)
                clusters.Add(cluster);
        }

        return clusters;
    }

    /// <summary>
    /// Andrew monotone chain convex hull in 2D (screen space).
    /// </summary>
    private static List<Point2d> ConvexHull2d(List<Point2d> points)
    {
        // Sorting by X and then Y makes the first and last points extreme. The lower chain runs
        // left to right and the upper chain runs back again.
        var sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        int n = sorted.Count;
        // With fewer than 3 points there is nothing to prune, so the sorted input is returned as
        // is, including any duplicates.
        if (n < 3) return sorted;

        // Each point is pushed at most once per chain, so 2n slots always suffice.
        var hull = new Point2d[2 * n];
        int k = 0;

        // Lower hull
        for (int i = 0; i < n; i++)
        {
            while (k >= 2 && Cross(hull[k - 2], hull[k - 1], sorted[i]) <= 0) k--;
            // Popping while the cross product is <= 0 drops collinear and clockwise points, so
            // only strict left turns remain. The hull comes out counter-clockwise with no
            // collinear vertices.
            hull[k++] = sorted[i];
        }

        // Upper hull
        int t = k + 1;
        // t = k + 1 stops the upper-chain pops from eating into the finished lower chain. The
        // upper chain starts at n - 2 because the last sorted point is already on the hull.
        for (int i = n - 2; i >= 0; i--)
        {
            while (k >= t && Cross(hull[k - 2], hull[k - 1], sorted[i]) <= 0) k--;
            hull[k++] = sorted[i];
        }

        // The upper chain ends by pushing sorted[0] again, so the final slot duplicates the first
        // vertex and is dropped. For the square (0,0),(1,0),(1,1),(0,1) the buffer becomes
        // (0,0),(1,0),(1,1),(0,1),(0,0) with k = 5, and 4 points are returned.
        return hull.Take(k - 1).ToList();
    }

    /// <summary>
    /// Z component of (a - o) × (b - o). It is positive for a counter-clockwise turn o→a→b, zero
    /// when collinear and negative when clockwise. For o=(0,0), a=(1,0), b=(1,1) it is 1.
    /// </summary>
    private static double Cross(Point2d o, Point2d a, Point2d b)
    {
        return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }

    /// <summary>
    /// Returns the index of the layer whose full path equals name. When the search returns a
    /// negative index, a new top-level layer with that name is added and its index returned, so
    /// repeated calls reuse one layer.
    /// </summary>
    private static int EnsureLayer(string name)
    {
        var doc = Doc;
        int idx = doc.Layers.FindByFullPath(name, -1);
        if (idx < 0)
        {
            var layer = new Layer { Name = name };
            idx = doc.Layers.Add(layer);
        }
        return idx;
    }

    private static System.Drawing.Bitmap InvertBitmap(System.Drawing.Bitmap src)
    {
        var result = new System.Drawing.Bitmap(src.Width, src.Height, src.PixelFormat);
        var rect = new System.Drawing.Rectangle(0, 0, src.Width, src.Height);
        // Both bitmaps are locked as 32bpp ARGB whatever their stored format, so the loop can step
        // in fixed 4-byte pixels. In memory the order is B, G, R, A.
        var srcData = src.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var dstData = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Stride may be negative for bottom-up bitmaps, so its absolute value sizes the
            // buffer. Any row padding is copied along with the pixel bytes.
            int bytes = Math.Abs(srcData.Stride) * src.Height;
            byte[] srcBuf = new byte[bytes];
            byte[] dstBuf = new byte[bytes];
            System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0, srcBuf, 0, bytes);
            for (int i = 0; i < bytes; i += 4)
            {
                // Colour channels become 255 minus their value and alpha is copied. A pixel R=200,
                // G=0, B=30, A=128 becomes R=55, G=255, B=225, A=128.
                dstBuf[i]     = (byte)(255 - srcBuf[i]);
                dstBuf[i + 1] = (byte)(255 - srcBuf[i + 1]);
                dstBuf[i + 2] = (byte)(255 - srcBuf[i + 2]);
                dstBuf[i + 3] = srcBuf[i + 3];
            }
            System.Runtime.InteropServices.Marshal.Copy(dstBuf, 0, dstData.Scan0, bytes);
        }
        finally
        {
            // Both locks are released even if copying throws. The new bitmap is returned to the
            // caller, who owns and must dispose it.
            src.UnlockBits(srcData);
            result.UnlockBits(dstData);
        }
        return result;
    }

    private static object GetBoundingBox(JObject p)
    {
        var obj = FindObjectOrThrow(GetGuid(p, "id"));
        // accurate: true asks for a tight box around the geometry rather than a quick estimate. An
        // invalid box, such as one from empty geometry, raises an error instead of returning
        // meaningless numbers.
        var bbox = obj.Geometry.GetBoundingBox(accurate: true);
        if (!bbox.IsValid) throw new InvalidOperationException("Could not compute bounding box.");

        return new
        {
            min = new[] { bbox.Min.X, bbox.Min.Y, bbox.Min.Z },
            max = new[] { bbox.Max.X, bbox.Max.Y, bbox.Max.Z },
            center = new[] { bbox.Center.X, bbox.Center.Y, bbox.Center.Z },
            diagonal = bbox.Diagonal.Length,
        };
    }

    private static object GetObjectInfo(JObject p)
    {
        var obj = FindObjectOrThrow(GetGuid(p, "id"));

        // Types are tested in order and the first match wins. Anything not matched, for example an
        // extrusion or annotation, falls through to a reply that gives only the object type.
        if (obj is CurveObject curveObj)
        {
            var curve = curveObj.CurveGeometry;
            // The NURBS form may be null when conversion fails. Degree and control-point count
            // then report 0 while the other fields still come from the original curve.
            var nc = curve.ToNurbsCurve();
            return new
            {
                type = curve.GetType().Name,
                degree = nc?.Degree ?? 0,
                control_point_count = nc?.Points.Count ?? 0,
                is_closed = curve.IsClosed,
                is_planar = curve.IsPlanar(),
                domain = new[] { curve.Domain.T0, curve.Domain.T1 },
                length = curve.GetLength(),
                start = new[] { curve.PointAtStart.X, curve.PointAtStart.Y, curve.PointAtStart.Z },
                end = new[] { curve.PointAtEnd.X, curve.PointAtEnd.Y, curve.PointAtEnd.Z },
            };
        }

        if (obj is BrepObject brepObj)
        {
            var brep = brepObj.BrepGeometry;
            double area = AreaMassProperties.Compute(brep)?.Area ?? 0;
            // Volume stays null for breps that are not solid, so callers can tell an open brep
            // apart from a solid whose volume computed as 0.
            double? volume = null;
            if (brep.IsSolid)
            {
                var vol = VolumeMassProperties.Compute(brep);
                volume = vol?.Volume ?? 0;
            }
            return new
            {
                type = "Brep",
                face_count = brep.Faces.Count,
                edge_count = brep.Edges.Count,
                vertex_count = brep.Vertices.Count,
                is_solid = brep.IsSolid,
                is_manifold = brep.IsManifold,
                area,
                volume,
            };
        }

        if (obj is SurfaceObject surfObj)
        {
            var surf = surfObj.SurfaceGeometry;
            var ns = surf.ToNurbsSurface();
            return new
            {
                type = "Surface",
                degree_u = ns?.Degree(0) ?? 0,
                degree_v = ns?.Degree(1) ?? 0,
                domain_u = new[] { surf.Domain(0).T0, surf.Domain(0).T1 },
                domain_v = new[] { surf.Domain(1).T0, surf.Domain(1).T1 },
                is_closed_u = surf.IsClosed(0),
                is_closed_v = surf.IsClosed(1),
                control_points_u = ns?.Points.CountU ?? 0,
                control_points_v = ns?.Points.CountV ?? 0,
            };
        }

        if (obj is PointObject pointObj)
        {
            var pt = pointObj.PointGeometry.Location;
            return new
            {
                type = "Point",
                location = new[] { pt.X, pt.Y, pt.Z },
            };
        }

        if (obj is MeshObject meshObj)
        {
            var mesh = meshObj.MeshGeometry;
            return new
            {
                type = "Mesh",
                vertex_count = mesh.Vertices.Count,
                face_count = mesh.Faces.Count,
                is_closed = mesh.IsClosed,
            };
        }

        return new { type = obj.ObjectType.ToString() };
    }

    private static object GetBrepTopology(JObject p)
    {
        var obj = FindObjectOrThrow<BrepObject>(GetGuid(p, "id")).BrepGeometry;
        // max_edges defaults to 100 and caps only the edge list; faces and vertices are always
        // listed in full. Because Take starts at the first edge, the reported indices match the
        // brep's own edge indices.
        int maxEdges = p["max_edges"]?.Value<int>() ?? 100;

        var faces = obj.Faces.Select((f, i) => new
        { index = i, edge_count = f.AdjacentEdges().Length }).ToList();

        var edges = obj.Edges.Take(maxEdges).Select((e, i) => new
        {
            index = i,
            start = new[] { e.PointAtStart.X, e.PointAtStart.Y, e.PointAtStart.Z },
            end = new[] { e.PointAtEnd.X, e.PointAtEnd.Y, e.PointAtEnd.Z },
            length = e.GetLength(),
        }).ToList();

        var vertices = obj.Vertices.Select((v, i) => new
        { index = i, point = new[] { v.Location.X, v.Location.Y, v.Location.Z } }).ToList();

        return new
        {
            faces,
            edges,
            vertices,
            is_solid = obj.IsSolid,
        };
    }

    private static object GetCurveControlPoints(JObject p)
    {
        var curve = FindObjectOrThrow<CurveObject>(GetGuid(p, "id")).CurveGeometry;
        // Control points and weights are built from the same Points list, so weights[i] belongs to
        // control_points[i].
        var nc = curve.ToNurbsCurve() ?? throw new InvalidOperationException("Cannot convert curve to NURBS.");

        return new
        {
            control_points = nc.Points.Select(cp => new[] { cp.Location.X, cp.Location.Y, cp.Location.Z }).ToList(),
            weights = nc.Points.Select(cp => cp.Weight).ToList(),
            degree = nc.Degree,
            is_closed = nc.IsClosed,
            domain = new[] { nc.Domain.T0, nc.Domain.T1 },
        };
    }

    private static object EvaluateCurveAt(JObject p)
    {
        var curve = FindObjectOrThrow<CurveObject>(GetGuid(p, "id")).CurveGeometry;
        double t = Require(p, "t").Value<double>();
        // t is a normalised value that ParameterAt maps linearly onto the curve's domain. With
        // domain [2, 6], t = 0.25 gives 3. Values outside 0..1 land outside the domain.
        double tt = curve.Domain.ParameterAt(t);

        var pt = curve.PointAt(tt);
        var tangent = curve.TangentAt(tt);

        return new
        {
            point = new[] { pt.X, pt.Y, pt.Z },
            tangent = new[] { tangent.X, tangent.Y, tangent.Z },
        };
    }

    private static object EvaluateSurfaceAt(JObject p)
    {
        var obj = FindObjectOrThrow(GetGuid(p, "id"));
        double u = Require(p, "u").Value<double>();
        double v = Require(p, "v").Value<double>();

        Surface surf;
        if (obj is BrepObject brepObj)
        {
            // Only the first face of a brep is evaluated, and a brep with no faces makes the
            // indexer throw. u and v are normalised over that face's full domain, as for curves.
            surf = brepObj.BrepGeometry.Faces[0];
        }
        else if (obj is SurfaceObject surfObj)
        {
            surf = surfObj.SurfaceGeometry;
        }
        else
        {
            throw new ArgumentException("Object is not a surface or brep.");
        }

        double uu = surf.Domain(0).ParameterAt(u);
        double vv = surf.Domain(1).ParameterAt(v);
        var pt = surf.PointAt(uu, vv);
        var normal = surf.NormalAt(uu, vv);

        return new
        {
            point = new[] { pt.X, pt.Y, pt.Z },
            normal = new[] { normal.X, normal.Y, normal.Z },
        };
    }

    private static object ClosestPointCmd(JObject p)
    {
        var id = GetGuid(p, "id");
        var target = GetPoint(Require(p, "point"));
        var obj = FindObjectOrThrow(id);

        if (obj is CurveObject curveObj)
        {
            var crv = curveObj.CurveGeometry;
            // Only the curve branch returns a parameter, since curves are the only type here that
            // have a single parameter for the point.
            if (!crv.ClosestPoint(target, out double t))
                throw new InvalidOperationException("Closest point computation failed.");

            var pt = crv.PointAt(t);
            return new { point = new[] { pt.X, pt.Y, pt.Z }, distance = pt.DistanceTo(target), parameter = t };
        }

        if (obj is BrepObject brepObj)
        {
            var brep = brepObj.BrepGeometry;
            var pt = brep.ClosestPoint(target);
            return new { point = new[] { pt.X, pt.Y, pt.Z }, distance = pt.DistanceTo(target) };
        }

        if (obj is MeshObject meshObj)
        {
            var mesh = meshObj.MeshGeometry;
            var pt = mesh.ClosestPoint(target);
            return new { point = new[] { pt.X, pt.Y, pt.Z }, distance = pt.DistanceTo(target) };
        }

        throw new ArgumentException($"Cannot compute closest point for type: {obj.ObjectType}");
    }

    private static object CurveCurveIntersection(JObject p)
    {
        var idA = GetGuid(p, "id_a");
        var idB = GetGuid(p, "id_b");
        // The tolerance falls back to the document's absolute tolerance. The overlap tolerance
        // passed is 0.0. For an overlap event only PointA, the point on curve A, is reported.
        double tolerance = p["tolerance"]?.Value<double>() ?? Doc.ModelAbsoluteTolerance;

        var crvA = FindObjectOrThrow<CurveObject>(idA).CurveGeometry;
        var crvB = FindObjectOrThrow<CurveObject>(idB).CurveGeometry;

        var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(crvA, crvB, tolerance, 0.0);
        if (events == null || events.Count == 0)
            return new { points = new List<object>() };

        var results = new List<object>();
        foreach (var e in events)
        {
            results.Add(new
            {
                point = new[] { e.PointA.X, e.PointA.Y, e.PointA.Z },
                t_a = e.ParameterA,
                t_b = e.ParameterB,
                is_overlap = e.IsOverlap,
            });
        }

        return new { points = results };
    }

    private static object CurveSurfaceIntersection(JObject p)
    {
        var curveId = GetGuid(p, "curve_id");
        var brepId = GetGuid(p, "brep_id");
        double tolerance = p["tolerance"]?.Value<double>() ?? Doc.ModelAbsoluteTolerance;

        var crv = FindObjectOrThrow<CurveObject>(curveId).CurveGeometry;
        var brep = FindObjectOrThrow<BrepObject>(brepId).BrepGeometry;

        // The out parameter curves holds overlap segments and only their count is returned. Each
        // point out parameter becomes one entry in points.
        Rhino.Geometry.Intersect.Intersection.CurveBrep(crv, brep, tolerance, out var curves, out var points);

        var results = new List<object>();
        if (points != null)
        {
            foreach (var pt in points)
                results.Add(new { point = new[] { pt.X, pt.Y, pt.Z } });
        }

        return new { points = results, count = curves?.Length ?? 0 };
    }

    private static object DivideCurve(JObject p)
    {
        var curve = FindObjectOrThrow<CurveObject>(GetGuid(p, "id")).CurveGeometry;

        Point3d[] points;
        // count takes precedence when both keys are present. With includeEnds an open curve
        // divided by count 4 gives 5 points. The boolean result is ignored, and a null or empty
        // array is caught by the check below.
        if (p["count"] is not null)
        {
            int count = p["count"]!.Value<int>();
            curve.DivideByCount(count, includeEnds: true, out points);
        }
        else if (p["length"] is not null)
        {
            double length = p["length"]!.Value<double>();
            curve.DivideByLength(length, includeEnds: true, out points);
        }
        else
        {
            throw new ArgumentException("Provide either 'count' or 'length'.");
        }

        if (points == null || points.Length == 0)
            throw new InvalidOperationException("Divide curve produced no points.");

        return new
        {
            points = points.Select(pt => new[] { pt.X, pt.Y, pt.Z }).ToList(),
        };
    }

    private static object GetObjectCentroid(JObject p)
    {
        var obj = FindObjectOrThrow(GetGuid(p, "id"));

        // Fallback order is: the volume centroid for solid breps, then the area centroid for any
        // brep (which also catches solids whose volume failed), then for curves the area centroid,
        // which exists only for closed planar curves, otherwise the point at half the arc length.
        // Meshes use the volume centroid. Anything left uses the centre of the bounding box.
        if (obj is BrepObject brepObj && brepObj.BrepGeometry.IsSolid)
        {
            var massProps = VolumeMassProperties.Compute(brepObj.BrepGeometry);
            if (massProps != null)
                return new { centroid = new[] { massProps.Centroid.X, massProps.Centroid.Y, massProps.Centroid.Z } };
        }

        if (obj is BrepObject surfaceBrep)
        {
            var massProps = AreaMassProperties.Compute(surfaceBrep.BrepGeometry);
            if (massProps != null)
                return new { centroid = new[] { massProps.Centroid.X, massProps.Centroid.Y, massProps.Centroid.Z } };
        }

        if (obj is CurveObject curveObj)
        {
            var massProps = AreaMassProperties.Compute(curveObj.CurveGeometry);
            if (massProps != null)
                return new { centroid = new[] { massProps.Centroid.X, massProps.Centroid.Y, massProps.Centroid.Z } };

            var mid = curveObj.CurveGeometry.PointAtNormalizedLength(0.5);
            return new { centroid = new[] { mid.X, mid.Y, mid.Z } };
        }

        if (obj is MeshObject meshObj)
        {
            var massProps = VolumeMassProperties.Compute(meshObj.MeshGeometry);
            if (massProps != null)
                return new { centroid = new[] { massProps.Centroid.X, massProps.Centroid.Y, massProps.Centroid.Z } };
        }

        var bbox = obj.Geometry.GetBoundingBox(true);
        return new { centroid = new[] { bbox.Center.X, bbox.Center.Y, bbox.Center.Z } };
    }

    private static object CheckCollisions(JObject p)
    {
        var ids = p["object_ids"] as JArray;
        if (ids == null || ids.Count < 2)
            throw new ArgumentException("object_ids must contain at least 2 GUIDs.");

        // A tolerance of 0 means boxes must interpenetrate to count as an overlap. Boxes that only
        // touch, with a gap of 0, are listed but not counted, because the test is strict.
        double tolerance = p["tolerance"]?.Value<double>() ?? 0.0;

        var objs = new List<RhinoObject>();
        // A malformed GUID string throws from the Guid constructor before any pair is checked.
        foreach (var item in ids) objs.Add(FindObjectOrThrow(new Guid(item.ToString())));

        var collisions = new List<object>();
        int collisionCount = 0;
        for (int i = 0; i < objs.Count; i++)
        {
            var bboxA = objs[i].Geometry.GetBoundingBox(true);
            if (!bboxA.IsValid) continue;

            for (int j = i + 1; j < objs.Count; j++)
            {
                var bboxB = objs[j].Geometry.GetBoundingBox(true);
                if (!bboxB.IsValid) continue;

                // Each d is the gap between the boxes along one axis and is negative when they
                // overlap on that axis. For A on x [0,2] and B on x [1,3], dx = max(0-3, 1-2) =
                // -1. The largest of the three gaps is negative only when the boxes overlap on
                // every axis.
                double dx = Math.Max(bboxA.Min.X - bboxB.Max.X, bboxB.Min.X - bboxA.Max.X);
                double dy = Math.Max(bboxA.Min.Y - bboxB.Max.Y, bboxB.Min.Y - bboxA.Max.Y);
                double dz = Math.Max(bboxA.Min.Z - bboxB.Max.Z, bboxB.Min.Z - bboxA.Max.Z);
                double meshDist = Math.Max(dx, Math.Max(dy, dz));

                bool isOverlap = meshDist < tolerance;
                if (isOverlap) collisionCount++;

                // Pairs within tolerance + 1.0 model units are reported as near misses with
                // overlaps false. Only axis-aligned bounding boxes are compared, never the actual
                // surfaces.
                if (meshDist <= tolerance + 1.0)
                {
                    collisions.Add(new
                    {
                        object_a = objs[i].Id.ToString(),
                        object_b = objs[j].Id.ToString(),
                        distance = Math.Round(meshDist, 6),
                        overlaps = isOverlap,
                    });
                }
            }
        }

        return new
        {
            object_count = objs.Count,
            pairs_checked = objs.Count * (objs.Count - 1) / 2,
            collision_count = collisionCount,
            collisions,
        };
    }

    private static object DistanceBetween(JObject p)
    {
        var idA = GetGuid(p, "id_a");
        var idB = GetGuid(p, "id_b");

        var objA = FindObjectOrThrow(idA).Geometry;
        var objB = FindObjectOrThrow(idB).Geometry;

        // Start from bounding box centers; refine with closest points for curves, meshes and breps
        var ptA = objA.GetBoundingBox(true).Center;
        var ptB = objB.GetBoundingBox(true).Center;

        if (objA is Curve crvA && objB is Curve crvB)
        {
            if (crvA.ClosestPoints(crvB, out Point3d cA, out Point3d cB))
            {
                ptA = cA;
                ptB = cB;
            }
        }
        else if (objA is Curve crvC && crvC.ClosestPoints(new[] { AsClosestTarget(objB) }, out Point3d onCrvA, out Point3d onObjB, out _))
        {
            ptA = onCrvA;
            ptB = onObjB;
        }
        else if (objB is Curve crvD && crvD.ClosestPoints(new[] { AsClosestTarget(objA) }, out Point3d onCrvB, out Point3d onObjA, out _))
        {
            ptA = onObjA;
            ptB = onCrvB;
        }
        else if (objA is Mesh meshA && objB is Mesh meshB)
        {
            ClosestMeshPoints(meshA, meshB, ref ptA, ref ptB);
        }
        else if (objA is Brep brepA)
        {
            // One alternating step: the closest point on A to B's box centre, then the closest
            // point on B to that point. If B is not a brep, ptB stays at B's box centre.
            ptA = brepA.ClosestPoint(ptB);
            if (objB is Brep brepB)
                ptB = brepB.ClosestPoint(ptA);
        }

        double dist = ptA.DistanceTo(ptB);
        return new
        {
            distance = dist,
            point_a = new[] { ptA.X, ptA.Y, ptA.Z },
            point_b = new[] { ptB.X, ptB.Y, ptB.Z },
        };
    }

    private static GeometryBase AsClosestTarget(GeometryBase g)
    {
        // Curve.ClosestPoints takes a list of geometry, so meshes are turned into a brep with
        // trimmed triangles first and all other geometry is passed through unchanged.
        return g is Mesh m ? Brep.CreateFromMesh(m, true) : g;
    }

    private static void ClosestMeshPoints(Mesh a, Mesh b, ref Point3d ptA, ref Point3d ptB)
    {
        // Two passes keep the smallest distance found: each topology edge of a against b as a brep
        // covers edge–face and edge–edge cases, then each vertex of b against a covers b's
        // vertices near a's faces. If neither pass finds a pair, the caller's box centres are left
        // in place.
        var brepB = Brep.CreateFromMesh(b, true);
        double best = double.MaxValue;
        for (int i = 0; i < a.TopologyEdges.Count; i++)
        {
            var edge = new LineCurve(a.TopologyEdges.EdgeLine(i));
            if (edge.ClosestPoints(new GeometryBase[] { brepB }, out Point3d onA, out Point3d onB, out _) && onA.DistanceTo(onB) < best)
            {
                best = onA.DistanceTo(onB);
                ptA = onA;
                ptB = onB;
            }
        }
        foreach (var v in b.Vertices.ToPoint3dArray())
        {
            var onA = a.ClosestPoint(v);
            if (onA.DistanceTo(v) < best)
            {
                best = onA.DistanceTo(v);
                ptA = onA;
                ptB = v;
            }
        }
    }

    private static object ExportFile(JObject p)
    {
        // The path goes through SanitizePath before it is quoted into the script command.
        string fileName = SanitizePath(Require(p, "path").ToString());

        var idsToken = p["object_ids"];
        // An empty object_ids array has no values, so it exports the whole document, as does
        // leaving the key out.
        if (idsToken != null && (idsToken.HasValues || idsToken.Type == JTokenType.String))
        {
            var ids = GetGuids(p, "object_ids");
            // The user's existing selection is cleared and not restored. The scripted _-Export
            // writes only the selected objects, and _Enter accepts the default options without a
            // dialog.
            Doc.Objects.UnselectAll();
            foreach (var id in ids)
                FindObjectOrThrow(id).Select(true);

            bool ok = RhinoApp.RunScript($"_-Export \"{fileName}\" _Enter", false);
            Doc.Objects.UnselectAll();

            if (!ok) throw new InvalidOperationException($"Export to '{fileName}' failed.");
            return new { path = fileName, exported = ids.Length };
        }
        else
        {
            Doc.Objects.UnselectAll();
            foreach (var obj in Doc.Objects)
                obj.Select(true);
            bool ok = RhinoApp.RunScript($"_-Export \"{fileName}\" _Enter", false);
            Doc.Objects.UnselectAll();
            if (!ok) throw new InvalidOperationException($"Export to '{fileName}' failed.");
            // The reported count is the document's object count, not the number of objects that
            // Select actually selected.
            return new { path = fileName, exported = Doc.Objects.Count };
        }
    }
}
