// Stand-in for RhinoCommon (Rhino.Geometry): curves as polylines, points, text dots and text.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract bool Transform(Transform xform);
        public abstract GeometryBase Duplicate();
    }

    /// <summary>Every curve is a polyline: its vertices and the curve parameter at each vertex, with straight
    /// pieces between them. A sampled circle is smooth: it has no corners where a brep edge would break.</summary>
    public abstract class Curve : GeometryBase
    {
        internal List<Point3d> P;
        internal List<double> T;
        internal bool Smooth;

        /// <summary>With no parameters given, the parameter is the length along the curve.</summary>
        internal Curve(IEnumerable<Point3d> points, IEnumerable<double> parameters = null)
        {
            P = points.ToList();
            if (parameters != null)
            {
                T = parameters.ToList();
                return;
            }
            T = new List<double> { 0 };
            for (int i = 1; i < P.Count; i++) T.Add(T[i - 1] + P[i].DistanceTo(P[i - 1]));
        }

        public Interval Domain => new Interval(T[0], T[^1]);
        public Point3d PointAtStart => P[0];
        public Point3d PointAtEnd => P[^1];

        private double Size => GetBoundingBox(true) is var b && b.IsValid ? b.Min.DistanceTo(b.Max) : 0;

        public bool IsClosed => P.Count >= 3 && P[0].DistanceTo(P[^1]) <= 1e-9 * Math.Max(1, Size);

        /// <summary>The piece that holds parameter <paramref name="t"/> (clamped to the domain).</summary>
        private int Piece(double t)
        {
            int i = 0;
            while (i < P.Count - 2 && T[i + 1] <= t) i++;
            return i;
        }

        private Point3d At(int i, double t)
        {
            double span = T[i + 1] - T[i];
            double f = span > 0 ? Math.Clamp((t - T[i]) / span, 0, 1) : 0;
            return P[i] + (P[i + 1] - P[i]) * f;
        }

        public Point3d PointAt(double t) => P.Count == 1 ? P[0] : At(Piece(t), t);

        public Vector3d TangentAt(double t)
        {
            int i = Piece(t);
            for (int k = 0; k < P.Count - 1; k++)
                foreach (int j in new[] { i + k, i - k })
                    if (j >= 0 && j < P.Count - 1 && (P[j + 1] - P[j]).Length > 0)
                        return (P[j + 1] - P[j]).Unit();
            return Vector3d.Zero;
        }

        public double GetLength()
        {
            double l = 0;
            for (int i = 1; i < P.Count; i++) l += P[i].DistanceTo(P[i - 1]);
            return l;
        }

        /// <summary>The parameter at the given length from the start; false past either end.</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = T[0];
            double total = GetLength(), eps = 1e-12 * Math.Max(1, total);
            if (segmentLength < -eps || segmentLength > total + eps) return false;
            double run = 0;
            for (int i = 0; i < P.Count - 1; i++)
            {
                double l = P[i].DistanceTo(P[i + 1]);
                if (run + l >= segmentLength || i == P.Count - 2)
                {
                    double f = l > 0 ? Math.Clamp((segmentLength - run) / l, 0, 1) : 0;
                    t = T[i] + f * (T[i + 1] - T[i]);
                    return true;
                }
                run += l;
            }
            return true;
        }

        public Point3d PointAtNormalizedLength(double length) =>
            LengthParameter(length * GetLength(), out double t) ? PointAt(t) : Point3d.Unset;

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = T[0];
            double best = double.MaxValue;
            for (int i = 0; i < P.Count - 1; i++)
            {
                Vector3d d = P[i + 1] - P[i];
                double dd = d * d;
                double f = dd > 0 ? Math.Clamp(((testPoint - P[i]) * d) / dd, 0, 1) : 0;
                double dist = testPoint.DistanceTo(P[i] + d * f);
                if (dist < best)
                {
                    best = dist;
                    t = T[i] + f * (T[i + 1] - T[i]);
                }
            }
            return P.Count > 0;
        }

        public bool IsLinear(double tolerance)
        {
            if (P.Count < 2 || IsClosed || P[0].DistanceTo(P[^1]) <= tolerance) return false;
            var chord = new Line(P[0], P[^1]);
            return P.All(p => p.DistanceTo(chord.ClosestPoint(p, false)) <= tolerance);
        }

        /// <summary>The plane of the curve when every vertex lies within <paramref name="tolerance"/> of it;
        /// false for a straight or a twisted curve.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            Vector3d n = Shapes.Normal(P);
            if (!n.Unitize()) return false;
            var pl = new Plane(P[0], n);
            if (P.Any(p => Math.Abs(pl.DistanceTo(p)) > tolerance)) return false;
            plane = pl;
            return true;
        }

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public override GeometryBase Duplicate()
        {
            var c = (Curve)MemberwiseClone();
            c.P = new List<Point3d>(P);
            c.T = new List<double>(T);
            return c;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < P.Count; i++) P[i] = xform.Apply(P[i]);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(P);
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
        public LineCurve(Line line) : this(line.From, line.To) { }
    }

    /// <summary>Parameter i at vertex i.</summary>
    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points)
        {
            T = Enumerable.Range(0, P.Count).Select(i => (double)i).ToList();
        }
    }

    /// <summary>A degree-1 curve through its points, parameterised by length.</summary>
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    /// <summary>A circle, sampled at 512 points from the plane's X axis (so the quadrant points are exact);
    /// its parameter is the angle.</summary>
    public class ArcCurve : Curve
    {
        private const int Samples = 512;

        public ArcCurve(Circle circle)
            : base(Enumerable.Range(0, Samples + 1).Select(i => circle.PointAt(2 * Math.PI * (i % Samples) / Samples)),
                   Enumerable.Range(0, Samples + 1).Select(i => 2 * Math.PI * i / Samples))
        {
            Smooth = true;
        }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) => Location = location;

        public Point3d Location { get; set; }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override bool Transform(Transform xform) { Location = xform.Apply(Location); return true; }
        public override GeometryBase Duplicate() => new Point(Location);
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location)
        {
            Text = text;
            Point = location;
        }

        public string Text { get; set; }
        public Point3d Point { get; set; }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override bool Transform(Transform xform) { Point = xform.Apply(Point); return true; }
        public override GeometryBase Duplicate() => new TextDot(Text, Point);
    }

    public abstract class AnnotationBase : GeometryBase
    {
        public string PlainText { get; set; }
        public Plane Plane { get; set; }
        public double TextHeight { get; set; } = 1.0;

        /// <summary>
        /// A scaling transform moves and turns the plane here but leaves TextHeight unchanged,
        /// because the new axes are made unit length. In RhinoCommon, scaling text also scales its
        /// height.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            Point3d o = xform.Apply(Plane.Origin);
            Plane = new Plane(o, xform.Apply(Plane.Origin + Plane.XAxis) - o, xform.Apply(Plane.Origin + Plane.YAxis) - o);
            return true;
        }

        public override GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
    }

    /// <summary>Text with a box measured plainly: each character 0.6 of the text height wide, lines 1.6 apart.</summary>
    public class TextEntity : AnnotationBase
    {
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;
        public TextVerticalAlignment TextVerticalAlignment { get; set; } = TextVerticalAlignment.Top;

        /// <summary>
        /// This stub ignores wrapped, rectWidth and rotationRadians and takes only the text height
        /// from the style. RhinoCommon wraps the text to the given width, rotates it in the plane
        /// and applies the rest of the dimension style.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth,
            double rotationRadians) =>
            new TextEntity { PlainText = text ?? "", Plane = plane, TextHeight = style?.TextHeight ?? 1.0 };

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            string[] lines = PlainText.Split('\n');
            double w = 0.6 * TextHeight * lines.Max(l => l.Length);
            double h = TextHeight * (1.6 * lines.Length - 0.6);
            double x0 = TextHorizontalAlignment switch
            {
                TextHorizontalAlignment.Center => -0.5 * w,
                TextHorizontalAlignment.Right => -w,
                _ => 0,
            };
            double y0 = TextVerticalAlignment switch
            {
                TextVerticalAlignment.Top => -h,
                TextVerticalAlignment.Bottom or TextVerticalAlignment.BottomOfBoundingBox => 0,
                _ => -0.5 * h,
            };
            Plane pl = Plane;
            return new BoundingBox(new[] { pl.PointAt(x0, y0), pl.PointAt(x0 + w, y0), pl.PointAt(x0, y0 + h), pl.PointAt(x0 + w, y0 + h) });
        }
    }
}
