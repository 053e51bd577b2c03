/*
 * Computes design loads for a vessel from a Project: centre-of-gravity vertical acceleration,
 * slamming, sea, tank and deck pressures. MelvenixFigures holds stateless piecewise-linear factor
 * curves over x/L, and each one accepts an optional override that bypasses the curve.
 * MelvenixLoadCalculator takes the Project and its Vessel at construction. It derives the
 * governing acceleration once from the operational profile, caches it, and feeds it into bottom
 * and crossdeck slamming and into tank and deck loads through AvAt. The sea-pressure methods build
 * on WaveCoefficient instead, and raise their results to a table minimum keyed by location and
 * service restriction.
 */
using System; // Math
using System.Collections.Generic; // List, Dictionary
using System.Linq; // Select
using EvvoVo.Core.Domain; // Project, Vessel

namespace EvvoVo.Core.Loads
{
    public static class MelvenixFigures
    {
        /// <summary>
        /// Straight line through (x0,y0) and (x1,y1). It is not clamped, so an x outside the
        /// interval extrapolates. A zero-width interval returns y0 rather than dividing by zero.
        /// </summary>
        private static double Lerp(double x, double x0, double y0, double x1, double y1)
        {
            if (x1 == x0) return y0;
            return y0 + (y1 - y0) * (x - x0) / (x1 - x0);
        }
        private static double Clamp01(double x) { return Math.Max(0.0, Math.Min(1.0, x)); }

        /// <summary>Figure 3 — Kv: 1 up to 0.5 L, rising linearly to 2.0 at bow.</summary>
        public static double Kv(double xL, double? over = null)
        {
            if (over.HasValue) return over.Value;
            // Positions past either end take the end value. For example, xL = 0.75 gives
            // Lerp(0.75, 0.5, 1, 1, 2) = 1.5, while xL = 1.3 is clamped and gives 2.0.
            xL = Clamp01(xL);
            return xL <= 0.5 ? 1.0 : Lerp(xL, 0.5, 1.0, 1.0, 2.0);
        }

        /// <summary>Figure 4 — Kl: 1 from midship forward, decreasing linearly to 0.5 at aft end.</summary>
        public static double Kl(double xL, double? over = null)
        {
            if (over.HasValue) return over.Value;
            xL = Clamp01(xL);
            // The aft half ramps from 0.5 at xL = 0 up to 1 at midship, so xL = 0.25 gives 0.75.
            return xL >= 0.5 ? 1.0 : Lerp(xL, 0.0, 0.5, 0.5, 1.0);
        }

        /// <summary>Figure 5 — Ks: 7.5 for x/L <= 0.5, linear to 5/cb at 1.0.</summary>
        public static double Ks(double xL, double cb, double? over = null)
        {
            if (over.HasValue) return over.Value;
            xL = Clamp01(xL);
            // A non-positive cb falls back to 7.5, which makes the curve flat. With cb = 0.5 the
            // end value is 10, so xL = 0.75 gives 8.75.
            double end = cb > 0 ? 5.0 / cb : 7.5;
            return xL <= 0.5 ? 7.5 : Lerp(xL, 0.5, 7.5, 1.0, end);
        }

        /// <summary>Table 3 — Kt: hull-type factor up to 0.5 L, rising linearly to 1.5 times that at the forward end.</summary>
        public static double Kt(string hullType, double xL = 0.5, double? over = null)
        {
            if (over.HasValue) return over.Value;
            // The match is case-sensitive, and unlisted hull types, monohull included, use 1.0.
            // For ses at xL = 1.0 the result is 0.75 × 1.5 = 1.125.
            double at05 = hullType switch
            { "swath" => 1.5, "catamaran" => 1.0, "twin_hull" => 1.0, "wave_piercer" => 1.0,
              "ses" => 0.75, "acv" => 0.75, "foil_assisted" => 0.5, _ => 1.0 };
            xL = Clamp01(xL);
            return xL <= 0.5 ? at05 : Lerp(xL, 0.5, at05, 1.0, at05 * 1.5);
        }

        /// <summary>Table 3 — Kw: 1 for x/L <= 0.5, increasing to 1.25 at forward end.</summary>
        public static double Kw(double xL, double? over = null)
        {
            if (over.HasValue) return over.Value;
            return xL <= 0.5 ? 1.0 : Lerp(xL, 0.5, 1.0, 1.0, 1.25);
        }

