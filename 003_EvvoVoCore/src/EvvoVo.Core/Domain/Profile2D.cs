/*
 * Holds a 2D profile of (X, Z) points serialized to JSON and interpolates Z linearly at any X,
 * holding the end values beyond the range. Sorted drops null points, orders by X and keeps one
 * point per X rounded to six decimals; ZAt, MinX and MaxX all work on that cleaned list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Domain
{
    public class Profile2D
    {
        [JsonPropertyName("points")]
        public List<Profile2DPoint> Points { get; set; } = new List<Profile2DPoint>();

        [JsonPropertyName("source")]
        public string Source { get; set; } = "";

        /// <summary>
        /// Counts raw points, so null or duplicate points can make a profile usable here yet leave
        /// fewer than two distinct stations.
        /// </summary>
        [JsonIgnore]
        public bool IsUsable => Points != null && Points.Count >= 2;

        /// <summary>
        /// Points collapsed to one per x station (x rounded to 6 dp), in
        /// increasing x.
        /// </summary>
        private IEnumerable<Profile2DPoint> Sorted => Points
            .Where(p => p != null)
            .OrderBy(p => p.X)
            .GroupBy(p => Math.Round(p.X, 6))
            .Select(g => g.First());

        /// <summary>
        /// Example: points (0, 1) and (2, 3) at x = 0.5 give t = 0.25 and Z = 1.5.
        /// </summary>
        public double? ZAt(double x)
        {
            if (!IsUsable) return null;

            var pts = Sorted.ToList();
            // After cleaning, a single remaining station gives its Z everywhere.
            if (pts.Count < 2) return pts.Count == 1 ? (double?)pts[0].Z : null;

            // Outside the profile the end value is held.
            if (x <= pts[0].X) return pts[0].Z;
            if (x >= pts[pts.Count - 1].X) return pts[pts.Count - 1].Z;

            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                // Both ends are inclusive, so an X exactly on a station matches the segment that
                // starts or ends there.
                if (!(x < a.X) && !(x > b.X))
                {
                    double dx = b.X - a.X;
                    // Guards against division by a near-zero span.
                    if (dx <= 1e-9) return a.Z;
                    double t = (x - a.X) / dx;
                    return a.Z + t * (b.Z - a.Z);
                }
            }
            // Every segment was checked above; unreachable with a sorted list.
            return pts[pts.Count - 1].Z;
        }
        /// <summary>
        /// Returns 0 for an unusable profile; each access re-sorts the points.
        /// </summary>
        [JsonIgnore] public double MinX { get => IsUsable ? Sorted.First().X : 0; }
        [JsonIgnore] public double MaxX { get => IsUsable ? Sorted.Last().X : 0; }

        public override string ToString()
        {
            if (!IsUsable) return "(empty)";
            // Reports the raw point count, which may include nulls and duplicate stations.
            return $"{Points.Count} points, x {MinX:0.##}–{MaxX:0.##} m";
        }
    }
}
