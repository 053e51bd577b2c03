using System;

namespace EvvoVo.Core.Composites
{
    /// <summary>
    /// Core material properties per ISO 12215-5 Annex D — Table D.1 equations, the Table 11
    /// design shear strength, the cored-panel section properties and the wrinkling stress
    /// of equation D.7.
    /// </summary>
    public static class IsoAnnexD
    {
        /// <summary>Table D.1 validity range in ρc (kg/m³). Outside it the equations are an
        /// EXTRAPOLATION; far below the range they go to NEGATIVE properties. The engine
        /// warns outside the range rather than clamping.</summary>
        private static (double lo, double hi) DensityRange(CoreFamily f) => f switch
        {
            CoreFamily.EndGrainBalsa => (90, 220),
            CoreFamily.RigidPvcI => (36, 250),
            CoreFamily.RigidPvcII => (33, 250),
            CoreFamily.LinearPvc => (50, 140),
            CoreFamily.San => (60, 210),
            _ => (0, double.MaxValue),
        };

        /// <summary>
        /// Default shear elongation at break (%) used for the Table 11 boundary: above 35 %
        /// selects τd = 0,65 τu, otherwise 0,55 τu. The operator can override it via
        /// <see cref="CoreProperties.ElongationAtBreak"/>.
        /// </summary>
        public static double? DefaultElongation(CoreFamily f) => f switch
        {
            CoreFamily.RigidPvcI => 30,
            CoreFamily.RigidPvcII => 20,
            CoreFamily.LinearPvc => 55,
            CoreFamily.San => 40,
            _ => null,
        };

        /// <summary>
        /// Table D.1 properties at the given core density.
        ///
        /// Caution box, D.1: core properties follow directly from DENSITY, so the density of
        /// the product supplied must be used — not the trade designation.
        /// </summary>
        public static CoreProperties Defaults(CoreFamily family, double rho, bool resinEncapsulatedBalsa = false)
        {
            // ElongationAtBreak is seeded from the family default, which is null for balsa,
            // honeycomb and other cores.
            var p = new CoreProperties
            {
                Family = family,
                Density = rho,
                ElongationAtBreak = DefaultElongation(family),
                Source = $"ISO 12215-5 Table D.1, {Label(family)} at ρc = {rho:0.#} kg/m³",
            };

            switch (family)
            {
                // Example at ρ = 150: τu = 2,33, G ≈ 128,8, σuc = 10,3, Eco = 3255.
                case CoreFamily.EndGrainBalsa:   // D.2.8
                    p.TauU = 0.0178 * rho - 0.34;
                    p.G = 0.868 * rho - 1.43;
                    p.SigmaUc = 0.102 * rho - 5;
                    p.Eco = 30.7 * rho - 1350;
                    break;
                case CoreFamily.RigidPvcI:       // D.2.9
                    p.TauU = 0.0024 * Math.Pow(rho, 1.334);
                    p.G = 0.1633 * Math.Pow(rho, 1.136);
                    p.SigmaUc = 0.0014 * Math.Pow(rho, 1.487);
                    p.Eco = 0.1138 * Math.Pow(rho, 1.449);
                    break;
                case CoreFamily.RigidPvcII:      // D.2.10
                    // Example at ρ = 100: τu = 1,41, G = 32, σuc = 1,81, Eco = 102.
                    p.TauU = 0.017 * rho - 0.29;
                    p.G = 0.33 * rho - 1;
                    p.SigmaUc = 0.025 * rho - 0.69;
                    p.Eco = 1.2 * rho - 18;
                    break;
                case CoreFamily.LinearPvc:       // D.2.11
                    p.TauU = 0.014 * rho - 0.33;
                    p.G = 0.29 * rho - 5.3;
                    p.SigmaUc = 0.012 * rho - 0.24;
                    p.Eco = 0.84 * rho - 19;
                    break;
                case CoreFamily.San:             // D.2.12
                    // Example at ρ = 100: τu = 1,7 − 0,2 − 0,613 = 0,887.
                    p.TauU = 0.017 * rho - 0.000020 * rho * rho - 0.613;
                    p.G = 0.46 * rho - 20;
                    p.SigmaUc = 0.00067 * Math.Pow(rho, 1.59);
                    p.Eco = 0.024 * Math.Pow(rho, 1.75);
                    break;
                // Honeycomb and other cores leave TauU, G and SigmaUc at 0. As a result the
                // non-positive warning below also fires, and τd comes out as 0.
                default:
                    // No Table D.1 row: properties come from the manufacturer's test
                    // certificate (D.1.2) or specified minimums.
                    p.Notes.Add($"{Label(family)} has no row in Table D.1. Its mechanical properties must be supplied from a test certificate (D.1.2) or the manufacturer's specified minimums.");
                    p.Source = $"{Label(family)} — no Table D.1 row";
                    break;
            }

            // For honeycomb and other cores the range is 0 to MaxValue, so only a negative density
            // is reported.
            var (lo, hi) = DensityRange(family);
            if (rho < lo || rho > hi)
                p.Notes.Add($"Table D.1 states {Label(family)} for ρc = {lo:0.#} to {hi:0.#} kg/m³; " +
                            $"ρc = {rho:0.#} kg/m³ is outside that range and the equations are " +
                            $"extrapolated.");

            // Non-positive properties are flagged so they never pass on unnoticed.
            if (p.TauU <= 0 || p.G <= 0 || p.SigmaUc <= 0)
                p.Notes.Add("⚠ One or more core properties came out non-positive — the density is far below the Table D.1 range. These values must not be used.");

            p.Notes.Add("Core properties follow directly from density; use the average density " +
                        "of the product as supplied, not the trade designation (Table D.1 caution). " +
                        "Properties need not be taken below the manufacturer's specified minimums.");

            // τd must be set last because it needs the final TauU and ElongationAtBreak. Calling
            // ApplyTable11 again after changing either value recomputes it.
            ApplyTable11(p, resinEncapsulatedBalsa);
            return p;
        }

