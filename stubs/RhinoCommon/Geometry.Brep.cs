// Stand-in for RhinoCommon (Rhino.Geometry): breps of planar polygon faces, surfaces, extrusions, mass properties.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum BrepTrimType { Unknown = 0, Boundary = 1, Mated = 2, Seam = 3, Singular = 4, CurveOnSurface = 5, PointOnSurface = 6, Slit = 7 }

    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public abstract Vector3d NormalAt(double u, double v);
        public abstract bool ClosestPoint(Point3d testPoint, out double u, out double v);
        public abstract bool IsPlanar(double tolerance);
        public abstract bool TryGetPlane(out Plane plane);
        public abstract Brep ToBrep();
    }

    /// <summary>A face is one plane cut out by its loops, the outer one first. Its (u,v) are the coordinates
    /// in that plane, whose normal follows the outer loop counter-clockwise.</summary>
    public class BrepFace : Surface
    {
        private readonly Brep _brep;
        private readonly int _index;
        internal readonly List<BrepLoop> Loops = new List<BrepLoop>();
        internal Plane Plane;

        internal BrepFace(Brep brep, int index)
        {
            _brep = brep;
            _index = index;
        }

        /// <summary>
        /// Always false in this stub, where a face's normal is taken from its outer loop; in
        /// RhinoCommon this reports whether the face's orientation is opposite its underlying
        /// surface's normal.
        /// </summary>
        public bool OrientationIsReversed => false;
        public BrepLoop OuterLoop => Loops[0];

        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { _brep.F[_index] });

        public int[] AdjacentEdges() => Loops.SelectMany(l => l.Trims).Select(t => t.Edge.EdgeIndex).Distinct().ToArray();

        internal List<Point3d> Ring(int loop) => Shapes.Ring(_brep.F[_index][loop]);

        public override Interval Domain(int direction)
        {
            Plane pl = Plane;
            List<double> c = Ring(0).Select(p => (p - pl.Origin) * (direction == 0 ? pl.XAxis : pl.YAxis)).ToList();
            return new Interval(c.Min(), c.Max());
        }

        public override Point3d PointAt(double u, double v) => Plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Plane.ZAxis;

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = (testPoint - Plane.Origin) * Plane.XAxis;
            v = (testPoint - Plane.Origin) * Plane.YAxis;
            return true;
        }

        public override bool IsPlanar(double tolerance) => true;

        public override bool TryGetPlane(out Plane plane)
        {
            plane = Plane;
            return true;
        }

        public override Brep ToBrep() => DuplicateFace(false);
        public override GeometryBase Duplicate() => DuplicateFace(false);
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Ring(0));
        public override bool Transform(Transform xform) => false;

        /// <summary>Area and first and second moments in the face's plane coordinates, holes taken out.</summary>
        internal Shapes.Moments Moments()
        {
            var m = new Shapes.Moments();
            for (int li = 0; li < Loops.Count; li++)
            {
                Plane pl = Plane;
                Shapes.Moments s = Shapes.Polygon(Ring(li).Select(p => ((p - pl.Origin) * pl.XAxis, (p - pl.Origin) * pl.YAxis)).ToList());
                m.Add(s, li == 0 ? Math.Sign(s.A) : -Math.Sign(s.A));
            }
            return m;
        }
    }

    public class BrepEdge : Curve
    {
        internal readonly List<int> FaceIndices = new List<int>();
        internal int EdgeIndex;

        internal BrepEdge(IEnumerable<Point3d> points) : base(points) { }

        public int[] AdjacentFaces() => FaceIndices.ToArray();

        /// <summary>A copy of the edge as a free curve.</summary>
        public override GeometryBase Duplicate() => new NurbsCurve(P) { Smooth = Smooth };
    }

    public class BrepLoop
    {
        internal BrepLoop(List<BrepTrim> trims) => Trims = trims;

        public IReadOnlyList<BrepTrim> Trims { get; }
    }

    public class BrepTrim
    {
        internal BrepTrim(BrepEdge edge) => Edge = edge;

        public BrepEdge Edge { get; }
        public BrepTrimType TrimType => Edge.FaceIndices.Count > 1 ? BrepTrimType.Mated : BrepTrimType.Boundary;
    }

    /// <summary>Planar polygon faces sharing edges: an edge two faces both run along (the same points, either
    /// way) is one edge with both faces.</summary>
    public class Brep : GeometryBase
    {
        // face -> loops (outer first) -> edges in loop order, each edge a polyline
        internal List<List<List<Point3d[]>>> F;

        internal Brep(IEnumerable<List<List<Point3d[]>>> faces)
        {
            F = faces.Select(f => f.Select(l => l.Select(e => (Point3d[])e.Clone()).ToList()).ToList()).ToList();
            Build();
        }

        public IReadOnlyList<BrepFace> Faces { get; private set; }
        public IReadOnlyList<BrepEdge> Edges { get; private set; }

        private void Build()
        {
            var faces = new List<BrepFace>();
            var edges = new List<BrepEdge>();
            var byEnds = new Dictionary<(double, double, double, double, double, double), List<BrepEdge>>();
            static (double, double, double, double, double, double) Ends(Point3d[] e)
            {
                (Point3d a, Point3d b) = (e[0], e[^1]);
                if ((a.X, a.Y, a.Z).CompareTo((b.X, b.Y, b.Z)) > 0) (a, b) = (b, a);
                return (a.X, a.Y, a.Z, b.X, b.Y, b.Z);
            }
            for (int fi = 0; fi < F.Count; fi++)
            {
                var face = new BrepFace(this, fi);
                foreach (List<Point3d[]> loop in F[fi])
                {
                    var trims = new List<BrepTrim>();
                    foreach (Point3d[] e in loop)
                    {
                        if (!byEnds.TryGetValue(Ends(e), out List<BrepEdge> near))
                            byEnds[Ends(e)] = near = new List<BrepEdge>();
                        BrepEdge edge = near.FirstOrDefault(x => Shapes.SameEdge(x.P, e));
                        if (edge == null)
                        {
                            edge = new BrepEdge(e) { EdgeIndex = edges.Count };
                            edges.Add(edge);
                            near.Add(edge);
                        }
                        if (!edge.FaceIndices.Contains(fi)) edge.FaceIndices.Add(fi);
                        trims.Add(new BrepTrim(edge));
                    }
                    face.Loops.Add(new BrepLoop(trims));
                }
                face.Plane = Shapes.PlaneOf(face.Ring(0));
                faces.Add(face);
            }
            Faces = faces;
            Edges = edges;
        }

        /// <summary>Closed: every edge joins exactly two faces.</summary>
        public bool IsSolid => Edges.Count > 0 && Edges.All(e => e.FaceIndices.Count == 2);

        public Brep DuplicateBrep() => new Brep(F);
        public override GeometryBase Duplicate() => DuplicateBrep();

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(F.SelectMany(f => f).SelectMany(l => l).SelectMany(e => e));

        public override bool Transform(Transform xform)
        {
            foreach (Point3d[] e in F.SelectMany(f => f).SelectMany(l => l))
                for (int i = 0; i < e.Length; i++) e[i] = xform.Apply(e[i]);
            Build();
            return true;
        }

        /// <summary>The edges that belong to one face only: of outer loops, of inner loops, or both.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) =>
            Faces.SelectMany(f => f.Loops.SelectMany((l, li) => l.Trims.Where(_ => li == 0 ? outer : inner)))
                .Select(t => t.Edge).Where(e => e.FaceIndices.Count == 1).Distinct()
                .Select(e => e.DuplicateCurve()).ToArray();

        /// <summary>The part on the side opposite the plane's normal; an empty array when the plane does not
        /// cut the brep.</summary>
        public Brep[] Trim(Plane cutter, double tolerance)
        {
            List<double> d = F.SelectMany(f => f).SelectMany(l => l).SelectMany(e => e).Select(cutter.DistanceTo).ToList();
            if (d.Count == 0 || !(d.Max() > tolerance && d.Min() < -tolerance)) return Array.Empty<Brep>();
            BoundingBox box = GetBoundingBox(true);
            double tiny = 1e-12 * box.Min.DistanceTo(box.Max) * box.Min.DistanceTo(box.Max);
            var kept = new List<List<List<Point3d[]>>>();
            foreach (List<List<Point3d[]>> face in F)
            {
                var loops = new List<List<Point3d[]>>();
                foreach (List<Point3d[]> loop in face)
                {
                    List<Point3d> ring = Shapes.Clip(Shapes.Ring(loop), cutter);
                    if (ring.Count < 3 || Shapes.Normal(ring).Length <= tiny) ring = null;
                    if (ring == null && loops.Count == 0) break;   // nothing of the outer loop is left
                    if (ring != null) loops.Add(Shapes.Split(ring, false));
                }
                if (loops.Count > 0) kept.Add(loops);
            }
            return kept.Count == 0 ? Array.Empty<Brep>() : new[] { new Brep(kept) };
        }

        /// <summary>One brep for each planar region the closed curves bound: curves in one plane nest, and a
        /// curve inside an odd number of others is a hole. Null when no curve is closed and planar.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var rings = new List<(List<Point3d> Ring, Plane Plane, bool Smooth)>();
            foreach (Curve c in inputLoops ?? [])
                if (c != null && c.IsClosed && c.TryGetPlane(out Plane pl, Math.Max(tolerance, 1e-9)))
                    rings.Add((c.P.Take(c.P.Count - 1).ToList(), pl, c.Smooth));

            var breps = new List<Brep>();
            var done = new bool[rings.Count];
            for (int g = 0; g < rings.Count; g++)
            {
                if (done[g]) continue;
                Plane pl = rings[g].Plane;
                List<int> group = Enumerable.Range(g, rings.Count - g)
                    .Where(i => !done[i] && Math.Abs(rings[i].Plane.ZAxis * pl.ZAxis) > 1 - 1e-9
                                && rings[i].Ring.All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tolerance, 1e-9)))
                    .ToList();
                foreach (int i in group) done[i] = true;
                List<(double, double)> Flat(int i) => rings[i].Ring.Select(p => ((p - pl.Origin) * pl.XAxis, (p - pl.Origin) * pl.YAxis)).ToList();
                List<int> Around(int i) => group.Where(j => j != i && Shapes.Inside(Flat(i)[0], Flat(j))).ToList();
                foreach (int outer in group.Where(i => Around(i).Count % 2 == 0))
                {
                    int depth = Around(outer).Count;
                    List<Point3d> ring = rings[outer].Ring;
                    Vector3d n = Shapes.Normal(ring);
                    var loops = new List<List<Point3d[]>> { Shapes.Split(ring, rings[outer].Smooth) };
                    foreach (int hole in group.Where(h => Around(h).Count == depth + 1 && Around(h).Contains(outer)))
                    {
                        List<Point3d> hr = rings[hole].Ring.ToList();
                        if (Shapes.Normal(hr) * n > 0) hr.Reverse();
                        loops.Add(Shapes.Split(hr, rings[hole].Smooth));
                    }
                    breps.Add(new Brep(new[] { loops }));
                }
            }
            return breps.Count == 0 ? null : breps.ToArray();
        }
    }

    /// <summary>A planar profile swept straight along a direction, capped when closed and asked to be.</summary>
    public class Extrusion : Surface
    {
        private List<Point3d> _profile;
        private Vector3d _path;
        private bool _cap, _closed, _smooth;

        /// <summary>Extrudes <paramref name="height"/> along the normal of the curve's plane, the normal taken
        /// with its largest component positive (a curve in world XY rises along +Z).</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out Plane pl, 1e-9 * Math.Max(1, planarCurve.GetLength())))
                return null;
            Vector3d n = pl.ZAxis;
            double big = new[] { n.X, n.Y, n.Z }.OrderBy(c => -Math.Abs(c)).First();
            if (big < 0) n = -n;
            bool closed = planarCurve.IsClosed;
            return new Extrusion
            {
                _profile = closed ? planarCurve.P.Take(planarCurve.P.Count - 1).ToList() : planarCurve.P.ToList(),
                _path = n * height,
                _cap = cap && closed,
                _closed = closed,
                _smooth = planarCurve.Smooth,
            };
        }

        /// <summary>One planar side face per profile segment, and a cap at each end.</summary>
        public override Brep ToBrep()
        {
            List<Point3d> r = _smooth ? _profile.ToList() : Shapes.Corners(_profile, _closed);
            if (_closed && Shapes.Normal(r) * _path < 0) r.Reverse();
            Vector3d d = _path;
            var faces = new List<List<List<Point3d[]>>>();
            int n = r.Count, segs = _closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                Point3d a = r[i], b = r[(i + 1) % n];
                faces.Add(new List<List<Point3d[]>> { new List<Point3d[]> { new[] { a, b }, new[] { b, b + d }, new[] { b + d, a + d }, new[] { a + d, a } } });
            }
            if (_cap)
            {
                var bottom = new List<Point3d[]>();
                var top = new List<Point3d[]>();
                for (int i = 0; i < n; i++)
                {
                    bottom.Add(new[] { r[(n - i) % n], r[n - 1 - i] });
                    top.Add(new[] { r[i] + d, r[(i + 1) % n] + d });
                }
                faces.Add(new List<List<Point3d[]>> { bottom });
                faces.Add(new List<List<Point3d[]>> { top });
            }
            return new Brep(faces);
        }

        private BrepFace Side => ToBrep().Faces[0];

        /// <summary>
        /// Domain, PointAt, NormalAt and ClosestPoint here use only the plane of the first side
        /// face, so for a profile of several segments they differ from RhinoCommon, where an
        /// extrusion is one surface over the whole profile and the path.
        /// </summary>
        public override Interval Domain(int direction) => Side.Domain(direction);
        public override Point3d PointAt(double u, double v) => Side.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Side.NormalAt(u, v);
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => Side.ClosestPoint(testPoint, out u, out v);
        public override bool IsPlanar(double tolerance) => ToBrep().Faces.Count == 1;
        public override bool TryGetPlane(out Plane plane) => Side.TryGetPlane(out plane) && IsPlanar(0);
        public override BoundingBox GetBoundingBox(bool accurate) => ToBrep().GetBoundingBox(accurate);

        public override bool Transform(Transform xform)
        {
            Point3d o = _profile[0];
            _path = xform.Apply(o + _path) - xform.Apply(o);
            _profile = _profile.Select(xform.Apply).ToList();
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var e = (Extrusion)MemberwiseClone();
            e._profile = _profile.ToList();
            return e;
        }
    }

    public class AreaMassProperties
    {
        private AreaMassProperties() { }

        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>About axes through the centroid parallel to world X, Y, Z: X = ∫((y−y0)² + (z−z0)²) dA,
        /// and so on.</summary>
        public Vector3d CentroidCoordinatesMomentsOfInertia { get; private set; }

        /// <summary>Of the faces' area, holes taken out; null for no area.</summary>
        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null || brep.Faces.Count == 0) return null;
            Point3d r = brep.Faces[0].Plane.Origin;   // moments are summed about a point near the brep
            double a = 0;
            var m1 = new double[3];
            var m2 = new double[3];
            foreach (BrepFace f in brep.Faces)
            {
                Shapes.Moments s = f.Moments();
                Vector3d o = f.Plane.Origin - r, x = f.Plane.XAxis, y = f.Plane.YAxis;
                double[] dk = { o.X, o.Y, o.Z }, xk = { x.X, x.Y, x.Z }, yk = { y.X, y.Y, y.Z };
                for (int k = 0; k < 3; k++)
                {
                    m1[k] += dk[k] * s.A + xk[k] * s.U + yk[k] * s.V;
                    m2[k] += dk[k] * dk[k] * s.A + 2 * dk[k] * (xk[k] * s.U + yk[k] * s.V)
                           + xk[k] * xk[k] * s.UU + 2 * xk[k] * yk[k] * s.UV + yk[k] * yk[k] * s.VV;
                }
                a += s.A;
            }
            if (!(a > 0)) return null;
            var c = new double[3];
            for (int k = 0; k < 3; k++) c[k] = m2[k] - m1[k] * m1[k] / a;
            return new AreaMassProperties
            {
                Area = a,
                Centroid = r + new Vector3d(m1[0], m1[1], m1[2]) * (1 / a),
                CentroidCoordinatesMomentsOfInertia = new Vector3d(c[1] + c[2], c[0] + c[2], c[0] + c[1]),
            };
        }
    }

    public class VolumeMassProperties
    {
        private VolumeMassProperties() { }

        public double Volume { get; private set; }

        /// <summary>The volume a closed brep encloses; null for an open one.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            Point3d r = brep.Faces[0].Plane.Origin;
            double v = brep.Faces.Sum(f => f.Moments().A * ((f.Plane.Origin - r) * f.Plane.ZAxis)) / 3;
            return new VolumeMassProperties { Volume = Math.Abs(v) };
        }
    }
}
