// Stand-in for RhinoCommon (Rhino.DocObjects): document objects, their attributes and user strings, layers.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Only some of Rhino's object type flags are defined here. Rhino's own enum also has members
    /// such as Hatch, InstanceReference and SubD, which this one lacks.
    /// </summary>
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Annotation = 0x200,
        TextDot = 0x2000,
        PolysrfFilter = 0x200000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF,
    }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }

    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }

    public class ObjectAttributes
    {
        private Dictionary<string, string> _user = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }

        /// <summary>Sets a user string; a null value removes the key.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _user.Remove(key);
            else _user[key] = value;
            return true;
        }

        /// <summary>The value stored under <paramref name="key"/>, or null.</summary>
        public string GetUserString(string key) => key != null && _user.TryGetValue(key, out string v) ? v : null;

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._user = new Dictionary<string, string>(_user, StringComparer.Ordinal);
            return a;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        internal bool Selected;

        /// <summary>A one-face brep is a surface, more faces a polysurface, as Rhino reports them.</summary>
        public ObjectType ObjectType => Geometry switch
        {
            Rhino.Geometry.Point => ObjectType.Point,
            Curve => ObjectType.Curve,
            Brep b => b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.Brep,
            Extrusion => ObjectType.Extrusion,
            Mesh => ObjectType.Mesh,
            TextDot => ObjectType.TextDot,
            AnnotationBase => ObjectType.Annotation,
            _ => ObjectType.None,
        };

        /// <summary>Attributes are edited in place here, so there is nothing left to write back.</summary>
        public bool CommitChanges() => Document != null;

        /// <summary>Selects or deselects the object, raising the document's selection events.</summary>
        public int Select(bool on)
        {
            if (Document == null || Selected == on) return 0;
            Selected = on;
            Document.OnSelect(on);
            return 1;
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject) => _object = rhinoObject;

        public RhinoObject Object() => _object;
        public GeometryBase Geometry() => _object?.Geometry;
        public Curve Curve() => _object?.Geometry as Curve;
    }

    public class Layer
    {
        internal RhinoDoc Document;

        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public Guid Id { get; internal set; }
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;

        /// <summary>The names from the top-level layer down, joined with "::".</summary>
        public string FullPath
        {
            get
            {
                Layer parent = ParentLayerId == Guid.Empty ? null : Document?.Layers.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }
    }

    public class DimensionStyle
    {
        public string Name { get; set; } = "Default";
        public double TextHeight { get; set; } = 1.0;
    }

    /// <summary>
    /// Rhino's own arguments also carry the objects concerned (RhinoObjects). In this stub only the
    /// document and the selected flag come with the event, so a handler cannot learn from them
    /// which objects changed.
    /// </summary>
    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected)
        {
            Document = doc;
            Selected = selected;
        }

        public RhinoDoc Document { get; }
        public bool Selected { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count)
        {
            Document = doc;
            ObjectCount = count;
        }

        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}
