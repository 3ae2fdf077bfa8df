// Stand-in for Grasshopper's component server and a small catalogue of components (Grasshopper.Kernel.Components):
// each component makes its outputs from its inputs, item by item (longest list). Only what Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Only these thirteen entries are listed here, while the Grasshopper component server lists a
    /// proxy for every component and parameter it has loaded; the four Arithmetic entries share one
    /// type and differ only by Guid and factory.
    /// </summary>
    public class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>
        {
            new CatalogProxy(typeof(GH_NumberSlider), "{57DA07BD-ECAB-415D-9D86-AF36D7073ABC}", () => new GH_NumberSlider()),
            new CatalogProxy(typeof(GH_Panel), "{59E0B89A-E487-49F8-BAB8-B5BAB16BE14C}", () => new GH_Panel()),
            new CatalogProxy(typeof(GH_BooleanToggle), "{2E78987B-9DFB-42A2-8B76-3923AC8BD91A}", () => new GH_BooleanToggle()),
            new CatalogProxy(typeof(Param_Number), "{3E8CA6BE-FDA8-4AAF-B5C0-3C54C8BB7312}", () => new Param_Number()),
            new CatalogProxy(typeof(Param_Point), "{FBAC3E32-F100-4292-8692-77240A42FD1A}", () => new Param_Point()),
            new CatalogProxy(typeof(Param_Curve), "{D5967B9F-E8EE-436B-A8AD-29FDCECF32D5}", () => new Param_Curve()),
            new CatalogProxy(typeof(ConstructPointComponent), "{3581F42A-9592-4549-BD6B-1C0FC39D067B}", () => new ConstructPointComponent()),
            new CatalogProxy(typeof(ArithmeticComponent), "{A0D62394-A118-422D-ABB3-6AF7C7AF8D5F}", () => ArithmeticComponent.Addition()),
            new CatalogProxy(typeof(ArithmeticComponent), "{9C85271F-89FA-4E9F-9F4A-D75802120CCC}", () => ArithmeticComponent.Subtraction()),
            new CatalogProxy(typeof(ArithmeticComponent), "{CE46B74E-00C9-43C4-805A-193B69EA4A11}", () => ArithmeticComponent.Multiplication()),
            new CatalogProxy(typeof(ArithmeticComponent), "{9C007A04-D0D9-48E4-9DA3-9BA142BC4D06}", () => ArithmeticComponent.Division()),
            new CatalogProxy(typeof(LineComponent), "{4C4E56EB-2F04-43F9-95A3-CC46A14F495A}", () => new LineComponent()),
            new CatalogProxy(typeof(CircleComponent), "{807B86E3-BE8D-4970-92B5-F8CDCB45B06B}", () => new CircleComponent()),
        };
        public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();
    }

    internal sealed class CatalogProxy : IGH_ObjectProxy
    {
        private readonly Func<IGH_DocumentObject> _create;
        internal CatalogProxy(Type type, string guid, Func<IGH_DocumentObject> create)
        {
            Type = type; Guid = new Guid(guid); _create = create;
            Desc = _create();
        }
        public Guid Guid { get; }
        public Type Type { get; }
        /// <summary>
        /// Every entry reports false here, and 165 reports primary for every entry, whereas real
        /// proxies give each component's own obsolete flag and exposure.
        /// </summary>
        public bool Obsolete => false;
        public GH_Exposure Exposure => GH_Exposure.primary;
        public IGH_InstanceDescription Desc { get; }
        public IGH_DocumentObject CreateInstance() => _create();
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>A component whose outputs come item by item from its inputs (longest list matching).</summary>
    internal abstract class ItemComponent : GH_Component
    {
        protected ItemComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }
        protected void Input(IGH_Param p, string name, string nick) { ((GH_DocumentObject)p).Name = name; ((GH_DocumentObject)p).NickName = nick; Params.RegisterInputParam(p); }
        protected void Output(IGH_Param p, string name, string nick) { ((GH_DocumentObject)p).Name = name; ((GH_DocumentObject)p).NickName = nick; Params.RegisterOutputParam(p); }
        protected abstract IGH_Goo[] SolveItem(IGH_Goo[] item);
        /// <summary>
        /// Each input arrives as one flat list with branch paths already gone, so longest-list
        /// matching runs across all items of a tree at once, unlike Grasshopper, which matches
        /// items branch by branch.
        /// </summary>
        internal override List<IGH_Goo>[] Solve(List<IGH_Goo>[] inputs)
        {
            var outputs = Params.Output.Select(_ => new List<IGH_Goo>()).ToArray();
            int n = inputs.Length == 0 ? 1 : inputs.Max(l => l.Count);
            for (int i = 0; i < n; i++)
            {
                var item = inputs.Select(l => l.Count == 0 ? null : l[Math.Min(i, l.Count - 1)]).ToArray();
                var r = SolveItem(item);
                for (int k = 0; k < outputs.Length && k < r.Length; k++) if (r[k] != null) outputs[k].Add(r[k]);
            }
            return outputs;
        }
        protected static double Num(IGH_Goo g) => GooConvert.To<GH_Number>(g)?.Value ?? throw new InvalidOperationException("Data conversion failed from " + (g?.TypeName ?? "null") + " to Number");
        protected static Point3d Pt(IGH_Goo g) => GooConvert.To<GH_Point>(g)?.Value ?? throw new InvalidOperationException("Data conversion failed from " + (g?.TypeName ?? "null") + " to Point");
    }

    internal sealed class ConstructPointComponent : ItemComponent
    {
        public ConstructPointComponent() : base("Construct Point", "Pt", "Construct a point from {xyz} coordinates.", "Vector", "Point")
        {
            Input(new Param_Number(), "X coordinate", "X"); Input(new Param_Number(), "Y coordinate", "Y"); Input(new Param_Number(), "Z coordinate", "Z");
            foreach (var p in Params.Input) p.Optional = true;
            Output(new Param_Point(), "Point", "Pt");
        }
        protected override IGH_Goo[] SolveItem(IGH_Goo[] i) => new IGH_Goo[] { new GH_Point(new Point3d(i[0] == null ? 0 : Num(i[0]), i[1] == null ? 0 : Num(i[1]), i[2] == null ? 0 : Num(i[2]))) };
    }

    internal sealed class ArithmeticComponent : ItemComponent
    {
        private readonly Func<double, double, double> _op;
        private ArithmeticComponent(string name, string nick, string description, Func<double, double, double> op) : base(name, nick, description, "Maths", "Operators")
        {
            _op = op;
            Input(new Param_Number(), "A", "A"); Input(new Param_Number(), "B", "B");
            Output(new Param_Number(), "Result", "R");
        }
        internal static ArithmeticComponent Addition() => new ArithmeticComponent("Addition", "A+B", "Mathematical addition", (a, b) => a + b);
        internal static ArithmeticComponent Subtraction() => new ArithmeticComponent("Subtraction", "A-B", "Mathematical subtraction", (a, b) => a - b);
        internal static ArithmeticComponent Multiplication() => new ArithmeticComponent("Multiplication", "A×B", "Mathematical multiplication", (a, b) => a * b);
        internal static ArithmeticComponent Division() => new ArithmeticComponent("Division", "A/B", "Mathematical division", (a, b) =>
        {
            if (b == 0) throw new InvalidOperationException("Division by zero");
            return a / b;
        });
        protected override IGH_Goo[] SolveItem(IGH_Goo[] i) => new IGH_Goo[] { new GH_Number(_op(Num(i[0]), Num(i[1]))) };
    }

    internal sealed class LineComponent : ItemComponent
    {
        public LineComponent() : base("Line", "Ln", "Create a line between two points.", "Curve", "Primitive")
        {
            Input(new Param_Point(), "Start Point", "A"); Input(new Param_Point(), "End Point", "B");
            Output(new Param_Line(), "Line", "L");
        }
        protected override IGH_Goo[] SolveItem(IGH_Goo[] i) => new IGH_Goo[] { new GH_Curve(new LineCurve(Pt(i[0]), Pt(i[1]))) };
    }

    internal sealed class CircleComponent : ItemComponent
    {
        public CircleComponent() : base("Circle", "Cir", "Create a circle defined by a center point and a radius.", "Curve", "Primitive")
        {
            Input(new Param_Point(), "Center", "C"); Input(new Param_Number(), "Radius", "R");
            Params.Input[0].Optional = true;
            Output(new Param_Curve(), "Circle", "C");
        }
        protected override IGH_Goo[] SolveItem(IGH_Goo[] i)
        {
            double r = Num(i[1]);
            if (r <= 0) throw new InvalidOperationException("Radius must be larger than zero");
            return new IGH_Goo[] { new GH_Curve(new ArcCurve(new Circle(i[0] == null ? Point3d.Origin : Pt(i[0]), r))) };
        }
    }
}
