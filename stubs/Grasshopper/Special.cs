// Stand-in for Grasshopper (Grasshopper.Kernel.Special and Grasshopper.Kernel.Parameters): sliders, panels, toggles
// and the typed parameters. Only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public enum GH_SliderAccuracy { Float = 0, Integer = 1, Even = 2, Odd = 3 }

    public class GH_SliderBase
    {
        private decimal _value;
        public decimal Minimum { get; set; } = 0;
        public decimal Maximum { get; set; } = 1;
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;
        public int DecimalPlaces { get; set; } = 3;
        public decimal Value
        {
            get => _value;
            set
            {
                var v = Math.Max(Minimum, Math.Min(Maximum, value));
                // Even and Odd round to the nearest whole number here, the same as Integer,
                // whereas Grasshopper restricts such sliders to even or odd integers.
                _value = Type == GH_SliderAccuracy.Float ? Math.Round(v, DecimalPlaces) : Math.Round(v);
            }
        }
    }

    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input") { Slider.Value = 0.25m; }
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public decimal CurrentValue => Slider.Value;
        public bool SetSliderValue(decimal value) { Slider.Value = value; ExpireSolution(false); return true; }
        internal override IEnumerable<IGH_Goo> LocalData() { yield return new GH_Number((double)Slider.Value); }
    }

    public class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input") { }
        public string UserText { get; set; } = "";
        internal override IEnumerable<IGH_Goo> LocalData()
        {
            foreach (var line in (UserText ?? "").Replace("\r\n", "\n").Split('\n'))
                if (line.Length > 0) yield return new GH_String(line);
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input") { }
        public bool Value { get; set; }
        internal override IEnumerable<IGH_Goo> LocalData() { yield return new GH_Boolean(Value); }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param<GH_Number> { public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { } }
    public class Param_Integer : GH_Param<GH_Integer> { public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { } }
    public class Param_Boolean : GH_Param<GH_Boolean> { public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { } }
    public class Param_String : GH_Param<GH_String> { public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { } }
    public class Param_Point : GH_Param<GH_Point> { public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { } }
    public class Param_Vector : GH_Param<GH_Vector> { public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry") { } }
    public class Param_Curve : GH_Param<GH_Curve> { public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry") { } }
    /// <summary>
    /// Holds GH_Curve items in this stub, while Grasshopper's Param_Line holds GH_Line.
    /// </summary>
    public class Param_Line : GH_Param<GH_Curve> { public Param_Line() : base("Line", "Ln", "Contains a collection of line segments", "Params", "Geometry") { } }
    /// <summary>
    /// Brep, Mesh and Plane take any IGH_Goo in this stub, while Grasshopper types them to GH_Brep,
    /// GH_Mesh and GH_Plane.
    /// </summary>
    public class Param_Brep : GH_Param<IGH_Goo> { public Param_Brep() : base("Brep", "Brep", "Contains a collection of Breps", "Params", "Geometry") { } }
    public class Param_Mesh : GH_Param<IGH_Goo> { public Param_Mesh() : base("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry") { } }
    public class Param_Plane : GH_Param<IGH_Goo> { public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry") { } }
    public class Param_Geometry : GH_Param<IGH_Goo> { public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry") { } }
    public class Param_GenericObject : GH_Param<IGH_Goo> { public Param_GenericObject() : base("Data", "D", "Contains a collection of generic data", "Params", "Primitive") { } }
}
