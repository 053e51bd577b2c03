using System;
using System.Collections.Generic;
using System.Globalization;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// GLC 3 — extreme launch/landing: hull/float overhang breadth-length assessment
    /// between crossbeams. ISO 12215-7 §12.8.
    ///
    /// §12.8, verbatim:
    ///  "Where a hull or a float has overhangs between two crossbeams with a breadth
    ///   under the overhangs exceeding the length of the overhangs, see Table 11,
    ///   the hull or float shall be assessed under the following conditions:
    ///   • The resulting end force F_T1MAX is equal to the transverse force in the
    ///     sail rig configuration 1 determined according to ISO 12215-10.
    ///     Shall be applied like a transverse force corresponding to sails on the mast(s).
    ///   • The force shall be assumed to act at the appropriate fore and aft overhang
    ///     ends; specifically as per Table 14."
    ///
    /// Table 11, GLC 3 row: L_nOHi > 4·B_nOHi → Rule 12.8, ISO 12215-7, with note d:
    ///  "This condition is only applicable for sailing multihulls and is not
    ///   applicable for motor craft."
    ///
    /// Table 14, verbatim:
    ///  "Force induced on structure by sail configuration 1: F_T1MAX (or F_ATi(X);
    ///   the maximum of transverse forces produced by hand rotation or self-furling
    ///   rigs, see ISO 12215-10). FT1a = 0,190·A_T1·V_ACEK1b², which is directly the
    ///   transverse force of the sails in case a rigs, and a share of the transverse
    ///   forces in case b rigs that are represented by a single mast or equivalent
    ///   model. See Figure 11.
    ///
    ///  Distribution between hulls or floats: Where there is a front crossbeam,
    ///  the load is assumed to be distributed evenly between hulls or floats and the
    ///  force at each float/hull is half of F_T1MAX, i.e. a = 0,50.
    ///
    ///  Where there is no crossbeam between the hulls or floats at the front, the
    ///  leeward hull or float will take two-third of the force, leaving one-third of
    ///  the force at the other hull or float, i.e. a = 0,67.
    ///
    ///  Where there is no front crossbeam, the strength of the front of each hull or
    ///  float shall be assessed as a cantilever longitudinal beam under the resultant
    ///  force, Same assessment for catamarans with transverse front crossbeam, but for
    ///  trimarans, a specific calculation considering the different stiffness/strength
    ///  of hull and float is needed.
    ///
    ///  The resultant force acting on the leeward and inboard hull or float will act
    ///  at 0,67 L_FOH from the fore overhang, following a tri angular force line that
    ///  is zero at the fore overhang and with a maximum at the front of the hull or float."
    /// </summary>
    public static class Iso7Glc3
    {
        /// <summary>
        /// Invariant culture keeps "." as the decimal mark in report text on any machine, with at
        /// most three decimals.
        /// </summary>
        static string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);

        public sealed class Side
        {
            public string Name = "";
            public double Share;     // a or 1−a
            public double Force;     // kN
            public double Lfoh;      // overhang length (m)
            public double Lever;     // centroid of the triangular line, 0,67·L_FOH (m)
            public double MRoot;     // cantilever moment at the overhang root (kN·m)
        }

        public sealed class Glc3Result
        {
            public bool Required;
            public bool Computed;
            public double Ft1Max;        // kN
            public double FatDesign;     // kN  (the rig module's DESIGN force, for comparison)
            public string Why = "";
            /// <summary>Where F_T1MAX came from — for the Justification. Empty when Why is set.</summary>
            public string Ft1Source = "";
            /// <summary>Why `a` is what it is (Table 14).</summary>
            public string ASource = "";
            public double A;             // share on the LEEWARD side, 0,50 or 0,67

            public List<Iso7Glc4.OverhangCheck> Overhangs = new List<Iso7Glc4.OverhangCheck>();
            public List<Side> Sides = new List<Side>();
            public List<string> Notes = new List<string>();
        }

        public static Glc3Result Run(Project p, bool trimaran, bool sail)
        {
            var r = new Glc3Result();
            var v = p.Vessel;

            // The motor test comes before any overhang input is read, so a motor craft always
            // returns with Required false and no overhangs listed.
            if (!sail) {
                r.Why = "not applicable — Table 11 footnote d limits GLC 3 to sailing multihulls. A motor craft carries no sail plan to broach under.";
                return r;
            }
            if (v.Overhangs == null || v.Overhangs.Count == 0) {
                r.Why = "no overhangs entered, so the Table 11 test L_nOHi > 4·B_nOHi cannot be evaluated. Enter each overhang's length and the BEAM at its root — GLC 3 uses the beam where GLC 4 uses the depth, and both are needed.";
                return r;
            }

            foreach (var o in v.Overhangs) {
                // Negated comparisons skip zero, negative and NaN entries. Skipped overhangs are
                // neither listed nor tested.
                if (!(o.LM > 0) || !(o.BM > 0)) continue;
                // GLC 4's record is reused, but D here holds the beam at the root, not the depth.
                // Example: L 3.0, B 1.0 gives Limit 4.0 and Assess false.
                var oc = new Iso7Glc4.OverhangCheck {
                    Name = string.IsNullOrWhiteSpace(o.Name) ? (o.IsFloat ? "float overhang" : "hull overhang") : o.Name,
                    L = o.LM, D = o.BM, Limit = 4.0 * o.BM, Assess = o.LM > 4.0 * o.BM, IsFloat = o.IsFloat
                };
                r.Overhangs.Add(oc);
                // One overhang over its limit is enough to require the case for the whole craft.
                if (oc.Assess) r.Required = true;
            }
            if (r.Overhangs.Count == 0) {
                r.Why = "every overhang entered is missing either its length or the BEAM at its root, so none could be tested. The beam is a separate input from the depth GLC 4 uses.";
                return r;
            }
            if (!r.Required) {
                r.Why = "EXEMPT — every overhang satisfies L_nOHi ≤ 4·B_nOHi (Table 11). Table 11's NOTE gives the reasoning: small overhangs, and hulls or floats with large beam, keep the bending moment limited.";
                return r;
            }

            // F_T1MAX comes from the ISO 12215-10 rig calculation; the rig module works
            // in N, this result in kN.
            {
                var rig = Iso12215p10.Compute(p);
                if (!rig.Valid || rig.FAT1b <= 0) {
                    r.Why = "required, but not evaluated — F_T1MAX comes from the ISO 12215-10 rig calculation in sail configuration 1, which is not complete: "
                        + (rig.Valid ? "it produced no transverse force." : rig.Why) + " Complete the rigging data and this case follows from it.";
                    return r;
                }
                // The rig module works in N. Dividing by 1000 gives kN, so 24 000 N becomes 24 kN.
                r.Ft1Max = rig.FAT1b / 1000.0;            // UNSCALED — Table 14's F_T1a
                r.FatDesign = rig.FAT1 / 1000.0;          // the rig's own DESIGN force, for comparison only
                // The 1 fallback keeps the division defined, but FAT1b is already known positive
                // past the check above.
                double ratio = rig.FAT1b > 0 ? rig.FAT1 / rig.FAT1b : 1;
                r.Ft1Source = "F_T1a = 0,190·A_T1·V_ACEK1b² = " + F(r.Ft1Max) + " kN, the unscaled transverse force in sail configuration 1 (ISO 12215-10, case " + rig.Case + ")"
                    + (ratio < 0.995
                        ? ". The rig module's DESIGN force F_AT1 is " + F(r.FatDesign) + " kN — smaller by the factor M_HD/M_HUP = " + F(ratio) + ". Table 14 asks for the MAXIMUM of the transverse forces, so the unscaled value governs here."
                        : ". Case b, so the design force and the maximum coincide.");
            }

            // a : fraction on the LEEWARD side.
            // Table 14: 0,50 where there is structure between the hulls at the fore
            // overhang, 0,67 where there is none. A wet deck counts as such structure.
            bool separated = v.HasFrontCrossbeam || Iso7Glc4.IsWetDeck(v);
            r.A = separated ? 0.50 : 0.67;
            r.ASource = separated
                ? "a = 0,50 — there is structure between the hulls at the fore overhang "
                  + (Iso7Glc4.IsWetDeck(v) ? "(the wet deck), which shares the load more evenly." : "(a front crossbeam), which shares the load more evenly.")
                : "a = 0,67 — no crossbeam between the hulls or floats at the fore overhang, so the leeward hull takes two thirds of the load. If the craft does have a front crossbeam, tick it: a drops to 0,50 and the leeward hull's share falls by a quarter.";

            // L_FOH: the first overhang named "forward" or "fwd" on the loaded side —
            // the float on a trimaran, the hull otherwise.
            double lfoh = 0;
            // The first matching entry in list order wins. Matching is by substring, so "Forward,
            // hull" qualifies. Only LM is checked, so this overhang need not have passed the beam
            // test above.
            foreach (var o in v.Overhangs) {
                var name = o.Name ?? "";
                bool forward = name.IndexOf("forward", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("fwd", StringComparison.OrdinalIgnoreCase) >= 0;
                // Comparing IsFloat with trimaran selects hull overhangs on a catamaran and float
                // overhangs on a trimaran.
                if (forward && o.IsFloat == trimaran && o.LM > 0) {
                    lfoh = o.LM;
                    break;
                }
            }
            if (lfoh <= 0) {
                r.Why = "required, and F_T1MAX = " + F(r.Ft1Max) + " kN is available, but " + (trimaran
                        ? "the FORWARD FLOAT overhang length L_FOHF is not entered — Table 14 loads the float's fore overhang on a trimaran."
                        : "the FORWARD hull overhang length L_FOH is not entered.")
                    + " It sets both the lever and the distribution.";
                return r;
            }

            // For L_FOH = 3 m the lever is 2.01 m.
            double lever = 0.67 * lfoh;   // centroid of the triangular line
            // Force and moment are both scaled by share. The two calls use a and 1 − a, so the
            // forces always sum to F_T1MAX. Example: 30 kN at a = 0.67 gives 20.1 and 9.9 kN, and
            // a leeward root moment of 20.1 · 2.01 ≈ 40.4 kNm.
            void AddSide(string name, double share) {
                r.Sides.Add(new Side { Name = name, Share = share, Force = share * r.Ft1Max,
                                       Lfoh = lfoh, Lever = lever, MRoot = share * r.Ft1Max * lever });
            }
            AddSide($"Leeward {(trimaran ? "float" : "hull")} fore overhang", r.A);
            // The windward side gets the remainder, 0.50 or 0.33, and uses the same lever as the
            // leeward side.
            AddSide($"Windward {(trimaran ? "float" : "hull")} fore overhang", 1.0 - r.A);

            r.Computed = true;
            r.Notes.Add("The resultant acts at 0,67·" + (trimaran ? "L_FOHF" : "L_FOH") + " = " + F(lever) + " m from the overhang root, which is the centroid of the triangular distribution Figure 11 draws — zero at the root, greatest at the bow. The moment quoted is the cantilever moment at the root.");
            r.Notes.Add("Table 14 — \"Where there is no front crossbeam, the strength of the front of each hull or float shall be assessed as a cantilever longitudinal beam under the resultant force, Same assessment for catamarans with transverse front crossbeam, but for trimarans, a specific calculation considering the different stiffness/strength of hull and float is needed.\"");
            if (trimaran)
                r.Notes.Add("⚠ Trimaran: the sentence above requires a specific calculation accounting for the differing stiffness and strength of hull and float, which the equal-lever cantilever below does NOT do. Treat these moments as a screening figure only.");
            r.Notes.Add("The force is directed WINDWARD and the section resisting it is the hull's own, in transverse bending at the overhang root. This project holds no hull girder section for that axis, so the moment is reported without a stress — a utilisation against an invented section would be worse than none.");
            r.Notes.Add("Figure 11 labels the shares 0,66 and 0,33 where Table 14's a = 0,67 gives 0,67 and 0,33. Rounding in the figure, not a different rule.");
            return r;
        }

        /// <summary>
        /// Self-test for GLC 3 (12.8 / Table 14).
        ///
        /// The distribution checks are derived from Table 14's own expressions; the
        /// gate checks run Run() on small fixtures.
        /// </summary>
        public static List<Iso12215p10.Check> SelfTestGlc3()
        {
            var c = new List<Iso12215p10.Check>();
            // As in the Annex D test, the tolerance is relative, and it becomes absolute when
            // expected is 0.
            void Chk(string item, double expected, double actual, double tolPct, string src)
                => c.Add(new Iso12215p10.Check { Item = item, Expected = expected, Actual = actual, TolPct = tolPct, Source = src,
                    Pass = expected == 0 ? Math.Abs(actual) <= tolPct / 100d
                                         : Math.Abs(actual - expected) / Math.Abs(expected) <= tolPct / 100d });

            // The distribution itself — Table 14 text.
            {
                double lfoh = 3.0;                  // m
                double f = 30.0;                    // assumed F_T1MAX (kN) — round number
                double lever = 0.67 * lfoh;
                double w1 = f * 0.67, w2 = f * 0.33;

                Chk("Table 14  lever = 0,67·L_FOH", 2.01, lever, 0.1,
                    "centroid of the triangular distribution of Figure 11");
                Chk("Table 14  leeward share, no crossbeam", 20.1, w1, 0.1,
                    "a = 0,67 where there is no crossbeam between hulls");
                // 30 · 0.33 = 9.9 exactly. The wider tolerance only leaves room for the rounded
                // 0.33 quoted by the standard.
                Chk("Table 14  windward share, no crossbeam", 9.9, w2, 0.50,
                    "(1 − a)·F_T1MAX");
                Chk("Table 14  shares sum to F_T1MAX", f, w1 + w2, 0.1,
                    "a + (1 − a) = 1 — the total resultant is F_T1MAX");

                // With a front crossbeam the share drops to 0,50.
                double w1b = f * 0.50;
                Chk("Table 14  leeward share, with crossbeam", 15.0, w1b, 0.1,
                    "a = 0,50 where there IS a crossbeam between hulls — the load shares evenly, so the leeward hull's share falls by a quarter");

                Chk("Table 14  leeward root moment", 40.401, w1 * lever, 0.10,
                    "cantilever: M = a·F_T1MAX × 0,67·L_FOH");
            }

            // Table 11: GLC 3 reads the overhang against its beam, GLC 4 against its depth.
            var g3 = Run(Glc3Fixture(3.0, 1.0, 0.5, true), false, true);
            var g4 = Iso7Glc4.Run(Glc3Fixture(3.0, 1.0, 0.5, true), false);
            Chk("Table 11  GLC 3 exempt on the beam", 0, g3.Required ? 1 : 0, 0.1, "L 3,0 m ≤ 4·B = 4,0 m");
            Chk("Table 11  GLC 4 required on the depth", 1, g4.Required ? 1 : 0, 0.1,
                "L 3,0 m > 4·D = 2,0 m — same craft, opposite verdict, which is why the beam and the depth are separate inputs");

            // Run returns at the sailing test before reading overhangs, so even a 9 m overhang
            // leaves Required false.
            var motor = Run(Glc3Fixture(9.0, 1.0, 0.5, false), false, false);
            Chk("Table 11 note d  motor → not applicable", 0, motor.Required ? 1 : 0, 0.1, "sailing multihulls only");

            // The fixture sets no rig data. This check relies on Compute reporting it invalid or
            // giving no force, so Run stops before any share is computed.
            var noRig = Run(Glc3Fixture(9.0, 1.0, 0.5, true), false, true);
            Chk("12.8  required but rig incomplete", 0, noRig.Computed ? 1 : 0, 0.1, "L 9,0 m > 4·B = 4,0 m, so required");
            Chk("12.8  refusal points at the rig", 1, noRig.Why.Contains("ISO 12215-10") ? 1 : 0, 0.1,
                "F_T1MAX is a rig quantity — say so");

            return c;
        }

        /// <summary>
        /// Builds a single hull overhang named so that the "forward" search in Run finds it. Depth
        /// is set only for Iso7Glc4's benefit.
        /// </summary>
        internal static Project Glc3Fixture(double lfohM, double beamM, double depthM, bool sailing = true)
            => new Project {
                Ruleset = "ISO 12215", ShipType = sailing ? "sailing" : "motor", IsoDesignCategory = "A",
                Vessel = new Vessel {
                    Name = "GLC 3 fixture", HullType = "catamaran", NHulls = 2,
                    L = 12, B = 6, BDk = 8, T = 0.6, DisplacementT = 6, BeamCbM = 6.5,
                    Overhangs = new List<Overhang> {
                        new Overhang { Name = "Forward, hull", LM = lfohM, BM = beamM, DM = depthM }
                    }
                }
            };
    }
}
