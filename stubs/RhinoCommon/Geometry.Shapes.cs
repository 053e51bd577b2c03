// Stand-in for RhinoCommon (Rhino.Geometry): the polygon arithmetic under the curves and breps.
namespace Rhino.Geometry
{
    internal static class Shapes
    {
        internal static bool Same(Point3d a, Point3d b) =>
            a.DistanceTo(b) <= 1e-10 * (1 + Math.Abs(a.X) + Math.Abs(a.Y) + Math.Abs(a.Z));

        /// <summary>Newell's normal of the points taken as a closed polygon: twice its area long.</summary>
        internal static Vector3d Normal(IList<Point3d> ring)
        {
            var n = Vector3d.Zero;
            for (int i = 1; i + 1 < ring.Count; i++)
                n += Vector3d.CrossProduct(ring[i] - ring[0], ring[i + 1] - ring[0]);
            return n;
        }

        /// <summary>The loop's vertices, each once.</summary>
        internal static List<Point3d> Ring(List<Point3d[]> loop) => loop.SelectMany(e => e.Take(e.Length - 1)).ToList();

        internal static bool SameEdge(List<Point3d> a, Point3d[] b) =>
            a.Count == b.Length && (a.Select((p, i) => Same(p, b[i])).All(x => x) || a.Select((p, i) => Same(p, b[^(i + 1)])).All(x => x));

        /// <summary>The plane of a loop: origin at its first vertex, X towards the next distinct vertex,
        /// the normal by the loop's turning sense.</summary>
        internal static Plane PlaneOf(List<Point3d> ring)
        {
            Vector3d n = Normal(ring).Unit();
            Point3d o = ring[0];
            Point3d next = ring.FirstOrDefault(p => !Same(p, o), o);
            Vector3d x = (next - o) - n * ((next - o) * n);
            return new Plane(o, x, Vector3d.CrossProduct(n, x));
        }

        /// <summary>The points without repeats and without vertices where the line runs straight on.</summary>
        internal static List<Point3d> Corners(List<Point3d> pts, bool closed)
        {
            var q = new List<Point3d>();
            foreach (Point3d p in pts)
                if (q.Count == 0 || !Same(q[^1], p)) q.Add(p);
            if (closed && q.Count > 1 && Same(q[0], q[^1])) q.RemoveAt(q.Count - 1);
            for (int i = 0; i < q.Count && q.Count > 2;)
            {
                int n = q.Count;
                if (!closed && (i == 0 || i == n - 1)) { i++; continue; }
                Vector3d a = q[i] - q[(i - 1 + n) % n], b = q[(i + 1) % n] - q[i];
                if (Vector3d.CrossProduct(a, b).Length <= 1e-9 * a.Length * b.Length && a * b > 0) q.RemoveAt(i);
                else i++;
            }
            return q;
        }

        /// <summary>The loop as edges: one closed edge for a smooth loop, else a straight edge between corners.</summary>
        internal static List<Point3d[]> Split(List<Point3d> ring, bool smooth)
        {
            List<Point3d> c = smooth ? null : Corners(ring, true);
            if (c == null || c.Count < 3) return new List<Point3d[]> { ring.Append(ring[0]).ToArray() };
            return c.Select((p, i) => new[] { p, c[(i + 1) % c.Count] }).ToList();
        }

        /// <summary>The polygon's part on the side opposite the plane's normal.</summary>
        internal static List<Point3d> Clip(List<Point3d> ring, Plane cutter)
        {
            var kept = new List<Point3d>();
            for (int i = 0; i < ring.Count; i++)
            {
                Point3d a = ring[i], b = ring[(i + 1) % ring.Count];
                double da = cutter.DistanceTo(a), db = cutter.DistanceTo(b);
                if (da <= 0) kept.Add(a);
                if (da < 0 && db > 0 || da > 0 && db < 0) kept.Add(a + (b - a) * (da / (da - db)));
            }
            return kept;
        }

        internal static bool Inside((double U, double V) p, List<(double U, double V)> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > p.V) != (poly[j].V > p.V)
                    && p.U < poly[j].U + (poly[i].U - poly[j].U) * (p.V - poly[j].V) / (poly[i].V - poly[j].V))
                    inside = !inside;
            return inside;
        }

        /// <summary>∫dA, ∫u dA, ∫v dA, ∫u² dA, ∫v² dA, ∫uv dA of a region, signed by the polygon's sense.</summary>
        internal struct Moments
        {
            public double A, U, V, UU, VV, UV;

            public void Add(Moments s, double sign)
            {
                A += sign * s.A; U += sign * s.U; V += sign * s.V;
                UU += sign * s.UU; VV += sign * s.VV; UV += sign * s.UV;
            }
        }

        internal static Moments Polygon(List<(double U, double V)> p)
        {
            var m = new Moments();
            for (int i = 0; i < p.Count; i++)
            {
                (double x0, double y0) = p[i];
                (double x1, double y1) = p[(i + 1) % p.Count];
                double c = x0 * y1 - x1 * y0;
                m.A += c / 2;
                m.U += (x0 + x1) * c / 6;
                m.V += (y0 + y1) * c / 6;
                m.UU += (x0 * x0 + x0 * x1 + x1 * x1) * c / 12;
                m.VV += (y0 * y0 + y0 * y1 + y1 * y1) * c / 12;
                m.UV += (x0 * y1 + 2 * x0 * y0 + 2 * x1 * y1 + x1 * y0) * c / 24;
            }
            return m;
        }
    }
}
