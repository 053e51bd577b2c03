using System;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Geometry
{
    /// <summary>
    /// Profile/section properties and effective flange factors.
    /// Units: mm in, cm/cm²/cm³/cm⁴ out.
    /// </summary>
    public static class SectionCalc
    {
        /// <summary>Effective flange factors c_r, one table per number of compartments r,
        /// indexed by a/b from 0 to 7.</summary>
        static readonly double[] C_r6 = {0.0, 0.38, 0.67, 0.84, 0.93, 0.97, 0.99, 1.0};
        static readonly double[] C_r5 = {0.0, 0.33, 0.58, 0.73, 0.84, 0.89, 0.92, 0.93};
        static readonly double[] C_r4 = {0.0, 0.27, 0.49, 0.63, 0.74, 0.81, 0.85, 0.87};
        static readonly double[] C_r3 = {0.0, 0.22, 0.40, 0.52, 0.65, 0.73, 0.78, 0.80};

        public static readonly string[] ProfileTypes = { "flatbar", "tee", "angle", "bulb" };

        /// <summary>Effective flange factor for a/b; r ≥ 6 uses the r = 6 table,
        /// r ≤ 3 the r = 3 table.</summary>
        public static double EffectiveFlangeC(double aOverB, int r = 7)
        {
            // r ≥ 6 (including the default 7) selects the r = 6 table. r ≤ 3, including zero or
            // negative r, falls through to r = 3.
            double[] c = r >= 6 ? C_r6 : r == 5 ? C_r5 : r == 4 ? C_r4 : C_r3;
            // a/b is clamped to [0, 7] and the factor is interpolated linearly between integer
            // points. For example, r = 6 and a/b = 2.5 give 0.67 + (0.84 − 0.67)·0.5 = 0.755.
            double x = Math.Max(0.0, Math.Min(7.0, aOverB));
            int lo = (int)x;
            // At exactly 7 there is no c[lo + 1], so the last entry is returned directly.
            if (lo >= 7) return c[7];
            double frac = x - lo;
            return c[lo] + (c[lo + 1] - c[lo]) * frac;
        }

        /// <summary>Gross member section: web plate + optional flange/bulb + the
        /// attached plate, of the profile's own width Bp when set, else 40·t_p.</summary>
        public static SectionProperties FromProfile(Profile p) =>
            StiffenerSection(p.Type, p.Hw, p.Tw, p.Bf, p.Tf, p.Tp, p.Bp > 0 ? p.Bp : (double?)null);

        /// <summary>Same, but with an explicit effective plate width `b_e` [mm];
        /// without one the profile's Bp, then 40·t_p, is used.</summary>
        public static SectionProperties FromProfile(Profile p, double? plateBeMm) =>
            StiffenerSection(p.Type, p.Hw, p.Tw, p.Bf, p.Tf, p.Tp, plateBeMm ?? (p.Bp > 0 ? p.Bp : (double?)null));

        /// <summary>Rectangle-stack section of a stiffener with its attached plate; the
        /// neutral axis is measured from the plate mid-plane. The plate width defaults
        /// to `be = 40·t_p`.</summary>
        public static SectionProperties StiffenerSection(string profile, double hw, double tw, double bf = 0, double tf = 0, double plateT = 0, double? plateBe = null)
        {
            // For example, t_p = 8 mm gives be = 320 mm.
            double be = plateBe ?? 40.0 * plateT;
            bool hasFlange = (profile == "tee" || profile == "angle") && bf > 0 && tf > 0;
            double a1 = plateT / 2.0, b1 = hw * tw, h3 = profile == "bulb" ? 0.3 * hw * tw : 0.0;

            double area = 0.0, qy = 0.0; // first moments about the plate mid-plane
            // The plate centroid lies on the reference axis, so it adds area but no first moment.
            if (plateT > 0 && be > 0) { double ap = be * plateT; area += ap; qy += ap * 0.0; }
            double ty1 = a1 + hw / 2.0; area += b1; qy += b1 * ty1;
            if (hasFlange) { double a2 = bf * tf; double ty2 = a1 + hw + tf / 2.0; area += a2; qy += a2 * ty2; }
            // A bulb is lumped as extra area 0.3·hw·tw at the web top, with no inertia of its own
            // and no added height.
            if (profile == "bulb") { double ty3 = a1 + hw; area += h3; qy += h3 * ty3; }
            if (area <= 0) return SectionProperties.Zero;

            double na = qy / area; // N.A. from plate mid-plane

            double itf = 0.0;
            if (plateT > 0 && be > 0) itf += be * Math.Pow(plateT, 3) / 12.0 + be * plateT * Math.Pow(0.0 - na, 2);
            itf += tw * Math.Pow(hw, 3) / 12.0 + b1 * Math.Pow(a1 + hw / 2.0 - na, 2);
            if (hasFlange) itf += bf * Math.Pow(tf, 3) / 12.0 + bf * tf * Math.Pow(a1 + hw + tf / 2.0 - na, 2);
            if (profile == "bulb") itf += h3 * Math.Pow(a1 + hw - na, 2);

            // The extreme fibres are the member top (web plus flange) and the plate's outer face.
            // The farther one gives the smaller, governing modulus.
            double h_m = a1 + hw + (hasFlange ? tf : 0.0);
            double d_na = Math.Abs(h_m - na);
            double d_pl = Math.Abs(na + plateT / 2.0);
            double dmax = Math.Max(d_na, d_pl);
            double zmin = dmax > 0 ? itf / dmax : 0.0;

            // Converts mm² to cm², mm³ to cm³, mm⁴ to cm⁴ and the radius of gyration from mm to
            // cm. The neutral axis stays in mm.
            return new SectionProperties(area / 100.0, b1 / 100.0, zmin / 1000.0, itf / 10000.0, Math.Sqrt(itf / area) / 10.0, na);
        }

        // ---------------------------------------------------------------- As-built Z helper
        //
        // As-built modulus: auto effective flange from the girder/stiffener
        // Span × Spacing chain when `proj.AutoEffectiveFlange`, else the profile's
        // own plate width. Returns null when there is no profile to take a modulus from.

        public static double? AsBuiltZ(Project proj, Element el)
        {
            Profile p = FindProfile(proj, el.Profile);
            if (p is null || p.Hw <= 0 || p.Tw <= 0) return null;
            double? beMm = null;
            if (proj.AutoEffectiveFlange)
            {
                if (el.Kind == "girder")
                {
                    // For a girder, a/b is 0.6·span/width, with S and B taking precedence over
                    // Span and Spacing, and metres become mm. For example, span 3 m and width 1 m
                    // give a/b = 1.8, c = 0.612 and be = 612 mm.
                    double span = (el.S ?? el.Span) ?? 0.0;
                    double width = (el.B ?? el.Spacing) ?? 0.0;
                    if (width > 0 && span > 0)
                        beMm = EffectiveFlangeC(0.6 * span / width) * width * 1000.0;
                }
                else
                {
                    // Ordinary stiffeners take the full spacing as plate width.
                    double sp = el.Spacing ?? 0.0;
                    if (sp > 0) beMm = sp * 1000.0;
                }
            }
            SectionProperties sect = beMm.HasValue ? FromProfile(p, beMm) : FromProfile(p);
            return sect.ZMinCm3 > 0 ? sect.ZMinCm3 : (double?)null;
        }

        /// <summary>Web shear area Aw [cm²]: hw·tw/100.</summary>
        public static double? AsBuiltAw(Project proj, Element el)
        {
            Profile p = FindProfile(proj, el.Profile);
            return p is null || p.Hw <= 0 || p.Tw <= 0 ? (double?)null : p.Hw * p.Tw / 100.0;
        }

        public static Profile FindProfile(Project proj, string? name)
        {
            // Blank names match nothing. Otherwise the first profile whose name is exactly equal,
            // case included, wins.
            if (string.IsNullOrWhiteSpace(name)) return null;
            foreach (var p in proj.Profiles) if (p.Name == name) return p;
            return null;
        }
    }
}
