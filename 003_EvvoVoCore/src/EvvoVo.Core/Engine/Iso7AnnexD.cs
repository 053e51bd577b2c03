using System;
using System.Collections.Generic;
using System.Globalization;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// ISO 12215-7 Annex D — Angle of twist of the cross structure between hulls /
    /// floats of multihulls, and the beam loading it produces.
    ///
    ///   1. GLC 1 is a REPORTED LOAD (Table 11 footnote e — "for information only,
    ///      the relevant checking criterion is in clause D.3.6"). It is an input to
    ///      the beam strength assessment, not something this craft is checked
    ///      against.
    ///
    ///   2. Clause D.3.6 — the angle of twist and the beam moments derived from it.
    ///      That is what this file computes.
    ///
    /// A trimaran is not assessed: D.3.6 states the method is not suitable for
    /// investigating trimaran cross-beams, so θ is not computed for one.
    ///
    /// Two crossbeams — D.3.3's shortcut F = M_T/L_BB is NOT used; the full D.3.6
    /// method runs for every beam count. See spec_iso7_annexD.md §4.
    /// </summary>
    public static class Iso7AnnexD
    {
        /// <summary>
        /// This label is not read anywhere in this class.
        /// </summary>
        const string P7D = "EN ISO 12215-7:2020 Annex D";

        /// <summary>
        /// Invariant culture keeps "." as the decimal mark in report text on any machine. At most
        /// three decimals, so 2.12749 prints as "2.127".
        /// </summary>
        static string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>D.3.6 operands for one crossbeam. Moments in kN·m, forces in kN.</summary>
        public sealed class BeamTwist
        {
            public string Name = "";
            public int Index;          // position in the project's Crossbeams list
            public double XStar;       // x*_i  (m), free datum
            public double X;           // x_i = x*_i − x*_CT  (m)
            public double EiHoriz;     // E_i·I_iHORIZ
            public double Gj;          // G·J  (0 when not available)
            public double Bbhi;        // B_BHi  (m)
            public double MB;          // bending moment on the beam  (kN·m)
            public double FB;          // bending end force  (kN)
        }

        public sealed class TwistResult
        {
            /// <summary>True when θ and the beam loads were produced.</summary>
            public bool Computed;
            public double XCt;         // x*_CT  (m)
            public double Theta;       // θ_xc  (rad)
            public double SumBending;  // Σ 12·E_i·I_iHORIZ·x_i²/B_BHi³
            public double SumTorsion;  // Σ G·J/B_BRi
            public bool GjNeglected;   // no beam had G·J — Table D.1 permits this
            public string Why = "";    // populated when the method cannot run
            public List<string> Notes = new List<string>();
            public List<BeamTwist> Beams = new List<BeamTwist>();
        }

        /// <summary>
        /// Clause D.3.6 — angle of twist and the beam moments it produces.
        ///
        ///   θ_xc = M_TD / (Σ12·E_i·I_iHORIZ·x_i²/B_BHi³ + Σ G·J/B_BRi)         [D.4]
        ///   M_B_i = 6·E_i·I_iHORIZ·θ_xc·x_i/B_BHi²                              [D.5]
        ///   F_B_i = 12·E_i·I_iHORIZ·θ_xc·x_i/B_BHi³                             [D.6]
        ///
        /// <paramref name="mTdKNm"/> is kN·m (R_TD expressed per metre, Table 13).
        /// </summary>
        public static TwistResult Twist(Project p, double mTdKNm, bool trimaran)
        {
            var r = new TwistResult();

            if (trimaran) {
                r.Why = "D.3.6 states the method is not suitable for investigating trimaran cross-beams, so θ is not computed. GLC 1 stays a reported load for this craft.";
                return r;
            }
            if (mTdKNm <= 0)
            {
                r.Why = "GLC 1 was not assessed, so there is no M_TD to distribute.";
                return r;
            }

            var beams = p.Crossbeams;
            if (beams == null || beams.Count == 0) { r.Why = "no crossbeams defined."; return r; }

            // Keep only the beams the method can rank. A beam missing either input is
            // dropped and counted, because a zero term would quietly misweight the sum
            // without any visible sign of it.
            var cb = new List<Crossbeam>(); var map = new List<int>(); int dropped = 0;
            for (int i = 0; i < beams.Count; i++)
            {
                var b = beams[i];
                // The negated comparisons also drop NaN inputs, not only zero and negative ones.
                // Plain "<= 0" would let NaN through into the sums.
                if (!(b.EiHoriz > 0) || !(b.BbhiM > 0)) { dropped++; continue; }
                cb.Add(b); map.Add(i);
            }
            if (dropped > 0)
                r.Notes.Add($"⚠ {dropped} crossbeam(s) excluded from the twist analysis — "
                    + "each needs EI about the horizontal axis and B_BHi. Excluding a beam that really is there makes θ and every moment too LARGE, so this is conservative, but it is not the craft as built.");

            // Two beams is the minimum the twist equation will run on.
            if (cb.Count < 2)
            {
                // With no usable beam and with one usable beam the method cannot run, but the
                // reasons differ, so each gets its own message.
                if (cb.Count == 0)
                    r.Why = "no crossbeam has both EI about the horizontal axis and B_BHi entered.";
                else
                    r.Why = "only one crossbeam has EI and B_BHi. A single beam cannot resist a twist by differential deflection — its lever from the centre of twist is zero, because the centre of twist lands on it. That is a real answer, not missing data: the twist is resisted by the hulls and by whatever else connects them.";
                return r;
            }

            // x*_CT — the centre of twist, the mean of x*_i weighted by each beam's
            // bending stiffness 12·E_i·I_iHORIZ/B_BHi³.
            double sxw = 0, sw = 0;
            foreach (var b in cb)
            {
                // Bending stiffness weight per beam. Table D.2 forward: 12·420/7³ = 14.69. Aft:
                // 12·89.5/343 = 3.13.
                double Ce = 12.0 * b.EiHoriz / Math.Pow(b.BbhiM, 3);
                sxw += Ce * b.XStarM;
                sw  += Ce;
            }
            // sw is positive here, because at least two beams passed the EI > 0 and B > 0 filter.
            // Table D.2: (14.69·8 + 3.13·0)/17.82 = 6.59 m.
            r.XCt = sxw / sw;

            // Denominator. G·J term present only where entered: it is optional in D.4
            // ("if any", Table D.1).
            bool gjAny = false;
            foreach (var b in cb)
            {
                // Levers are taken from the weighted centre, so Σ Ce·x = 0. With two beams that
                // forces Ce₁·x₁ = −Ce₂·x₂, which is why both end forces come out equal.
                double x = b.XStarM - r.XCt;
                // Table D.2: 14.69·1.408² + 3.13·6.592² ≈ 29.1 + 136.1 = 165 kNm.
                r.SumBending += 12.0 * b.EiHoriz * x * x / Math.Pow(b.BbhiM, 3);
                // A beam with no G·J adds nothing here, yet it stays in the bending sum. Table
                // D.2: 323/7 + 45.5/7 = 52.6 kNm.
                if (b.Gj > 0) { r.SumTorsion += b.Gj / b.BbhiM; gjAny = true; }
            }
            r.GjNeglected = !gjAny;

            if (r.SumBending <= 0)
            {
                r.Why = "every crossbeam sits at the same x*, so each lever x_i from the centre of twist is zero and the beams cannot resist the twist by differential deflection. Check the x* values: they are measured from a free but COMMON datum, and identical values usually mean they were left unentered.";
                return r;
            }

            // Table D.2: 22.4 / (165 + 52.6) ≈ 0.103 rad.
            r.Theta = mTdKNm / (r.SumBending + r.SumTorsion);

            for (int k = 0; k < cb.Count; k++)
            {
                var b = cb[k];
                double x = b.XStarM - r.XCt;
                double B = b.BbhiM;
                var bt = new BeamTwist {
                    Name = string.IsNullOrWhiteSpace(b.Name) ? $"crossbeam {map[k] + 1}" : b.Name,
                    Index = map[k], XStar = b.XStarM, X = x,
                    EiHoriz = b.EiHoriz, Gj = b.Gj, Bbhi = B,
                    MB = Math.Abs(6.0 * b.EiHoriz * r.Theta * x / (B * B)),
                    FB = Math.Abs(12.0 * b.EiHoriz * r.Theta * x / (B * B * B)),
                };
                r.Beams.Add(bt);
            }
            r.Computed = true;
            r.Notes.Add("CAUTION (Table D.1) — \"The above method is only applicable to closed sections, i.e. with no significant opening in the hulls […] As most of the cruising multihulls have large opening in the hulls, though covered by a large coachroof, this simplified method is questionable for this type of craft.\" Confirm the hulls are effectively closed.");
            r.Notes.Add("REMARK (Table D.1) — \"The twist angle is only an interim figure as part of a strength analysis of the cross beams and is not suitable for any stiffness analysis.\" θ below is not a predicted deflection.");
            r.Notes.Add("D.3.6 — the method suits screening checks on cruising catamarans with 3 or 4 beams, and racing catamarans with 2 or 3 isolated beams. D.3.5 adds that it is less suitable where the cross structure is continuous fore and aft, which is a grillage rather than a set of beams.");
            r.Notes.Add(r.GjNeglected
                ? "G·J neglected for every beam (none entered). Table D.1's REMARKS box allows this for open sections and calls it conservative: dropping the term shrinks θ's denominator, so θ and every moment come out larger."
                : $"G·J included, contributing {F(r.SumTorsion)} kNm of {F(r.SumBending + r.SumTorsion)} kNm total denominator ({F(100 * r.SumTorsion / (r.SumBending + r.SumTorsion))} %). The NOTE under Table D.1 expects a few per cent, more for a closed-cell double bottom.");
            // Because the Σ Ce·x = 0 balance above makes the two beams equal, a two-beam result is
            // expected to show equal F and equal M.
            if (cb.Count == 2)
                r.Notes.Add("Two beams: by symmetry the end forces and the bending moments are equal, as the worked example notes. D.3.3's shortcut F = M_T/L_BB is NOT used — it disagrees with this method by about a third on the standard's own example, whose printed EXAMPLE line reaches the full-method answer through an arithmetic error. See spec_iso7_annexD.md §4.");

            return r;
        }

        // ── Worked example, Table D.2 ───────────────────────────────────
        /// <summary>
        /// Reproduces ISO 12215-7 Annex D, Table D.2 — the standard's own worked
        /// catamaran. Every result the standard prints is a check here, followed by
        /// checks that the same figures come through the full engine path.
        /// </summary>
        public static List<Iso12215p10.Check> SelfTestAnnexD()
        {
            var r = new List<Iso12215p10.Check>();
            TwistResult t = null;
            GlobalLoadResult gl = null;
            // The tolerance is a percentage of expected. When expected is 0 it becomes absolute:
            // tol 0.1 accepts |actual| ≤ 0.001.
            void Chk(string item, double expected, double actual, double tolPct, string src)
                => r.Add(new Iso12215p10.Check { Item = item, Expected = expected, Actual = actual, TolPct = tolPct, Source = src,
                    Pass = expected == 0 ? Math.Abs(actual) <= tolPct / 100d
                                         : Math.Abs(actual - expected) / Math.Abs(expected) <= tolPct / 100d });
            // These assume Twist kept input order and dropped neither beam, so index 0 is the
            // forward beam and index 1 the aft one.
            BeamTwist Fwd() => t.Beams[0];
            BeamTwist Aft() => t.Beams[1];
            // Returns the first check whose name contains the fragment, ignoring case. It reads
            // gl, so call it only after gl is assigned.
            CheckResult Find(string frag)
            {
                foreach (var c in gl.Checks)
                    if ((c.Name ?? "").IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0)
                        return c;
                return null;
            }

            // Table D.2's Table-13 scalars.
            double kdyn = Math.Min(2.0, Math.Max(1.0, (2.5 * 9.0 * 9.0) / Math.Pow(2250, 0.66)));
            Chk("Table D.2  k_DYNM", 1.24, kdyn, 0.5, "2,5·9²/2 250^0,66 — Table 5 item 2, sailing");
            double diag = Math.Sqrt(9.0 * 9.0 + 8.0 * 8.0);
            double atanD = Math.Atan2(8.0, 9.0) * 180.0 / Math.PI;
            Chk("Table D.2  L_DIAG [m]", 12.04, diag, 0.2, "√(L_WL² + B_CB²)");
            Chk("Table D.2  α [deg]", 41.63, atanD, 0.2, "atan(B_CB/L_WL)");
            // 0.894·2.25·(9.81·1.24)·0.076·12.04 ≈ 22.4 kNm. The 0.8 under the root is the same
            // value passed to Iso7Global.Run below.
            double m13M = Math.Sqrt(0.8) * 2.25 * (9.81 * kdyn) * 0.076 * diag;
            Chk("Table D.2  M_TD [kNm]", 22.4, m13M, 0.5, "Table 13: k_DC^0,5·(mLDC/1000)·(9,81·k_DYNM)·0,076·L_DIAG");

            var p = new Project {
                Ruleset = "ISO 12215", ShipType = "sailing", IsoDesignCategory = "B",
                Vessel = new Vessel {
                    Name = "ISO 12215-7 Table D.2 — worked sports catamaran", HullType = "catamaran", NHulls = 2,
                    L = 9, B = 8, BDk = 8, T = 0.4, DisplacementT = 2.25, BeamCbM = 8
                },
                Crossbeams = new List<Crossbeam> {
                    new Crossbeam { Name = "Forward beam", BbhiM = 7d, XStarM = 8d,
                                    EiHoriz = 420d, Gj = 323d, SmCm3 = 80d },
                    new Crossbeam { Name = "Aft beam", BbhiM = 7d, XStarM = 0d,
                                    EiHoriz = 89.5, Gj = 45.5, SmCm3 = 93 }
                }
            };

            // Engine level: this is D.3.6 itself — the angle of twist and the beam
            // moments it produces.
            t = Twist(p, m13M, false);
            Chk("Table D.2  method ran", 1, t.Computed ? 1 : 0, 0.1,
                t.Computed ? "two beams, both with EI and B_BHi" : t.Why);
            // Without this early return, the Fwd()/Aft() calls below would index an empty Beams
            // list.
            if (!t.Computed) return r;

            Chk("Table D.2  x*_CT [m]", 6.59, t.XCt, 0.5, "Σ12EIx*/B³ ÷ Σ12EI/B³ — nearer the stiffer forward beam");
            Chk("Table D.2  Σ12EIx²/B³ [kNm]", 165, t.SumBending, 1.0, "printed 0,165 MNm; the prose's \"0,170 6 + 0,027\" does not sum to it");
            Chk("Table D.2  ΣGJ/B [kNm]", 50, t.SumTorsion, 6.0, "printed 0,05 MNm to 2 dp; exact is 0,052 6 — tolerance is the rounding");
            Chk("Table D.2  θ [rad]", 0.103, t.Theta, 1.0, "M_TD/(bending + torsion); the prose uses M_TD = 0,022 5");

            // Beam loads.
            Chk("Table D.2  x_1 forward [m]", 1.408, Fwd().X, 1.0, "x*_1 − x*_CT = 8 − 6,59");
            Chk("Table D.2  x_2 aft [m]", -6.592, Aft().X, 1.0, "printed −6,592 m — aft of the centre of twist, so the moment reverses");
            Chk("Table D.2  F_1 [kN]", 2.127, Fwd().FB, 1.0, "12·E_1I_1·θ·x_1/B³");
            Chk("Table D.2  F_2 [kN]", 2.127, Aft().FB, 1.0, "equal to F_1 by symmetry with two beams, as the example notes");
            Chk("Table D.2  M_1 [kNm]", 7.445, Fwd().MB, 1.0, "6·E_1I_1·θ·x_1/B² = F_1·B/2");
            Chk("Table D.2  M_2 [kNm]", 7.445, Aft().MB, 1.0, "F_2·B/2");
            // kNm × 10⁶ gives N·mm, and cm³ × 1000 gives mm³. So 7.445e6 / 80 000 ≈ 93.1 N/mm².
            double s1 = Fwd().MB * 1e6 / 80000.0;   // N/mm² from kNm and cm³
            double s2 = Aft().MB * 1e6 / 93000.0;
            Chk("Table D.2  σ_1 [N/mm²]", 93.2, s1, 1.0, "M_1/SM_1; printed from 7 455 Nm where the table says 7 445");
            Chk("Table D.2  σ_2 [N/mm²]", 79.7, s2, 1.0, "M_2/SM_2 = 7 445/93 = 80,1; printed 79,7");
            Chk("Table D.2  CF_1 = σ_d/σ_1", 1.8, 168.0 / s1, 2.0, "σ_d1 = 168 N/mm², aluminium 6061 T6 non-welded");
            Chk("Table D.2  CF_2 = σ_d/σ_2", 1.26, 100.0 / s2, 2.0, "σ_d2 = 100 N/mm², GRP");
            Chk("Table D.2  CAUTION welded CF_1", 0.87, 81.0 / s1, 2.0,
                "\"If the aluminum tube is welded σ_d would be 81 instead of 168 and the compliance factor would be 0,87\"");

            // The divisor is B_CB = 8 m, the spacing between hulls in this fixture.
            double shortcut = m13M / 8.0;
            Chk("D.3.3 shortcut disagrees", 2.8, shortcut, 1.0,
                "F = M_T/L_BB = 22,4/8 = 2,80 kN vs the full method's 2,127 kN. The standard's EXAMPLE prints 0,022/8 = 0,002 127 MN, which is not that division — it is the full-method answer. Shortcut not implemented.");

            // The same craft through the full engine path.
            gl = Iso7Global.Run(p, 0.8, kdyn);
            Chk("wiring  Iso7Global ran", 1, gl != null ? 1 : 0, 0.1, "catamaran with B_CB entered");
            if (gl == null) return r;

            var twist = Find("angle of twist");
            Chk("wiring  θ reported by the engine", 0.103, twist?.Required ?? 0d, 1.0,
                "GLC 1 — angle of twist (Annex D) appears in the report's checks");
            // This count matches by ordinal, case-sensitive comparison, unlike Find, so the casing
            // of check names matters here.
            int moments = 0;
            foreach (var c in gl.Checks)
                if ((c.Name ?? "").IndexOf("GLC 1 bending moment", StringComparison.Ordinal) >= 0)
                    moments++;
            Chk("wiring  per-beam GLC 1 moments", 2, moments, 0.1, "one Annex D moment check per crossbeam in the analysis");
            var fwdMoment = Find("Forward beam — GLC 1 bending");
            Chk("wiring  forward beam M_B [kNm]", 7.445, fwdMoment?.Required ?? 0d, 1.0,
                "matches Table D.2 through the full engine path, not just Twist()");
            Chk("wiring  GLC 6 absent on a sailing craft", 1, Find("GLC 6") == null ? 1 : 0, 0.1,
                "Table 11: GLC 6 is usually only relevant for motor craft — so a GLC 1 term taken from mBTotal was always 0 here");

            return r;
        }
    }
}
