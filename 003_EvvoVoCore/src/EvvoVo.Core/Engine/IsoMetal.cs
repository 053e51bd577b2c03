using System.Collections.Generic;
using System.Globalization;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// ISO 12215-5 methods applied to WELDED ALUMINIUM and to steel (the latter by analogy —
    /// see the engine documentation; the standard does not give steel section-modulus
    /// relations, so steel stiffener sections are an engineering judgement).
    /// </summary>
    internal static class IsoMetal
    {
        // alloy  ->  (sigma_uW, sigma_yW, sigma_uU). N/mm^2, nominal design values.
        private static readonly Dictionary<string, (double Uw, double Yw, double Uu)> Alu
            = new Dictionary<string, (double, double, double)>
        {
            ["5052"]    = (170, 65, 180),
            ["5754"]    = (190, 80, 190),
            ["5154"]    = (215, 85, 200),
            ["5086"]    = (240, 100, 185),
            ["5083"]    = (270, 125, 215),
            ["5059"]    = (300, 160, 270),
            ["5383"]    = (290, 145, 220),
            ["6060"]    = (95, 65, 150),
            ["6063"]    = (100, 65, 170),
            ["6061"]    = (165, 115, 240),
            ["6082"]    = (170, 115, 260),
            ["6005"]    = (165, 115, 215),
            ["6106"]    = (240, 195, 195),
        };

        private static (double Uw, double Yw, double Uu) AluProps(Material m)
        {
            // Match on alloy designation anywhere in the name ("AlMg4,5Mn0,7", "5083-H111",
            // "XAL 5083 H111"...).
            string key = (m.Name + " " + m.Grade);
            // The first alloy key found in the combined name and grade wins. A name that holds two
            // designations resolves to whichever one enumeration reaches first. A null Name or
            // Grade concatenates as empty.
            foreach (var kv in Alu)
                if (key.Contains(kv.Key)) return (kv.Value.Uw, kv.Value.Yw, kv.Value.Uu);

            // Unknown alloy: use the stored allowable and derive proportionate ultimates rather
            // than refusing.
            double f = m.SigmaF ?? 125;
            // Falls back to 125 when no allowable is stored. Example: f = 125 gives (270, 125,
            // 212.5).
            return (2.16 * f, f, 1.7 * f);
        }

        private static (double Sigma_u, double Sigma_y) SteelProps(Material m)
        {
            double ReH = m.Reh ?? 235;
            // ISO 12215 Table 28: Reh <= 235, 315, 355 MPa.
            double su = ReH <= 235 ? 400 : ReH <= 315 ? 470 : ReH <= 355 ? 490 : 1.35 * ReH;
            return (su, ReH);
        }

        /// <summary>ISO 12215-5 Table 5 allowable shell bending, sigma_dp.</summary>
        public static double PlateSigmaD(Material m)
        {
            if (Materials.IsSteel(m))
            {
                var s = SteelProps(m);
                // Example with the 235 default: min(0.6·400, 0.9·235) = min(240, 211.5) = 211.5.
                return System.Math.Min(0.6 * s.Sigma_u, 0.9 * s.Sigma_y);
            }
            var a = AluProps(m);
            // Example for 5083: min(0.6·270, 0.9·125) = min(162, 112.5) = 112.5.
            return System.Math.Min(0.6 * a.Uw, 0.9 * a.Yw);
        }

        /// <summary>ISO 12215-5 Table 11 allowable primary-stiffener bending, sigma_ds.</summary>
        public static double StiffSigmaD(Material m)
        {
            if (Materials.IsSteel(m)) return 0.8 * SteelProps(m).Sigma_y;            // ISO Table 28
            return 0.7 * AluProps(m).Yw;                                              // ISO Table 25
        }

        /// <summary>ISO 12215-5 Table 11 allowable stiffener shear, tau_ds.</summary>
        public static double StiffTauD(Material m)
        {
            if (Materials.IsSteel(m)) return 0.45 * SteelProps(m).Sigma_y;           // ISO Table 28
            return 0.4 * AluProps(m).Yw;                                              // ISO Table 25
        }

        /// <summary>
        /// Yield used for unwelded material: Reh for steel; for aluminium the welded yield when
        /// the temper is annealed, otherwise the unwelded tensile.
        /// </summary>
        public static double UnweldedYield(Material m)
        {
            // This uses the same 235 default as SteelProps, so steel figures stay consistent
            // across methods.
            if (Materials.IsSteel(m)) return m.Reh ?? 235;
            // Annealed tempers (H111, O) take the welded yield; the others the unwelded tensile.
            string t = (m.Temper + " " + m.Name).ToUpperInvariant();
            var a = AluProps(m);
            // H111 is detected in either Temper or Name. "O" (and the digit "0") count only as the
            // whole Temper value.
            bool annealed = t.Contains("H111") || (m.Temper ?? "").Trim() == "0"
                            || (m.Temper ?? "").Trim().ToUpperInvariant() == "O";
            return annealed ? a.Yw : a.Uu;
        }

        /// <summary>A human-readable summary of the values used, for the report and the UI.</summary>
        public static string Describe(Material m)
        {
            var ci = CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point a dot whatever the machine locale is.
            string F(double x) => x.ToString("0", ci);
            string F1(double x) => x.ToString("0.0", ci);

            if (Materials.IsSteel(m))
            {
                var s = SteelProps(m);
                return $"steel — σu {F(s.Sigma_u)} / σy {F(s.Sigma_y)} N/mm²  ·  " +
                       $"σd plate {F1(PlateSigmaD(m))}  ·  σd stiff {F1(StiffSigmaD(m))}  ·  " +
                       $"τd {F1(StiffTauD(m))} N/mm²";
            }
            var a = AluProps(m);
            return $"aluminium (welded) — σuw {F(a.Uw)} / σyw {F(a.Yw)} N/mm²  ·  " +
                   $"σd plate {F1(PlateSigmaD(m))}  ·  σd stiff {F1(StiffSigmaD(m))}  ·  " +
                   $"τd {F1(StiffTauD(m))} N/mm²";
        }
    }
}
