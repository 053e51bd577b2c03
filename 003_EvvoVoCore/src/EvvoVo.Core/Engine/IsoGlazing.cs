/*
 * Computes the required thickness of one window, portlight or hatch panel from a project and a
 * glazing entry, and returns it as a single CheckResult. Check looks up the material by acronym
 * and works out the aspect ratio a/b. It takes k_r/k_f from fixed constants for circular panels,
 * or by interpolating the a/b tables for other shapes. It also derives the size factor Ψ and the
 * crown factor k_C, and takes the pressure from BasePressureKpa unless an override is given. The
 * largest of the stress, deflection and Table 5 minimum thicknesses governs, and laminated
 * build-ups then multiply it by 1.2 or 1.5. The static tables are only read, so calls share no
 * changing state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>ISO 12216 — required thickness of window, portlight and hatch panels.</summary>
    public static class IsoGlazing
    {
        /// <summary>
        /// Circular panels use these fixed k_r/k_f values instead of interpolating, with Sf for
        /// semi-fixed edges and Ss for the rest.
        /// </summary>
        private const double CircSfKr = 0.248;
        private const double CircSfKf = 0.027;
        private const double CircSsKr = 0.309;
        private const double CircSsKf = 0.043;

        /// <summary>The acronyms of the panel materials, in table order.</summary>
        public static IEnumerable<string> MaterialNames()
        {
            foreach (var m in Materials)
                yield return m.Acronym;
        }

        /// <summary>
        /// An unknown or null acronym falls back to the first table entry, PMMA, so a check still
        /// runs with no error. The Materials order therefore matters.
        /// </summary>
        private static PanelMaterial FindMaterial(string acronym)
        {
            foreach (var m in Materials)
                if (string.Equals(m.Acronym, acronym, StringComparison.OrdinalIgnoreCase)) return m;
            return Materials[0];
        }

        /// <summary>Linear interpolation in a coefficient row over the a/b steps, clamped at
        /// both ends.</summary>
        private static double Lerp(double[] ys, double ab)
        {
            // Below the first step (a/b 1) the first coefficient is returned, and above the last
            // step (5) the last one, so ratios outside 1–5 are never extrapolated.
            if (ab <= Ab[0]) return ys[0];
            if (ab >= Ab[Ab.Length - 1]) return ys[ys.Length - 1];
            for (int i = 0; i < Ab.Length - 1; i++)
            {
                if (ab <= Ab[i + 1])
                {
                    // For example, ab = 1.25 lies between 1.2 and 1.3, giving t = 0.5. With SsKr
                    // that is 0.376 + 0.5·(0.416 − 0.376) = 0.396.
                    double t = (ab - Ab[i]) / (Ab[i + 1] - Ab[i]);
                    return ys[i] + t * (ys[i + 1] - ys[i]);
                }
            }
            return ys[ys.Length - 1];
        }

        /// <summary>Design pressure in kPa by area, craft type, design category and position.</summary>
        public static double BasePressureKpa(string area, bool sail, string category, bool front, out string basis)
        {
            // The area is matched by substring, so the tests below run in order and the first
            // match wins. A null or unmatched area ends in the Area III branches.
            string ar = (area ?? "").ToLowerInvariant();
            string cat = (category ?? "B").Trim().ToUpperInvariant();
            if (cat.Length == 0) cat = "B";

            if (ar.Contains("1") || (ar.Contains("_i") && !ar.Contains("ii") && !ar.Contains("iv")))
            {
                basis = "Area I, any craft, any category";
                return 70;
            }
            if (ar.Contains("2a") || ar.Contains("iia"))
            {
                basis = "Area II a, any craft, any category";
                return 28;
            }
            if (ar.Contains("2b") || ar.Contains("iib"))
            {
                if (cat == "A") { basis = "Area II b, category A"; return 70; }
                if (cat == "B") { basis = "Area II b, category B"; return 50; }
                basis = "Area II b, category C/D";
                return 28;
            }
            if (ar.Contains("4") || ar.Contains("iv"))
            {
                basis = sail ? "Area IV, sail" : "Area IV, motor";
                return sail ? 12 : 6;
            }
            // Only Area III reaches this point: sail or motor, category and front/side pick from
            // 18, 12, 9 or 6 kPa. A null or blank category counts as B.
            if (sail)
            {
                if (cat == "A" || cat == "B")
                {
                    basis = "Area III, sail, category A/B";
                    return 18;
                }
                basis = "Area III, sail, category C/D";
                return 12;
            }
            if (cat == "A")
            {
                basis = front ? "Area III, motor A, front" : "Area III, motor A, side";
                return front ? 12 : 9;
            }
            if (cat == "B")
            {
                basis = front ? "Area III, motor B, front" : "Area III, motor B, side";
                return front ? 9 : 6;
            }
            basis = "Area III, motor C/D, any position";
            return 6;
        }

        /// <summary>
        /// Required thickness: the largest of the stress, deflection and minimum (Table 5)
        /// thicknesses; laminated glass is then factored per §7.9.
        /// </summary>
        public static List<CheckResult> Check(Project p, Domain.Glazing g)
        {
            var results = new List<CheckResult>();
            var v = p.Vessel;
            // A non-positive vessel length becomes 10. It is used only for the Area I Table 5
            // minimum, e.g. PMMA: 6 + 0.1·(10 − 4) = 6.6 mm.
            double L = v.L > 0 ? v.L : 10;
            // Any ShipType containing "sail" in any case counts as a sailing craft, and a null
            // type counts as motor.
            bool sail = (p.ShipType ?? "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
            string cat = string.IsNullOrWhiteSpace(p.IsoDesignCategory) ? "B" : p.IsoDesignCategory;

            var mat = FindMaterial(g.Material);

            // Shapes other than "circ…" are treated as rectangular, and edges other than "semi…"
            // as simply supported.
            bool circ = (g.Shape ?? "").StartsWith("circ", StringComparison.OrdinalIgnoreCase);
            bool semi = (g.Edge ?? "").StartsWith("semi", StringComparison.OrdinalIgnoreCase);
            // b is floored at 1 mm, so a/b and CrownMm/b never divide by zero.
            double b = Math.Max(1, g.BMm);
            double a = circ ? b : Math.Max(b, g.AMm);   // the larger dimension

            // With two held sides the panel is treated as a strip of a/b = 5, the last table step,
            // so the end-of-row coefficients are used.
            if (g.HeldSides == 2) a = 5 * b;             // 7.1.3

            // a is never below b, so ab is at least 1 and Lerp's lower clamp only meets ab = 1.
            double ab = circ ? 1.0 : a / b;

            double kr = circ ? (semi ? CircSfKr : CircSsKr) : Lerp(semi ? SfKr : SsKr, ab);
            double kf = circ ? (semi ? CircSfKf : CircSsKf) : Lerp(semi ? SfKf : SsKf, ab);

            // Ψ falls with b and is clamped to 0.33–1.0. For example, b = 500 gives 1.102 − 0.2 =
            // 0.902, and b below 5.1 mm hits 1.0.
            double psi = Math.Min(1.0, Math.Max(0.33, 1.102 - 0.0004 * b));
            // The crown reduces thickness linearly, clamped to 0.33–1.0. For example, a crown of
            // 50 mm on b = 500 gives k_C = 0.9.
            double kc = g.CrownMm > 0 ? Math.Min(1.0, Math.Max(0.33, 1.0 - g.CrownMm / b)) : 1.0;  // 7.6

            // Pressure
            double p_kpa = g.PressureKpaOverride > 0
                ? g.PressureKpaOverride
                : BasePressureKpa(g.Area, sail, cat, g.Front, out _);
            // Called again only to obtain the basis text for the report. When an override is set
            // that text is replaced by "entered manually".
            BasePressureKpa(g.Area, sail, cat, g.Front, out string pBasis);
            string pSrc = g.PressureKpaOverride > 0 ? "entered manually" : pBasis;
            double pPa = p_kpa * 1000.0;

            // Material
            double sigma_u = g.SigmaUOverride > 0 ? g.SigmaUOverride : mat.SigmaU;   // MPa = N/mm²
            double E = (g.EOverride > 0 ? g.EOverride : mat.E) * 1e6;   // N/mm² -> Pa
            // σa in Pa matches pPa, so the root in tr is dimensionless and tr comes out in mm like
            // b.
            double sigmaA = sigma_u * 1e6 / mat.Gamma;                  // Pa

            double tr = b * kc * Math.Sqrt(kr * psi * pPa / sigmaA);
            // E is in Pa, so this cube root is also dimensionless.
            double kfRoot = Math.Pow(kf * psi * pPa / (0.02 * E), 1.0 / 3.0);
            double tf = 0.45 * (tr + b * kc * kfRoot);
            double tm = MinThickness(mat, g.Area, cat, L);
            double tGovern = Math.Max(tr, Math.Max(tf, tm));
            // Ties resolve in the order minimum, then deflection, then stress, because tm is
            // compared first.
            string governing = tGovern == tm ? "minimum thickness (Table 5)"
                             : tGovern == tf ? "deflection (7.1.2)" : "stress (7.1.1)";

            // A laminated panel: the governing monolithic thickness t_eq is factored and the
            // result is the total of the glass plies (§7.9).
            bool laminatedBuild = (g.Construction ?? "").StartsWith("lam", StringComparison.OrdinalIgnoreCase);
            double tReq = tGovern;
            double factor = 1.0;
            bool plyRuleBroken = false;
            if (laminatedBuild)
            {
                // The ply limits only drive the §7.9 a) warning note. The factored thickness is
                // still reported.
                plyRuleBroken = g.PlyDiffMm > 2 || g.InterlayerMm > 0.76;
                // Three or more plies take 1.5; anything fewer, including 0 or 1, takes 1.2.
                factor = g.Plies >= 3 ? 1.5 : 1.2;
                tReq = tGovern * factor;
                governing = "laminated — " + Inv(factor) + "·t_eq, t_eq governed by " + governing;
            }

            // When no actual thickness is entered, Actual stays null, so Utilisation and Passes
            // are null rather than failing.
            var c = new CheckResult
            {
                Name = (string.IsNullOrWhiteSpace(g.Name) ? "Glazing" : g.Name) + " (thickness)",
                Quantity = "thickness", Unit = "mm",
                Required = Math.Round(tReq, 2),
                Actual = g.ActualTMm > 0 ? (double?)g.ActualTMm : null,
                Clause = "ISO 12216 7.2",
                AllowableStress = Math.Round(sigmaA / 1e6, 1),
                Pressure = Math.Round(p_kpa, 1),
                Formula = laminatedBuild
                    ? "t_eq = max[ b·kc·√(kr·Ψ·p/σa) ; 0,45(tr + b·kc·∛(kf·Ψ·p/0,02E)) ; tm ],  then Σt ≥ 1,2·t_eq (2 plies) or 1,5·t_eq (>2)"
                    : "t = max[ b·kc·√(kr·Ψ·p/σa) ; 0,45(tr + b·kc·∛(kf·Ψ·p/0,02E)) ; tm ]",
                Expr = laminatedBuild
                    ? $"tr = {tr:0.00}, tf = {tf:0.00}, tm = {tm:0.00} → t_eq = {tGovern:0.00}"
                      + $" → Σt ≥ {factor:0.0}·t_eq = {tReq:0.00} mm"
                    : $"tr = {tr:0.00}, tf = {tf:0.00}, tm = {tm:0.00} → t = {tReq:0.00} mm ({governing})"
            };

            c.Detail["governed by"] = governing;
            c.Detail["construction"] = laminatedBuild
                ? $"laminated, {Math.Max(2, g.Plies)} plies"
                : "monolithic";
            if (laminatedBuild)
            {
                c.Detail["t_eq (monolithic) [mm]"] = Math.Round(tGovern, 2);
                c.Detail["§7.9 factor"] = factor;
                c.Detail["required is"] = "the TOTAL of the glass plies, excluding the interlayer";
            }
            c.Detail["p [kPa]"] = Math.Round(p_kpa, 1);
            c.Detail["p basis"] = pSrc;
            c.Detail["Ψ"] = Math.Round(psi, 3);
            c.Detail["k_C"] = Math.Round(kc, 3);
            // For non-circular panels this string uses the current culture's decimal separator,
            // unlike Inv.
            c.Detail["a/b"] = circ ? "circular" : Math.Round(ab, 2).ToString();
            c.Detail["k_r"] = Math.Round(kr, 4);
            c.Detail["k_f"] = Math.Round(kf, 4);
            c.Detail["edge"] = semi ? "semi-fixed (SF)" : "simply supported (SS)";
            c.Detail["σu [MPa]"] = Math.Round(sigma_u, 0);
            c.Detail["γ"] = mat.Gamma;
            c.Detail["σa [MPa]"] = Math.Round(sigmaA / 1e6, 1);
            c.Detail["E [MPa]"] = Math.Round(E / 1e6, 0);
            c.Detail["tr / tf / tm [mm]"] = $"{tr:0.00} / {tf:0.00} / {tm:0.00}";

            if (plyRuleBroken)
                c.Notes.Add("⚠ §7.9 a) does not apply — "
                          + (g.PlyDiffMm > 2 ? "plies differ by " + Inv(g.PlyDiffMm) + " mm (> 2 mm)" : "")
                          + (g.PlyDiffMm > 2 && g.InterlayerMm > 0.76 ? " and " : "")
                          + (g.InterlayerMm > 0.76 ? "interlayer " + Inv(g.InterlayerMm) + " mm (> 0,76 mm)" : "")
                          + ". §7.9 b) requires each ply to be analysed by its own section modulus under Clause 8, "
                          + "which is not implemented — the factored result above is NOT a valid check for this build-up.");
            if (g.HeldSides == 2)
                c.Notes.Add("Held on two sides only: calculated with a = 5·b (7.1.3).");
            if (g.HeldSides == 3)
                c.Notes.Add("⚠ Held on three sides — 7.1.3 requires the Clause 8 treatment for supports of unequal stiffness, "
                          + "which is not implemented. This result assumes support all round.");
            // This note fires only for brittle materials (TG, LG) whose area string contains "1";
            // area strings matched through "_i" do not trigger it.
            if (mat.Brittle && (g.Area ?? "").Contains("1"))
                c.Notes.Add("Glass in Area I is only allowed with a deadlight, or if highly resistant to impact (6.3.1.4).");
            if (g.CrownMm > 0)
                c.Notes.Add("k_C applies only where the curvature is in the b direction (7.6); curvature along a does not count.");
            // The commercial note is always appended, for monolithic and laminated panels alike.
            c.Notes.Add(Commercial(tReq));
            results.Add(c);
            return results;
        }

        /// <summary>Table 5 minimum thickness by area and design category.</summary>
        private static double MinThickness(PanelMaterial m, string area, string cat, double lh)
        {
            string ar = (area ?? "").ToLowerInvariant();
            if (ar.Contains("1") || (ar.Contains("_i") && !ar.Contains("ii") && !ar.Contains("iv")))
                return m.TmI0 + m.TmIslope * (lh - 4);
            if (ar.Contains("2") || (ar.Contains("ii") && !ar.Contains("iii")))
                return m.TmII;
            string c = (cat ?? "B").Trim().ToUpperInvariant();
            return c == "A" || c == "B" ? m.TmIIIab : m.TmIIIcd;
        }

        /// <summary>
        /// Formats with a dot and at most two decimals regardless of locale, e.g. 1.2 → "1.2" and
        /// 1.5 → "1.5".
        /// </summary>
        private static string Inv(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Allows 0.5 mm below the requirement, floored at zero. For example, tReq = 6.3 gives
        /// "5.80 mm or more".
        /// </summary>
        private static string Commercial(double tReq) =>
            string.Format("§7.2: a nominal thickness of {0:0.00} mm or more ", Math.Max(0.0, tReq - 0.5))
            + "is acceptable (a commercial plate may be up to 0,5 mm below the calculated value).";

        /// <summary>
        /// The array order sets MaterialNames' output and makes PMMA the FindMaterial fallback. σu
        /// and E are in MPa, and Tm values are in mm.
        /// </summary>
        private static readonly PanelMaterial[] Materials =
        {
            new PanelMaterial { Name = "Polymethylmethacrylate", Acronym = "PMMA", SigmaU = 110, E = 3000, Gamma = 3.5,
                      TmI0 = 6, TmIslope = 0.1, TmII = 6, TmIIIab = 5, TmIIIcd = 4 },
            new PanelMaterial { Name = "Polycarbonate", Acronym = "PC", SigmaU = 90, E = 2400, Gamma = 3.5,
                      TmI0 = 6, TmIslope = 0.1, TmII = 6, TmIIIab = 5, TmIIIcd = 4 },
            new PanelMaterial { Name = "Tempered glass", Acronym = "TG", SigmaU = 200, E = 72600, Gamma = 4,
                      TmI0 = 5, TmIslope = 0.1, TmII = 4, TmIIIab = 4, TmIIIcd = 3, Brittle = true },
            new PanelMaterial { Name = "Laminated glass", Acronym = "LG", SigmaU = 200, E = 72600, Gamma = 4,
                      TmI0 = 5, TmIslope = 0.1, TmII = 4, TmIIIab = 4, TmIIIcd = 3, Brittle = true },
            new PanelMaterial { Name = "All mahogany plywood", Acronym = "AMPW", SigmaU = 50, E = 7000, Gamma = 2,
                      TmI0 = 8, TmIslope = 0.1, TmII = 6, TmIIIab = 5, TmIIIcd = 4 },
            new PanelMaterial { Name = "GRP mat 30 % glass", Acronym = "GRP M 30", SigmaU = 140, E = 7500, Gamma = 2,
                      TmI0 = 4, TmIslope = 0.1, TmII = 3, TmIIIab = 3, TmIIIcd = 2 },
            new PanelMaterial { Name = "GRP mat/roving 35 %", Acronym = "GRP MR 35", SigmaU = 175, E = 10000, Gamma = 2,
                      TmI0 = 4, TmIslope = 0.1, TmII = 3, TmIIIab = 3, TmIIIcd = 2 },
            new PanelMaterial { Name = "Aluminium 5083-H111", Acronym = "AL5083", SigmaU = 280, E = 70000, Gamma = 2,
                      TmI0 = 3, TmIslope = 0.05, TmII = 3, TmIIIab = 3, TmIIIcd = 2 },
            new PanelMaterial { Name = "Mild steel", Acronym = "MS", SigmaU = 400, E = 200000, Gamma = 2,
                      TmI0 = 2.5, TmIslope = 0.025, TmII = 2.5, TmIIIab = 2.5, TmIIIcd = 2 },
        };

        // a/b steps and the matching k_r / k_f rows for semi-fixed (Sf) and simply supported (Ss) edges.
        private static readonly double[] Ab =
        {
            1, 1.1, 1.2, 1.3, 1.4, 1.5, 1.6, 1.7, 1.8, 1.9, 2, 2.1, 2.2, 2.3, 2.4, 2.5, 2.6, 2.7, 2.8, 2.9,
            3, 3.1, 3.2, 3.3, 3.4, 3.5, 3.6, 3.7, 3.8, 3.9, 4, 4.1, 4.2, 4.3, 4.4, 4.5, 4.6, 4.7, 4.8, 4.9, 5
        };

        /// <summary>
        /// Each coefficient row has one entry per Ab step (41), and Lerp relies on indices aligning
        /// with Ab.
        /// </summary>
        private static readonly double[] SfKr =
        {
            0.298, 0.34, 0.38, 0.415, 0.446, 0.472, 0.494, 0.513, 0.529, 0.542, 0.554, 0.563, 0.572, 0.578,
            0.584, 0.59, 0.594, 0.598, 0.601, 0.604, 0.607, 0.609, 0.611, 0.613, 0.614, 0.616, 0.617, 0.618,
            0.619, 0.62, 0.62, 0.621, 0.622, 0.622, 0.623, 0.623, 0.624, 0.624, 0.624, 0.625, 0.625
        };

        private static readonly double[] SfKf =
        {
            0.029, 0.035, 0.04, 0.045, 0.05, 0.054, 0.058, 0.061, 0.064, 0.067, 0.069, 0.071, 0.073, 0.074,
            0.076, 0.077, 0.078, 0.079, 0.08, 0.08, 0.081, 0.082, 0.082, 0.082, 0.083, 0.083, 0.083, 0.084,
            0.084, 0.084, 0.084, 0.084, 0.084, 0.085, 0.085, 0.085, 0.085, 0.085, 0.085, 0.085, 0.085
        };

        private static readonly double[] SsKr =
        {
            0.287, 0.333, 0.376, 0.416, 0.454, 0.487, 0.518, 0.545, 0.569, 0.591, 0.61, 0.627, 0.642, 0.655,
            0.667, 0.677, 0.687, 0.695, 0.702, 0.708, 0.713, 0.718, 0.723, 0.726, 0.73, 0.733, 0.735, 0.737,
            0.739, 0.741, 0.743, 0.744, 0.745, 0.746, 0.747, 0.748, 0.748, 0.749, 0.749, 0.75, 0.75
        };

        private static readonly double[] SsKf =
        {
            0.044, 0.053, 0.062, 0.07, 0.077, 0.084, 0.091, 0.096, 0.102, 0.106, 0.111, 0.114, 0.118, 0.121,
            0.123, 0.126, 0.128, 0.129, 0.131, 0.131, 0.134, 0.135, 0.136, 0.136, 0.137, 0.138, 0.138, 0.139,
            0.139, 0.14, 0.14, 0.14, 0.141, 0.141, 0.141, 0.141, 0.141, 0.141, 0.141, 0.142, 0.142
        };

        private sealed class PanelMaterial
        {
            public double SigmaU;
            public double E;
            public double Gamma;
            public double TmI0;
            public double TmIslope;
            public double TmII;
            public double TmIIIab;
            public double TmIIIcd;
            public bool Brittle;
            public string Name = "";
            public string Acronym = "";
        }
    }
}
