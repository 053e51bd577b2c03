/*
 * Sizes hull plating, stiffeners and girders for one vessel and one material. The constructor
 * fixes f1, the steel/aluminium branch and the plate coefficient once, and every later check reads
 * them. Each check builds a set of candidate requirements from separate rule families. Best picks
 * the largest candidate, and the check wraps it in a CheckResult with the clause, allowable
 * stress, pressure and rounded candidate detail. Allowable stresses come from per-location tables
 * or fixed base values, and all of them are scaled by F1, so a higher f1 lowers the required
 * scantlings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Core.Scantlings
{
    /// <summary>
    /// MELVENIX rule-based scantling solver (Pt.3 Ch.3 Sec.6 aluminium, Pt.3 Ch.2 Sec.5-6 steel).
    /// The steel branch differs from the aluminium one in the bending prefactor, the
    /// thickness-minimum denominator, the Sr span, and the stress families.
    /// </summary>
    public class CyroNiaCalculator
    {
        // Young's and shear moduli (N/mm²).
        private const double E_AL = 69000;
        private const double G_AL = 26000;
        private const double E_STEEL = 206000;
        private const double G_STEEL = 80000;

        public readonly Vessel Vessel;
        public readonly Material Alloy;
        /// <summary>
        /// Computed once from the material and multiplied into every allowable stress in this
        /// class. For example, NV-36 steel with Reh 355 gives 1.39, and aluminium 5083-H116 wrought
        /// gives 0.90.
        /// </summary>
        public readonly double F1;
        public readonly bool IsSteel;
        public readonly double E;
        public readonly double G;
        /// <summary>
        /// Default C for plate bending [2.2], and also the prefactor of the slamming thickness
        /// [2.3].
        /// </summary>
        public readonly double PlateCoeff;

        /// <summary>
        /// IsSteel and F1 both decide steel vs aluminium through Materials.IsSteel, so an explicit
        /// MaterialClass settles both the same way.
        /// </summary>
        public CyroNiaCalculator(Vessel vessel, Material alloy)
        {
            Vessel = vessel;
            Alloy = alloy;
            F1 = MelvenixMaterials.F1(alloy);
            IsSteel = Materials.IsSteel(alloy);
            E = IsSteel ? E_STEEL : E_AL;
            G = IsSteel ? G_STEEL : G_AL;
            PlateCoeff = IsSteel ? 15.8 : 22.4;
        }

        public string Label => Materials.Label(Alloy);

        // ------------------------------------------------------------------
        // Allowable stress per location; the steel branch uses its own
        // stress families.
        // ------------------------------------------------------------------

        static readonly Dictionary<string, double> SigmaPlate = new Dictionary<string, double>
        {
            ["bottom_slamming"] = 200, ["bottom_sea"] = 180, ["side"] = 180, ["deck"] = 180,
            ["crossdeck_slamming"] = 200, ["crossdeck_sea"] = 180, ["bulkhead_collision"] = 180,
            ["superstructure_front"] = 160, ["superstructure_side"] = 180,
            ["bulkhead_watertight"] = 220, ["bulkhead_tank"] = 180,
        };
        /// <summary>
        /// Base stiffener stresses in N/mm² before the f1 scaling. Keys must match the location
        /// strings callers pass in exactly.
        /// </summary>
        static readonly Dictionary<string, double> SigmaStiff = new Dictionary<string, double>
        {
            ["bottom_slamming"] = 180, ["bottom_sea"] = 160, ["side"] = 160, ["deck"] = 160,
            ["crossdeck_slamming"] = 180, ["crossdeck_sea"] = 160, ["bulkhead_collision"] = 160,
            ["superstructure_front"] = 140, ["superstructure_side"] = 160,
            ["bulkhead_watertight"] = 200, ["bulkhead_tank"] = 160,
        };
        /// <summary>
        /// Steel families replace the aluminium tables wholesale when IsSteel is set. Bottom and
        /// side plating is lower here, at 120 against 180.
        /// </summary>
        static readonly Dictionary<string, double> SigmaPlateSteel = new Dictionary<string, double>
        {
            ["bottom_slamming"] = 160, ["bottom_sea"] = 120, ["side"] = 120, ["deck"] = 120,
            ["crossdeck_slamming"] = 160, ["crossdeck_sea"] = 160, ["bulkhead_collision"] = 160,
            ["superstructure_front"] = 160, ["superstructure_side"] = 160,
            ["bulkhead_watertight"] = 220, ["bulkhead_tank"] = 160,
        };
        static readonly Dictionary<string, double> SigmaStiffSteel = new Dictionary<string, double>
        {
            ["bottom_slamming"] = 150, ["bottom_sea"] = 160, ["side"] = 160, ["deck"] = 160,
            ["crossdeck_slamming"] = 150, ["crossdeck_sea"] = 160, ["bulkhead_collision"] = 160,
            ["superstructure_front"] = 160, ["superstructure_side"] = 160,
            ["bulkhead_watertight"] = 220, ["bulkhead_tank"] = 160,
        };

        /// <summary>
        /// An unknown location falls back to 160 for steel or 180 for aluminium, times f1. For
        /// example, aluminium 5083-H116 wrought at "side" gives 180·0.90 = 162 N/mm².
        /// </summary>
        private double SigmaPlateFor(string loc)
            => (IsSteel ? SigmaPlateSteel : SigmaPlate).TryGetValue(loc, out double v)
                ? v * F1 : (IsSteel ? 160 : 180) * F1;
        /// <summary>
        /// An unknown location falls back to 160·f1 for both materials.
        /// </summary>
        private double SigmaStiffFor(string loc)
            => (IsSteel ? SigmaStiffSteel : SigmaStiff).TryGetValue(loc, out double v)
                ? v * F1 : 160 * F1;

        // ------------------------------------------------------------------
        // Plate rules
        // ------------------------------------------------------------------

        /// <summary>Spacing ratio reference; steel bulkheads & superstructure → 0.76.</summary>
        private double Sr(string loc = "")
        {
            // For example, with L = 30 steel gives 2·270/1000 = 0.54 and aluminium gives
            // 2·130/1000 = 0.26.
            if (IsSteel)
            {
                // This is a substring test, so any location containing "bulkhead" or
                // "superstructure" uses the fixed 0.76, e.g. "bulkhead_tank" or
                // "superstructure_front".
                if (!string.IsNullOrEmpty(loc) && (loc.Contains("bulkhead") || loc.Contains("superstructure")))
                    return 0.76;
                return 2 * (240 + Vessel.L) / 1000.0;
            }
            return 2 * (100 + Vessel.L) / 1000.0;
        }

        /// <summary>f = σF/240.</summary>
        private double FFactor() => MelvenixMaterials.YieldStress(Alloy) / 240.0;

        /// <summary>[2.1] minimum thickness. Steel: t0+k·L, Al: (t0+k·L)/√f.</summary>
        private double PlateMinThickness(double spacing, double t0, double k, string loc = "")
        {
            double sr = Sr(loc);
            // Clamped to [0.5, 1], so spacings below half of Sr still get at least half the
            // minimum thickness. For example, aluminium with L = 30 and spacing 0.2 gives 0.2/0.26
            // ≈ 0.77.
            double spacing_factor = Math.Max(0.5, Math.Min(1.0, spacing / sr));
            if (IsSteel) return (t0 + k * Vessel.L) * spacing_factor;
            // f = σF/240, so 5083-H116 with σF 215 gives f ≈ 0.896 and √f ≈ 0.946. Dividing by it
            // raises the aluminium minimum by about 5.7%.
            return (t0 + k * Vessel.L) / Math.Sqrt(FFactor()) * spacing_factor;
        }

        /// <summary>[2.2] plate bending (lateral pressure); C defaults to 15.8 steel / 22.4 aluminium.</summary>
        private double PlateBending(double spacing, double p, double sigma, double? C = null)
            => (C ?? PlateCoeff) * spacing * Math.Sqrt(p) / Math.Sqrt(sigma);

        /// <summary>[2.3] slamming plate min thickness, aspect-ratio factor c and curvature factor c_c.</summary>
        private double PlateSlamming(double spacing, double span, double pSl, double rCurv = 0.0)
        {
            // A zero or negative span falls back to the spacing, giving aspect 1.
            double s = span > 0 ? span : spacing;
            double aspect = s > 0 ? spacing / s : 1.0;
            // Aspect 1 gives 0.85² = 0.7225, just above the 0.72 floor. Aspect 0.5 gives 0.975² ≈
            // 0.951.
            double c = Math.Pow(1.1 - 0.25 * aspect, 2);
            c = Math.Max(0.72, Math.Min(1.0, c));
            // Curvature reduces thickness only when a positive radius is given. A radius of 0
            // means flat plating.
            double rel = rCurv > 0 ? 1 - 0.5 * (spacing / rCurv) : 1.0;
            // Slamming uses a fixed 160 (steel) or 200 (aluminium) base, not the per-location
            // table.
            double sigma = (IsSteel ? 160.0 : 200.0) * F1;
            return PlateCoeff * c * rel * spacing * Math.Sqrt(pSl) / Math.Sqrt(sigma);
        }

        /// <summary>Plate check — the largest required thickness over all applicable
        /// load families governs.</summary>
        public CheckResult CheckPlate(string name, double spacing, double span, double p,
            string location, double t0, double k, double? actualT = null,
            double? pSlam = null, double rCurv = 0.0, double? C = null)
        {
            // This flag only picks which pressure is reported. The candidates below are decided by
            // pSlam alone.
            bool isSlamming = location.Contains("slamming");
            double sigma = SigmaPlateFor(location);

            var cands = new Dictionary<string, double>
            {
                ["min_thickness [2.1]"] = PlateMinThickness(spacing, t0, k, location),
                ["bending [2.2]"] = PlateBending(spacing, p, sigma, C),
            };
            // The slamming family competes only when a positive slamming pressure is supplied.
            if (pSlam.HasValue && pSlam.Value > 0)
                cands["slamming [2.3]"] = PlateSlamming(spacing, span, pSlam.Value, rCurv);

            string clause = IsSteel ? "Ch.2 Sec.5" : "Ch.3 Sec.6";
            var best = Best(cands);
            // Required keeps the full-precision winner, while Detail holds every candidate rounded
            // to 2 decimals.
            return new CheckResult
            {
                Name = name,
                Quantity = "thickness",
                Unit = "mm",
                Required = best.Value,
                Actual = actualT,
                Clause = clause + " " + best.Key,
                AllowableStress = sigma,
                Pressure = isSlamming ? pSlam : p,
                Detail = cands.ToDictionary(kv => kv.Key, kv => (object)Math.Round(kv.Value, 2)),
                Formula = "t = C·s·√(p)/√(σ) / min-thickness / slamming (governing)",
                Expr = string.Format("t = {0:0.00} mm  ({1})", best.Value, best.Key),
            };
        }

        // ------------------------------------------------------------------
        // Stiffener / girder rules
        // ------------------------------------------------------------------

        private double StiffenerZ(double spacing, double span, double p, double sigma, double m)
            => m * spacing * span * span * p / sigma;

        /// <summary>
        /// For example, spacing 0.2, span 1.0, pSl 100 and f1 0.9 give 6.7·0.8·0.2·100/81 ≈ 1.32
        /// cm².
        /// </summary>
        private double StiffenerShearArea(double spacing, double span, double pSl)
        {
            // As = 6.7·(l−s)·s·p_sl/τ_sl with τ_sl = 90·f1.
            return 6.7 * (span - spacing) * spacing * pSl / (90.0 * F1);
        }

        /// <summary>Stiffener section modulus — Eq.4 permissible bending + Eq.6 slamming, the
        /// greater governs. Aluminium under slamming additionally checks shear area.</summary>
        public List<CheckResult> CheckStiffener(string name, double spacing, double span, double p,
            string location, double m = 85.0, double? actualZ = null,
            double? pSlam = null, double mSlam = 85.0)
        {
            var results = new List<CheckResult>();
            string clause = IsSteel ? "Ch.2 Sec.5" : "Ch.3 Sec.6";
            // The slamming stress is fixed per material and ignores location. The reported
            // AllowableStress is the bending sigma below, even when slamming governs.
            double sigmaSlam = (IsSteel ? 150.0 : 180.0) * F1;
            double sigma = SigmaStiffFor(location);

            // For example, m 85, s 0.5, l 2, p 50 and σ 162 give 85·0.5·4·50/162 ≈ 52.5 cm³.
            var cands = new Dictionary<string, double>
            {
                ["bending [3.1] eq.4"] = StiffenerZ(spacing, span, p, sigma, m),
            };
            // Slamming uses its own m (mSlam) alongside the higher slamming pressure.
            if (pSlam.HasValue && pSlam.Value > 0)
                cands["slamming [3.2] eq.6"] = StiffenerZ(spacing, span, pSlam.Value, sigmaSlam, mSlam);

            var best = Best(cands);
            results.Add(new CheckResult
            {
                Name = name + " (Z)",
                Quantity = "section_modulus",
                Unit = "cm3",
                Required = best.Value,
                Actual = actualZ,
                Clause = clause + " " + best.Key,
                AllowableStress = sigma,
                Pressure = p,
                Detail = cands.ToDictionary(kv => kv.Key, kv => (object)Math.Round(kv.Value, 2)),
                Formula = "Z = m·s·l²·p/σ",
                Expr = string.Format("Z = {0:0.0} cm3  ({1})", best.Value, best.Key),
            });

            // The shear-area result is added only for aluminium with positive slamming pressure.
            // It carries no Actual value, so callers get only the requirement.
            if (pSlam.HasValue && pSlam.Value > 0 && !IsSteel)
            {
                double shear = StiffenerShearArea(spacing, span, pSlam.Value);
                results.Add(new CheckResult
                {
                    Name = name + " (shear area)",
                    Quantity = "web_area",
                    Unit = "cm2",
                    Required = shear,
                    Clause = clause + " [3.2] eq.7",
                    AllowableStress = 90.0 * F1,
                    Formula = "As = 6.7·(l−s)·s·p_sl/τ_sl  [τ_sl=90·f1]",
                    Expr = string.Format("As = {0:0.00} cm2", shear),
                });
            }
            return results;
        }

        // ------------------------------------------------------------------
        // Girder rules
        // ------------------------------------------------------------------

        private double GirderZ(double S, double b, double p, double m = 85.0)
            => m * S * S * b * p / (160.0 * F1);
        /// <summary>
        /// The a·r term is subtracted from the shear demand ks·S·b·p before dividing by τ = 90·f1.
        /// </summary>
        private double GirderWebArea(double S, double b, double p, double ks,
                                     double a, double r)
            => 10.0 * (ks * S * b * p - a * r) / (90.0 * F1);

        /// <summary>Girder scantling — permissible bending stress + minimum web area.
        /// When `n` > 0 the opening `a` is capped at (n+1)/4.</summary>
        public List<CheckResult> CheckGirder(string name, double S, double b, double p,
            double m = 85.0, double ks = 0.5, double? actualZ = null,
            double? actualWebCm2 = null, double a = 0.0, double r = 0.0, double n = 0.0)
        {
            // Both materials use a fixed 160·f1 here, whatever the location.
            double sigmaY = 160.0 * F1;
            double zReq = GirderZ(S, b, p, m);

            // For example, n = 3 caps a at 1.0, so a = 1.5 enters the web area as 1.0. With n ≤ 0,
            // a is used unchanged.
            double? limit = n > 0 ? (double?)((n + 1) / 4.0) : null;
            double aEff = limit.HasValue ? Math.Min(a, limit.Value) : a;
            double awReq = GirderWebArea(S, b, p, ks, aEff, r);

            string clauseZ = IsSteel ? "Ch.2 Sec.6 [2.2.1]" : "Ch.3 Sec.7 [2.4.1]";
            string clauseW = IsSteel ? "Ch.2 Sec.6 [2.2.2]" : "Ch.3 Sec.7 [2.4.2]";

            var results = new List<CheckResult>();
            results.Add(new CheckResult
            {
                Name = name + " (Z)",
                Quantity = "section_modulus",
                Unit = "cm3",
                Required = zReq,
                Actual = actualZ,
                Clause = clauseZ,
                AllowableStress = sigmaY,
                Pressure = p,
                Formula = "Z = m·S²·b·p/σ [σ=160·f1]",
                Expr = string.Format("Z = {0:0.0} cm3", zReq),
            });
            // The web area is floored at zero when a·r exceeds ks·S·b·p, and the Expr shows the
            // same floored value.
            results.Add(new CheckResult
            {
                Name = name + " (web area)",
                Quantity = "web_area",
                Unit = "cm2",
                Required = Math.Max(awReq, 0.0),
                Actual = actualWebCm2,
                Clause = clauseW,
                AllowableStress = 90.0 * F1,
                Pressure = p,
                Formula = "Aw = 10·(ks·S·b·p − a·r)/τ [τ=90·f1]",
                Expr = string.Format("Aw = {0:0.00} cm2", Math.Max(awReq, 0.0)),
            });
            return results;
        }

        // ------------------------------------------------------------------
        // helper: governing (largest) candidate
        // ------------------------------------------------------------------

        private static KeyValuePair<string, double> Best(Dictionary<string, double> cands)
        {
            // With an empty dictionary the default pair is returned (null key, 0).
            KeyValuePair<string, double> best = default;
            bool first = true;
            foreach (var kv in cands)
            {
                // The first flag makes the first entry win even if its value is negative. On ties,
                // the entry met first in enumeration is kept.
                if (first || kv.Value > best.Value) { best = kv; first = false; }
            }
            return best;
        }
    }
}