        /// <summary>Table 3 — Kc: 0.5 for SWATH, otherwise 0.3.</summary>
        public static double Kc(string hullType, double? over = null) => over ?? (hullType == "swath" ? 0.5 : 0.3);

        /// <summary>MELVENIX Pt.3 Ch.3 Sec.4 Table 2: Mmin(x/L) = 20 at aft end, 40 kN·m midship and forward.</summary>
        public static double MinCrossdeckSlam(double xL, double? over = null)
        {
            if (over.HasValue) return over.Value;
            xL = Clamp01(xL);
            // The aft half ramps from 20 to 40, so xL = 0.25 gives 30.
            return xL >= 0.5 ? 40.0 : Lerp(xL, 0.0, 20.0, 0.5, 40.0);
        }
    }

    /// <summary>
    /// Holds one Project and caches its vertical acceleration, so one instance serves every load
    /// check for a single project state.
    /// </summary>
    public class MelvenixLoadCalculator
    {
        // ---------- MELVENIX Table tables (dictionaries, case-sensitive strings) ----------
        // Table 2: Factor for operational restriction
        private static readonly Dictionary<string, double> Fr = new Dictionary<string, double>
        {
            ["R0"] = 1.0, ["R1"] = 0.9, ["R2"] = 0.8, ["R3"] = 0.7,
            ["R4"] = 0.6, ["R5"] = 0.5, ["R6"] = 0.4
        };

        // Table 2: CRW roll-motion ratio
        private static readonly Dictionary<string, double> Crw = new Dictionary<string, double>
        {
            ["R0"] = 1.0, ["R1"] = 0.9, ["R2"] = 0.75, ["R3"] = 0.66,
            ["R4"] = 0.6, ["R5"] = 0.6, ["R6"] = 0.6
        };

        // Table 3: kh factor
        private static readonly Dictionary<string, double> KhTable = new Dictionary<string, double>
        {
            ["monohull"] = 1.0, ["twin_hull"] = 1.0, ["catamaran"] = 1.0, ["wave_piercer"] = 0.9,
            ["ses"] = 0.8, ["acv"] = 0.8, ["foil_assisted"] = 0.7, ["swath"] = 0.7
        };

        // Table 7-10: load intensity multipliers α
        private static readonly Dictionary<string, double> LoadIntensityTable = new Dictionary<string, double>
        {
            ["bottom"] = 1.0, ["transom"] = 1.0, ["side"] = 1.0, ["superstructure_side"] = 1.0,
            ["weather_deck"] = 1.0, ["weather_deck_high"] = 0.8, ["deckhouse_side"] = 0.8,
            ["front_bulkhead_1st"] = 2.0, ["front_bulkhead_other"] = 0.8, ["end_bulkhead"] = 0.8,
            ["deck"] = 1.0
        };

        // Table 4: Characteristic sea pressures p0 [kN/m²] — (ordinary, R1-R3, R4-R6)
        private static readonly Dictionary<string, (double R0, double R1_R3, double R4_R6)> MinSeaTable =
            new Dictionary<string, (double R0, double R1_R3, double R4_R6)>
        {
            // These values are floors for SeaPressure and SeaPressureSubmerged, and MinSea picks
            // the column. Locations that are not keys here, such as both front bulkhead kinds, get
            // a floor of 0.
            ["bottom"] = (6.5, 5.0, 3.0), ["side"] = (6.5, 5.0, 3.0), ["transom"] = (6.5, 5.0, 3.0),
            ["superstructure_side"] = (6.5, 5.0, 3.0), ["weather_deck"] = (5.0, 4.0, 3.0),
            ["deck"] = (5.0, 4.0, 3.0), ["weather_deck_high"] = (3.0, 3.0, 3.0),
            ["deckhouse_side"] = (5.0, 4.0, 3.0), ["end_bulkhead"] = (5.0, 4.0, 3.0)
        };

        public readonly Project Project;
        public readonly Vessel Vessel;

        public MelvenixLoadCalculator(Project project)
        {
            Project = project;
            Vessel = project.Vessel;
        }

        public const double G0 = 9.81;

        /// <summary>
        /// Service codes that are not table keys behave like R0, with factor 1.0.
        /// </summary>
        private double ServiceFr => Fr.TryGetValue(Project.Service, out double v) ? v : 1.0;
        private double ServiceCrw => Crw.TryGetValue(Project.Service, out double v) ? v : 1.0;

