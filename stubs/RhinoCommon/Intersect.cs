// Stand-in for RhinoCommon (Rhino.Geometry.Intersect): where a curve meets a plane.
using System.Collections;

namespace Rhino.Geometry.Intersect
{
    /// <summary>
    /// Treats the curve as the polyline through its vertex list and reports only points. Rhino
    /// instead intersects the true curve and also reports parameters and overlaps.
    /// </summary>
    public static class Intersection
    {
        /// <summary>Each vertex within <paramref name="tolerance"/> of the plane, and each crossing between them.</summary>
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            if (curve == null) return null;
            var hits = new CurveIntersections();
            void Hit(Point3d p)
            {
                if (hits.Events.Count == 0 || hits.Events[^1].PointA.DistanceTo(p) > tolerance)
                    hits.Events.Add(new IntersectionEvent { PointA = p });
            }
            List<Point3d> p = curve.P;
            for (int i = 0; i < p.Count; i++)
            {
                double d0 = plane.DistanceTo(p[i]);
                if (Math.Abs(d0) <= tolerance) Hit(p[i]);
                if (i + 1 == p.Count) break;
                double d1 = plane.DistanceTo(p[i + 1]);
                if (d0 < -tolerance && d1 > tolerance || d0 > tolerance && d1 < -tolerance)
                {
                    Hit(p[i] + (p[i + 1] - p[i]) * (d0 / (d0 - d1)));
                }
            }
            return hits;
        }
    }

    public class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        internal readonly List<IntersectionEvent> Events = new List<IntersectionEvent>();

        public IEnumerator<IntersectionEvent> GetEnumerator() => Events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