        /// <summary>
        /// Property value from tests: the lesser of 0,85 × mean and mean − 2 standard
        /// deviations, but not below the lowest sample.
        /// </summary>
        public static double TestedValue(double mean, double standardDeviation, double lowestSample)
            => Math.Max(Math.Min(0.85 * mean, mean - 2 * standardDeviation), lowestSample);

        // ---- design shear strength, Table 11 --------------------------------------------

        /// <summary>
        /// The Table 11 design shear strength τd of the core. Honeycomb follows Table 11 with
        /// the direction caveat of footnote b.
        /// </summary>
        public static void ApplyTable11(CoreProperties p, bool resinEncapsulatedBalsa = false)
        {
            switch (p.Family)
            {
                case CoreFamily.EndGrainBalsa:
                    if (resinEncapsulatedBalsa)          // Table 11 footnote a)
                    {
                        p.TauD = 0.55 * p.TauU;
                        p.TauDBasis = "Table 11 footnote a — end grain balsa, low variability and resin-encapsulated: τd = 0,55 τu";
                    }
                    else
                    {
                        p.TauD = 0.50 * p.TauU;
                        p.TauDBasis = "Table 11 — end grain balsa: τd = 0,50 τu";
                    }
                    break;

                case CoreFamily.Honeycomb:
                    p.TauD = 0.50 * p.TauU;
                    p.TauDBasis = "Table 11 — honeycomb: τd = 0,50 τu";
                    p.Notes.Add("Table 11 footnote b: use the core properties in the direction of the short span b of the panel.");
                    break;

                default:          // cross-linked PVC, linear PVC, SAN, other
                    // A null elongation falls back to the family default. Exactly 35 % takes the
                    // 0,55 row.
                    double? el = p.ElongationAtBreak ?? DefaultElongation(p.Family);
                    if (el.HasValue && el.Value > 35)
                    {
                        p.TauD = 0.65 * p.TauU;
                        p.TauDBasis = $"Table 11 — shear elongation at break {el.Value:0.#} % > 35 % " +
                                      $"(linear PVC, SAN, etc.): τd = 0,65 τu";
                    }
                    else if (el.HasValue)
                    {
                        p.TauD = 0.55 * p.TauU;
                        p.TauDBasis = $"Table 11 — shear elongation at break {el.Value:0.#} % < 35 % " +
                                      $"(cross-linked PVC, etc.): τd = 0,55 τu";
                    }
                    else
                    {
                        // Unknown elongation takes the most conservative factor.
                        p.TauD = 0.50 * p.TauU;
                        p.TauDBasis = "Table 11 — shear elongation at break unknown; the most conservative factor 0,50 τu was applied";
                        p.Notes.Add("Enter the core's shear elongation at break so the correct Table 11 row can be selected (0,55 τu below 35 %, 0,65 τu above).");
                    }
                    break;
            }
        }

        /// <summary>
        /// Table 11 footnote d: minimum core shear strength in the bottom of a monohull —
        /// 0,25 up to 10 m, 0,4 from 15 m, linear between.
        /// </summary>
        public static double MinBottomCoreTauD(double lh)
        {
            // The result is continuous at the breakpoints. Example: lh = 12 gives 0,25 + 0,06 =
            // 0,31, and lh = 15 gives 0,40.
            if (lh < 10) return 0.25;
            if (lh < 15) return 0.25 + 0.03 * (lh - 10);
            return 0.40;
        }

        // ---- cored cross-section --------------------------------------------------------

