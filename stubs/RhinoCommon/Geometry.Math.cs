// Stand-in for RhinoCommon (Rhino.Geometry): points, vectors, planes, transforms, boxes, intervals, lines, circles.
namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public void Transform(Transform xform) => this = xform.Apply(this);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);

        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Vector3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Vector3f v) : this(v.X, v.Y, v.Z) { }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        /// <summary>Scales to length 1; false (and unchanged) for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (!IsValid || !(l > 1e-300)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public bool Reverse()
        {
            X = -X; Y = -Y; Z = -Z;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);

        internal Vector3d Unit() { var v = this; v.Unitize(); return v; }

        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }

        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double Mid => 0.5 * (T0 + T1);

        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        public Vector3d Normal => ZAxis;

        /// <summary>The plane through <paramref name="origin"/> square to <paramref name="normal"/>. Its X axis
        /// is the world axis least along the normal with the normal part taken out (X first on a tie), so a
        /// plane square to world Z has X = (1,0,0) and Y = (0,1,0).</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d z = normal.Unit();
            double ax = Math.Abs(z.X), ay = Math.Abs(z.Y), az = Math.Abs(z.Z);
            Vector3d pick = ax <= ay && ax <= az ? Vector3d.XAxis : ay <= az ? Vector3d.YAxis : Vector3d.ZAxis;
            Vector3d x = (pick - z * (pick * z)).Unit();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        /// <summary>X along <paramref name="xDirection"/>; Y is <paramref name="yDirection"/> made square to X.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection.Unit();
            Vector3d y = (yDirection - x * (yDirection * x)).Unit();
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = Vector3d.CrossProduct(x, y);
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public static Plane Unset
        {
            get
            {
                var u = new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
                return new Plane { Origin = Point3d.Unset, XAxis = u, YAxis = u, ZAxis = u };
            }
        }

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        internal double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
    }

    /// <summary>A 4x4 matrix acting on column vectors: <c>a * b</c> applies b first.</summary>
    public struct Transform
    {
        /// <summary>
        /// A default Transform, whose array is null, acts as the identity in this stub. A default
        /// RhinoCommon Transform is the zero matrix, and the identity there comes from
        /// Transform.Identity.
        /// </summary>
        private double[] _m;   // row-major; null means identity

        private double this[int r, int c] => _m == null ? (r == c ? 1 : 0) : _m[4 * r + c];

        public static Transform Translation(double dx, double dy, double dz) =>
            new Transform { _m = new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 } };

        /// <summary>Maps the frame of <paramref name="plane0"/> onto the frame of <paramref name="plane1"/>.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            // p -> O1 + sum_i ((p - O0) . A0_i) A1_i
            Vector3d[] a0 = { plane0.XAxis, plane0.YAxis, plane0.ZAxis };
            Vector3d[] a1 = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            var m = new double[16];
            m[15] = 1;
            double[] Comp(Vector3d v) => new[] { v.X, v.Y, v.Z };
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    for (int i = 0; i < 3; i++)
                        m[4 * r + c] += Comp(a1[i])[r] * Comp(a0[i])[c];
            var o0 = (Vector3d)plane0.Origin;
            var o1 = Comp((Vector3d)plane1.Origin);
            for (int r = 0; r < 3; r++)
                m[4 * r + 3] = o1[r] - (m[4 * r] * o0.X + m[4 * r + 1] * o0.Y + m[4 * r + 2] * o0.Z);
            return new Transform { _m = m };
        }

        /// <summary>Drops every point straight onto the plane along its normal.</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            Vector3d n = plane.ZAxis.Unit();
            double[] nn = { n.X, n.Y, n.Z };
            double d = (Vector3d)plane.Origin * n;
            var m = new double[16];
            m[15] = 1;
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    m[4 * r + c] = (r == c ? 1 : 0) - nn[r] * nn[c];
                m[4 * r + 3] = d * nn[r];
            }
            return new Transform { _m = m };
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var m = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        m[4 * r + c] += a[r, k] * b[k, c];
            return new Transform { _m = m };
        }

        internal Point3d Apply(Point3d p)
        {
            double x = this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3];
            double y = this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3];
            double z = this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3];
            double w = this[3, 0] * p.X + this[3, 1] * p.Y + this[3, 2] * p.Z + this[3, 3];
            return w == 1 || w == 0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
        }
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        internal BoundingBox(IEnumerable<Point3d> points) : this(new Point3d(1, 0, 0), new Point3d(-1, 0, 0))
        {
            foreach (Point3d p in points)
                Union(new BoundingBox(p, p));
        }

        /// <summary>Min above Max: not valid, and a union with it takes the other box.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public Point3d Center => new Point3d(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public void Union(Point3d point) => Union(new BoundingBox(point, point));

        public void Inflate(double amount)
        {
            if (!IsValid) return;
            var d = new Vector3d(amount, amount, amount);
            Min -= d;
            Max += d;
        }
    }

    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public double Length => From.DistanceTo(To);

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            Vector3d d = To - From;
            double dd = d * d;
            double t = dd > 0 ? ((testPoint - From) * d) / dd : 0;
            if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
            return From + d * t;
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To });
    }

    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }

        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        public Point3d Center => Plane.Origin;

        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        public PolylineCurve ToPolylineCurve() => Count < 2 ? null : new PolylineCurve(this);
    }
}
