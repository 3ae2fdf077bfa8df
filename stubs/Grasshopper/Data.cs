// Stand-in for Grasshopper (Grasshopper.Kernel.Data and Grasshopper.Kernel.Types): data trees and the value
// wrappers ("goo") that travel along the wires. Only the members Rhino Elnerio calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IEquatable<GH_Path>
    {
        private readonly int[] _indices;
        public GH_Path(params int[] path) { _indices = path?.ToArray() ?? new int[0]; }
        public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        int DataCount { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<Types.IGH_Goo> AllData(bool skipNulls);
    }

    public class GH_Structure<T> : IGH_Structure where T : Types.IGH_Goo
    {
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public IList get_Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        public IEnumerable<Types.IGH_Goo> AllData(bool skipNulls) => _paths.SelectMany(p => _branches[p]).Where(g => !skipNulls || g != null).Cast<Types.IGH_Goo>();
        public void Insert(T data, GH_Path path, int index)
        {
            if (!_branches.TryGetValue(path, out var b)) { b = new List<T>(); _branches[path] = b; _paths.Add(path); }
            while (b.Count < index) b.Add(default);
            if (index < b.Count) b[index] = data; else b.Add(data);
        }
        public void Clear() { _paths.Clear(); _branches.Clear(); }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
    }

    /// <summary>Goo that can put itself into a Rhino document (points, curves).</summary>
    internal interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }
        public T Value { get; set; }
        public virtual bool IsValid => Value != null;
        public virtual string TypeName => GetType().Name.StartsWith("GH_") ? GetType().Name.Substring(3) : GetType().Name;
        public override string ToString() => Value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : Value?.ToString() ?? "<null>";
    }

    public class GH_Number : GH_Goo<double> { public GH_Number() { } public GH_Number(double number) : base(number) { } }
    public class GH_Integer : GH_Goo<int> { public GH_Integer() { } public GH_Integer(int integer) : base(integer) { } }
    public class GH_String : GH_Goo<string> { public GH_String() { } public GH_String(string text) : base(text) { } }
    public class GH_Boolean : GH_Goo<bool> { public GH_Boolean() { } public GH_Boolean(bool value) : base(value) { } }
    public class GH_Vector : GH_Goo<Vector3d> { public GH_Vector() { } public GH_Vector(Vector3d vector) : base(vector) { } }
    public class GH_Point : GH_Goo<Point3d>, IGH_BakeAwareData
    {
        public GH_Point() { }
        public GH_Point(Point3d point) : base(point) { }
        bool IGH_BakeAwareData.BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid) { obj_guid = doc.Objects.AddPoint(Value, att); return obj_guid != Guid.Empty; }
    }
    /// <summary>A curve on a wire (Line, Circle outputs).</summary>
    public class GH_Curve : GH_Goo<Curve>, IGH_BakeAwareData
    {
        public GH_Curve(Curve curve) : base(curve) { }
        bool IGH_BakeAwareData.BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid) { obj_guid = doc.Objects.AddCurve(Value, att); return obj_guid != Guid.Empty; }
    }
    /// <summary>Any value on a generic wire.</summary>
    internal class GH_ObjectWrapper : GH_Goo<object> { public GH_ObjectWrapper(object value) : base(value) { } }

    /// <summary>Casts between goo kinds as a parameter takes data in.</summary>
    internal static class GooConvert
    {
        private static double? AsNumber(object v)
        {
            switch (v)
            {
                case GH_Number n: return n.Value;
                case GH_Integer i: return i.Value;
                case GH_Boolean b: return b.Value ? 1 : 0;
                case GH_String s: return double.TryParse(s.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
                case double d2: return d2;
                case int i2: return i2;
                case decimal m: return (double)m;
                default: return null;
            }
        }
        internal static T To<T>(object v) where T : class, IGH_Goo
        {
            if (v is T same) return same;
            if (v == null) return null;
            object r = null;
            var t = typeof(T);
            if (t == typeof(GH_Number)) { var n = AsNumber(v); if (n != null) r = new GH_Number(n.Value); }
            else if (t == typeof(GH_Integer)) { var n = AsNumber(v); if (n != null) r = new GH_Integer((int)Math.Round(n.Value)); }
            else if (t == typeof(GH_Boolean)) { if (v is GH_String s && bool.TryParse(s.Value, out var b)) r = new GH_Boolean(b); else { var n = AsNumber(v); if (n != null) r = new GH_Boolean(n.Value != 0); } }
            else if (t == typeof(GH_String)) r = new GH_String(v is IGH_Goo ? v.ToString() : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
            else if (t == typeof(GH_Point)) { if (v is Point3d p) r = new GH_Point(p); else if (v is GH_Vector gv) r = new GH_Point(new Point3d(gv.Value)); }
            else if (t == typeof(GH_Vector)) { if (v is Vector3d vv) r = new GH_Vector(vv); else if (v is GH_Point gp) r = new GH_Vector(new Vector3d(gp.Value)); }
            else if (t == typeof(GH_Curve)) { if (v is Curve c) r = new GH_Curve(c); }
            else if (t == typeof(IGH_Goo)) r = v is IGH_Goo g ? g : new GH_ObjectWrapper(v);
            return r as T;
        }
    }
}
