// Stand-in for Grasshopper (Grasshopper.Kernel): documents, objects, parameters with their wires and a solution
// that passes data along the wires. Only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    public enum GH_SolutionPhase { Blank = 0, Collecting = 1, Collected = 2, Computing = 3, Computed = 4, Failed = 10 }
    public enum GH_ParamKind { unknown = 0, input = 1, output = 2, floating = 3 }
    public enum GH_ParamAccess { item = 0, list = 1, tree = 2 }
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        IGH_Attributes GetTopLevel { get; }
        IGH_DocumentObject DocObject { get; }
        void ExpireLayout();
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; }
        GH_Document OnPingDocument();
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_SolutionPhase Phase { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ExpireSolution(bool recompute);
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        IGH_Structure VolatileData { get; }
        bool AddVolatileData(GH_Path path, int index, object data);
        void ClearData();
        GH_ParamKind Kind { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        string TypeName { get; }
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        Type Type { get; }
        bool Obsolete { get; }
        GH_Exposure Exposure { get; }
        IGH_InstanceDescription Desc { get; }
        IGH_DocumentObject CreateInstance();
    }

    /// <summary>Layout attributes; a component's parameters point to the component as their top level.</summary>
    public class GH_Attributes : IGH_Attributes
    {
        private readonly IGH_DocumentObject _owner;
        internal IGH_Attributes Parent;
        internal GH_Attributes(IGH_DocumentObject owner) { _owner = owner; }
        public PointF Pivot { get; set; }
        public IGH_Attributes GetTopLevel => Parent?.GetTopLevel ?? this;
        public IGH_DocumentObject DocObject => _owner;
        /// <summary>
        /// Does nothing here, since nothing is drawn; in Grasshopper it marks the object's layout
        /// for recalculation.
        /// </summary>
        public void ExpireLayout() { }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            Attributes = new GH_Attributes(this);
        }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        /// <summary>
        /// Derived from the .NET type here, unlike Grasshopper, where each component class declares
        /// its own fixed id; so every ArithmeticComponent reports the same ComponentGuid whatever
        /// its operation, and it differs from the Guid of the catalogue entry that made it.
        /// </summary>
        public virtual Guid ComponentGuid => GetType().GUID;
        public IGH_Attributes Attributes { get; }
        internal GH_Document Document;
        public GH_Document OnPingDocument() => Document;
        public override string ToString() => $"{Name} ({NickName})";
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }
        public GH_SolutionPhase Phase { get; internal set; } = GH_SolutionPhase.Blank;
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        public void ClearRuntimeMessages() => _messages.Clear();
        /// <summary>
        /// Only this object's phase is reset here: recipients downstream are not expired as they
        /// are in Grasshopper, and a recompute runs a full NewSolution, which recomputes every
        /// object anyway.
        /// </summary>
        public void ExpireSolution(bool recompute)
        {
            Phase = GH_SolutionPhase.Blank;
            if (recompute) Document?.NewSolution(false);
        }
        internal abstract void Compute();
    }

    /// <summary>A parameter: its wires (Sources/Recipients) and the data it holds after a solution.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_BakeAwareObject, IParamWiring where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        internal readonly List<IGH_Param> RecipientList = new List<IGH_Param>();
        private readonly GH_Structure<T> _data = new GH_Structure<T>();
        protected GH_Param(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }
        internal GH_ParamKind KindValue = GH_ParamKind.floating;

        public IList<IGH_Param> Sources => _sources.AsReadOnly();
        public IList<IGH_Param> Recipients => RecipientList.AsReadOnly();
        public int SourceCount => _sources.Count;
        public GH_ParamKind Kind => KindValue;
        public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;
        public bool Optional { get; set; }
        public virtual string TypeName => typeof(T).Name.StartsWith("GH_") ? typeof(T).Name.Substring(3) : typeof(T).Name;
        public IGH_Structure VolatileData => _data;

        public void AddSource(IGH_Param source)
        {
            if (source == null || source == this || _sources.Contains(source)) return;
            _sources.Add(source);
            (source as IParamWiring)?.AddRecipient(this);
            Phase = GH_SolutionPhase.Blank;
        }
        public void RemoveSource(IGH_Param source)
        {
            if (_sources.Remove(source)) (source as IParamWiring)?.RemoveRecipient(this);
            Phase = GH_SolutionPhase.Blank;
        }
        public void RemoveAllSources() { foreach (var s in _sources.ToList()) RemoveSource(s); }

        public bool AddVolatileData(GH_Path path, int index, object data)
        {
            var goo = GooConvert.To<T>(data);
            if (goo == null) return false;
            _data.Insert(goo, path, index);
            return true;
        }
        public void ClearData() => _data.Clear();
        void IParamWiring.AddRecipient(IGH_Param p) { if (!RecipientList.Contains(p)) RecipientList.Add(p); }
        void IParamWiring.RemoveRecipient(IGH_Param p) => RecipientList.Remove(p);
        void IParamWiring.SetKind(GH_ParamKind kind) => KindValue = kind;
        void IParamWiring.SetOutput(IEnumerable<IGH_Goo> items) { SetData(items); Phase = GH_SolutionPhase.Computed; }
        /// <summary>
        /// Every item lands on the single branch {0}, numbered from 0 in the order given, so source
        /// paths are lost; Grasshopper keeps the branch structure of the incoming data.
        /// </summary>
        internal void SetData(IEnumerable<IGH_Goo> items)
        {
            _data.Clear();
            int i = 0;
            foreach (var item in items) { var goo = GooConvert.To<T>(item); if (goo != null) _data.Insert(goo, new GH_Path(0), i++); }
        }
        /// <summary>Own data when nothing is wired in (sliders, panels, toggles override this).</summary>
        internal virtual IEnumerable<IGH_Goo> LocalData() => _data.AllData(true).ToList();

        /// <summary>Collects the sources' data, or keeps what it holds when it has no sources.</summary>
        internal override void Compute()
        {
            ClearRuntimeMessages();
            if (_sources.Count > 0) SetData(_sources.SelectMany(s => s.VolatileData.AllData(true)).ToList());
            else SetData(LocalData().ToList());
            Phase = GH_SolutionPhase.Computed;
        }

        public bool IsBakeCapable => _data.AllData(true).Any(g => g is IGH_BakeAwareData);
        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var g in _data.AllData(true).OfType<IGH_BakeAwareData>())
                if (g.BakeGeometry(doc, att, out var id)) obj_ids.Add(id);
        }
    }

    internal interface IParamWiring
    {
        void AddRecipient(IGH_Param p);
        void RemoveRecipient(IGH_Param p);
        void SetKind(GH_ParamKind kind);
        void SetOutput(IEnumerable<IGH_Goo> items);
    }

    public class GH_ComponentParamServer
    {
        private readonly GH_Component _owner;
        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public bool RegisterInputParam(IGH_Param new_param) => Register(new_param, Input, GH_ParamKind.input);
        public bool RegisterOutputParam(IGH_Param new_param) => Register(new_param, Output, GH_ParamKind.output);
        private bool Register(IGH_Param p, List<IGH_Param> list, GH_ParamKind kind)
        {
            if (p == null || list.Contains(p)) return false;
            if (p.Attributes is GH_Attributes a) a.Parent = _owner.Attributes;
            if (p is IParamWiring k) k.SetKind(kind);
            list.Add(p);
            return true;
        }
    }

    /// <summary>A component: input and output parameters and the rule that makes outputs from inputs.</summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_BakeAwareObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { Params = new GH_ComponentParamServer(this); }
        public GH_ComponentParamServer Params { get; }

        /// <summary>One output list per output parameter, from one input list per input parameter.</summary>
        internal abstract List<IGH_Goo>[] Solve(List<IGH_Goo>[] inputs);

        internal override void Compute()
        {
            ClearRuntimeMessages();
            var inputs = new List<IGH_Goo>[Params.Input.Count];
            for (int i = 0; i < inputs.Length; i++)
            {
                var p = Params.Input[i];
                ((GH_ActiveObject)p).Compute();
                // AllData flattens the parameter's data, so Solve never sees branches, unlike a
                // real component, which reads its inputs per branch according to each parameter's
                // Access.
                inputs[i] = p.VolatileData.AllData(true).ToList();
                if (inputs[i].Count == 0 && !p.Optional)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            }
            foreach (var o in Params.Output) o.ClearData();
            if (Params.Input.Where((p, i) => inputs[i].Count == 0).Any(p => !p.Optional)) { Phase = GH_SolutionPhase.Computed; return; }
            try
            {
                var outputs = Solve(inputs);
                for (int i = 0; i < Params.Output.Count && i < outputs.Length; i++)
                    (Params.Output[i] as IParamWiring)?.SetOutput(outputs[i]);
                Phase = GH_SolutionPhase.Computed;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                Phase = GH_SolutionPhase.Failed;
            }
        }

        public bool IsBakeCapable => Params.Output.OfType<IGH_BakeAwareObject>().Any(p => p.IsBakeCapable);
        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var p in Params.Output.OfType<IGH_BakeAwareObject>()) p.BakeGeometry(doc, att, obj_ids);
        }
    }

    public class GH_DocumentProperties
    {
        public string ProjectFileName { get; set; }
    }

    /// <summary>A definition: its objects, and a solution that runs them in wire order.</summary>
    public class GH_Document : IDisposable
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        public static bool EnableSolutions { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public GH_DocumentProperties Properties { get; } = new GH_DocumentProperties();
        public string FilePath { get; internal set; }
        public List<IGH_DocumentObject> Objects => _objects;
        public int ObjectCount => _objects.Count;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            _objects.Insert(Math.Max(0, Math.Min(index, _objects.Count)), obj);
            if (obj is GH_DocumentObject d) d.Document = this;
            if (obj is GH_Component c) foreach (var p in c.Params.Input.Concat(c.Params.Output).OfType<GH_DocumentObject>()) p.Document = this;
            return true;
        }
        /// <summary>Removes the object and every wire to and from it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            var parms = obj is IGH_Component c ? c.Params.Input.Concat(c.Params.Output).ToList() : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            foreach (var prm in parms)
            {
                prm.RemoveAllSources();
                foreach (var r in prm.Recipients.ToList()) r.RemoveSource(prm);
            }
            if (obj is GH_DocumentObject d) d.Document = null;
            return true;
        }

        /// <summary>Computes every object after the objects it is wired from; a cycle leaves its objects failed.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            // The expireAllObjects argument is ignored: every object in the document is recomputed
            // in wire order on each call, whereas Grasshopper recomputes only expired objects.
            if (!Enabled || !EnableSolutions) return;
            var order = new List<GH_ActiveObject>();
            var state = new Dictionary<IGH_DocumentObject, int>();
            var failed = new HashSet<GH_ActiveObject>();
            IGH_DocumentObject Owner(IGH_Param p) => p.Attributes?.GetTopLevel?.DocObject ?? p;
            IEnumerable<IGH_Param> Inputs(IGH_DocumentObject o) => o is IGH_Component c ? c.Params.Input : o is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>();
            bool Visit(IGH_DocumentObject o)
            {
                if (state.TryGetValue(o, out var s)) return s == 2;
                state[o] = 1;
                bool ok = true;
                foreach (var inp in Inputs(o)) foreach (var src in inp.Sources) { var owner = Owner(src); if (_objects.Contains(owner) && !Visit(owner)) ok = false; }
                state[o] = 2;
                if (o is GH_ActiveObject a) { if (ok) order.Add(a); else failed.Add(a); }
                return ok;
            }
            foreach (var o in _objects.ToList()) Visit(o);
            foreach (var a in order) a.Compute();
            foreach (var a in failed)
            {
                a.ClearRuntimeMessages();
                a.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The object is part of a recursive wire loop.");
                a.Phase = GH_SolutionPhase.Failed;
            }
        }
        /// <summary>
        /// Empty here, whereas a real document releases its objects and resources when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _docs = new List<GH_Document>();
        public void AddDocument(GH_Document document) { if (document != null && !_docs.Contains(document)) _docs.Add(document); }
        public void RemoveDocument(GH_Document document) => _docs.Remove(document);
        public IEnumerator<GH_Document> GetEnumerator() => _docs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Reads a definition file. The stand-in reads no content: a file that exists opens as an empty definition.</summary>
    public class GH_DocumentIO
    {
        public GH_Document Document { get; private set; }
        public bool Open(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return false;
            Document = new GH_Document { FilePath = filename };
            Document.Properties.ProjectFileName = Path.GetFileNameWithoutExtension(filename);
            return true;
        }
    }
}