        private double AcgFloorG
        {
            // R5 and R6 lower the acceleration floor in VerticalAcceleration to 0.5 g; every other
            // code uses 1 g.
            get { return Project.Service == "R5" || Project.Service == "R6" ? 0.5 : 1.0; }
        }

        private double CHslc => Project.ShipType == "patrol" ? 0.36 : 0.24;

        private double Kh => KhTable.TryGetValue(Vessel.HullType, out double v) ? v : 1.0;

        public double WaveCoefficient()
        {
            double L = Vessel.L;
            double fr = ServiceFr;
            // The coefficient is linear in L up to 100 and 6 + 0.02L above, both scaled by the
            // service factor. The branches meet at 8 for L = 100. For example, L = 50 under R2
            // gives 0.08 × 50 × 0.8 = 3.2.
            return L <= 100 ? 0.08 * L * fr : (6.0 + 0.02 * L) * fr;
        }

        /// <summary>
        /// Wave height used when the profile is empty. Non-patrol ships get 0.25. Patrol ships get
        /// 0.5 below L = 20 and 1.5 above 30, linear in between, so L = 25 gives 1.0.
        /// </summary>
        private double MinHs()
        {
            double L = Vessel.L;
            if (Project.ShipType != "patrol") return 0.25;
            if (L < 20) return 0.5;
            if (L > 30) return 1.5;
            return 0.5 + 1.0 * (L - 20.0) / 10.0;
        }

        private List<(double, double)> EffectiveProfile()
        {
            // A non-empty profile is used as given; otherwise only the single point (VMaxKn,
            // MinHs()) is evaluated.
            if (Project.OperationalProfile.Count > 0)
                return Project.OperationalProfile.Select(p => (p.SpeedKn, p.HsM)).ToList();
            return new List<(double, double)> { (Vessel.VMaxKn, MinHs()) };
        }

        /// <summary>
        /// Acceleration at the centre of gravity for one speed and wave height, using three regimes
        /// selected by Vi/√L. Below 3 it uses a wave-height formula; below 10.86 a formula with Kh,
        /// BWL2, deadrise and displacement; above that a logarithmic form. Deadrise is clamped to
        /// 10–30 degrees first. Example: L = 25 and Vi = 10 give a ratio of 2, so Hsi = 1 yields 6
        /// × 0.04 × 1.55 × 9.81 ≈ 3.65.
        /// </summary>
        private double Acgi(double Vi, double Hsi)
        {
            var v = Vessel;
            double L = v.L;
            double beta = Math.Max(10.0, Math.Min(30.0, v.DeadriseCgDeg));
            double froude = L > 0 ? Vi / Math.Sqrt(L) : 0.0;
            if (froude < 3.0)
                return 6.0 * (Hsi / L) * (0.85 + 0.35 * froude) * G0;
            if (froude < 10.86)
                return (Kh * G0 / 1650.0) * (Hsi / v.BWL2 + 0.084) * (50 - beta) * froude * froude *
                       (L * v.BWL2 * v.BWL2 / v.DisplacementT);
            double betaK = Math.Max(0.5, 1.5 - 0.046 * froude);
            double term = 0.5144 * Vi / Math.Sqrt(G0 * Math.Pow(v.DisplacementT, 0.333));
            double betaD = Math.Pow(L / Math.Pow(v.DisplacementT, 1.0 / 3.0), 0.35);
            return 82.2078 * betaK / betaD * (Hsi / v.BWL2 + 0.084) * (50 - beta) * Math.Log(term) * Vi *
                   Math.Sqrt(L * v.BWL2 * v.BWL2 / (1000.0 * v.DisplacementT));
        }

        /// <summary>
        /// Filled by the first VerticalAcceleration call and never reset, so later changes to
        /// Project or Vessel are not seen by this instance.
        /// </summary>
        private MelvenixAcceleration? _acc;

