using System;
using System.Collections.Generic;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Loads
{
    /// <summary>
    /// Pressure calculations per RINA Ch.5. C₁/C₂ and the A/F_V/F_L/F_i/F_a interpolation
    /// tables are taken from the regulation (n_h = 1, "An ordinary hull"); the planing
    /// bottom term uses the support contour C_S.
    /// </summary>
    public class RinaLoadCalculator
    {
        public const double G0 = 9.81;

        public readonly Project Project;
        public readonly Vessel Vessel;
        public readonly bool Planing;

        /// <summary>Compartment length C_S [m], possibly defaulted from B_WL.</summary>
        public double CS { get; private set; }
        public bool CSAuto { get; private set; }
        /// <summary>Set when the model's derived CS was physically implausible (below
        /// 0.5·B_WL for a planing vessel) and was replaced by B_WL — the P2 bottom-slam
        /// pressure is therefore a fallback value, not a properly-derived chine→0.5L girth.</summary>
        public string? CsWarning { get; private set; }

        static readonly Dictionary<string, double> DeckHd = new()
        {
            { "weather_fwd", 1.5 },
            { "weather_aft", 1.0 },
            { "weather_above_fwd", 1.2 },
            { "weather_above_aft", 0.9 },
            { "sheltered", 0.9 },
            { "sheltered_above", 0.7 },
            { "below_pdc", 0.9 },
        };

        /// <summary>Deck head Hd [m] by deck position key, or the fallback when the key is unknown.</summary>
        public static double DeckHead(string key, double fallback)
            => DeckHd.TryGetValue(key, out var hd) ? hd : fallback;

        public RinaLoadCalculator(Project project, double? supportContourM = null)
        {
            Project = project;
            Vessel = project.Vessel;
            Planing = project.Planing;

            // An explicit override wins, then the model's C_S, B_WL as a fallback.
            var v = Vessel;
            double bwl = v.BWL > 0 ? v.BWL : (v.BWL2 > 0 ? v.BWL2 : 0.0);
            if (supportContourM.HasValue && supportContourM.Value > 0)
            {
                CS = supportContourM.Value;
                CSAuto = false;
            }
            else if (v.SupportContourCs > 0)
            {
                CS = v.SupportContourCs * (v.NHulls > 0 ? v.NHulls : 1);
                CSAuto = false;
            }
            else
            {
                CS = bwl > 0 ? bwl : 1.0;
                CSAuto = true;
            }

            // A planing C_S below 0.5·B_WL is implausible: use B_WL and flag it.
            if (Planing && bwl > 0 && CS < 0.5 * bwl)
            {
                double csUsed = CS;
                CS = bwl;
                CSAuto = true;
                CsWarning = $"Support contour C_S = {csUsed:0.00} m is below 0.5·B_WL ({0.5*bwl:0.00} m) " +
                            $"and is physically implausible — using B_WL = {bwl:0.00} m for the " +
                            "bottom/side impact pressure p2 instead. Enter the real chine→0.5L " +
                            "girth (per hull) on the Basic ship data page if you have it.";
            }
        }

        // ------------------------------------------------------------------ P1 static bottom
        /// <summary>Kv = 2·x_L, min 0.8.</summary>
        public static double Kv(double xL) => Math.Max(2.0 * Clamp01(xL), 0.8);

        /// <summary>F_L longitudinal-distribution of bottom pressures (RINA Ch.5 Fig 5.5), n_h = 1.</summary>
        public static double FL(double xL, double? over = null)
        {
            if (over.HasValue) return over.Value;
            double x = Clamp01(xL);
            if (x <= 0.5) return 0.5 + x;
            if (x <= 0.8) return 1.0;
            return 1.0 - 2.5 * (x - 0.8);
        }

        // ------------------------------------------------------------------ table interpolation
        static double Interp(double x, (double X, double Y)[] pts)
        {
            // clamp outside, linear inside
            int n = pts.Length;
            x = Math.Max(pts[0].X, Math.Min(pts[n - 1].X, x));
            for (int i = 0; i < pts.Length - 1; i++)
            {
                var (x0, y0) = pts[i];
                var (x1, y1) = pts[i + 1];
                if (x0 <= x && x <= x1) return y0 + (y1 - y0) * (x - x0) / (x1 - x0);
            }
            return pts[n - 1].Y;
        }

        /// <summary>C₁ plate stiffener factor (RINA Ch.5 Table 5.6).</summary>
        public static double C1(double areaM2)
            => Interp(areaM2, new[]{(0.1,1.4),(0.2,1.28),(0.4,1.06),(0.6,0.9),(0.8,0.8),
                                    (1.0,0.73),(1.2,0.67),(1.6,0.6),(2.0,0.55)});

        /// <summary>C₂ deadrise/slenderness factor (RINA Ch.5 Table 5.3).</summary>
        public static double C2(double cb, double xL)
        {
            double c = Interp(cb, new[]{(0.3,1.45),(0.4,1.15),(0.5,0.95),(0.6,0.78),(0.7,0.7)});
            double xc = Math.Max(0.49, Math.Min(1.0, xL));
            return 0.15 + (c - 0.15) * (xc - 0.49) / 0.51;
        }

        // ------------------------------------------------------------------ RINA p2 (planing)
        double C() => Vessel.SpeedLengthRatio > 0
            ? Math.Max(0.2 + 0.6 / Vessel.SpeedLengthRatio, 0.32) : 0.32;
        /// <summary>Design vertical acceleration at CG, ×g₀.</summary>
        public double AcgG()
        {
            // An explicit design |a_cg|/g overrides the model value.
            if (Project.UseDesignerAcg && Project.DesignAcgG > 0)
                return Project.DesignAcgG;
            return 0.65 * C() * Vessel.SpeedLengthRatio;
        }
        public double AvG(double xL) => Kv(xL) * AcgG();

        double LongCoeffA(double xL)
        {
            xL = Clamp01(xL);
            double cb = Vessel.CB;
            double aFwd = cb > 0.024 ? 0.04 / (cb - 0.024) : 0.036;
            if (xL <= 0.5) return 0.036;
            return 0.036 + (aFwd - 0.036) * (xL - 0.5) / 0.5;
        }

        double Fi(double? betaDeg)
        {
            double phi = Math.Max(0, Math.Min(50, Vessel.DeadriseCgDeg));
            double beta = betaDeg.HasValue ? Math.Max(0, Math.Min(50, betaDeg.Value)) : phi;
            double den = 50.0 - phi;
            if (den == 0) den = 1e-6;
            return Math.Max((50.0 - beta) / den, 0.4);
        }

        double Fa(double areaM2)
        {
            var v = Vessel;
            if (areaM2 <= 0 || v.DisplacementT <= 0) return 0.3;
            return 0.3 - 0.15 * Math.Log10(Math.Max(1.43 * areaM2 * v.T / v.DisplacementT, 1e-6));
        }

        /// <summary>Bottom panel pressure P (kN/m²), P = max(P1, P2). An explicit F_L
        /// override wins over the longitudinal distribution.</summary>
        public BottomPressure BottomPressureCalc(double xL, double h0, double areaM2,
            double? betaDeg = null, double? flOverride = null)
        {
            var v = Vessel;
            double alpha = LongCoeffA(xL);
            double p1 = 0.24 * Math.Sqrt(v.L) * (v.T > 0 ? 1.0 - h0 / (2.0 * v.T) : 1.0)
                        + 10.0 * (h0 + alpha * v.L);
            p1 = Math.Max(p1, 10.0 * v.D);

            double av = AvG(xL);
            double fl = FL(xL, flOverride);
            double fi = Fi(betaDeg);
            double fa = Fa(areaM2);

            double p2 = 0.0;
            if (Planing && v.L > 0 && CS > 0)
                p2 = 15.0 * (1.0 + av) * (v.DisplacementT / (v.L * CS)) * G0 * fl * fi * fa;

            double p = Math.Max(Math.Max(p1, p2), 0.0);
            return new BottomPressure{ P = p, P1 = p1, P2 = p2, ALong = alpha, AV = av, FL = fl, Fi = fi, Fa = fa, CS = CS };
        }

        // ------------------------------------------------------------------ static side
        /// <summary>Side pressure at height z0 (RINA Ch.5 Sec.4.1), P = max(P1, P2).</summary>
        public SidePressure SidePressureCalc(double xL, double z0, double areaM2 = 0, double? alphaDeg = null,
            double? gammaDeg = null, double pBottom = 0.0)
        {
            var v = Vessel;
            double alpha = LongCoeffA(xL);
            double zt = Math.Max(z0 - v.T, 0);
            double zd = Math.Max(v.D - z0, 0);
            double p1 = Math.Max(Math.Max(66.25 * (alpha + 0.024) * (0.15 * v.L - zt), 10.0 * zd), 0.0);

            double p2 = 0.0;
            if (Planing && xL >= 0.7 && alphaDeg.HasValue && gammaDeg.HasValue)
            {
                double u = 0.625 * Math.Sqrt(v.L) + 0.25 * v.VMaxKn;
                double c1 = C1(areaM2 > 0 ? areaM2 : 0.1);
                double c2 = C2(v.CB, xL);
                double a = alphaDeg.Value * Math.PI / 180.0;
                double g = gammaDeg.Value * Math.PI / 180.0;
                double uPrime = u * (0.6 + Math.Sin(g) * Math.Sin(a)) + c2 * Math.Sqrt(v.L) * Math.Cos(a);
                p2 = c1 * uPrime * uPrime;
                if (pBottom > 0) p2 = Math.Min(p2, 0.5 * pBottom);
            }
            return new SidePressure{ P = Math.Max(p1, p2), P1 = p1, P2 = p2 };
        }

        // ------------------------------------------------------------------ deck / bulkhead / tank
        public double DeckPressure(double hd) => 6.9 * hd;
        public double BulkheadPressure(double headM) => 10.05 * Math.Max(headM, 0);

        /// <summary>
        /// Tank head h_tc [m]: the larger of the head to the tank top plus a length-dependent
        /// allowance and 2/3 of the head to the overflow. `hToTankTop` / `hToOverflow` are the
        /// depths [m] the caller measures from the tank top / the overflow level.
        /// </summary>
        public double TankHead(double hToTankTop, double hToOverflow)
        {
            double bb = 1.0 + 0.05 * (Math.Max(50.0, Math.Min(80.0, Vessel.L)) - 50.0);
            return Math.Max(hToTankTop + bb, (2.0 / 3.0) * hToOverflow);
        }

        static double Clamp01(double x) => Math.Max(0.0, Math.Min(1.0, x));

    }
}
