// Stand-in for RhinoCommon (Rhino.DocObjects.Tables): the document's objects, layers, groups, styles and views.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Keeps the model's objects, layers and groups in plain in-memory lists. An added object gets
    /// a duplicate of its geometry and of its attributes, and later lookups, edits and deletes find
    /// it by that object's id.
    /// </summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        public int Count => _objects.Count;

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Adds a copy of the geometry, as Rhino does, with a copy of the attributes.</summary>
        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var ro = new RhinoObject(_doc, geometry.Duplicate(), attributes?.Duplicate() ?? new ObjectAttributes());
            _objects.Add(ro);
            return ro.Id;
        }

        public Guid AddPoint(Point3d point) => AddPoint(point, null);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Point(point), attributes);
        public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);
        public Guid AddCircle(Circle circle, ObjectAttributes attributes) => Add(new ArcCurve(circle), attributes);
        public Guid AddCurve(Curve curve) => Add(curve, null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddBrep(Brep brep) => Add(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddTextDot(TextDot dot) => Add(dot, null);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);

        /// <summary>
        /// The font name, bold and italic arguments are ignored in this stub, unlike Rhino, which
        /// applies them to the new text.
        /// </summary>
        public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic,
            ObjectAttributes attributes)
        {
            TextEntity te = TextEntity.Create(text, plane, null, false, 0, 0);
            te.TextHeight = height;
            return Add(te, attributes);
        }

        public RhinoObject Find(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public bool Delete(Guid objectId, bool quiet)
        {
            RhinoObject ro = Find(objectId);
            if (ro == null) return false;
            ro.Select(false);
            _objects.Remove(ro);
            ro.Document = null;
            return true;
        }

        /// <summary>Moves a point object to <paramref name="point"/>, as dragging it would.</summary>
        public bool Replace(Guid objectId, Point3d point)
        {
            RhinoObject ro = Find(objectId);
            if (ro == null) return false;
            ro.Geometry = new Point(point);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            RhinoObject ro = Find(objectId);
            if (ro == null || newAttributes == null) return false;
            ro.Attributes = newAttributes.Duplicate();
            return true;
        }

        public bool Select(Guid objectId) => Find(objectId)?.Select(true) == 1;

        public int UnselectAll()
        {
            int n = 0;
            foreach (RhinoObject ro in _objects.Where(o => o.Selected))
            {
                ro.Selected = false;
                n++;
            }
            _doc.OnDeselectAll(n);
            return n;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            _objects.Where(o => o.Selected).ToList();
    }

    public class LayerTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            Add(new Layer { Name = "Default" });
        }

        public int Count => _layers.Count;

        public Layer this[int index] => _layers[index];

        /// <summary>Adds the layer and returns its index; -1 when a sibling already has its name.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            layer.Document = _doc;
            if (FindByFullPath(layer.FullPath, -1) >= 0) return -1;
            if (layer.Id == Guid.Empty) layer.Id = Guid.NewGuid();
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int i = _layers.FindIndex(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : notFoundReturnValue;
        }

        internal Layer FindId(Guid id) => _layers.FirstOrDefault(l => l.Id == id);

        /// <summary>
        /// Only the name, colour and parent layer are copied in this stub, unlike Rhino, which
        /// takes over all of the new settings, such as visibility and locking.
        /// </summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (newSettings == null || layerIndex < 0 || layerIndex >= _layers.Count) return false;
            Layer l = _layers[layerIndex];
            l.Name = newSettings.Name;
            l.Color = newSettings.Color;
            l.ParentLayerId = newSettings.ParentLayerId;
            return true;
        }
    }

    public class GroupTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<(string Name, List<Guid> Members)> _groups = new List<(string, List<Guid>)>();

        internal GroupTable(RhinoDoc doc) => _doc = doc;

        public int Count => _groups.Count;

        public int Add(string groupName)
        {
            _groups.Add((groupName, new List<Guid>()));
            return _groups.Count - 1;
        }

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            if (groupIndex < 0 || groupIndex >= _groups.Count) return false;
            if (!_groups[groupIndex].Members.Contains(objectId)) _groups[groupIndex].Members.Add(objectId);
            return true;
        }
    }

    public class DimStyleTable
    {
        public DimensionStyle Current { get; } = new DimensionStyle();
    }

    public class ViewTable
    {
        /// <summary>Nothing is shown; the enabled display conduits are drawn into <see cref="LastFrame"/>.</summary>
        public void Redraw() => LastFrame = DisplayConduit.DrawEnabled();

        /// <summary>What the last <see cref="Redraw"/> would have put on screen.</summary>
        public DisplayPipeline LastFrame { get; private set; }
    }
}