        public MelvenixAcceleration VerticalAcceleration()
        {
            if (_acc.HasValue) return _acc.Value;
            var v = Vessel;
            var notes = new List<string>();

            // Governing acceleration from the operational profile.
            double acgGov = 0.0;
            double govSpeed = v.VMaxKn;
            double govHs = 0.0;
            // Keeps the largest capped value. Because the test is >=, a later entry wins ties, so
            // when every value is 0 the last profile point is reported as governing.
            foreach (var (Vi, Hsi) in EffectiveProfile())
            {
                double a = Math.Min(Acgi(Vi, Hsi), 58.86); // cap at 6 g
                if (a >= acgGov)
                {
                    acgGov = a;
                    govSpeed = Vi;
                    govHs = Hsi;
                }
            }
            double ratio = v.SpeedLengthRatio;
            double acgMin = CHslc * ServiceCrw * ratio * G0;
            double acgFloor = AcgFloorG * G0;
            // Takes the largest of the profile value, acgMin and the floor, then caps it at 6 g.
            // With CHslc 0.24, R0 and ratio 2, acgMin = 0.24 × 1 × 2 × 9.81 ≈ 4.71.
            double acg = Math.Min(Math.Max(Math.Max(acgGov, acgMin), acgFloor), 58.86);
            // Keeps the rule value from before any designer override, so both values can be
            // reported.
            double acgRule = acg;
            if (Project.UseDesignerAcg && Project.DesignAcgG > 0)
            {
                acg = Project.DesignAcgG * G0;
                notes.Add($"Using designer aCG = {Project.DesignAcgG:0.000} g (overrides rule value).");
            }
            // This note is added whenever the profile value is below acgMin, even when the floor
            // is what finally governs.
            if (acgGov < acgMin) notes.Add("Governed by minimum formula a_cg = cHSLC·CRW·(V/√L)·g0.");
            _acc = new MelvenixAcceleration { Acg = acg, AcgG = acg / G0, AcgRule = acgRule, GovSpeedKn = govSpeed, GovHsM = govHs, Notes = notes };
            return _acc.Value;
        }

        /// <summary>
        /// Used by BottomSlamming, CrossdeckSlamming and AvAt; the first call triggers the cached
        /// computation.
        /// </summary>
        public double Acg() => VerticalAcceleration().Acg;

        /// <summary>Vertical acceleration actually used at x/L (Eq. 3.2.1-1: a_v = K_v(x/L)·a_cg).</summary>
        public double AvAt(double xL, double? kvOver = null) => MelvenixFigures.Kv(xL, kvOver) * Acg();

        // ---------- slamming variables ----------
        private double ARef() => 0.7 * (Vessel.DisplacementT / Vessel.T);

        /// <summary>
        /// Plate area is capped at 2.5·s², while other kinds are raised to at least l², and both
        /// then get two lower bounds. Example with s = 0.5 and l = 2: a plate goes from 1.0 to
        /// 0.625, other kinds go from 1.0 to 4.0. After that come the bounds L·BWL/1000 and
        /// 0.002·DisplacementT/T.
        /// </summary>
        private double DesignLoadArea(double spacing, double span, string kind)
        {
            var v = Vessel;
            // plate: s·l limited to 2.5·s²; stiffener/girder: at least l².
            double A = spacing * span;
            if (kind == "plate")
                A = Math.Min(A, 2.5 * spacing * spacing);
            else
                A = Math.Max(A, span * span);
            A = Math.Max(A, v.L * v.BWL / 1000.0);
            A = Math.Max(A, 0.002 * (v.DisplacementT / v.T));
            return A;
        }

        /// <summary>
        /// Bottom slamming: p = a_cg·Δ/(0.14·Aref) · Ka · Kl · (50-βX)/(50-β),  Ka = 0.445 - 0.35·(u^0.75-1.7)/(u^0.75+1.7).
        /// </summary>
        public double BottomSlamming(double xL, double spacing, double span, string kind, double? betaXDeg = null, double? klOver = null)
        {
            var v = Vessel;
            if (v.HullType == "swath") return 0.0; // no separate bottom slamming advice
            // Below a speed-length ratio of 3 no bottom slamming is produced.
            if (v.SpeedLengthRatio < 3.0) return 0.0;

            double Aref = ARef();
            double A = DesignLoadArea(spacing, span, kind);
            double af = 100.0 * (v.NHulls * A) / Aref; // bottom-panel area parameter, %
            double afPow = Math.Pow(af, 0.75);
            // Ka falls from about 0.795 for tiny areas toward 0.095 for large ones. For af = 100,
            // af^0.75 ≈ 31.62, so Ka ≈ 0.445 − 0.35 × 0.898 ≈ 0.131.
            double KaVal = 0.445 - 0.35 * ((afPow - 1.7) / (afPow + 1.7));

            double Kl = MelvenixFigures.Kl(xL, klOver);
            double beta = Math.Max(10.0, Math.Min(30.0, v.DeadriseCgDeg));
            // The local deadrise is clamped to 10–30 and never taken below the CG deadrise, so adj
            // stays in (0, 1].
            double bx = betaXDeg.HasValue ? Math.Max(beta, Math.Max(10.0, Math.Min(30.0, betaXDeg.Value))) : beta;
            double adj = (50.0 - bx) / (50.0 - beta);

            return Acg() * v.DisplacementT / (0.14 * Aref) * KaVal * Kl * adj;
        }

