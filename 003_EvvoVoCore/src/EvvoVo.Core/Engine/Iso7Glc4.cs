using System;
using System.Collections.Generic;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    ///   ISO 12215-7:2012 — GLC 4, the pitchpoled case (clause 12.9).
    ///   
    ///   The case only has to be assessed where an overhang fails the 12.9.1 exemption.
    ///   Where it does, the pitchpoling buoyancy F_B is split between the two supports
    ///   either side of its position (Figure 12), and those supports are the crossbeams
    ///   or, on a wet-deck craft, the wet deck's forward and aft edges.
    ///</summary>
    public static class Iso7Glc4
    {
        public sealed class OverhangCheck
        {
            /// <summary>
            /// Assess is true only when L is strictly greater than 4·D. At equality the overhang is
            /// exempt, e.g. 3.6 m over 0.9 m.
            /// </summary>
            public string Name = ""; public double L, D, Limit; public bool Assess, IsFloat;
        }

        /// <summary>
        /// Reaction and Lever are filled only for the two supports Run picks. SmCm3 is passed
        /// through as entered.
        /// </summary>
        public sealed class Support
        {
            public string Name = ""; public double X;      // longitudinal station, m
            public double SmCm3;                            // from the definitive arrangement, if entered
            public double Reaction;                         // kN, from Figure 12's split
            public double Lever;                            // m, from F_B
        }

        /// <summary>
        /// Required comes from the overhang test alone. Computed is true only once both reactions
        /// have been set. Why explains any result where Computed stays false.
        /// </summary>
        public sealed class Glc4Result
        {
            public bool Required, Computed;
            public double Fb, FbX;                          // kN, m
            public string Why = "";
            public string FbSource = "";           // where a derived F_B came from, or "entered"
            public List<OverhangCheck> Overhangs = new List<OverhangCheck>();
            public List<Support> Supports = new List<Support>();
            public List<string> Notes = new List<string>();
        }

        /// <summary>Describes the cross-structure arrangement — 11.4.4/11.4.5. A wet deck joins
        ///   the hulls, so its length and beam govern the global loads (Figure 9 a/b); discrete
        ///   crossbeams are taken individually (Figure 9 c/d). Inferred from the wet deck fields
        ///   when cross_structure is left blank.</summary>
        public static string StructureBasis(Project p)
        {
            var v = p.Vessel;
            bool wetDeck = IsWetDeck(v);
            // This phrase only describes where the arrangement came from. The branch below is
            // decided by IsWetDeck alone.
            string declared = string.IsNullOrWhiteSpace(v.CrossStructure) ? (wetDeck ? "inferred from the wet deck length/beam with no crossbeams defined" : "inferred — no wet deck entered") : "as entered";
            return wetDeck
                ? $"Figure 9 a): hulls joined by a WET DECK ({declared}). Global loads are carried by the wet deck structure, so the section properties wanted are the wet deck's, and GLC 5's exemption tests L_WD ≤ 0,4·L_H."
                : $"Figure 9 b)/c)/d): DISCRETE CROSSBEAMS ({declared}). Section properties are per beam, and GLC 5's exemption tests Σ L_Ci ≤ 0,4·L_H.";
        }

        /// <summary>
        /// Invariant culture keeps the decimal point in every report, whatever the machine locale.
        /// Up to three decimals are shown, with trailing zeros dropped.
        /// </summary>
        static string F(double x) => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        ///   Clause 12.9 as far as the standard lets it run. Two tests, in order:
        ///   
        ///   1. THE EXEMPTION. L_OHi ≤ 4·D_OH for every overhang entered, hull and floats
        ///      alike. Table 11's own NOTE is the reasoning: small, stiff overhangs and a
        ///      deep hull keep the bending moment at the overhang root small.
        ///   
        ///   2. F_B ONLY IF REQUIRED. On a catamaran F_B is taken as half of 9,81·m_LDC per
        ///      hull — Figure 12 b) shows R_A1 = F_B/2, R_A2 = F_B/2 from symmetry. On a
        ///      trimaran 12.9.2 puts the whole weight on the main hull, "as the floats are
        ///      considered clear of the water in a bow-down pitchpoling condition". An
        ///      entered F_B overrides the derivation.
        ///      
        ///      The geometry: F_B is split between the nearest support forward of it and the
        ///      nearest support aft of it, by moments, as in Figure 12 a):
        ///          F_A1 = (F_B·x_2) / (x_1 + x_2)        — the forward support
        ///          F_A2 = (F_B·x_1) / (x_1 + x_2)        — the aft support
        ///      x_1, x_2 being the distances from F_B to the forward and to the aft support.
        ///      Where F_B does not lie between two supports no split is made.
        /// </summary>
        public static Glc4Result Run(Project p, bool trimaran)
        {
            var r = new Glc4Result();
            var v = p.Vessel;
            var ohs = v.Overhangs;

            // With no overhangs the result is neither Required nor Computed. Only Why carries a
            // message, so silence never reads as exempt.
            if (ohs == null || ohs.Count == 0)
            {
                r.Why = "no overhangs entered, so the 12.9.1 exemption test L_OHi ≤ 4·D_OH cannot be evaluated. Enter each overhang's length and the local depth at its root — forward and aft at least, plus the mid span between supports, and the same for the floats on a trimaran.";
                return r;
            }

            foreach (var o in ohs)
            {
                // An overhang is dropped from the test unless both its length and its root depth
                // are strictly positive. That includes NaN, which fails both comparisons.
                if (!(o.LM > 0 && o.DM > 0)) continue;
                var ck = new OverhangCheck
                {
                    Name = string.IsNullOrWhiteSpace(o.Name) ? (o.IsFloat ? "float overhang" : "hull overhang") : o.Name,
                    L = o.LM, D = o.DM, Limit = 4 * o.DM, Assess = o.LM > 4 * o.DM, IsFloat = o.IsFloat
                };
                r.Overhangs.Add(ck);
                // A single overhang over its limit is enough to require the case. Later overhangs
                // are still tested and listed.
                if (ck.Assess) r.Required = true;
            }

            // This is reached only when every entry was skipped for a missing length or depth.
            if (r.Overhangs.Count == 0)
            {
                r.Why = "every overhang entered is missing either its length or its root depth, so none could be tested.";
                return r;
            }

            if (!r.Required)
            {
                r.Why = "EXEMPT — every overhang satisfies L_OHi ≤ 4·D_OH (12.9.1). Table 11's NOTE gives the reasoning: small overhangs and deep hulls keep the bending moment limited.";
                return r;
            }

            // F_B. 12.9.2 gives no formula of its own, so it is derived from flotation:
            //   - trimaran: the whole of 9.81·m_LDC goes on the MAIN HULL, "as the floats are
            //     considered clear of the water in a bow-down pitchpoling condition"
            //     (12.9.2). The standard splits it no further, so the main hull gets all of
            //     it — stated as an assumption.
            //   - catamaran: half of 9.81·m_LDC each, per Figure 12 b).
            //   Entered F_B, where there is one, overrides the derivation.
            double dispN = 9.81 * Math.Max(0, v.DisplacementT);       // the full m_LDC, 9,81·m_LDC
            // A catamaran divides the weight between two hulls, and a trimaran puts all of it on
            // one. Example: 6 t gives 58.86 kN, which is 29.43 kN per hull on a catamaran.
            int parts = trimaran ? 1 : 2;
            double derivedFb = dispN / parts;

            // Only a positive entry counts as entered. Zero or a negative value falls back to the
            // flotation value.
            if (v.FbPitchpoleKn > 0)
            {
                r.Fb = v.FbPitchpoleKn;
                // The gap is measured relative to the derived value, and only when that value is
                // positive, so there is no division by zero. Example: 100 kN entered against 29.43
                // kN derived gives 2.4, well over 0.1, so the warning is shown.
                r.FbSource = "entered: " + F(r.Fb) + " kN" + (derivedFb > 0
                    ? " (flotation would give " + F(derivedFb) + " kN — " + (Math.Abs(r.Fb - derivedFb) / derivedFb > 0.1 ? "⚠ more than 10 % apart, so check which is intended" : "consistent") + ")"
                    : "");
            }
            else if (derivedFb > 0)
            {
                r.Fb = derivedFb;
                r.FbSource = trimaran
                    ? "derived from flotation: the whole weight 9,81·m_LDC = " + F(dispN) + " kN is placed on the main hull, the floats being taken as clear of the water in a bow-down pitchpole. Conservative; enter a value to override it."
                    : "derived from flotation: 9,81·m_LDC/2 = " + F(dispN) + "/2 = " + F(r.Fb) + " kN per hull. At 20° bow-down trim, or with the deck at the stem immersed, the craft still floats at m_LDC — so the buoyancy equals the weight and only its position is open.";
            }
            // The position is taken as entered whatever the source of F_B. A value of 0 is a valid
            // station on an arbitrary datum, not "missing".
            r.FbX = v.FbXM;

            var supports = SupportStations(p);
            // Supports are checked before F_B. When both are missing, Why reports the support
            // problem first.
            if (supports.Count < 2)
            {
                r.Why = IsWetDeck(v)
                    ? "required, but not evaluated — Figure 12 reacts F_B against TWO supports, and with a wet deck those are its forward and aft edges. They are currently at x = " + F(v.WetdeckXFwdM) + " m and x = " + F(v.WetdeckXAftM) + " m, which is no span to react against. Either edge may legitimately sit at 0 — the datum is arbitrary and only the separation is used — but the two must differ."
                    : "required, but not evaluated — Figure 12 reacts F_B against TWO supports and only " + supports.Count + " crossbeam station is defined. Enter each crossbeam's longitudinal position x* (a common datum, any origin) and its span B_BHi.";
                return r;
            }
            // Covers a blank F_B entry together with a zero or negative displacement. Here r.Fb
            // was never set and stays 0.
            if (r.Fb <= 0)
            {
                r.Why = "required, but not evaluated — F_B could not be established. It is normally derived from flotation (the craft still floats at m_LDC in the pitchpoled attitude, so buoyancy = weight), but the loaded displacement is not entered and no F_B was given either. Enter the displacement, or F_B directly.";
                return r;
            }

            // The two supports the load falls between. If F_B lies outside their span the
            // hull is wholly cantilevered and Figure 12's split does not apply — say so
            // rather than splitting a load between supports it never reaches.
            Support aft = null, fwd = null;
            foreach (var s in supports)
            {
                // Forward is the larger x. fwd ends as the nearest support at or forward of F_B,
                // aft as the nearest at or aft of it. Supports are not assumed to be in any order.
                if (s.X >= r.FbX && (fwd == null || s.X < fwd.X)) fwd = s;
                if (s.X <= r.FbX && (aft == null || s.X > aft.X)) aft = s;
            }
            // Both searches are inclusive, so when F_B sits exactly on a support station that one
            // support is picked as both fwd and aft. The fwd == aft test catches this and refuses
            // rather than reacting the whole load at one point.
            if (fwd == null || aft == null || fwd == aft)
            {
                r.Why = "required, but not evaluated — F_B at x = " + F(r.FbX) + " m does not lie between two supports. Figure 12 a) shows it acting between them; outside that span the hull cantilevers and the reactions reverse, which is a different analysis. Check F_B's position against the support x* values.";
                return r;
            }

            // Example from the self-test: supports at 3 and 9 m with F_B at 8 m give x1 = 1, x2 =
            // 5 and span 6. With F_B = 120 kN that is 100 kN forward and 20 kN aft. The two always
            // sum to F_B.
            double x1 = fwd.X - r.FbX;             // the forward support's distance forward of F_B
            double x2 = r.FbX - aft.X;             // the aft support's distance aft of F_B
            double span = x1 + x2;
            // Guards the two divisions below against a zero or near-zero span.
            if (span <= 1e-6)
            {
                r.Why = "required, but not evaluated — the two supports are at the same station, so the load cannot be split between them.";
                return r;
            }

            // These Support objects come from the fresh list SupportStations built for this call.
            // Writing into them changes only this result. The supports not chosen keep Reaction
            // and Lever at 0.
            fwd.Lever = x1;
            fwd.Reaction = r.Fb * x2 / span;       // F_A1 = F_B·x_2 / (x_1 + x_2)
            aft.Lever = x2;
            aft.Reaction = r.Fb * x1 / span;       // F_A2 = F_B·x_1 / (x_1 + x_2)

            // The forward support is always added first. Callers and the self-test read
            // Supports[0] as forward and Supports[1] as aft.
            r.Supports.Add(fwd);
            r.Supports.Add(aft);
            r.Computed = true;

            r.Notes.Add("12.9.2 defines the attitude as whichever comes FIRST of a 20° bow-down trim or immersion of the deck at the stem (the main hull, for a trimaran). F_B — " + r.FbSource);
            r.Notes.Add("12.9.2 says \"Annex D gives examples of the determination of F_B\", but Annex D's F_B and F_Bi are the crossbeam SHEAR FORCES from the GLC 1 twist (Table D.1), not a buoyancy. The two quantities share a symbol and the cross-reference points at the wrong one, so there is no worked pitchpoling buoyancy anywhere in the document — which is why it is derived from flotation here rather than copied from an example.");
            // A null ShipType is treated as empty. Any type containing "sail" in any case adds the
            // rig note.
            if ((p.ShipType ?? "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0)
                r.Notes.Add("Sailing craft: 12.9.2 additionally requires the rig load and the corresponding heel/trim angle to be per ISO 12215-10. ISO 12217-2:2015's pitchpoling condition may be used for guidance, but with m_LDC — 12217 uses the minimum operating condition m_MO, and substituting it understates the buoyancy.");
            r.Notes.Add("F_B is split between the two supports by moments — F_A1 = F_B·x_2/(x_1+x_2) — and Figure 12 b) gives F_A1 = R_A1, F_A2 = R_A2, so a crossbeam reaction equals the buoyancy share at its station. The standard draws these levers without naming them; they are taken from F_B's entered position to each support.");
            if (trimaran) r.Notes.Add("Trimaran: 12.9.2's deck-immersion trigger is measured on the MAIN hull. Test the float overhangs separately — Table 11 footnote a indexes the exemption over hull and float alike.");
            r.Notes.Add("Where the enhanced method of 12.3.3 is used, 12.9 closes by noting the leeward hull is loaded asymmetrically as in GLC 3 and usually carries more than the windward one. The simplified method here does not.");
            return r;
        }

        /// <summary>
        ///   The supports F_B is reacted against. Figure 9 names two cases: discrete
        ///   crossbeams (b/c/d), and a WET DECK (a), where the hulls are joined continuously.
        ///   
        ///   On a wet-deck craft F_A1/F_A2 are therefore the forward and aft EDGE reactions,
        ///   carrying the wet deck's own section modulus; the crossbeams play no part.
        /// </summary>
        public static List<Support> SupportStations(Project p)
        {
            var list = new List<Support>();
            var v = p.Vessel;

            // On a wet-deck craft any crossbeams entered are ignored. Edges within 0.05 m of each
            // other give an empty list, which Run reports as having no span.
            if (IsWetDeck(v))
            {
                // A span needs two DISTINCT longitudinal stations. The wet deck's forward and
                // aft edges can legitimately be 0 and L_WD — only the separation is used, so
                // the datum is arbitrary — but if both edges are still at their default they
                // are coincident and there is nothing to react against.
                if (Math.Abs(v.WetdeckXFwdM - v.WetdeckXAftM) > 0.05)
                {
                    // Max and Min let the edges be entered in either order. The larger x is always
                    // treated as the forward edge, matching the support search in Run.
                    double fwd = Math.Max(v.WetdeckXFwdM, v.WetdeckXAftM);
                    double aft = Math.Min(v.WetdeckXFwdM, v.WetdeckXAftM);
                    list.Add(new Support { Name = "Wet deck, forward edge", X = fwd, SmCm3 = v.WetdeckSmCm3 });
                    list.Add(new Support { Name = "Wet deck, aft edge", X = aft, SmCm3 = v.WetdeckSmCm3 });
                }
                return list;
            }

            // A null crossbeam list yields no supports. Unnamed beams are numbered from 1 in list
            // order.
            if (p.Crossbeams != null)
                for (int i = 0; i < p.Crossbeams.Count; i++)
                {
                    var c = p.Crossbeams[i];
                    list.Add(new Support { Name = string.IsNullOrWhiteSpace(c.Name) ? "Crossbeam " + (i + 1) : c.Name, X = c.XStarM, SmCm3 = c.SmCm3 });
                }

            return list;
        }

        public static bool IsWetDeck(Vessel v)
        {
            // Matching is by substring and case-insensitive. "wet" is tested first, so text
            // containing both words counts as a wet deck. A blank entry falls back to the wet deck
            // length and beam.
            var cs = (v.CrossStructure ?? "").Trim().ToLowerInvariant();
            if (cs.Contains("wet")) return true;
            if (cs.Contains("beam")) return false;
            return v.WetDeckLengthM > 0 || v.WetdeckBeamM > 0;
        }

        // -----------------------------------------------------------------------------
        //  Self test — hand calculation.
        // -----------------------------------------------------------------------------

        internal static Project Fixture(double lFoh, double dFoh, double fb, double fbX, bool wetDeck = false)
        {
            // A displacement of 6.0 t is what the flotation checks below expect: 58.86 kN in all,
            // 29.43 kN per hull.
            var p = new Project { Ruleset = "ISO 12215", ShipType = "sailing", IsoDesignCategory = "A",
                Vessel = new Vessel { Name = "GLC 4 fixture", HullType = "catamaran", NHulls = 2,
                    L = 12.0, B = 6.0, BDk = 8.0, T = 0.6, DisplacementT = 6.0, BeamCbM = 6.5,
                    FbPitchpoleKn = fb, FbXM = fbX, CrossStructure = wetDeck ? "wet_deck" : "crossbeams",
                    Overhangs = new List<Overhang> {
                        new Overhang { Name = "Forward, hull", LM = lFoh, DM = dFoh },
                        new Overhang { Name = "Aft, hull", LM = 1.0, DM = 0.9 } } } };

            if (wetDeck)
            {
                // Wet deck — no discrete beams. Figure 9 a): the hulls are joined
                // continuously, and 12.9's two supports become the wet deck's EDGES.
                p.Vessel.WetDeckLengthM = 6.0;
                p.Vessel.WetdeckXFwdM = 9.0;       // forward edge
                p.Vessel.WetdeckXAftM = 3.0;       // aft edge
                p.Vessel.WetdeckSmCm3 = 900.0;     // the wet deck's section modulus, not a crossbeam's
            }
            else
            {
                p.Crossbeams = new List<Crossbeam> {
                    new Crossbeam { Name = "Forward beam", XStarM = 9.0, BbhiM = 5.0, SmCm3 = 300, EiHoriz = 400 },
                    new Crossbeam { Name = "Aft beam", XStarM = 3.0, BbhiM = 5.0, SmCm3 = 300, EiHoriz = 400 } };
            }
            return p;
        }

        public static List<Iso12215p10.Check> SelfTestGlc4()
        {
            var r = new List<Iso12215p10.Check>();
            void Chk(string item, double expected, double actual, double tolPct, string src)
            { r.Add(new Iso12215p10.Check { Item = item, Expected = expected, Actual = actual, TolPct = tolPct, Source = src,
                Pass = expected == 0 ? Math.Abs(actual) <= tolPct / 100 : Math.Abs(actual - expected) / Math.Abs(expected) <= tolPct / 100 }); }

            // --- 12.9.1 exemption: L_FOH ≤ 4·D_FOH and L_AOH ≤ 4·D_AOH ----------------

            // 3,0 m over 0,9 m → 3,0 ≤ 3,6, AFT overhang 1,0 over 0,9 → 1,0 ≤ 3,6 : exempt.
            var exempt = Run(Fixture(lFoh: 3.0, dFoh: 0.9, fb: 100, fbX: 6.0), false);
            Chk("12.9.1  exempt when L ≤ 4·D", 0, exempt.Required ? 1 : 0, 0.1, "L_FOH 3,0 m vs 4·D_FOH = 3,6 m — \"need not be performed\"");
            Chk("12.9.1  exempt → not computed", 0, exempt.Computed ? 1 : 0, 0.1, "F_B entered, but the case is not required, so nothing is checked");

            // 4,0 m over 0,9 m → 4,0 > 3,6 : required, and F_B listed.
            var required = Run(Fixture(lFoh: 4.0, dFoh: 0.9, fb: 100, fbX: 6.0), false);
            Chk("12.9.1  required when L > 4·D", 1, required.Required ? 1 : 0, 0.1, "L_FOH 4,0 m > 4·D_FOH = 3,6 m — one overhang is enough");
            Chk("12.9.1  per-overhang verdicts", 2, required.Overhangs.Count, 0.1, "each overhang root tested separately, per Table 11 footnote a");
            // Overhangs keep their entry order, so index 1 is the aft overhang from the fixture.
            Chk("12.9.1  aft overhang still exempt", 0, required.Overhangs[1].Assess ? 1 : 0, 0.1, "L_AOH 1,0 m vs 4·D_AOH = 3,6 m");
            // On failure the source text shows Run's own reason instead of a fixed label.
            Chk("12.9  computed once required", 1, required.Computed ? 1 : 0, 0.1, required.Computed ? "F_B and two supports present" : required.Why);

            // --- Figure 12's split: F_A1 = F_B·x_2/(x_1+x_2), F_A2 = F_B·x_1/(x_1+x_2) ---

            // Supports at x* = 3 and 9; F_B at 6 → centred, so each takes half. The
            // reactions sum to F_B — the equilibrium the split has to honour.
            Chk("Fig 12  R_A1 + R_A2 = F_B", 100.0, required.Supports[0].Reaction + required.Supports[1].Reaction, 0.1,
                "vertical equilibrium — both reactions are drawn DOWN against F_B up");
            // Index 0 is the forward support because Run adds it first.
            Chk("Fig 12  centred F_B splits evenly", 50.0, required.Supports[0].Reaction, 0.1,
                "levers 3,0 m each side of x = 6,0 m");

            // F_B at 8 → x_1 = 1 to the forward support, x_2 = 5 to the aft : F_A1 = F_B·x_2/6, F_A2 = F_B·x_1/6.
            var offCentre = Run(Fixture(lFoh: 4.0, dFoh: 0.9, fb: 120, fbX: 8.0), false);
            Chk("Fig 12  off-centre F_B, fwd share", 100.0, offCentre.Supports[0].Reaction, 0.5,
                "F_A1 = F_B·x_2/(x_1+x_2) = 120·5/6 — inverse to the distance");
            Chk("Fig 12  off-centre F_B, aft share", 20.0, offCentre.Supports[1].Reaction, 0.5,
                "F_A2 = F_B·x_1/(x_1+x_2) = 120·1/6");

            // F_B forward of the FORWARD support: hull cantilevers end-on, outside Figure 12.
            var outside = Run(Fixture(lFoh: 4.0, dFoh: 0.9, fb: 100, fbX: 11.0), false);
            Chk("Fig 12  F_B outside the span refuses", 0, outside.Computed ? 1 : 0, 0.1,
                "x = 11 m is forward of both supports (9 and 3) — the reactions reverse");
            Chk("Fig 12  and says why", 1, outside.Why.Contains("between two supports") ? 1 : 0, 0.1, "refusal carries its reason");

            // --- Figure 9 a) — a WET DECK supplies the supports, not crossbeams ---------

            // Wet deck from x = 9 (forward edge) to x = 3 (aft edge), 6 m long. F_B at its
            // mid-length, 6 — centred, so each edge takes half.
            var onWetDeck = Run(Fixture(lFoh: 4.0, dFoh: 0.9, fb: 100, fbX: 6.0, wetDeck: true), false);
            Chk("Fig 9 a)  wet deck edges are the supports", 1, onWetDeck.Computed ? 1 : 0, 0.1,
                onWetDeck.Computed ? "forward and aft wet deck edges, no discrete beams" : onWetDeck.Why);
            Chk("Fig 9 a)  wet deck SM carried through", 900.0, onWetDeck.Supports[0].SmCm3, 0.1,
                "the wet deck's own section modulus, not a crossbeam's");
            Chk("Fig 9 a)  detected as a wet deck", 1, IsWetDeck(Fixture(4.0, 0.9, 100, 6.0, wetDeck: true).Vessel) ? 1 : 0, 0.1, "cross_structure = wet_deck");
            Chk("Fig 9 b/c/d  detected as crossbeams", 0, IsWetDeck(Fixture(4.0, 0.9, 100, 6.0).Vessel) ? 1 : 0, 0.1, "cross_structure = crossbeams");

            // F_B omitted, so it comes from flotation: m_LDC = 6 t → 58,86 kN, /2 for a
            // catamaran = 29,43 kN per hull.
            var derived = Run(Fixture(4.0, 0.9, 0, 6.0), false);
            Chk("12.9.2  F_B derived, catamaran", 29.43, derived.Fb, 0.5, "9,81·m_LDC/2 = 58,86/2 — both hulls symmetrically immersed");
            Chk("12.9.2  derived F_B still computes", 1, derived.Computed ? 1 : 0, 0.1, derived.Computed ? "no entry needed for the magnitude" : derived.Why);
            Chk("12.9.2  reactions sum to the derived F_B", 29.43,
                derived.Computed ? derived.Supports[0].Reaction + derived.Supports[1].Reaction : 0, 0.5, "vertical equilibrium holds on the derived value too");
            Chk("12.9.2  derivation is stated", 1, derived.FbSource.Contains("derived from flotation") ? 1 : 0, 0.1, "an assumed input must say where it came from");

            // Trimaran: the WHOLE 9,81·m_LDC goes on the main hull (12.9.2).
            var trimaranProject = Fixture(lFoh: 4.0, dFoh: 0.9, fb: 0, fbX: 6.0);
            trimaranProject.Vessel.HullType = "trimaran";
            var trimaranResult = Run(trimaranProject, trimaran: true);
            // The trimaran flag alone removes the halving: 9.81 × 6 = 58.86 kN.
            Chk("12.9.2  F_B derived, trimaran", 58.86, trimaranResult.Fb, 0.5, "the whole of 9,81·m_LDC on the main hull, floats taken as clear");
            Chk("12.9.2  trimaran share is flagged", 1, trimaranResult.FbSource.Contains("Conservative") ? 1 : 0, 0.1, "the split is an assumption, not a result");

            // Entered F_B overrides the derivation — and a large mismatch is questioned.
            var entered = Run(Fixture(lFoh: 4.0, dFoh: 0.9, fb: 100, fbX: 6.0), false);
            Chk("12.9.2  entry overrides the derivation", 100.0, entered.Fb, 0.1, "the designer's own hydrostatics win");
            Chk("12.9.2  divergent entry is questioned", 1, entered.FbSource.Contains("check which is intended") ? 1 : 0, 0.1,
                "100 kN against a flotation value of 29,43 kN is 3,4× — worth a word");

            // A wet deck whose two edges are COINCIDENT — both still at zero, or both entered
            // at the same station — has no span to react against, so it refuses, and asks for
            // the edges rather than inventing a span (12.9 / Figure 9 a).
            var coincident = Fixture(lFoh: 4.0, dFoh: 0.9, fb: 100, fbX: 6.0, wetDeck: true);
            // Both edges at 0 differ by less than 0.05 m, so SupportStations returns nothing and
            // Run stops at the support count.
            coincident.Vessel.WetdeckXFwdM = 0; coincident.Vessel.WetdeckXAftM = 0;   // coincident edges
            var coincidentResult = Run(coincident, false);
            Chk("Fig 9 a)  coincident edges refuse", 0, coincidentResult.Computed ? 1 : 0, 0.1, "no span between the two supports");
            Chk("Fig 9 a)  refusal names the edges", 1, coincidentResult.Why.Contains("forward and aft edges") ? 1 : 0, 0.1, "a wet deck craft has no crossbeams to be told to enter");
            Chk("Fig 9 a)  refusal says 0 is allowed", 1, coincidentResult.Why.Contains("may legitimately sit at 0") ? 1 : 0, 0.1, "the datum is arbitrary; only the separation is used");

            // And it computes once the two edges are SEPARATED, even when one of them sits at
            // x = 0 — here the aft edge at 0 and the forward edge at 6, with F_B centred at 3.
            var separated = Fixture(lFoh: 4.0, dFoh: 0.9, fb: 100, fbX: 3.0, wetDeck: true);
            // The aft edge at 0 and the forward edge at 6 m give a 6 m span, with F_B at 3 m
            // exactly mid-span.
            separated.Vessel.WetdeckXFwdM = 6.0; separated.Vessel.WetdeckXAftM = 0;
            var separatedResult = Run(separated, false);
            Chk("Fig 9 a)  aft edge at 0 is valid", 1, separatedResult.Computed ? 1 : 0, 0.1,
                separatedResult.Computed ? "edges at 6 m and 0 m, F_B at 3 m" : separatedResult.Why);
            Chk("Fig 9 a)  and splits evenly at mid span", 50.0, separatedResult.Computed ? separatedResult.Supports[0].Reaction : 0, 0.5, "F_B centred between the edges → half to each");

            // No overhangs entered → nothing to test, and the default state says so rather
            // than silently reporting "exempt".
            var noOverhangs = Fixture(4.0, 0.9, 100, 6.0);
            noOverhangs.Vessel.Overhangs = new List<Overhang>();
            var noOverhangsResult = Run(noOverhangs, false);
            // The two flags are added, so the check passes only when both are false.
            Chk("12.9.1  no overhangs → not exempt, not assessed", 0, (noOverhangsResult.Required ? 1 : 0) + (noOverhangsResult.Computed ? 1 : 0),
                0.1, "silence is the failure mode to avoid — the report asks for the inputs");

            return r;
        }
    }
}
