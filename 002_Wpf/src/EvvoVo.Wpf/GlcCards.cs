/*
 * Turns the engine's global-load result and the project's craft data into the cards for the GLC
 * page: a cross-structure card, then one card each for GLC 1 to GLC 6, in that order. Each card
 * gets a status, a colour, explanation, formula, parameter lines, result lines and editable
 * inputs. Results are found by matching fragments of check names in GlobalLoadResult.Checks, and
 * fallback status text by prefix in CaseNotes; with a null result every lookup comes back empty,
 * so cards fall back to NOT EVALUATED or NOT APPLICABLE. Each input holds a setter that writes to
 * a Project, and CommitAll runs them, so Build must come first. Build also adds default overhang
 * rows to the vessel before it reads them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Wpf
{
    /// <summary>
    /// View-model for the GLC page. Built from the engine's GlobalLoadResult plus the
    /// craft-level inputs (quartering sea, rig, cross-structure, overhangs), so the page
    /// shows the loads ISO 12215-4 section 12 defines, explains each one, and exposes the
    /// inputs it needs.
    /// </summary>
    public static class GlcCards
    {
        /// <summary>
        /// Card status colours: green marks ASSESSED (and the cross-structure card), grey marks NOT
        /// APPLICABLE or EXEMPT, amber marks NOT EVALUATED.
        /// </summary>
        private const string Green = "#15803D";
        private const string Grey = "#6B7280";
        private const string Amber = "#B45309";

        /// <summary>
        /// Up to three decimals, trailing zeros dropped, invariant culture: 12.34567 gives "12.346"
        /// and 2.5 gives "2.5", with a point even though the card texts write decimals with a
        /// comma.
        /// </summary>
        static string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the first check in Checks order whose name contains the fragment, ignoring case,
        /// or null. A null name is read as empty, so it never matches a non-empty fragment. The
        /// order of Checks decides the winner when a fragment sits inside several names.
        /// </summary>
        static CheckResult Find(GlobalLoadResult g, string frag)
        {
            if (g is null) return null;
            foreach (var c in g.Checks)
                if ((c.Name ?? "").IndexOf(frag, System.StringComparison.OrdinalIgnoreCase) >= 0) return c;
            return null;
        }

        /// <summary>
        /// Same matching as Find, but collects every match in Checks order. The list is empty,
        /// never null, when nothing matches or g is null.
        /// </summary>
        static List<CheckResult> FindAll(GlobalLoadResult g, string frag)
        {
            var o = new List<CheckResult>();
            if (g is null) return o;
            foreach (var c in g.Checks)
                if ((c.Name ?? "").IndexOf(frag, System.StringComparison.OrdinalIgnoreCase) >= 0) o.Add(c);
            return o;
        }

        /// <summary>
        /// Returns the first case note starting with the prefix, ignoring case, or "" when there is
        /// none. Callers either show the note as it is or test its length.
        /// </summary>
        static string Note(GlobalLoadResult g, string startsWith)
        {
            if (g is null) return "";
            foreach (var n in g.CaseNotes)
                if (n.StartsWith(startsWith, System.StringComparison.OrdinalIgnoreCase)) return n;
            return "";
        }

        /// <summary>
        /// Copies each Detail entry of a check into the card's parameter lines, formatting values
        /// with the invariant culture. It adds nothing when the check or its Detail is null.
        /// </summary>
        static void FromDetail(GlcCase c, CheckResult chk)
        {
            if (chk?.Detail is null) return;
            foreach (var kv in chk.Detail)
                c.Params.Add(new GlcLine(kv.Key, System.Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? ""));
        }

        /// <summary>
        /// p and p.Vessel must be non-null, because both are dereferenced at once; g may be null.
        /// The returned list always holds seven cards in a fixed order, whatever the engine
        /// produced.
        /// </summary>
        public static List<GlcCase> Build(Project p, GlobalLoadResult g)
        {
            var v = p.Vessel;
            var list = new List<GlcCase>();
            // The wet-deck flag chooses the cross-structure inputs, the forced GLC 3 factor and
            // the GLC 5 exemption wording further down.
            bool wd = Iso7Glc4.IsWetDeck(v);
            // Case-insensitive substring test: a ShipType of "Sailing catamaran" counts as sail,
            // and a null ShipType counts as motor.
            bool sail = (p.ShipType ?? "").IndexOf("sail", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // Unlike the sail test, this Contains is case-sensitive, so only a HullType containing
            // lower-case "trimaran" sets the flag.
            bool tri = (v.HullType ?? "").Contains("trimaran");

            // ---------------------------------------------------------------- geometry
            var geo = new GlcCase {
                Title = "Cross structure — Figure 9 arrangement",
                Status = wd ? "WET DECK" : "CROSSBEAMS",
                StatusColour = Green,
                Explanation =
                    "Figure 9 sorts multihulls into four arrangements, and the choice is not " +
                    "cosmetic: it picks the Table 11 row that says which load cases need " +
                    "assessing, it picks the GLC 5 exemption test, and it decides which section " +
                    "properties the checks below want. A wet deck craft (Figure 9 a) carries the " +
                    "global loads in the bridgedeck structure, so the section properties are the " +
                    "WET DECK's. A craft with discrete crossbeams (b, c, d) carries them beam by beam.",
                Formula = wd ? "Figure 9 a) — GLC 5 exemption tests  L_WD ≤ 0,4·L_H"
                             : "Figure 9 b)/c)/d) — GLC 5 exemption tests  Σ L_Ci ≤ 0,4·L_H"
            };
            geo.Params.Add(new GlcLine("Basis", Iso7Glc4.StructureBasis(p)));
            // A wet deck forces factor 0,50 whatever the crossbeam flag says, so the flag only
            // matters for crossbeam craft.
            geo.Params.Add(new GlcLine("Front crossbeam between hulls",
                (v.HasFrontCrossbeam || wd ? "yes" : "no") + " → GLC 3's Table 14 factor a = "
                + (v.HasFrontCrossbeam || wd ? "0,50" : "0,67")
                + (wd ? " (a wet deck is structure between the hulls)" : "")
                + ". With one, the broaching load shares evenly; without, the leeward hull takes two thirds."));

            // The setter treats any entered value above 0.5 as yes, so 0.7 ticks the box and 0.4
            // clears it.
            geo.Inputs.Add(GlcField.Num("Front crossbeam between hulls?  1 = yes", "",
                "Table 14's factor a for GLC 3: 0,50 with a crossbeam between the hulls or floats at the fore overhang, 0,67 without. Ticking it cuts the leeward hull's broaching load by a quarter, so it is an explicit statement about the craft rather than something guessed from the beam list. A wet deck counts as structure between the hulls either way.",
                v.HasFrontCrossbeam ? 1 : 0, (pp, d) => pp.Vessel.HasFrontCrossbeam = d > 0.5, zeroIsValue: true));

            // Wet-deck craft get the wet-deck section and edge inputs here. Crossbeam craft get
            // only summary lines, because their per-beam data is entered in a separate grid.
            if (wd)
            {
                geo.Inputs.Add(GlcField.Num("Wet deck length  L_WD", "m",
                    "Length of the wet deck / bridgedeck. Drives the GLC 5 exemption.",
                    v.WetDeckLengthM, (pp, d) => pp.Vessel.WetDeckLengthM = d));
                geo.Inputs.Add(GlcField.Num("Wet deck section modulus", "cm³",
                    "About the horizontal axis — the wet deck's counterpart of a crossbeam's SM, used for the Table 12 stress.",
                    v.WetdeckSmCm3, (pp, d) => pp.Vessel.WetdeckSmCm3 = d));
                geo.Inputs.Add(GlcField.Num("Wet deck shear area  A_w", "cm²",
                    "Web / shear area of the wet deck cross structure.",
                    v.WetdeckAwCm2, (pp, d) => pp.Vessel.WetdeckAwCm2 = d));
                geo.Inputs.Add(GlcField.Num("Wet deck E·I (horizontal)", "kN·m²",
                    "Bending rigidity, for the Annex D twist analysis. D.3.5 warns the method is less suitable for a continuous cross structure — it is a grillage rather than a beam — so treat the result as a screening figure.",
                    v.WetdeckEi, (pp, d) => pp.Vessel.WetdeckEi = d));
                geo.Inputs.Add(GlcField.Num("Wet deck forward edge  x", "m",
                    "Longitudinal position of the forward edge, on the same datum as a crossbeam x*. With no discrete beams, this and the aft edge are the two supports GLC 4's buoyancy force reacts against — so they must differ from each other; only their separation is used.",
                    v.WetdeckXFwdM, (pp, d) => pp.Vessel.WetdeckXFwdM = d, zeroIsValue: true));
                geo.Inputs.Add(GlcField.Num("Wet deck aft edge  x", "m",
                    "Longitudinal position of the aft edge. 0 is a perfectly good value — the datum is yours to pick, and the aft edge is the natural place to put the origin.",
                    v.WetdeckXAftM, (pp, d) => pp.Vessel.WetdeckXAftM = d, zeroIsValue: true));
            }
            else
            {
                // A null crossbeam list is shown as a count of 0.
                geo.Params.Add(new GlcLine("Crossbeams defined", (p.Crossbeams?.Count ?? 0).ToString(CultureInfo.InvariantCulture)));
                geo.Params.Add(new GlcLine("Enter per beam", "length L_Ci, span B_BHi, longitudinal position x*, section modulus (horizontal and vertical), shear area, E·I and G·J — in the cross-structure grid below."));
            }
            list.Add(geo);

            // ---------------------------------------------------------------- GLC 1
            var m = Find(g, "GLC 1 — diagonal");
            // The twist check decides whether per-beam moments can be listed, while the card's
            // status depends only on the diagonal-load check.
            var twist = Find(g, "angle of twist");
            var g1 = new GlcCase {
                Title = "GLC 1 — Diagonal load in quartering sea",
                Status = m is not null ? "ASSESSED" : "NOT EVALUATED",
                StatusColour = m is not null ? Green : Amber,
                Explanation =
                    "The governing global case for most catamarans. The craft is supported on two " +
                    "wave crests set diagonally — one under the aft of one hull, one under the " +
                    "bow of the other — so one hull is twisted relative to the other. The result " +
                    "is a TORSIONAL moment about the transverse axis, not longitudinal bending. " +
                    "Table 11 requires it in design categories A and B for sail and motor alike.",
                Formula = m?.Formula ?? "M_TD = k_DC^0,5·(mLDC/1000)·(9,81·k_DYNM)·0,076·L_DIAG"
            };
            FromDetail(g1, m);
            // The formula shown falls back to the generic text when the check is missing or
            // carries no formula of its own.
            if (m is not null) g1.Results.Add(new GlcLine("M_TD", F(m.Required) + " kNm   (" + m.Expr + ")"));
            if (twist is not null)
            {
                g1.Results.Add(new GlcLine("Angle of twist θ (Annex D)", F(twist.Required) + " rad — " + twist.Expr));
                // Lists every check whose name contains "GLC 1 bending moment", in engine order.
                // This only happens when the twist check exists.
                foreach (var b in FindAll(g, "GLC 1 bending moment"))
                    g1.Results.Add(new GlcLine(b.Name ?? "beam", "M_B = " + F(b.Required) + " kNm"));
                g1.Params.Add(new GlcLine("Distribution", "Annex D, by strain energy. NOT shared equally — M_Bi ∝ E_i·I_i·x_i, so a stiff beam far from the centre of twist takes much more."));
            }
            else
            {
                g1.Results.Add(new GlcLine("Per-beam moments", "not available — Annex D needs each beam's E·I, span and x*. Without them GLC 1 stays a craft-level load and §12.7 cannot be combined."));
            }
            // Shown for every craft, because GLC 1 is not gated on sail or hull type.
            g1.Inputs.Add(GlcField.Num("Beam between centres of buoyancy  B_CB", "m",
                "NOT the overall beam across the hulls and not B_BH at the wet deck connection. Measured between the two demihulls' centres of buoyancy, so smaller than the overall beam by about one hull beam. Left at 0 it is derived from the beam across hulls minus one demihull beam.",
                v.BeamCbM, (pp, d) => pp.Vessel.BeamCbM = d));
            list.Add(g1);

            // ---------------------------------------------------------------- GLC 2
            var r2 = Find(g, "GLC 2");
            var combo = Find(g, "GLC 1 + GLC 2");
            var g2 = new GlcCase {
                Title = "GLC 2 — Rig loads",
                Status = !sail ? "NOT APPLICABLE" : r2 is not null ? "ASSESSED" : "NOT EVALUATED",
                StatusColour = !sail ? Grey : r2 is not null ? Green : Amber,
                Explanation = !sail
                    ? "Table 11 footnote d: only for sailing multihulls. A motor craft carries no rig load, so this case is not applicable."
                    : "The rig's righting/heeling moment resolved into a couple at the chainplates, from ISO 12215-10. Where it applies, Table 11 footnote c requires it to be COMBINED with GLC 1: the greater of 0,5·GLC1 + GLC2 and GLC1 + 0,5·GLC2.",
                Formula = sail ? "M_rig from ISO 12215-10 Clause 8; combination per Table 11 note c:\nmax(0,5·GLC1 + GLC2 ; GLC1 + 0,5·GLC2)" : "—"
            };
            if (sail)
            {
                // The setter writes only when the project has a Rig, so an edit made on a craft
                // with no rig object is dropped at commit. The input starts at 0 in that case.
                g2.Inputs.Add(GlcField.Num("Beam between chainplates  B_CP", "m",
                    "Resolves the rig moment into a chainplate couple. Without it GLC 2 cannot be evaluated even with the rigging data complete.",
                    p.Rig?.BCpM ?? 0, (pp, d) => { if (pp.Rig != null) pp.Rig.BCpM = d; }));
                if (r2 is not null) g2.Results.Add(new GlcLine("M_rig", F(r2.Required) + " kNm"));
                // The combined line is added only for sailing craft, and it explains itself when
                // the combined check is absent.
                if (combo is not null) g2.Results.Add(new GlcLine("GLC 1 + GLC 2 (12.7)", F(combo.Required) + " kNm — " + combo.Expr));
                else g2.Results.Add(new GlcLine("GLC 1 + GLC 2 (12.7)", "not combined — needs both a rig moment and an Annex D per-beam GLC 1 moment. M_TD on its own is torsional about the craft and cannot be added to a bending moment on a section."));
            }
            list.Add(g2);

            // ---------------------------------------------------------------- GLC 3
            var brokT = Find(g, "asymmetric broaching, overhang exemption");
            var brokF = Find(g, "transverse broaching force");
            // The "root moment" fragment also matches GLC 4's "overhang root moment" checks, hence
            // the name-prefix filter applied further down.
            var brokM = FindAll(g, "root moment");
            bool brokExempt = brokT is not null && brokT.Required > 0.5;
            var g3 = new GlcCase {
                Title = "GLC 3 — Asymmetric broaching",
                Status = !sail ? "NOT APPLICABLE" : brokF is not null ? "ASSESSED" : brokT is null ? "NOT EVALUATED" : brokExempt ? "NOT EVALUATED" : "EXEMPT",
                StatusColour = !sail ? Grey : brokF is not null ? Green : (brokT is not null && !brokExempt ? Grey : Amber),
                Explanation = !sail
                    ? "Table 11 footnote d: sailing multihulls only."
                    : "The craft broaches and the sail plan's transverse force is thrown onto the fore overhangs asymmetrically — the leeward hull takes the larger share. F_T1MAX is not a separate quantity you have to source: Table 14 defines it as \"the maximum value of the transverse forces exerted by the sail plan in sail configuration 1 of ISO 12215-10\", which is the configuration the rigging module already computes, so it comes straight from there. Note it is the MAXIMUM of those forces, not the design force F_AT1 — in case a that one has been scaled down by M_HD/M_HUP and would understate this case. The exemption is GLC 4's test on the BEAM rather than the depth, so the two cases can reach opposite verdicts on one craft.",
                Formula = sail
                    ? "exempt where  L_nOHi ≤ 4·B_nOHi        (Table 11 — BEAM at the root)\nF_T1MAX = max transverse force in S_C1 (ISO 12215-10)\nleeward   a·F_T1MAX      at 0,67·L_FOH\nwindward  (1−a)·F_T1MAX  at 0,67·L_FOH\na = 0,50 with a crossbeam between hulls, 0,67 without"
                    : "—"
            };
            // Detail from the exemption check is copied even for a motor craft, so the card shows
            // parameters whenever the engine produced that check.
            FromDetail(g3, brokT);
            if (sail)
            {
                g3.Params.Add(new GlcLine("Overhang inputs", "The overhang rows are in the GLC 4 section below and are shared: GLC 3 tests the BEAM at each root, GLC 4 the DEPTH. Fill in both columns — a row with only a depth is invisible to this case."));
                if (brokF is not null)
                {
                    g3.Results.Add(new GlcLine("F_T1MAX", F(brokF.Required) + " kN — " + brokF.Expr));
                    // Only checks whose names start with "GLC 3", compared case-sensitively, are
                    // listed. This drops the GLC 4 root moments caught by the same fragment.
                    foreach (var b in brokM)
                        if ((b.Name ?? "").StartsWith("GLC 3", System.StringComparison.Ordinal))
                            g3.Results.Add(new GlcLine(b.Name ?? "", "M = " + F(b.Required) + " kNm"));
                }
                else g3.Results.Add(new GlcLine("Status", Note(g, "GLC 3")));
            }
            list.Add(g3);

            // ---------------------------------------------------------------- GLC 4
            var poleT = Find(g, "GLC 4 — pitchpoling, overhang exemption");
            var poleF = Find(g, "buoyancy reactions");
            var poleM = FindAll(g, "overhang root moment");
            bool poleExempt = poleT is not null && poleT.Required > 0.5;
            // GLC 4 is built for every craft, sail or motor, so its status never reads NOT
            // APPLICABLE.
            var g4 = new GlcCase {
                Title = "GLC 4 — Longitudinal broaching / pitchpoling",
                Status = poleF is not null ? "ASSESSED" : poleT is null ? "NOT EVALUATED" : poleExempt ? "NOT EVALUATED" : "EXEMPT",
                StatusColour = poleF is not null ? Green : (poleT is not null && !poleExempt ? Grey : Amber),
                Explanation =
                    "A hull digs its stem into a wave and decelerates; the buoyancy of the immersed " +
                    "forebody has to be carried by the hull and by the cross structure. 12.9.2 " +
                    "fixes the attitude as whichever comes FIRST of a 20° bow-down trim or " +
                    "immersion of the deck at the stem (the main hull, on a trimaran). You do not " +
                    "have to source F_B: in that attitude the craft is still floating at m_LDC, so " +
                    "the buoyancy equals the weight — trim moves the centre of buoyancy, it does " +
                    "not add any. What genuinely depends on hull form is WHERE that buoyancy acts, " +
                    "so the station is the input and the magnitude is derived. Figure 12's force " +
                    "system then gives the reactions and the overhang-root moments directly. The " +
                    "case need not be assessed at all where every overhang is short relative to its " +
                    "depth." + (sail ? "  For a sailing craft the rig load and the corresponding heel/trim are per ISO 12215-10; ISO 12217-2's pitchpoling condition may guide it, but with m_LDC, not 12217's m_MO." : ""),
                Formula = "exempt where  L_OHi ≤ 4·D_OH        (12.9.1 — DEPTH at the root)\nF_A1 + F_A2 = F_B,   F_A1 = F_B·x_2/(x_1+x_2),   F_Ai = R_Ai\nM_root = R_A·L_nOHi                 (12.9.1, point of max moment)"
            };
            // Displacement in tonnes times 9.81 gives kN, with negative values clamped to 0. For 8
            // t this gives 78.48 kN, so a catamaran shows 39.24 kN per hull and a trimaran shows
            // all 78.48 kN on the main hull.
            var fbDerived = 9.81 * System.Math.Max(0, v.DisplacementT);
            var fbHull = tri ? fbDerived : fbDerived / 2.0;
            FromDetail(g4, poleT);
            // Any displacement of 0 or below shows the cannot-be-derived text instead of a force.
            g4.Params.Add(new GlcLine("F_B from flotation", v.DisplacementT > 0
                ? F(fbHull) + " kN  " + (tri ? "(9,81·m_LDC, whole weight on the main hull)" : "(9,81·m_LDC/2, per hull)")
                : "cannot be derived — loaded displacement not entered"));
            g4.Inputs.Add(GlcField.Num("Buoyancy force  F_B  (optional override)", "kN",
                "Leave blank and this is derived from flotation: the craft still floats at m_LDC in the pitchpoled attitude, so the buoyancy equals the weight. " + (tri ? "Trimaran → the whole of 9,81·m_LDC = " + F(fbDerived) + " kN is put on the main hull, the floats being taken as clear of the water. Conservative." : "Catamaran → 9,81·m_LDC/2 = " + F(fbHull) + " kN per hull.") + " Enter a value only if your own hydrostatics give a different one.",
                v.FbPitchpoleKn, (pp, d) => pp.Vessel.FbPitchpoleKn = d));

            g4.Inputs.Add(GlcField.Num("F_B station  x", "m",
                "Longitudinal position of F_B's line of action, on the same datum as the crossbeam x* and the wet deck edges. Figure 12 puts it BETWEEN the two supports; its distance to each is what splits it between them. A position of 0 is valid — it is a coordinate, not a magnitude. This is the one quantity in this case that genuinely depends on hull form: the magnitude of F_B follows from flotation, its centroid does not.",
                v.FbXM, (pp, d) => pp.Vessel.FbXM = d, zeroIsValue: true));

            // Must run before the loop: it guarantees at least the three hull rows, and three
            // float rows on a trimaran, so the overhang inputs always appear.
            EnsureOverhangs(v, tri);
            for (int i = 0; i < v.Overhangs.Count; i++)
            {
                // A per-iteration copy, so each setter keeps its own row index rather than the
                // loop variable's final value.
                int idx = i;
                var o = v.Overhangs[i];
                g4.Inputs.Add(GlcField.Num(o.Name + " — length L_nOHi", "m",
                    "Overhang length, or the distance between supports for a mid span.",
                    o.LM, (pp, d) => {
                        // The row is looked up again in the project passed at commit time, and the
                        // write is skipped if that list is null or shorter than the index. A row
                        // that has since gone then causes no exception.
                        var ov = pp.Vessel.Overhangs != null && idx < pp.Vessel.Overhangs.Count ? pp.Vessel.Overhangs[idx] : null;
                        if (ov != null) ov.LM = d;
                    }));
                g4.Inputs.Add(GlcField.Num(o.Name + " — depth at root D_nOHi", "m",
                    "Local depth of the hull/float at the overhang root, which 12.9.1 defines as the point of maximum bending moment. This is what GLC 4's exemption compares against.",
                    o.DM, (pp, d) => {
                        var ov = pp.Vessel.Overhangs != null && idx < pp.Vessel.Overhangs.Count ? pp.Vessel.Overhangs[idx] : null;
                        if (ov != null) ov.DM = d;
                    }));
                g4.Inputs.Add(GlcField.Num(o.Name + " — beam at root B_nOHi", "m",
                    "Used by GLC 3, not GLC 4: Table 11 tests L_nOHi > 4·B_nOHi for asymmetric broaching and L_nOHi > 4·D_nOHi for pitchpoling. Same inequality, different dimension, and the two can reach opposite verdicts on one craft — so both columns are needed.",
                    o.BM, (pp, d) => {
                        var ov = pp.Vessel.Overhangs != null && idx < pp.Vessel.Overhangs.Count ? pp.Vessel.Overhangs[idx] : null;
                        if (ov != null) ov.BM = d;
                    }));
            }
            if (poleF is not null)
            {
                g4.Results.Add(new GlcLine("F_B", F(poleF.Required) + " kN — " + poleF.Expr));
                // Only checks whose names start with "GLC 4" are listed. The stress is appended
                // when Detail holds the σ key, its raw value formatted by string interpolation
                // rather than by F.
                foreach (var b in poleM)
                    if ((b.Name ?? "").StartsWith("GLC 4", System.StringComparison.Ordinal))
                        g4.Results.Add(new GlcLine(b.Name ?? "root", "M = " + F(b.Required) + " kNm" +
                            (b.Detail is not null && b.Detail.ContainsKey("σ [N/mm²]") ? $",  σ = {b.Detail["σ [N/mm²]"]} N/mm²" : "")));
            }
            else g4.Results.Add(new GlcLine("Status", Note(g, "GLC 4 (longitudinal broaching")));
            list.Add(g4);

            // ---------------------------------------------------------------- GLC 5
            var lf = Find(g, "GLC 5");
            // EXEMPT depends on a case note starting with "GLC 5 exempt". Because Note returns an
            // empty string when there is none, the Length test separates EXEMPT from NOT
            // EVALUATED.
            var g5 = new GlcCase {
                Title = "GLC 5 — Longitudinal force on one hull",
                Status = lf is not null ? "ASSESSED" : (Note(g, "GLC 5 exempt").Length > 0 ? "EXEMPT" : "NOT EVALUATED"),
                StatusColour = lf is not null ? Green : (Note(g, "GLC 5 exempt").Length > 0 ? Grey : Amber),
                Explanation =
                    "One hull is decelerated relative to the other, loading the cross structure in " +
                    "its own plane — so the section modulus that resists it is the one about the " +
                    "VERTICAL axis, not the horizontal one GLC 6 uses. Exempt where the cross " +
                    "structure is long enough to be stiff in plan: " +
                    (wd ? "L_WD > 0,4·L_H for a wet deck." : "Σ L_Ci > 0,4·L_H for discrete crossbeams."),
                Formula = "F_LC = min(2,5·mLDC ; 2,5·m_HULL)  [kN, mass in tonnes]\nshared between beams in proportion to  EI_vert/B_BHi³"
            };
            FromDetail(g5, lf);
            g5.Inputs.Add(GlcField.Num("Mass of one hull  m_HULL", "kg",
                "Where entered, Table 15 takes the lesser of 2,5·mLDC and 2,5·m_HULL. Leave at 0 and mLDC governs, which is the conservative side.",
                v.HullMassKg, (pp, d) => pp.Vessel.HullMassKg = d));
            // The force line appears only when the check exists; otherwise the first note starting
            // with "GLC 5" fills the status line.
            if (lf is not null) g5.Results.Add(new GlcLine("F_LC", F(lf.Required) + " kN"));
            else g5.Results.Add(new GlcLine("Status", Note(g, "GLC 5")));
            list.Add(g5);

            // ---------------------------------------------------------------- GLC 6
            var mb = Find(g, "GLC 6");
            var g6 = new GlcCase {
                Title = "GLC 6 — Free-standing crossbeam bending",
                Status = mb is not null ? "ASSESSED" : (sail ? "NOT APPLICABLE" : "NOT EVALUATED"),
                StatusColour = mb is not null ? Green : (sail ? Grey : Amber),
                Explanation = sail && mb is null
                    ? "Table 11: usually only relevant for motor multihulls, so it is not assessed for a sailing craft."
                    : "Transverse bending of the beams connecting the hulls, from the craft's own weight acting over the beam between centres of buoyancy. Note the asymmetry in Table 16, which is not a misprint: the moment carries k_DYNM^0,5 while the shear force carries k_DYNM un-rooted.",
                Formula = "M_B = k_DC^0,5·(mLDC/1000)·9,81·k_DYNM^0,5·B_CB/8\nF   = 0,25·k_DC^0,5·(mLDC/1000)·9,81·k_DYNM"
            };
            FromDetail(g6, mb);
            // The count is rounded to the nearest integer with Math.Round's default midpoint rule,
            // so 2.5 becomes 2 and 3.5 becomes 4.
            g6.Inputs.Add(GlcField.Num("Crossbeams sharing the moment", "count",
                "12.11 allows the moment to be shared, including where the beams are replaced by a continuous structure or by many small beams. Left at 0 or 1 the whole moment goes on one beam.",
                v.CrossbeamCount, (pp, d) => pp.Vessel.CrossbeamCount = (int)System.Math.Round(d)));
            if (mb is not null) g6.Results.Add(new GlcLine("M_B per beam", F(mb.Required) + " kNm"));
            else g6.Results.Add(new GlcLine("Status", Note(g, "GLC 6")));
            list.Add(g6);

            return list;
        }

        /// <summary>
        /// Adds each standard overhang row only if no row with that name exists, ignoring case, so
        /// repeated calls never duplicate rows. Existing rows keep their values and their position,
        /// and new rows go at the end. Float rows are added only for trimarans and are never
        /// removed.
        /// </summary>
        static void EnsureOverhangs(Vessel v, bool trimaran)
        {
            void Need(string name, bool isFloat)
            {
                foreach (var o in v.Overhangs)
                    if (string.Equals(o.Name, name, System.StringComparison.OrdinalIgnoreCase)) return;
                v.Overhangs.Add(new Overhang { Name = name, IsFloat = isFloat });
            }
            // The list must exist before the first Need call, because Need walks it.
            v.Overhangs ??= new List<Overhang>();
            Need("Forward, hull", false);
            Need("Mid span, hull", false);
            Need("Aft, hull", false);
            if (trimaran)
            {
                Need("Forward, float", true);
                Need("Mid span, float", true);
                Need("Aft, float", true);
            }
        }

        /// <summary>Push every input in the cases into the project, so it survives leaving the page.</summary>
        public static void CommitAll(IEnumerable<GlcCase> cases, Project p)
        {
            // A null sequence does nothing. Otherwise every input of every card is committed in
            // card order to the project given here, which the setters receive as their own
            // argument rather than the project Build read from.
            if (cases is null) return;
            foreach (var c in cases)
                foreach (var f in c.Inputs)
                    f.Commit(p);
        }
    }
}