        /// <summary>Pitching slamming: p = (21/tan(βX)) · Ka · c0 · (1-20T/L) · (0.3/A)^0.3.</summary>
        public double PitchingSlamming(double xL, double spacing, double span, string kind, double? betaXDeg = null, double? tFp = null)
        {
            var v = Vessel;
            double vl = Math.Min(v.SpeedLengthRatio, 3.0);
            double xlim = (0.1 + 0.15 * vl) * v.L;
            // Only panels within xlim of the forward end receive a pressure. With the ratio capped
            // at 3, xlim = 0.55·L, so any xL below 0.45 returns 0.
            if ((1.0 - xL) * v.L > xlim) return 0.0;
            double T = tFp ?? v.T;
            double A = DesignLoadArea(spacing, span, kind);
            A = Math.Max(A, 0.002 * (v.DisplacementT / v.T));
            double KaPs = 1.0;
            double Kl = 1.0;
            if (kind != "plate")
            {
                // Non-plate members get a span-based reduction clamped to 0.35–1. For example,
                // span/L = 0.02 gives 1.1 − 0.4 = 0.7.
                KaPs = Math.Max(0.35, Math.Min(1.0, 1.1 - 20.0 * (span / v.L)));
            }
            double beta = Math.Max(10.0, Math.Min(30.0, v.DeadriseCgDeg));
            double bx = betaXDeg.HasValue ? Math.Max(10.0, Math.Min(30.0, betaXDeg.Value)) : beta;
            double beta_rad = Math.Max(bx, 1.0) * Math.PI / 180.0;
            double basic = (21.0 / Math.Tan(beta_rad)) * KaPs * Kl * WaveCoefficient();
            double factor = 1.0 - 20.0 * T / v.L;
            double size = Math.Pow(0.3 / A, 0.3);
            // Negative results, such as when 20·T exceeds L, are clipped to zero.
            return Math.Max(basic * factor * size, 0.0);
        }

        /// <summary>Bow impact: p = 0.7·L·(250L-L²)/15000 · (1-0.5·h0/c0) / A^0.3 · ε².</summary>
        public double BowImpact(double xL, double spacing, double span, double h0, double flareAlphaDeg, double waterlineGammaDeg, string kind)
        {
            // Combines a length term f1, a height reduction f2 that reaches zero when h0 = 2·c0,
            // and a shape factor eps built from flare angle, waterline angle and position. Eps
            // grows with X/L beyond 0.4 and is squared, so forward panels dominate. CB is floored
            // at 1e-6 before dividing.
            var v = Vessel;
            double L = v.L;
            double c0 = WaveCoefficient();
            double vl = Math.Min(v.SpeedLengthRatio, 3.0);
            double A = DesignLoadArea(spacing, span, kind);
            double f1 = (250.0 * L - L * L) / 15000.0;
            double f2 = 1.0 - 0.5 * h0 / c0;
            double vlc = Math.Min(0.2, Math.Sqrt(L) / 50.0);
            double f3 = 3.0 * (c0 / L) + vlc * vl;
            double alpha = flareAlphaDeg * Math.PI / 180.0;
            double gamma = waterlineGammaDeg * Math.PI / 180.0;
            double X = xL * L;
            double pi2 = Math.PI / 2.0;
            double eps = 0.6 + 0.4 * vl * Math.Sin(gamma) * Math.Cos(pi2 - alpha) +
                         2.1 * f3 / Math.Max(v.CB, 1e-6) * Math.Sin(pi2 - alpha) * (X / L - 0.4) * Math.Sqrt(0.4 * vl + 0.6);
            return 0.7 * L * f1 * f2 / Math.Pow(A, 0.3) * (eps * eps);
        }

