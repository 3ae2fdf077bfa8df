// Stand-in for RhinoCommon (Rhino.DocObjects): document objects, their attributes, and table entries
// (layers, materials, groups, block definitions, named views, styles). Only the members Rhino Elnerio calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
        Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000,
        Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000, Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
    public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }

    public class ObjectAttributes
    {
        private UserStrings _userStrings = new UserStrings();
        private List<int> _groups = new List<int>();
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public bool Visible { get; set; } = true;
        public Guid ObjectId { get; internal set; }
        public int GroupCount => _groups.Count;
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);
        public void RemoveFromAllGroups() => _groups.Clear();
        public bool SetUserString(string key, string value) => _userStrings.Set(key, value);
        public string GetUserString(string key) => _userStrings.Get(key);
        public System.Collections.Specialized.NameValueCollection GetUserStrings() => _userStrings.ToCollection();
        public Color DrawColor(RhinoDoc document)
        {
            if (ColorSource == ObjectColorSource.ColorFromObject) return ObjectColor;
            if (ColorSource == ObjectColorSource.ColorFromMaterial && MaterialIndex >= 0 && MaterialIndex < document.Materials.Count) return document.Materials[MaterialIndex].DiffuseColor;
            var layer = LayerIndex >= 0 && LayerIndex < document.Layers.Count ? document.Layers[LayerIndex] : null;
            return layer?.Color ?? Color.Black;
        }
        public ObjectAttributes Duplicate()
        {
            var c = (ObjectAttributes)MemberwiseClone();
            c._userStrings = _userStrings.Clone();
            c._groups = new List<int>(_groups);
            return c;
        }
    }

    /// <summary>An object in a document: an id, attributes and geometry. A change to an object in the table
    /// replaces it with a new version under the same id, so undo can put the old one back.</summary>
    public class RhinoObject
    {
        private ObjectAttributes _attributes;
        private ObjectAttributes _working;
        internal bool Selected;
        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc; Id = id; Geometry = geometry;
            _attributes = (attributes ?? new ObjectAttributes()).Duplicate();
            _attributes.ObjectId = id;
        }
        internal static RhinoObject Create(RhinoDoc doc, Guid id, GeometryBase g, ObjectAttributes a)
        {
            switch (g)
            {
                case Geometry.Point _: return new PointObject(doc, id, g, a);
                case Curve _: return new CurveObject(doc, id, g, a);
                case Extrusion _: return new ExtrusionObject(doc, id, g, a);
                case Brep _: return new BrepObject(doc, id, g, a);
                case Surface _: return new SurfaceObject(doc, id, g, a);
                case Mesh _: return new MeshObject(doc, id, g, a);
                case TextEntity _: return new TextObject(doc, id, g, a);
                case TextDot _: return new TextDotObject(doc, id, g, a);
                case InstanceReferenceGeometry _: return new InstanceObject(doc, id, g, a);
                case AnnotationBase _: return new AnnotationObjectBase(doc, id, g, a);
                default: return new RhinoObject(doc, id, g, a);
            }
        }
        internal RhinoObject WithGeometry(GeometryBase g) { var o = Create(Document, Id, g, _attributes); o.Selected = Selected; return o; }
        internal RhinoObject WithAttributes(ObjectAttributes a) { var o = Create(Document, Id, Geometry, a); o.Selected = Selected; return o; }
        internal ObjectAttributes CommittedAttributes => _attributes;

        public Guid Id { get; }
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes
        {
            get => _working ?? (_working = _attributes.Duplicate());
            set => _working = value?.Duplicate();
        }
        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        public string Name => _attributes.Name;
        public bool IsDeleted => Document == null || Document.Objects.FindId(Id) != this;
        public bool IsValid => Geometry != null && Geometry.IsValid;
        public bool IsHidden => _attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked;
        public bool Visible => _attributes.Visible && !IsHidden;
        /// <summary>
        /// Only stores the flag in this stub; in Rhino, setting it turns the object's grips on or
        /// off in the document.
        /// </summary>
        public bool GripsOn { get; set; }
        public bool IsSelectable() => !IsHidden && !IsLocked;
        /// <summary>
        /// checkSubObjects is ignored, and a selected object always answers 2 here. RhinoCommon
        /// also answers 1 for an ordinary selection and 3 when only sub-objects are selected.
        /// </summary>
        public int IsSelected(bool checkSubObjects) => Selected ? 2 : 0;
        public int Select(bool on) { if (on && !IsSelectable()) return 0; Selected = on; return 1; }
        /// <summary>
        /// syncHighlight is ignored; selecting here only sets a flag on the object and highlights
        /// nothing.
        /// </summary>
        public int Select(bool on, bool syncHighlight) => Select(on);
        public bool CommitChanges() => Document.Objects.ModifyAttributes(this, Attributes, true);
        public int[] GetGroupList() => _attributes.GetGroupList();
        public override string ToString() => $"{ObjectType} {Id}";
    }

    public class PointObject : RhinoObject
    {
        internal PointObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
        public Geometry.Point PointGeometry => (Geometry.Point)Geometry;
    }
    public class CurveObject : RhinoObject
    {
        internal CurveObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
        public Curve CurveGeometry => (Curve)Geometry;
    }
    public class BrepObject : RhinoObject
    {
        internal BrepObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
        public Brep BrepGeometry => (Brep)Geometry;
    }
    public class SurfaceObject : RhinoObject
    {
        internal SurfaceObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
        public Surface SurfaceGeometry => (Surface)Geometry;
    }
    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
    }
    public class MeshObject : RhinoObject
    {
        internal MeshObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
        public Mesh MeshGeometry => (Mesh)Geometry;
    }
    public class AnnotationObjectBase : RhinoObject
    {
        internal AnnotationObjectBase(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
    }
    public class TextObject : AnnotationObjectBase
    {
        internal TextObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
    }
    public class TextDotObject : RhinoObject
    {
        internal TextDotObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
    }
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc d, Guid id, GeometryBase g, ObjectAttributes a) : base(d, id, g, a) { }
        private InstanceReferenceGeometry Ref => (InstanceReferenceGeometry)Geometry;
        public InstanceDefinition InstanceDefinition => Document.InstanceDefinitions.FindId(Ref.ParentIdefId);
        public Point3d InsertionPoint { get { var p = Point3d.Origin; p.Transform(Ref.Xform); return p; } }
        /// <summary>The definition's objects placed by this instance's transform (not in the document).</summary>
        public RhinoObject[] GetSubObjects()
        {
            var def = InstanceDefinition;
            if (def == null) return new RhinoObject[0];
            return def.Members.Select(m =>
            {
                var g = m.Geometry.Duplicate(); g.Transform(Ref.Xform);
                return Create(null, Guid.NewGuid(), g, m.Attributes);
            }).ToArray();
        }
    }

    public class Layer
    {
        public Layer() { }
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        public int RenderMaterialIndex { get; set; } = -1;
        internal RhinoDoc Doc;
        public string FullPath
        {
            get
            {
                if (ParentLayerId == Guid.Empty || Doc == null) return Name;
                var parent = Doc.Layers.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }
        /// <summary>
        /// Does nothing and returns true in this stub; in RhinoCommon this call writes the layer's
        /// changed settings back to the document's layer table.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class Material
    {
        public const double MaxShine = 255.0;
        public Material() { }
        public Material(Material other)
        {
            Name = other.Name; DiffuseColor = other.DiffuseColor; Transparency = other.Transparency; Shine = other.Shine;
        }
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Shine { get; set; }
        public int Index { get; internal set; } = -1;
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }
        /// <summary>
        /// Does nothing and returns true in this stub; in RhinoCommon this call writes the
        /// material's changed settings back to the document's material table.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class Group
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }
    }

    public class InstanceDefinition
    {
        internal List<RhinoObject> Members = new List<RhinoObject>();
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }
        public int ObjectCount => Members.Count;
        internal RhinoDoc Document;
        public RhinoObject[] GetObjects() => Members.ToArray();
        /// <summary>The live instances of this definition in the document (wheretoLook is not used here).</summary>
        public InstanceObject[] GetReferences(int wheretoLook) =>
            Document == null ? new InstanceObject[0] :
            Document.Objects.OfType<InstanceObject>().Where(o => !o.IsDeleted && o.InstanceDefinition?.Id == Id).ToArray();
    }

    public class ViewInfo
    {
        public string Name { get; set; }
        public Rhino.Display.ViewportInfo Viewport { get; set; }
    }

    public class DimensionStyle
    {
        public int Index { get; internal set; }
    }

    public class HatchPattern
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
    }

    public class Font
    {
        private Font() { }
        public static Font FromQuartetProperties(string quartetName, bool bold, bool italic) =>
            string.IsNullOrWhiteSpace(quartetName) ? null : new Font();
    }

}
