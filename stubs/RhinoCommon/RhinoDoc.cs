// Stand-in for RhinoCommon (Rhino.RhinoDoc and its tables): a document held in memory. Objects have ids,
// attributes and geometry; every change inside an undo record is kept, so Undo/Redo put objects back.
// Only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// Keeps documents in memory and routes each object change through one path: ObjectTable swaps
    /// the stored object for a new one and passes the old and new versions to RhinoDoc.Record.
    /// Record marks the document modified and, while an undo record is open and no replay runs,
    /// appends that before/after pair to the record. Undo puts back each pair's old version in
    /// reverse order, and Redo puts back each new version in forward order. Because both replay
    /// through ObjectTable.Restore, they raise the same static delete, undelete and replace events
    /// as ordinary edits. This UnitSystem enum has fewer members than RhinoCommon's, so unit values
    /// missing here cannot be set.
    /// </summary>
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10 }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }


    public sealed class RhinoDoc
    {
        private static readonly List<RhinoDoc> _open = new List<RhinoDoc>();
        private static uint _nextSerial = 1;
        private static RhinoDoc _active;

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;

        internal static void RaiseAdd(RhinoObject o) => AddRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
        internal static void RaiseDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
        internal static void RaiseUndelete(RhinoObject o) => UndeleteRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
        internal static void RaiseReplace(RhinoObject oldObj, RhinoObject newObj) => ReplaceRhinoObject?.Invoke(newObj.Document, new RhinoReplaceObjectEventArgs(oldObj, newObj));
        internal static void RaiseModifyAttributes(RhinoObject o) => ModifyObjectAttributes?.Invoke(o.Document, new RhinoModifyObjectAttributesEventArgs(o));

        private RhinoDoc(string name)
        {
            RuntimeSerialNumber = _nextSerial++;
            Name = name;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable();
            Groups = new GroupTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            NamedViews = new NamedViewTable(this);
            Views = new ViewTable(this);
            DimStyles = new DimStyleTable();
            HatchPatterns = new HatchPatternTable();
            Strings = new StringTable();
        }

        public static RhinoDoc ActiveDoc
        {
            get { lock (_open) return _active; }
            set { SetActive(value); }
        }
        private static void SetActive(RhinoDoc doc)
        {
            bool changed;
            lock (_open) { changed = _active != doc; _active = doc; }
            if (changed) ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(doc));
        }
        public static RhinoDoc[] OpenDocuments() { lock (_open) return _open.ToArray(); }
        /// <summary>
        /// includeHeadless is ignored and every open document is returned, whereas RhinoCommon
        /// leaves headless documents out when the flag is false.
        /// </summary>
        public static RhinoDoc[] OpenDocuments(bool includeHeadless) => OpenDocuments();
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) { lock (_open) return _open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber); }

        /// <summary>Creates an empty document (a default layer, one "Perspective" view); it becomes active when none is.</summary>
        public static RhinoDoc Create(string templateFileName)
        {
            // templateFileName is never read, so every document starts from the same built-in
            // defaults rather than from a template file as in Rhino.
            var doc = new RhinoDoc("Untitled");
            bool makeActive;
            lock (_open) { _open.Add(doc); makeActive = _active == null; }
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            if (makeActive) SetActive(doc);
            return doc;
        }
        /// <summary>Opens a file as a document named after it (the stand-in reads no geometry from it).</summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            var full = System.IO.Path.GetFullPath(filePath);
            lock (_open)
            {
                var existing = _open.FirstOrDefault(d => d.Path != null && string.Equals(System.IO.Path.GetFullPath(d.Path), full, StringComparison.OrdinalIgnoreCase));
                if (existing != null) { wasAlreadyOpen = true; return existing; }
            }
            wasAlreadyOpen = false;
            if (!File.Exists(full)) return null;
            var doc = Create(null);
            doc.Path = full;
            doc.Name = System.IO.Path.GetFileName(full);
            return doc;
        }

        public uint RuntimeSerialNumber { get; }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public bool Modified { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public GroupTable Groups { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public NamedViewTable NamedViews { get; }
        public ViewTable Views { get; }
        public DimStyleTable DimStyles { get; }
        public HatchPatternTable HatchPatterns { get; }
        public StringTable Strings { get; }

        /// <summary>Writes a plain listing of the document's objects to the file.</summary>
        public bool WriteFile(string path, FileIO.FileWriteOptions options)
        {
            try
            {
                // options is ignored, and the file gets a text listing with one tab-separated line
                // per object instead of the 3dm model that RhinoCommon's WriteFile writes.
                var lines = new List<string> { "Rhino Elnerio stand-in document: " + Name };
                foreach (var o in Objects) lines.Add($"{o.Id}\t{o.ObjectType}\t{o.Attributes.Name}");
                File.WriteAllLines(path, lines);
                { Path = System.IO.Path.GetFullPath(path); Name = System.IO.Path.GetFileName(path); }
                Modified = false;
                return true;
            }
            catch { return false; }
        }

        public bool Close()
        {
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            lock (_open) _open.Remove(this);
            if (ActiveDoc == this) SetActive(OpenDocuments().FirstOrDefault());
            return true;
        }

        // ---------------------------------------------------------------- undo

        internal sealed class Change { public Guid Id; public RhinoObject Before; public RhinoObject After; }
        internal sealed class UndoRecord { public uint Serial; public string Description; public List<Change> Changes = new List<Change>(); }
        private readonly List<UndoRecord> _undo = new List<UndoRecord>();
        private readonly List<UndoRecord> _redo = new List<UndoRecord>();
        private UndoRecord _current;
        private uint _nextUndoSerial = 1;
        private bool _replaying;

        public bool UndoRecordingEnabled { get; set; } = true;

        public uint BeginUndoRecord(string description)
        {
            if (_current != null || !UndoRecordingEnabled) return 0;
            _current = new UndoRecord { Serial = _nextUndoSerial++, Description = description };
            return _current.Serial;
        }
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_current == null || _current.Serial != undoRecordSerialNumber) return false;
            if (_current.Changes.Count > 0) { _undo.Add(_current); _redo.Clear(); }
            _current = null;
            return true;
        }
        internal void Record(Guid id, RhinoObject before, RhinoObject after)
        {
            Modified = true;
            if (_replaying || _current == null) return;
            _current.Changes.Add(new Change { Id = id, Before = before, After = after });
        }
        public bool Undo()
        {
            if (_current != null || _undo.Count == 0) return false;
            var rec = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            _replaying = true;
            try { for (int i = rec.Changes.Count - 1; i >= 0; i--) Objects.Restore(rec.Changes[i].Id, rec.Changes[i].Before); }
            finally { _replaying = false; }
            _redo.Add(rec);
            return true;
        }
        public bool Redo()
        {
            if (_current != null || _redo.Count == 0) return false;
            var rec = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            _replaying = true;
            try { foreach (var c in rec.Changes) Objects.Restore(c.Id, c.After); }
            finally { _replaying = false; }
            _undo.Add(rec);
            return true;
        }
        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObj, RhinoObject newObj) { OldRhinoObject = oldObj; NewRhinoObject = newObj; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
        public RhinoDoc Document => NewRhinoObject.Document;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject o) { RhinoObject = o; }
        public RhinoObject RhinoObject { get; }
        public RhinoDoc Document => RhinoObject.Document;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Guid> _order = new List<Guid>();
        private readonly Dictionary<Guid, RhinoObject> _live = new Dictionary<Guid, RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _live.Count;
        public RhinoObject FindId(Guid id) => _live.TryGetValue(id, out var o) ? o : null;
        public RhinoObject Find(Guid id) => FindId(id);
        public IEnumerator<RhinoObject> GetEnumerator() => _order.Where(_live.ContainsKey).Select(id => _live[id]).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Undo/redo: puts this version of the object (or its absence) back.</summary>
        internal void Restore(Guid id, RhinoObject version)
        {
            var now = FindId(id);
            if (version == null) { if (now != null) { _live.Remove(id); RhinoDoc.RaiseDelete(now); } return; }
            _live[id] = version;
            if (!_order.Contains(id)) _order.Add(id);
            if (now == null) RhinoDoc.RaiseUndelete(version);
            else RhinoDoc.RaiseReplace(now, version);
        }

        public Guid Add(GeometryBase geometry) => Add(geometry, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var attrs = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
            if (attrs.LayerIndex < 0 || attrs.LayerIndex >= _doc.Layers.Count) attrs.LayerIndex = _doc.Layers.CurrentLayerIndex;
            var id = Guid.NewGuid();
            var obj = RhinoObject.Create(_doc, id, geometry.Duplicate(), attrs);
            _live[id] = obj; _order.Add(id);
            _doc.Record(id, null, obj);
            RhinoDoc.RaiseAdd(obj);
            return id;
        }
        public Guid AddPoint(Point3d point) => Add(new Geometry.Point(point));
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Geometry.Point(point), attributes);
        public Guid AddLine(Point3d from, Point3d to) => Add(new LineCurve(from, to));
        public Guid AddLine(Line line) => Add(new LineCurve(line));
        public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points) => Add(new PolylineCurve(points));
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => Add(new PolylineCurve(points), attributes);
        public Guid AddCircle(Circle circle) => Add(new ArcCurve(circle));
        public Guid AddCircle(Circle circle, ObjectAttributes attributes) => Add(new ArcCurve(circle), attributes);
        public Guid AddArc(Arc arc) => Add(new ArcCurve(arc));
        public Guid AddArc(Arc arc, ObjectAttributes attributes) => Add(new ArcCurve(arc), attributes);
        public Guid AddCurve(Curve curve) => Add(curve);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddSurface(Surface surface) => Add(surface);
        public Guid AddSurface(Surface surface, ObjectAttributes attributes) => Add(surface, attributes);
        public Guid AddBrep(Brep brep) => Add(brep);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddMesh(Mesh mesh) => Add(mesh);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
        public Guid AddSphere(Sphere sphere) => Add(sphere.ToBrep());
        public Guid AddSphere(Sphere sphere, ObjectAttributes attributes) => Add(sphere.ToBrep(), attributes);
        public Guid AddBox(Box box) => Add(box.ToBrep());
        public Guid AddBox(Box box, ObjectAttributes attributes) => Add(box.ToBrep(), attributes);
        public Guid AddText(TextEntity text) => Add(text);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public Guid AddTextDot(TextDot dot) => Add(dot);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => Add(dot, attributes);
        public Guid AddLeader(string text, Plane plane, IEnumerable<Point2d> points) =>
            Add(new Leader(plane, points.Select(p => plane.PointAt(p.X, p.Y)), text));
        public Guid AddLinearDimension(LinearDimension dimension) => Add(dimension);
        public Guid AddAngularDimension(AngularDimension dimension) => Add(dimension);
        public Guid AddRadialDimension(RadialDimension dimension) => Add(dimension);
        public Guid AddHatch(Hatch hatch) => Add(hatch);
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch, attributes);
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) => AddInstanceObject(instanceDefinitionIndex, instanceXform, null);
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            if (def == null || def.IsDeleted) return Guid.Empty;
            var r = new InstanceReferenceGeometry(def.Id, instanceXform);
            var bb = BoundingBox.Empty;
            foreach (var m in def.Members) bb.Union(m.Geometry.GetBoundingBox(true));
            r.DefinitionBox = bb;
            return Add(r, attributes);
        }
        /// <summary>A picture frame: a planar surface of the given size (the image is not drawn).</summary>
        public Guid AddPictureFrame(Plane plane, string texturePath, bool asMesh, double width, double height, bool selfIllumination, bool embedBitmap)
        {
            // selfIllumination and embedBitmap are ignored; the result is a plain surface or mesh
            // with the image path kept only as a user string, not a textured picture frame as
            // Rhino makes.
            if (string.IsNullOrEmpty(texturePath) || !File.Exists(texturePath) || width <= 0 || height <= 0) return Guid.Empty;
            var s = new PlaneSurface(plane, new Interval(0, width), new Interval(0, height));
            var attrs = new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
            attrs.SetUserString("picture_frame_path", texturePath);
            return asMesh ? Add(Mesh.CreateFromSurface(s), attrs) : Add(s.ToBrep(), attrs);
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var o = FindId(objectId);
            if (o == null) return false;
            _live.Remove(objectId);
            _doc.Record(objectId, o, null);
            RhinoDoc.RaiseDelete(o);
            return true;
        }
        public bool Delete(RhinoObject obj, bool quiet) => obj != null && Delete(obj.Id, quiet);
        /// <summary>
        /// quiet is ignored by every Delete overload here, so nothing differs between quiet and
        /// non-quiet deletes.
        /// </summary>
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(id, quiet));

        private bool Swap(Guid id, Func<RhinoObject, RhinoObject> change)
        {
            var o = FindId(id);
            if (o == null) return false;
            var n = change(o);
            _live[id] = n;
            _doc.Record(id, o, n);
            RhinoDoc.RaiseReplace(o, n);
            return true;
        }
        public bool Replace(Guid objectId, GeometryBase geometry) => geometry != null && Swap(objectId, o => o.WithGeometry(geometry.Duplicate()));
        public bool Replace(Guid objectId, Curve curve) => Replace(objectId, (GeometryBase)curve);
        public bool Replace(Guid objectId, Brep brep) => Replace(objectId, (GeometryBase)brep);
        public bool Replace(Guid objectId, Mesh mesh) => Replace(objectId, (GeometryBase)mesh);
        public bool Replace(Guid objectId, Surface surface) => Replace(objectId, (GeometryBase)surface);
        public bool Replace(Guid objectId, Point3d point) => Replace(objectId, new Geometry.Point(point));

        /// <summary>Moves the object (same id), or adds a transformed copy when deleteOriginal is false.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = FindId(objectId);
            if (o == null) return Guid.Empty;
            var g = o.Geometry.Duplicate();
            g.Transform(xform);
            if (!deleteOriginal) return Add(g, o.CommittedAttributes);
            Swap(objectId, old => old.WithGeometry(g));
            return objectId;
        }
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal) => obj == null ? Guid.Empty : Transform(obj.Id, xform, deleteOriginal);
        public Guid Duplicate(Guid objectId) { var o = FindId(objectId); return o == null ? Guid.Empty : Add(o.Geometry, o.CommittedAttributes); }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var o = FindId(objectId);
            if (o == null || newAttributes == null) return false;
            var before = o.CommittedAttributes;
            var n = o.WithAttributes(newAttributes);
            _live[objectId] = n;
            _doc.Record(objectId, o, n);
            RhinoDoc.RaiseModifyAttributes(n);
            return true;
        }
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet) => obj != null && ModifyAttributes(obj.Id, newAttributes, quiet);

        private bool SetMode(Guid id, ObjectMode mode) { var o = FindId(id); if (o == null) return false; var a = o.CommittedAttributes.Duplicate(); a.Mode = mode; if (mode != ObjectMode.Normal) o.Select(false); return ModifyAttributes(id, a, true); }
        /// <summary>
        /// ignoreLayerMode is ignored by Hide, Show, Lock and Unlock alike; each one only sets the
        /// object's own mode through ModifyAttributes.
        /// </summary>
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Hidden);
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal);
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Locked);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal);

        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select) { var o = FindId(objectId); return o != null && o.Select(select) > 0; }
        /// <summary>
        /// syncHighlight is ignored, so this overload behaves exactly like Select(objectId,
        /// select).
        /// </summary>
        public bool Select(Guid objectId, bool select, bool syncHighlight) => Select(objectId, select);
        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(id => Select(id, true));
        public int UnselectAll() { int n = 0; foreach (var o in _live.Values) if (o.Selected) { o.Selected = false; n++; } return n; }
        /// <summary>
        /// ignorePersistentSelections is ignored: every selected object is cleared whatever the
        /// flag says.
        /// </summary>
        public int UnselectAll(bool ignorePersistentSelections) => UnselectAll();
        /// <summary>
        /// includeLights and includeGrips are both ignored; the result is every selected object in
        /// the table, in insertion order.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => this.Where(o => o.Selected).ToList();
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { _doc = doc; Add(new Layer { Name = "Default" }); }
        public int Count => _layers.Count;
        public int CurrentLayerIndex { get; private set; }
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name)) return -1;
            if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var copy = new Layer { Name = layer.Name, Color = layer.Color, IsVisible = layer.IsVisible, IsLocked = layer.IsLocked, ParentLayerId = layer.ParentLayerId, RenderMaterialIndex = layer.RenderMaterialIndex };
            copy.Index = _layers.Count; copy.Doc = _doc;
            _layers.Add(copy);
            return copy.Index;
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
        public Layer FindName(string layerName) => _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public Layer FindId(Guid id) => _layers.FirstOrDefault(l => !l.IsDeleted && l.Id == id);
        public int Find(string layerName, bool ignoreDeletedLayers) => _layers.FindIndex(l => (!ignoreDeletedLayers || !l.IsDeleted) && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int i = _layers.FindIndex(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : notFoundReturnValue;
        }
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= _layers.Count || _layers[layerIndex].IsDeleted) return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || newSettings == null) return false;
            if (!ReferenceEquals(l, newSettings))
            {
                l.Name = newSettings.Name; l.Color = newSettings.Color; l.IsVisible = newSettings.IsVisible; l.IsLocked = newSettings.IsLocked;
                l.ParentLayerId = newSettings.ParentLayerId; l.RenderMaterialIndex = newSettings.RenderMaterialIndex;
            }
            return true;
        }
        /// <summary>Deletes a layer that is not current and holds no objects.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || l.IsDeleted || layerIndex == CurrentLayerIndex) return false;
            if (_doc.Objects.Any(o => o.CommittedAttributes.LayerIndex == layerIndex)) return false;
            l.IsDeleted = true;
            return true;
        }
    }

    public sealed class MaterialTable : IEnumerable<Material>
    {
        private readonly List<Material> _items = new List<Material>();
        public int Count => _items.Count;
        public Material this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;
        public int Add() => Add(new Material());
        public int Add(Material material)
        {
            var m = new Material(material) { Index = _items.Count };
            _items.Add(m);
            return m.Index;
        }
        public IEnumerator<Material> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class GroupTable : IEnumerable<Group>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Group> _groups = new List<Group>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _groups.Count;
        public IEnumerator<Group> GetEnumerator() => _groups.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public int Add() => Add((string)null);
        public int Add(string groupName)
        {
            if (groupName != null && Find(groupName) >= 0) return -1;
            _groups.Add(new Group { Name = groupName, Index = _groups.Count });
            return _groups.Count - 1;
        }
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            int i = Add(groupName);
            if (i >= 0) AddToGroup(i, objectIds);
            return i;
        }
        public int Find(string groupName) => _groups.FindIndex(g => !g.IsDeleted && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
        public string GroupName(int groupIndex) => groupIndex >= 0 && groupIndex < _groups.Count && !_groups[groupIndex].IsDeleted ? _groups[groupIndex].Name : null;
        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            if (groupIndex < 0 || groupIndex >= _groups.Count || _groups[groupIndex].IsDeleted) return false;
            var o = _doc.Objects.FindId(objectId);
            if (o == null) return false;
            var a = o.CommittedAttributes.Duplicate();
            a.AddToGroup(groupIndex);
            return _doc.Objects.ModifyAttributes(objectId, a, true);
        }
        public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds) => objectIds.Select(id => AddToGroup(groupIndex, id)).ToList().All(x => x);
        private RhinoObject[] GroupMembers(int groupIndex) => _doc.Objects.Where(o => (o.CommittedAttributes.GetGroupList() ?? new int[0]).Contains(groupIndex)).ToArray();
        public int GroupObjectCount(int groupIndex) => GroupMembers(groupIndex).Length;
        /// <summary>Deletes the group; its objects leave it.</summary>
        public bool Delete(int groupIndex)
        {
            if (groupIndex < 0 || groupIndex >= _groups.Count || _groups[groupIndex].IsDeleted) return false;
            foreach (var o in GroupMembers(groupIndex))
            {
                var a = o.CommittedAttributes.Duplicate();
                a.RemoveFromGroup(groupIndex);
                _doc.Objects.ModifyAttributes(o.Id, a, true);
            }
            _groups[groupIndex].IsDeleted = true;
            return true;
        }
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc _doc;
        private readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _defs.Count;
        public InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null;
        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>Adds a definition from geometry, moved so the base point is its origin.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
            var g = geometry.ToList(); var a = attributes?.ToList() ?? new List<ObjectAttributes>();
            if (g.Count == 0) return -1;
            var def = new InstanceDefinition { Name = name, Description = description ?? "", Index = _defs.Count, Document = _doc };
            var toOrigin = Geometry.Transform.Translation(Point3d.Origin - basePoint);
            for (int i = 0; i < g.Count; i++)
            {
                var copy = g[i].Duplicate(); copy.Transform(toOrigin);
                def.Members.Add(RhinoObject.Create(null, Guid.NewGuid(), copy, i < a.Count ? a[i] : new ObjectAttributes()));
            }
            _defs.Add(def);
            return def.Index;
        }
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) => Add(name, description, basePoint, geometry, null);
        public InstanceDefinition Find(string instanceDefinitionName) => _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// ignoreDeletedInstanceDefinitions is ignored; deleted definitions are always skipped,
        /// whereas RhinoCommon can return them when the flag is false.
        /// </summary>
        public InstanceDefinition Find(string instanceDefinitionName, bool ignoreDeletedInstanceDefinitions) => Find(instanceDefinitionName);
        public InstanceDefinition FindId(Guid id) => _defs.FirstOrDefault(d => d.Id == id);
    }

    public sealed class NamedViewTable : IEnumerable<ViewInfo>
    {
        private readonly RhinoDoc _doc;
        private readonly List<ViewInfo> _views = new List<ViewInfo>();
        internal NamedViewTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _views.Count;
        public ViewInfo this[int index] => index >= 0 && index < _views.Count ? _views[index] : null;
        public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>Saves the camera of the view whose viewport has this id under the name.</summary>
        public int Add(string name, Guid viewportId)
        {
            var vp = _doc.Views.FindViewport(viewportId);
            if (vp == null || string.IsNullOrWhiteSpace(name)) return -1;
            int existing = FindByName(name);
            var info = new ViewInfo { Name = name, Viewport = new ViewportInfo(vp) };
            if (existing >= 0) { _views[existing] = info; return existing; }
            _views.Add(info);
            return _views.Count - 1;
        }
        public int FindByName(string name) => _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Restore(int index, RhinoViewport viewport)
        {
            var v = this[index];
            if (v == null || viewport == null) return false;
            v.Viewport.ApplyTo(viewport);
            return true;
        }
        /// <summary>
        /// backgroundBitmap is ignored; only the saved camera is applied.
        /// </summary>
        public bool Restore(int index, RhinoViewport viewport, bool backgroundBitmap) => Restore(index, viewport);
    }

    public sealed class DimStyleTable : IEnumerable<DimensionStyle>
    {
        private readonly List<DimensionStyle> _styles = new List<DimensionStyle> { new DimensionStyle() };
        public DimensionStyle Current => _styles[0];
        public int Count => _styles.Count;
        public DimensionStyle this[int index] => _styles[index];
        public IEnumerator<DimensionStyle> GetEnumerator() => _styles.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class HatchPatternTable : IEnumerable<HatchPattern>
    {
        private readonly List<HatchPattern> _patterns = new List<HatchPattern>
        {
            new HatchPattern { Name = "Solid", Index = 0 }, new HatchPattern { Name = "Hatch1", Index = 1 },
            new HatchPattern { Name = "Hatch2", Index = 2 }, new HatchPattern { Name = "Hatch3", Index = 3 },
            new HatchPattern { Name = "Grid", Index = 4 }, new HatchPattern { Name = "Plus", Index = 5 }, new HatchPattern { Name = "Squares", Index = 6 },
        };
        public int Count => _patterns.Count;
        public HatchPattern this[int index] => _patterns[index];
        public HatchPattern FindName(string name) => _patterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<HatchPattern> GetEnumerator() => _patterns.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class StringTable
    {
        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();
        public int Count => _items.Count;
        public string SetString(string key, string value)
        {
            int i = _items.FindIndex(kv => kv.Key == key);
            string old = i >= 0 ? _items[i].Value : null;
            if (i >= 0) _items.RemoveAt(i);
            if (value != null) _items.Add(new KeyValuePair<string, string>(key, value));
            return old;
        }
        public string GetValue(string key) => _items.FirstOrDefault(kv => kv.Key == key).Value;
        public string GetValue(int i) => i >= 0 && i < _items.Count ? _items[i].Value : null;
        public string GetKey(int i) => i >= 0 && i < _items.Count ? _items[i].Key : null;
    }

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoView> _views = new List<RhinoView>();
        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            _views.Add(new RhinoView(doc, "Perspective"));
            ActiveView = _views[0];
        }
        public RhinoView ActiveView { get; set; }
        /// <summary>
        /// The body is empty, so nothing is drawn, while RhinoCommon redraws the document's views.
        /// </summary>
        public void Redraw() { }
        public RhinoView Find(string mainViewportName, bool compareCase) =>
            _views.FirstOrDefault(v => string.Equals(v.MainViewport.Name, mainViewportName, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        public RhinoView Find(Guid mainViewportId) => _views.FirstOrDefault(v => v.MainViewport.Id == mainViewportId);
        internal RhinoViewport FindViewport(Guid id) => _views.Select(v => v.MainViewport).FirstOrDefault(vp => vp.Id == id);
        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
    }
}
