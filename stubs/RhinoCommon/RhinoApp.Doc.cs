// Stand-in for RhinoCommon (Rhino.RhinoApp.RunScript): a small command line for the few built-in commands the
// plug-in sends (-Import, -Export, CreateLayer, CurrentLayer, Circle). Other command names go to the host's
// command table through PlugInCommandRunner.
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
        /// <summary>Host side: runs a command the stand-in does not know (plug-in commands); null when there is none.</summary>
        public static Func<string, bool> PlugInCommandRunner { get; set; }

        private static string _pendingCommand;
        private static readonly List<Point3d> _pendingPoints = new List<Point3d>();

        /// <summary>Runs a command-line script: words separated by spaces, quoted words kept whole.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine(script);
            var words = Split(script);
            bool ok = true;
            for (int i = 0; i < words.Count && ok; i++)
            {
                var word = words[i];
                if (_pendingCommand != null) { ok = Feed(word); continue; }
                var name = word.TrimStart('_', '-', '!', '\'').ToLowerInvariant();
                string Arg() => i + 1 < words.Count ? words[++i] : null;
                switch (name)
                {
                    case "": case "enter": break;
                    case "import": ok = Import(Arg()); break;
                    case "export": ok = Export(Arg()); break;
                    case "createlayer": ok = CreateLayer(NameArg(Arg())); break;
                    case "currentlayer": ok = CurrentLayer(NameArg(Arg())); break;
                    case "circle": _pendingCommand = "circle"; _pendingPoints.Clear(); break;
                    default:
                        ok = PlugInCommandRunner?.Invoke(string.Join(" ", words.Skip(i))) ?? false;
                        if (!ok) WriteLine("Unknown command: " + word);
                        i = words.Count;
                        break;
                }
            }
            return ok;
        }

        private static List<string> Split(string script)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in script ?? "")
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && char.IsWhiteSpace(c)) { if (any) words.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(c); any = true;
            }
            if (any) words.Add(sb.ToString());
            return words;
        }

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

        /// <summary>Input for the running command (Circle: centre, then a radius or a point on the circle).</summary>
        private static bool Feed(string word)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (word.TrimStart('_').Equals("Enter", StringComparison.OrdinalIgnoreCase) || doc == null) { _pendingCommand = null; return doc != null; }
            if (_pendingPoints.Count == 0)
            {
                if (!TryPoint(word, out var center)) { _pendingCommand = null; WriteLine("Unknown command: " + word); return false; }
                _pendingPoints.Add(center);
                return true;
            }
            double r;
            if (TryPoint(word, out var onCircle)) r = onCircle.DistanceTo(_pendingPoints[0]);
            else if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out r)) { _pendingCommand = null; return false; }
            var c = _pendingPoints[0];
            _pendingCommand = null;
            _pendingPoints.Clear();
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
