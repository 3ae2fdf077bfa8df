// Stand-in for RhinoCommon (Rhino.RhinoApp.RunScript): a small command line for the few built-in commands the
// plug-in sends (-Import, -Export, CreateLayer, CurrentLayer, Circle), registered in the host's built-in table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public static partial class RhinoApp
    {
        /// <summary>The built-in commands the plug-in sends through RunScript, each reading its words.</summary>
        private static Dictionary<string, Func<RhinoDoc, Queue<string>, bool>> DocCommands() =>
            new Dictionary<string, Func<RhinoDoc, Queue<string>, bool>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Import"] = (doc, words) => Import(Next(words)),
                ["Export"] = (doc, words) => Export(Next(words)),
                ["CreateLayer"] = (doc, words) => CreateLayer(NameArg(Next(words))),
                ["CurrentLayer"] = (doc, words) => CurrentLayer(NameArg(Next(words))),
                ["Circle"] = (doc, words) => Circle(Next(words), Next(words)),
            };

        private static string Next(Queue<string> words) => words.Count > 0 ? words.Dequeue() : null;

        private static string NameArg(string arg) => arg != null && arg.StartsWith("Name=", StringComparison.OrdinalIgnoreCase) ? arg.Substring(5) : arg;

        private static bool TryPoint(string word, out Point3d p)
        {
            p = Point3d.Unset;
            var parts = word.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int k = 0; k < parts.Length; k++)
                if (!double.TryParse(parts[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v[k])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        /// <summary>Circle: centre, then a radius or a point on the circle.</summary>
        private static bool Circle(string centerWord, string radiusWord)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || centerWord == null || radiusWord == null || !TryPoint(centerWord, out var c)) return false;
            double r;
            if (TryPoint(radiusWord, out var onCircle)) r = onCircle.DistanceTo(c);
            else if (!double.TryParse(radiusWord, NumberStyles.Float, CultureInfo.InvariantCulture, out r)) return false;
            return r > 0 && doc.Objects.AddCircle(new Circle(c, r)) != Guid.Empty;
        }

        private static bool CreateLayer(string path)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrWhiteSpace(path)) return false;
            Guid parent = Guid.Empty;
            foreach (var name in path.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var existing = doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.ParentLayerId == parent && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing == null) existing = doc.Layers[doc.Layers.Add(new Layer { Name = name, ParentLayerId = parent })];
                parent = existing.Id;
            }
            return true;
        }

        private static bool CurrentLayer(string path)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || path == null) return false;
            int i = doc.Layers.FindByFullPath(path, -1);
            return i >= 0 && doc.Layers.SetCurrentLayerIndex(i, true);
        }

        /// <summary>Writes the selected objects (or all when none is selected) as a plain listing.</summary>
        private static bool Export(string path)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrWhiteSpace(path)) return false;
            var objs = doc.Objects.GetSelectedObjects(false, false).ToList();
            if (objs.Count == 0) objs = doc.Objects.ToList();
            try
            {
                // Rhino's Export writes the file format chosen by the extension; this stub ignores
                // the extension and writes one tab-separated line per object: its id, its object
                // type, and its bounding-box minimum and maximum.
                var lines = objs.Select(o =>
                {
                    var bb = o.Geometry.GetBoundingBox(true);
                    return $"{o.Id}\t{o.ObjectType}\t{bb.Min}\t{bb.Max}";
                });
                File.WriteAllLines(path, lines);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Reads a listing written by Export: each line adds a box over the bounds it names.</summary>
        private static bool Import(string path)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // Rhino's Import reads the file's own format; this stub reads only listings written by
            // Export and adds a box, a point or a line for each line it can parse, skipping any
            // other lines.
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f.Length == 4 && TryPoint(f[2], out var min) && TryPoint(f[3], out var max))
                {
                    var bb = new BoundingBox(min, max);
                    if (bb.Diagonal.X > 0 && bb.Diagonal.Y > 0 && bb.Diagonal.Z > 0) doc.Objects.AddBrep(bb.ToBrep());
                    else if (min == max) doc.Objects.AddPoint(min);
                    else doc.Objects.AddLine(min, max);
                }
            }
            return true;
        }
    }
}