        /// <summary>Table 3 crossdeck slam Eq.: pcWD = 2.6·Kt·(Δ/F)^0.3·acg·(1-hc/H) ≥ Mmin.</summary>
        public double CrossdeckSlamming(double xL, double spacing, double span, double hc, string kind)
        {
            var v = Vessel;
            double A = DesignLoadArea(spacing, span, kind);
            double Kt = MelvenixFigures.Kt(v.HullType, xL);
            double Kw = MelvenixFigures.Kw(xL);
            double Kc = MelvenixFigures.Kc(v.HullType);
            // H is floored at 1e-6 so the division below never hits zero. Once hc reaches H, the
            // formula turns non-positive and the Mmin floor governs.
            double H = Math.Max(0.22 * v.L * Kw * (Kc - 0.0008 * v.L), 1e-6);
            double winged = 2.6 * Kt * Math.Pow(v.DisplacementT / A, 0.3) * Acg() * (1.0 - hc / H);
            double floor = MelvenixFigures.MinCrossdeckSlam(xL);
            return Math.Max(Math.Max(winged, 0.0), floor);
        }

        /// <summary>MELVENIX Eq. (8.8a)/(8.8b)/(8.8c): sea pressure characteristic value at distance h0.</summary>
        /// <param name="location">bottom / side / weather_deck / weather_deck_high / deckhouse_side / front_bulkhead_1st / front_bulkhead_other / end_bulkhead / deck / ...</param>
        public double SeaPressure(double xL, double h0, string location = "bottom", double? aOver = null)
        {
            var v = Vessel;
            double cBS = WaveCoefficient();
            double Ks = MelvenixFigures.Ks(xL, v.CB);
            double aDefault = LoadIntensity(location);
            double a = aOver ?? aDefault;
            // At or below zero height the full a·Ks·cBS applies. Above it the pressure drops by
            // 0.67·a·Ks per unit of h0, is clipped at 0, and is then raised to the MinSea floor.
            // Example with a = 1, Ks = 7.5, cBS = 3.2 and h0 = 1: 7.5 × 2.53 ≈ 18.98.
            double raw = h0 <= 0.0 ? (a * (Ks * cBS)) : (a * Ks * (cBS - 0.67 * h0));
            return Math.Max(Math.Max(raw, 0.0), MinSea(location, Project.Service));
        }

        public double SeaPressureSubmerged(double xL, double depth, string location = "bottom", double? aOver = null)
        {
            var v = Vessel;
            double cBS = WaveCoefficient();
            double ks = MelvenixFigures.Ks(xL, v.CB);
            double a = aOver ?? LoadIntensity(location);
            // The pressure grows by 10·a per unit depth, plus the Ks term reduced in proportion to
            // depth/T. Only the MinSea floor bounds it from below.
            double raw = a * (10.0 * depth + (ks - 1.5 * (depth / v.T)) * cBS);
            return Math.Max(raw, MinSea(location, Project.Service));
        }

        public double TankPressure(double hs, double hp, double xL = 0.5, double rho = 1.025, double? kvOver = null)
        {
            double avLocal = AvAt(xL, kvOver);
            double L = Vessel.L;
            double ps = rho * (G0 + 0.5 * avLocal) * hs;
            double pp = 0.67 * rho * G0 * hp;
            // The minimum switches formula at L = 50, and both branches give ρ·g·hs + 10 there.
            double minWT = L <= 50 ? rho * G0 * hs + 10.0 : rho * G0 * hs + 0.3 * L - 5.0;
            // The largest of the acceleration-increased head, the reduced head from hp and the
            // minimum governs.
            return Math.Max(Math.Max(ps, pp), minWT);
        }

        public double WatertightBulkheadPressure(double hb) => 10.0 * hb;

        public double DeckLoad(double rhoH, double xL = 0.5, double? kvOver = null) => rhoH * (G0 + 0.5 * AvAt(xL, kvOver));

        // ---------- MELVENIX Table data lookups ----------
        private static double LoadIntensity(string loc)
        {
            return LoadIntensityTable.TryGetValue(loc, out double v) ? v : 1.0;
        }

        private static double MinSea(string location, string restriction)
        {
            // Locations that are not table keys have no floor and get 0.
            if (!MinSeaTable.TryGetValue(location, out var d)) return 0.0;
            // R0, null or empty map to the first column and R1–R3 to the second. Any other code,
            // unknown strings included, maps to the R4–R6 column.
            int colIndex = (restriction == "R0" || string.IsNullOrEmpty(restriction)) ? 0 :
                           ((restriction == "R1" || restriction == "R2" || restriction == "R3") ? 1 : 2);
            return colIndex switch { 0 => d.R0, 1 => d.R1_R3, _ => d.R4_R6 };
        }
    }
}
