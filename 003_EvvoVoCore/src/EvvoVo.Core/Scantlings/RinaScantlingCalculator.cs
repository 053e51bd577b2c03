/*
 * Turns design pressures into a required plating thickness and stiffener section modulus for one
 * material, using separate coefficients and clause labels for steel and non-steel. The constructor
 * fixes the material, the steel flag and K once. Each check returns a CheckResult that carries the
 * required value, rounded intermediate figures, the formula text and a filled-in expression for
 * reporting.
 */
using System; // Math
using EvvoVo.Core.Domain; // Material
using EvvoVo.Core.Engine; // CheckResult

namespace EvvoVo.Core.Scantlings
{
    public class RinaScantlingCalculator
    {
        public readonly Material Alloy;
        public readonly bool IsSteel;
        public readonly double K;

        public RinaScantlingCalculator(Material alloy)
        {
            Alloy = alloy;
            IsSteel = Materials.IsSteel(alloy);
            K = Materials.K(alloy);
        }

        public string Label { get { return Materials.Label(Alloy); } }

        private static readonly (double K2, double KEps)[] KA = {
            (1.0, 17.5), (1.2, 19.6), (1.4, 20.9), (1.6, 21.6), (1.8, 22.1), (2.0, 22.3), (2.01, 22.4),
        };

        /// <summary>
        /// Interpolates the KA table on the aspect ratio after raising it to at least 1, and ratios
        /// of 2 or more return 22.4. Example: 1.5 lies between (1.4, 20.9) and (1.6, 21.6), giving
        /// 21.25.
        /// </summary>
        public static double Ka(double sOverS)
        {
            double v = Math.Max(1.0, sOverS);
            if (v >= 2.0) return 22.4;
            for (int i = 0; i < KA.Length - 1; i++)
            {
                var (x0, y0) = KA[i];
                var (x1, y1) = KA[i + 1];
                if (x0 <= v && v <= x1) return y0 + (y1 - y0) * (v - x0) / (x1 - x0);
            }
            return 22.4;
        }

        public CheckResult PlateThickness(double s, double p1, double p2, double sDim, double T,
                                          double curvatureH = 0, double t2Coeff = 11.0)
        {
            double k1p1 = IsSteel ? 0.11 : 0.15, k1p2 = IsSteel ? 0.07 : 0.10;
            // Curvature reduces k2 by curvatureH/s but never below 0.7, and s = 0 skips the
            // reduction. The aspect ratio for ka falls back to 1 in that case.
            double k2 = Math.Max(1.0 - (s > 0 ? curvatureH / s : 0.0), 0.7);
            double ka = Ka(s > 0 ? sDim / s : 1.0);
            // Negative pressures count as zero. Each pressure case has its own k1, and the larger
            // thickness is kept before it is compared with the t2 minimum.
            double t1p1 = k1p1 * k2 * ka * s * Math.Sqrt(Math.Max(p1, 0) * K);
            double t1p2 = k1p2 * k2 * ka * s * Math.Sqrt(Math.Max(p2, 0) * K);
            double t1 = Math.Max(t1p1, t1p2);
            double t2 = t2Coeff * s * Math.Sqrt(Math.Max(T, 0) * K);
            double t = Math.Max(t1, t2);
            string clause = IsSteel ? "Pt B Ch.2 Sec.5" : "Pt B Ch.3 Sec.5";
            var r = new CheckResult { Name = "Plating thickness", Quantity = "thickness", Unit = "mm",
                Required = t, Clause = $"RINA RES31 {clause}" };
            r.Detail["t1_p1"] = Math.Round(t1p1, 2);
            r.Detail["t1_p2"] = Math.Round(t1p2, 2);
            r.Detail["t2_min"] = Math.Round(t2, 2);
            r.Detail["k_a"] = Math.Round(ka, 2);
            r.Detail["k2"] = Math.Round(k2, 3);
            r.Detail["K"] = Math.Round(K, 3);
            r.Detail["k1_p1"] = k1p1; r.Detail["k1_p2"] = k1p2;
            r.Formula = $"t = max(k1·k2·k_a·s·√(p·K), {t2Coeff:0.###}·s·√(T·K))";
            r.Expr = $"t1={t1:0.00} (k1={k1p1}, k_a={ka:0.0}, K={K:0.000}), t2={t2:0.00} → t={t:0.00} mm";
            return r;
        }

        public CheckResult StiffenerZ(double width, double span, double p1, double p2, string name = "Stiffener", double coeff = 0.83)
        {
            // Steel applies one coefficient to the larger pressure. Other materials scale p1 by
            // 1.6 and p2 by 0.7 separately and keep the larger Z.
            if (IsSteel)
            {
                double p = Math.Max(Math.Max(p1, p2), 0);
                double z = coeff * width * span * span * K * p;
                var r = new CheckResult { Name = name + " (Z)", Quantity = "section_modulus", Unit = "cm3",
                    Required = z, Clause = "RINA RES31 Pt B Ch.2 Sec.3" };
                r.Detail["c"] = coeff; r.Detail["K"] = Math.Round(K, 3); r.Detail["p_kNm2"] = Math.Round(p, 2);
                r.Formula = "Z = c·w·S²·K·p  [steel: c = 0.83 / 0.90 side vertical]";
                r.Expr = $"Z = {coeff}·{width}·{span}²·{K:0.000}·{p:0.0} = {z:0.0} cm3";
                return r;
            }
            double zp1 = 1.6 * width * span * span * K * Math.Max(p1, 0);
            double zp2 = 0.7 * width * span * span * K * Math.Max(p2, 0);
            double zr = Math.Max(zp1, zp2);
            return new CheckResult { Name = name + " (Z)", Quantity = "section_modulus", Unit = "cm3", Required = zr,
                Clause = "RINA RES31 Pt B Ch.3 Sec.5 [3.1]",
                Detail = { ["Z_p1(k1=1.6)"] = Math.Round(zp1, 1), ["Z_p2(k1=0.7)"] = Math.Round(zp2, 1), ["K"] = Math.Round(K, 3) },
                Formula = "Z = k1·w·S²·K·p  [k1=1.6 (p1), 0.7 (p2)]",
                Expr = $"Z = max(1.6·{width}·{span}²·K·p1, 0.7·…·p2) = {zr:0.0} cm3" };
        }
    }
}
