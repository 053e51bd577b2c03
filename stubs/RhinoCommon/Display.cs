// Stand-in for RhinoCommon (Rhino.Display): nothing is rendered; a redraw records what the enabled conduits draw.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> On = new List<DisplayConduit>();

        public bool Enabled
        {
            get => On.Contains(this);
            set
            {
                On.Remove(this);
                if (value) On.Add(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }

        internal static DisplayPipeline DrawEnabled()
        {
            var pipeline = new DisplayPipeline();
            foreach (DisplayConduit c in On.ToList())
            {
                var box = new CalculateBoundingBoxEventArgs(pipeline);
                c.CalculateBoundingBox(box);
                pipeline.BoundingBox.Union(box.BoundingBox);
                c.PostDrawObjects(new DrawEventArgs(pipeline));
            }
            return pipeline;
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display) => Display = display;

        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(DisplayPipeline display) : base(display) { }

        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;

        public void IncludeBoundingBox(BoundingBox box)
        {
            BoundingBox b = BoundingBox;
            b.Union(box);
            BoundingBox = b;
        }
    }

    /// <summary>Keeps the lines and texts drawn into it, and the extent the conduits asked for.</summary>
    public class DisplayPipeline
    {
        public BoundingBox BoundingBox = BoundingBox.Empty;
        public List<(Point3d From, Point3d To, Color Color)> Lines { get; } = new List<(Point3d, Point3d, Color)>();
        public List<(string Text, Point3d At, Color Color)> Texts { get; } = new List<(string, Point3d, Color)>();

        public void DrawLine(Point3d from, Point3d to, Color color) => Lines.Add((from, to, color));

        /// <summary>
        /// The middleJustified and height arguments are ignored in this stub, which keeps only the
        /// text, point and colour; RhinoCommon uses them to centre the text on the point and to
        /// size it.
        /// </summary>
        public void Draw2dText(string text, Color color, Point3d worldPoint, bool middleJustified, int height) =>
            Texts.Add((text, worldPoint, color));
    }
}