        /// <summary>Section properties of a cored panel per unit width.</summary>
        public struct Section
        {
            public double To, Ti, Tc;                         // outer skin, inner skin and core thickness (mm)
            public double Tt, Ts;                             // total thickness and distance between skin centroids (mm)
            public double Yo, Yi;                             // neutral axis to outer / inner surface (mm)
            public double I;                                  // cm⁴ per cm width
            public double SMo, SMi;                           // cm³ per cm width — section modulus 10·I/(NA depth)
        }

        /// <summary>
        /// Section of a sandwich of outer skin to, inner skin ti and core tc (mm), ignoring
        /// the core's own contribution.
        /// </summary>
        public static Section Sandwich(double to, double ti, double tc)
        {
            // With no skin thickness, only the three input thicknesses are filled in and every
            // derived value stays 0.
            var s = new Section { To = to, Ti = ti, Tc = tc };
            double skin = to + ti;
            if (skin <= 0) return s;

            // Example with to = 3, ti = 2, tc = 20: Tt = 25 and Ts = 22,5. Yo = 10,5 and Yi =
            // 14,5, and their sum always equals Tt.
            s.Tt = tc + to + ti;                               // D.4.1
            s.Ts = tc + skin / 2.0;                            // D.4.2

            s.Yo = ti * s.Ts / skin + to / 2.0;                // D.4.3
            s.Yi = to * s.Ts / skin + ti / 2.0;

            // × 1e-3 converts mm⁴ per mm width to cm⁴ per cm width.
            s.I = (to * ti * s.Ts * s.Ts / skin + (to * to * to + ti * ti * ti) / 12.0) * 1e-3;

            // D.4.4: section modulus to each surface.
            s.SMo = s.Yo > 0 ? 10.0 * s.I / s.Yo : 0.0;
            // Dividing by Y in mm and multiplying by 10 gives cm³ per cm. Example: I ≈ 0,610, so
            // SMo ≈ 0,581 and SMi ≈ 0,421.
            s.SMi = s.Yi > 0 ? 10.0 * s.I / s.Yi : 0.0;
            return s;
        }

        /// <summary>
        /// Quick approximations for checking a section: tc·to/100, tc·ti/100 and
        /// I ≈ to·ti·t̄s²/(1000(to + ti)) in cm⁴ per cm, with the same t̄s as
        /// <see cref="Sandwich(double, double, double)"/>.
        /// </summary>
        public static (double du, double db, double i) Approximate(double to, double ti, double tc)
        {
            // This keeps only the parallel-axis term of I. Example with 3/2/20: du = 0,6, db =
            // 0,4, i ≈ 0,608, against the full 0,610.
            double ts = tc + (to + ti) / 2.0;
            return (tc * to / 100.0, tc * ti / 100.0, to * ti * ts * ts / (1000.0 * (to + ti)));
        }

        // ---- wrinkling, equation (D.7) --------------------------------------------------

        /// <summary>
        /// Wrinkling stress of a sandwich skin, equation D.7: 0,33·(Ec·Eco·Gc)^(1/3).
        /// Returns 0 when any input is non-positive.
        /// </summary>
        public static double WrinklingStress(double ec, double eco, double gc)
        {
            // 0 is the "not computed" signal that InnerSkinDesignStress relies on.
            if (ec <= 0 || eco <= 0 || gc <= 0) return 0.0;
            // Example: Ec = 15000, Eco = 100, Gc = 30 gives a cube root of 4,5e7 ≈ 355,7, so 0,33
            // times that is ≈ 117 MPa.
            return 0.33 * Math.Pow(ec * eco * gc, 1.0 / 3.0);
        }

        /// <summary>
        /// The inner skin's usable compressive stress:
        /// min(0,5·σuc, 0,33·(Ec·Eco·Gc)^(1/3)). Returns that stress, the 0,5·σuc branch,
        /// the D.7 wrinkling value, and whether wrinkling governs.
        /// </summary>
        public static (double design, double half, double wrinkle, bool wrinkleGoverns)
            InnerSkinDesignStress(double sigmaUc, double ec, double eco, double gc)
        {
            double half = 0.5 * sigmaUc;
            double wrinkle = WrinklingStress(ec, eco, gc);
            // Without a wrinkling value the 0,5·σuc branch is used and wrinkling is reported as
            // not governing. Example: σuc = 200 gives 100, which is below 117, so it governs.
            if (wrinkle <= 0) return (half, half, 0.0, false);
            return (Math.Min(half, wrinkle), half, wrinkle, wrinkle < half);
        }

        // ---- presentation ---------------------------------------------------------------

        public static string Label(CoreFamily f) => f switch
        {
            CoreFamily.EndGrainBalsa => "end grain balsa",
            CoreFamily.RigidPvcI => "cross-linked PVC (Rigid PVC I)",
            CoreFamily.RigidPvcII => "cross-linked PVC (Rigid PVC II)",
            CoreFamily.LinearPvc => "linear PVC",
            CoreFamily.San => "SAN",
            CoreFamily.Honeycomb => "honeycomb",
            _ => "other core",
        };
    }
}
