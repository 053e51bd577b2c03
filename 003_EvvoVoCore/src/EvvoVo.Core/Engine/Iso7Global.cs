/*
 * Computes the EN ISO 12215-7 global load cases for a multihull and collects them into a
 * GlobalLoadResult made of CheckResult entries and free-text case notes. Run is the single entry
 * point. It resolves B_CB and the diagonal length, reports GLC 1 and spreads it over the beams
 * through Iso7AnnexD, then uses the ship type to choose GLC 6 or the sailing cases GLC 2 and GLC
 * 3. It also decides whether GLC 5 is exempt and runs GLC 4 for every multihull that reaches it.
 * The totals it gathers (GLC 6 moment and shear, GLC 2 rig moment, GLC 5 force and the Annex D
 * result) go to CrossbeamChecks, which turns each beam's share into stresses against the Table 12
 * allowables. Glc3Block and Glc4Block wrap the Iso7Glc3 and Iso7Glc4 results the same way, and F
 * formats most of the numbers printed in the expression strings.
 */
using System;
using System.Collections.Generic;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// Global load conditions for multihulls — EN ISO 12215-7:2020 Clause 12:
    /// twisting (GLC 1, with the Annex D distribution), rig loads (GLC 2), asymmetric
    /// broaching (GLC 3), pitchpoling (GLC 4), longitudinal force (GLC 5) and crossbeam
    /// bending (GLC 6), followed by the per-crossbeam stress checks.
    /// </summary>
    public static class Iso7Global
    {
        /// <summary>
        /// Clause prefixes joined to section numbers in each check's Clause text; P10 is used only
        /// for the rig and broaching references.
        /// </summary>
        const string P7 = "EN ISO 12215-7:2020";
        const string P10 = "EN ISO 12215-10:2020";

        /// <summary>
        /// Returns null for any hull type outside IsMultihull, and a result holding only a note
        /// when B_CB is unavailable. Otherwise each case adds either checks or a note saying why it
        /// was skipped. kDC and kDynm go into the formulas exactly as passed, with no range check
        /// here.
        /// </summary>
        public static GlobalLoadResult Run(Project p, double kDC, double kDynm)
        {
            var v = p.Vessel;
            // A null HullType fails every comparison in IsMultihull, so null returns here, and the
            // later HullType.Contains calls never see a null.
            if (!IsMultihull(v.HullType)) return null;

            var r = new GlobalLoadResult();
            // Displacement in tonnes becomes kilograms, floored at 1 kg so zero or negative input
            // still gives a positive mass. For example 5 t becomes 5000 kg; every formula below
            // divides it back by 1000.
            double mLdc = Math.Max(1.0, v.DisplacementT * 1000.0);
            // A non-positive L falls back to 10 m, which then feeds L_DIAG, the angle and the
            // 0,4·L_H test of GLC 5.
            double lwl = v.L > 0 ? v.L : 10.0;

            // B_CB = beam between the CENTRES OF BUOYANCY, which is NOT B_BH.
            // If B_CB is neither entered nor derivable, GLC 1 and GLC 6 are not run.
            double bCb = v.BeamCbM;
            // Kept in GLC 1's detail so the report shows whether B_CB came from input or from the
            // derivation below.
            string bCbNote = "entered";
            // The derivation needs BDk and B both positive and BDk above half of B. For example
            // BDk 8 m and B 2 m give 8 − 1 = 7 m.
            if (bCb <= 0 && v.BDk > 0 && v.B > 0 && v.BDk > v.B / 2)
            {
                bCb = v.BDk - v.B / 2.0;
                bCbNote = "derived: beam across hulls " + F(v.BDk) + " − one demihull beam " + F(v.B/2) + " = " + F(bCb) + " m (exact for symmetric demihulls)";
            }
            // This return leaves the result with one note and no checks. It also skips GLC 2 to
            // GLC 5 and the crossbeam checks that follow.
            if (bCb <= 0)
            {
                r.CaseNotes.Add("⚠ B_CB (beam between centres of buoyancy) is not entered and could not be derived, so GLC 1 and GLC 6 cannot be evaluated. Both governing global cases for a catamaran depend on it — enter it, or enter the beam across hulls and the moulded breadth.");
                return r;
            }

            // Iso7Glc4.StructureBasis describes the cross structure; adding it before any case
            // puts it at the head of the case notes.
            r.CaseNotes.Add("Cross structure — " + Iso7Glc4.StructureBasis(p));
            // α is only reported, not used in a formula. For example L_WL 10 m and B_CB 7 m give
            // atan2(7, 10) ≈ 35,0° and L_DIAG = √149 ≈ 12,21 m.
            double angleDeg = Math.Atan2(bCb, Math.Max(lwl, 1e-6)) * 180.0 / Math.PI;
            double diag = Math.Sqrt(lwl * lwl + bCb * bCb);
            string clampNote = "";
            // Only multihull types outside IsCatamaran, which here means trimaran, have L_DIAG
            // limited to 1,4·L_WL. With L_WL 10 m the cap is 14 m, so 12,21 m passes unchanged and
            // no cap note is written.
            if (!IsCatamaran(v.HullType)) { double capped = Math.Min(diag, 1.4 * lwl); if (capped < diag) clampNote = "trimaran: L_DIAG capped at 1,4·L_WL = " + F(capped) + " m"; diag = capped; }

            // For example k_DC 1, 5000 kg, k_DYNM 1 and L_DIAG 12,21 m give 1·5·9,81·0,076·12,21 ≈
            // 45,5 kNm. This unrounded M_TD is the value handed to Annex D below.
            double mTD = Math.Sqrt(kDC) * (mLdc / 1000.0) * (9.81 * kDynm) * 0.076 * diag;
            var glc1 = new CheckResult { Name = "GLC 1 — diagonal load, quartering sea", Quantity = "torsional_moment", Unit = "kNm",
                Required = Math.Round(mTD, 1), Clause = P7 + " 12.5 (Table 13)",
                Formula = "M_TD = k_DC^0,5·(mLDC/1000)·(9,81·k_DYNM)·0,076·L_DIAG",
                Expr = "M_TD = " + F(Math.Sqrt(kDC)) + "·" + F(mLdc/1000.0) + "·(9,81·" + F(kDynm) + ")·0,076·" + F(diag) + " = " + F(mTD) + " kNm" };
            // Detail values are rounded copies for display only; the unrounded mTD, diag and bCb
            // carry on into the later calculations.
            glc1.Detail["L_DIAG [m]"] = Math.Round(diag, 3);
            glc1.Detail["α [°]"] = Math.Round(angleDeg, 1);
            glc1.Detail["B_CB [m]"] = Math.Round(bCb, 3);
            glc1.Detail["B_CB source"] = bCbNote;
            glc1.Detail["B_CB definition"] = "beam between CENTRES OF BUOYANCY (Table 1) — not the overall beam across the hulls, and not B_BH at the wet deck connection";
            glc1.Detail["L_WL [m]"] = Math.Round(lwl, 3);
            glc1.Detail["basis"] = "torsional moment about the TRANSVERSE axis: the craft supported by two wave crests, one under the aft of one hull and one under the bow of the other. The 0,076 is a symmetrical triangular load on a simply supported beam (q₁L²/12) with supports 0,46·L_DIAG apart (Table 13 NOTE 1).";
            if (clampNote.Length > 0) glc1.Notes.Add(clampNote);
            glc1.Notes.Add("May be replaced by any documented value, including a full buoyancy calculation against a sinusoidal swell (12.5).");
            r.Checks.Add(glc1);
            r.CaseNotes.Add("GLC 1 assessed — M_TD = " + F(mTD) + " kNm.");

            // Annex D Table D.1 distributes M_TD as a per-beam bending moment M_Bi and
            // point load F_Bi.
            var twist = Iso7AnnexD.Twist(p, mTD, v.HullType.Contains("trimaran"));
            // When Annex D cannot run, only M_TD is reported and twist.Why supplies the reason.
            // Both the per-beam checks and the combined GLC 1 + GLC 2 moment depend on this
            // branch.
            if (twist.Computed)
            {
                // glc1 is reused for a second check, the twist angle. The first GLC 1 check is
                // already in r.Checks, so reassigning the variable does not remove it.
                glc1 = new CheckResult {
                    Name = "GLC 1 — angle of twist (Annex D)", Quantity = "angle", Unit = "rad",
                    Required = Math.Round(twist.Theta, 4), Clause = P7 + " Annex D, Table D.1",
                    Formula = "θ = M_TD / [Σ(12·E_i·I_i·x_i²/B_Bi³) + Σ(G_i·J_i/B_Bi)]",
                    Expr = "θ = " + F(mTD) + " / (" + F(twist.SumBending) + " + " + F(twist.SumTorsion)
                        + ") = " + F(twist.Theta) + " rad" };
                glc1.Detail["x*_CT centre of twist [m]"] = Math.Round(twist.XCt, 3);
                glc1.Detail["Σ 12·E·I·x²/B³ [kNm]"] = Math.Round(twist.SumBending, 2);
                glc1.Detail["Σ G·J/B [kNm]"] = Math.Round(twist.SumTorsion, 2);
                glc1.Detail["beams in the analysis"] = twist.Beams.Count;
                foreach (var n in twist.Notes) glc1.Notes.Add(n);
                r.Checks.Add(glc1);

                // One check per beam Annex D loaded, each carrying its signed M_Bi and F_Bi. The
                // same MB values later drive the 12.7 combination in Run and the combined stress
                // in CrossbeamChecks.
                foreach (var b in twist.Beams)
                {
                    var bc = new CheckResult {
                        Name = b.Name + " — GLC 1 bending moment (Annex D)", Quantity = "bending_moment", Unit = "kNm",
                        Required = Math.Round(b.MB, 2), Clause = P7 + " Annex D, Table D.1",
                        Formula = "M_Bi = 6·E_i·I_i·θ·x_i / B_BHi²,  F_Bi = 2·M_Bi/B_BHi",
                        Expr = "M_B = 6·" + F(b.EiHoriz) + "·" + F(twist.Theta) + "·" + F(b.X) + " / "
                            + F(b.Bbhi) + "² = " + F(b.MB) + " kNm,  F_B = " + F(b.FB) + " kN" };
                    bc.Detail["x*_i [m]"] = Math.Round(b.XStar, 3);
                    bc.Detail["x_i from centre of twist [m]"] = Math.Round(b.X, 3);
                    bc.Detail["E·I horizontal [kNm²]"] = Math.Round(b.EiHoriz, 1);
                    bc.Detail["G·J [kNm²]"] = Math.Round(b.Gj, 1);
                    bc.Detail["F_Bi [kN]"] = Math.Round(b.FB, 3);
                    if (b.X < 0) bc.Notes.Add("Aft of the centre of twist, so this beam's moment acts the opposite way to a forward beam's. Only the magnitude is checked against an allowable.");
                    r.Checks.Add(bc);
                }
                r.CaseNotes.Add("GLC 1 distributed per Annex D — θ = " + F(twist.Theta) + " rad, centre of " + string.Format("twist at x* = {0} m, {1} beam(s) loaded.", F(twist.XCt), twist.Beams.Count));
            }
            else
            {
                r.CaseNotes.Add("GLC 1 not distributed to the crossbeams — " + twist.Why + " Annex D is what turns M_TD into a per-beam moment, so without it GLC 1 stays a reported load and §12.7 cannot be evaluated.");
            }

            // ---------------------------------------------------------------
            // GLC 6 — crossbeam transverse (vertical) bending — 12.11 (Table 16)
            //
            // Assessed for craft that are not sailing craft (Table 11).
            // ---------------------------------------------------------------
            double mBTotal = 0, fShear = 0, glc5Total = 0, glc2Total = 0;
            // A ship type containing "sail" in any letter case counts as sailing; a null ShipType
            // is treated as empty and so as non-sailing. This flag gives GLC 6 to non-sailing
            // craft and GLC 2 and GLC 3 to sailing craft, and no craft gets both.
            bool sail = (p.ShipType ?? "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!sail)
            {
                // For example k_DC 1, 5000 kg, k_DYNM 4 and B_CB 7 m give M_B = 1·5·9,81·2·7/8 ≈
                // 85,8 kNm. The shear is F = 0,25·1·5·9,81·4 ≈ 49,1 kN, so k_DYNM enters M_B
                // rooted and F unrooted.
                double mB = Math.Sqrt(kDC) * (mLdc / 1000.0) * 9.81 * Math.Sqrt(kDynm) * bCb / 8.0;
                double f = 0.25 * Math.Sqrt(kDC) * (mLdc / 1000.0) * 9.81 * kDynm;
                // The moment is shared between the crossbeams; CrossbeamCount is the
                // user's to set.
                int nBeams = Math.Max(1, v.CrossbeamCount);
                // A CrossbeamCount below one is treated as one. With two beams the 85,8 kNm
                // example gives 42,9 kNm each. CrossbeamChecks divides by the number of entries in
                // Crossbeams instead, which need not equal this count.
                double mBEach = mB / nBeams;
                var glc6 = new CheckResult { Name = "GLC 6 — crossbeam bending", Quantity = "bending_moment", Unit = "kNm",
                    Required = Math.Round(mBEach, 1), Clause = P7 + " 12.11 (Table 16)",
                    Formula = "M_B = k_DC^0,5·(mLDC/1000)·9,81·k_DYNM^0,5·B_CB/8",
                    Expr = "M_B = " + F(mB) + " kNm total" + (nBeams > 1 ? string.Format(" ÷ {0} crossbeams = {1} kNm each", nBeams, F(mBEach)) : " on one crossbeam") };
                glc6.Detail["M_B total [kNm]"] = Math.Round(mB, 1);
                glc6.Detail["crossbeams sharing"] = nBeams;
                glc6.Detail["F shear total [kN]"] = Math.Round(f, 1);
                glc6.Detail["F formula"] = "F = 0,25·k_DC^0,5·(mLDC/1000)·9,81·k_DYNM";
                glc6.Detail["k_DYNM note"] = "M_B uses k_DYNM^0,5 while F uses k_DYNM un-rooted — as printed in Table 16; the two are deliberately not parallel.";
                if (v.CrossbeamCount <= 1) glc6.Notes.Add("Crossbeam count not entered — the whole moment is placed on one beam. 12.11 allows it to be shared, including where crossbeams are replaced by a continuous structure or many small beams.");
                r.Checks.Add(glc6);
                // Totals, not per-beam values, are kept for CrossbeamChecks, which divides them
                // again. On the sailing path both stay 0, so no GLC 6 stress check can be
                // produced.
                mBTotal = mB; fShear = f;
                r.CaseNotes.Add("GLC 6 assessed — M_B = " + F(mB) + " kNm total, F = " + F(f) + " kN.");
            }
            else
            {
                r.CaseNotes.Add("GLC 6 not assessed — Table 11: usually only relevant for motor craft.");
            }

            // -- GLC 5 longitudinal force on one hull — 12.10 (Table 15) --
            // F_LC = min(2,5·mLDC ; 2,5·m_HULL). Exempt where the wet deck length, or
            // the summed crossbeam length, exceeds 0,4·L_H.
            double lOverh = 0.4 * lwl;
            // Which length is tested depends on whether Iso7Glc4.IsWetDeck sees a wet deck. The
            // threshold uses L_WL as the length, so L_WL 10 m gives 4 m.
            bool wdPresent = Iso7Glc4.IsWetDeck(v);
            // A null Crossbeams list gives a sum of 0. That sum never exceeds the threshold, so
            // GLC 5 is then assessed.
            double sumLci = 0; if (p.Crossbeams != null) foreach (var cb in p.Crossbeams) sumLci += cb.LengthM;
            // Both branches also require the length to be positive, so a length that was never
            // entered cannot exempt the craft. For example a 5 m wet deck against 4 m is exempt,
            // and glc5Total stays 0.
            if ((wdPresent ? v.WetDeckLengthM > 0 && v.WetDeckLengthM > lOverh
                           : sumLci > 0 && sumLci > lOverh))
            {
                r.CaseNotes.Add(wdPresent
                    ? "GLC 5 exempt — L_WD = " + F(v.WetDeckLengthM) + " m > 0,4·L_H = " + F(lOverh)
                      + " m (Table 11 row a / 12.10.1)."
                    : "GLC 5 exempt — Σ L_Ci = " + F(sumLci) + " m > 0,4·L_H = " + F(lOverh)
                      + " m (Table 11 rows b/c/d / 12.10.1). This test was previously only applied to "
                      + "a wet deck, so a crossbeam craft never got it.");
            }
            else
            {
                // The force in kN is 2,5 times the mass in tonnes. For example 5000 kg gives 12,5
                // kN, while a 1800 kg hull gives 4,5 kN, which is smaller and governs. Without a
                // hull mass only the mLDC branch is available.
                double f2 = 2.5 * (mLdc / 1000.0);
                string basis = "2,5·mLDC (m_HULL not entered)";
                if (v.HullMassKg > 0)
                {
                    double alt = 2.5 * (v.HullMassKg / 1000.0);
                    if (alt < f2) { f2 = alt; basis = "2,5·m_HULL governs"; }
                    else basis = "2,5·mLDC governs";
                }
                var glc5 = new CheckResult { Name = "GLC 5 — longitudinal force on one hull", Quantity = "force", Unit = "kN",
                    Required = Math.Round(f2, 1), Clause = P7 + " 12.10 (Table 15)",
                    Formula = "F_LC = min(2,5·mLDC ; 2,5·m_HULL)",
                    Expr = "F_LC = " + F(f2) + " kN  (" + basis + ")" };
                glc5.Detail["basis"] = basis;
                glc5.Detail["deceleration"] = "≈ 0,25 g (Table 15 NOTE 1)";
                glc5.Detail["distribution"] = "F_Li = F_L·(EI/B_BHi³)_i / Σ(EI/B_BHi³)_i, and M_Li = F_Li·B_Bi. EI is taken about a VERTICAL axis (Table 15 NOTE 2) — this is in-plane horizontal bending, not the vertical bending of GLC 6.";
                if (v.HullMassKg <= 0) glc5.Notes.Add("Mass of one hull not entered, so only the mLDC branch was available — F_LC is an upper bound.");
                glc5.Notes.Add("Distribution across crossbeams needs each beam's EI about a vertical axis, which the project does not hold; the total force is reported instead.");
                r.Checks.Add(glc5);
                // f2 is positive on every assessed path, so glc5Total > 0 doubles as the "GLC 5
                // assessed" flag passed to CrossbeamChecks.
                glc5Total = f2;
                r.CaseNotes.Add("GLC 5 assessed — F_LC = " + F(f2) + " kN.");
            }

            // ---------------------------------------------------------------
            // GLC 2 — rig loads — EN ISO 12215-10:2020, routed through 12.6,
            // then GLC 3 — asymmetric broaching. Sailing craft only.
            // ---------------------------------------------------------------
            if (sail)
            {
                // Iso12215p10.Compute works from the project, not from any value computed above. A
                // valid result whose FChd is not positive is reported as missing B_CP.
                var rig = Iso12215p10.Compute(p);
                if (rig.Valid && rig.FChd > 0)
                {
                    // The moment and forces are divided by 1000 throughout this branch to show
                    // them in kNm and kN.
                    double mRigKnm = rig.MDSails / 1000.0;
                    glc2Total = mRigKnm;
                    var glc2 = new CheckResult { Name = "GLC 2 — rig loads", Quantity = "moment", Unit = "kNm",
                        Required = Math.Round(mRigKnm, 1), Clause = P7 + " 12.6 (via " + P10 + ")",
                        Formula = "M_rig = M_D·(h_CET1 − H_BI)/(h_CET1 + h_CLR); F_CH = M_rig/(B_CP/2)·k_DSR CORR",
                        Expr = "M_rig = " + F(mRigKnm) + " kNm,  F_CH = " + F(rig.FChd/1000.0)
                             + " kN at each chainplate  (case " + rig.Case + ", M_D = " + F(rig.MD/1000.0) + " kNm)" };
                    glc2.Detail["M_D [kNm]"] = Math.Round(rig.MD / 1000.0, 1);
                    glc2.Detail["share above deck"] = Math.Round(rig.KAbove, 3);
                    glc2.Detail["F_CH static [kN]"] = Math.Round(rig.FChs / 1000.0, 1);
                    glc2.Detail["F_CH dynamic [kN]"] = Math.Round(rig.FChd / 1000.0, 1);
                    glc2.Notes.Add("Rig loads are point loads (mast compression, shroud or mainsheet pull). Where one is not applied directly to a crossbeam it decomposes into the fraction that is, plus a torsional moment — not resolved here, because the project holds no mast-step or chainplate positions.");
                    glc2.Notes.Add("Mast compression itself needs EN ISO 12215-10:2020 Clause 8.4, which is not implemented; only the transverse couple is reported.");
                    r.Checks.Add(glc2);

                    // 12.7 — GLC 1 + GLC 2 combination. The GLC 1 term is the largest
                    // Annex D per-beam bending moment, not M_TD itself.
                    var gmax = 0.0;
                    // gmax starts at 0, so only a beam with a positive MB can raise it. If none
                    // does, the combination is skipped and a note explains why.
                    foreach (var b in twist.Beams)
                        if (b.MB > gmax) gmax = b.MB;
                    if (gmax > 0)
                    {
                        // For example gmax 20 kNm and rig 30 kNm give 0,5·20 + 30 = 40 against 20
                        // + 15 = 35, so 40 kNm governs. The first form wins whenever the rig
                        // moment exceeds the GLC 1 term.
                        var a7a = 0.5 * gmax + mRigKnm;
                        var a7b =       gmax + 0.5 * mRigKnm;
                        var m7 = Math.Max(a7a, a7b);
                        var glc7 = new CheckResult { Name = "GLC 1 + GLC 2 combined", Quantity = "moment", Unit = "kNm",
                            Required = Math.Round(m7, 1), Clause = P7 + " 12.7",
                            Formula = "max(0,5·GLC1 + GLC2 ; GLC1 + 0,5·GLC2)",
                            Expr = "max(0,5·" + F(gmax) + " + " + F(mRigKnm) + " ; " + F(gmax)
                                 + " + 0,5·" + F(mRigKnm) + ") = " + F(m7) + " kNm" };
                        glc7.Detail["GLC 1 term [kNm]"] = Math.Round(gmax, 2);
                        glc7.Detail["GLC 1 basis"] = "largest Annex D per-beam moment from M_TD, not GLC 6 and not M_TD itself — a torsional craft moment and a transverse bending moment cannot be added";
                        glc7.Detail["GLC 2 term [kNm]"] = Math.Round(mRigKnm, 2);
                        glc7.Notes.Add("Combined as transverse bending moments on the cross structure. 12.7 does not state the quantity to combine on; if the two cases are combined at stress level instead the result differs wherever they load different sections.");
                        r.Checks.Add(glc7);
                        r.CaseNotes.Add("GLC 1 + GLC 2 combined (12.7) — " + F(m7) + " kNm.");
                    }
                    else
                    {
                        r.CaseNotes.Add("GLC 1 + GLC 2 (12.7) not combined — Annex D produced no per-beam GLC 1 "
                            + "moment, and M_TD on its own is a torsional moment about the craft, not a bending "
                            + "moment on a section, so there is nothing defensible to add the rig moment to. "
                            + "Enter each crossbeam's E·I, B_BHi and x* to unblock it.");
                    }
                    // Added after the combination's note, so the case notes list 12.7 before GLC 2
                    // itself.
                    r.CaseNotes.Add("GLC 2 assessed — M_rig = " + F(mRigKnm) + " kNm, F_CH = " + F(rig.FChd / 1000.0) + " kN per chainplate.");
                }
                else
                {
                    r.CaseNotes.Add("GLC 2 (rig loads) not assessed — "
                        + (rig.Valid ? "B_CP (beam between chainplates) is not entered on the rigging tab, so the rig moment cannot be resolved into a chainplate couple."
                                     : rig.Why + " Complete the rigging data to unblock GLC 2."));
                }
                // GLC 3 is reached only inside the sailing branch, so the sail argument is always
                // true here. It runs whether or not GLC 2 was assessed.
                Glc3Block(p, r, v.HullType.Contains("trimaran"), sail);
            }

            // ---------------------------------------------------------------
            // GLC 4 — longitudinal broaching / pitchpoling — 12.9
            // ---------------------------------------------------------------
            r.CaseNotes.Add("GLC 4 — see the pitchpoling block below.");
            // GLC 4 runs for every multihull that got past the B_CB check, sailing or not.
            Glc4Block(p, r, kDC, v.HullType.Contains("trimaran"));

            r.CaseNotes.Add("Simplified method of 12.3.2. The enhanced method of 12.3.3 is a FEM analysis and is not performed here.");

            // ---------------------------------------------------------------
            // Crossbeam stress checks against Table 12 — 12.6, 12.7, 12.10, 12.11
            // ---------------------------------------------------------------
            CrossbeamChecks(p, r, glc2Total, mBTotal, fShear, glc5Total, glc5Total > 0, twist);
            r.CaseNotes.Add("Table 12 design stresses: FRP 0,5·σut and 0,5·σuc (both), aluminium 0,7·σyw, steel 0,8·σy direct / 0,45·σy shear; buckling 0,5·σ_buckling and 0,4·τ_buckling. Buckling is not checked here.");
            return r;
        }

        // Table 12 design stresses — steel 0,8·σy direct and 0,45·σy shear,
        // otherwise aluminium (welded) 0,7·σyw for both.
        static (double sDirect, double sShear, string basis) Table12(Material m)
        {
            // For example a steel with σy 235 N/mm² gets σd = 188 N/mm² and τd ≈ 105,8 N/mm².
            if (Materials.IsSteel(m))
            {
                double sy = IsoMetal.UnweldedYield(m);
                return (0.8 * sy, 0.45 * sy, string.Format("steel: σd = 0,8·σy, τd = 0,45·σy (σy = {0:0} N/mm²)", sy));
            }
            // σyw is recovered from IsoMetal.StiffSigmaD by dividing out its 0,7.
            double syw = IsoMetal.StiffSigmaD(m) / 0.7;
            return (0.7 * syw, 0.7 * syw, string.Format("aluminium (welded): σd = τd = 0,7·σyw (σyw = {0:0} N/mm²)", syw));
        }

        /// <summary>
        /// Adds per-beam stress checks from the totals Run collected. Required holds the computed
        /// stress and Actual the Table 12 allowable. Each check is guarded by its own inputs, so a
        /// beam missing a section modulus, web area or vertical stiffness simply gets fewer checks.
        /// </summary>
        static void CrossbeamChecks(Project p, GlobalLoadResult r, double mRigKnm, double mBTotalKnm,
                                     double fShearKn, double flcKn, bool glc5Assessed, Iso7AnnexD.TwistResult twist)
        {
            // Fallback for a beam whose material name is missing or has no match: the project's
            // first material, else a default Material.
            Material Def() => p.Materials.Count > 0 ? p.Materials[0] : new Material();

            var beams = p.Crossbeams;
            if (beams == null || beams.Count == 0)
            {
                r.CaseNotes.Add("No crossbeams defined, so the loads above are reported without utilisation. Add crossbeams with their section modulus and web area to check them against Table 12.");
                return;
            }
            // The lookup ignores letter case. Materials with null names are skipped, and when a
            // name repeats the later material wins.
            var mats = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in p.Materials) if (m.Name != null) mats[m.Name] = m;

            // Each beam takes an equal share of the GLC 6 and GLC 2 totals.
            double mGlc6 = mBTotalKnm / Math.Max(1, beams.Count);
            double mGlc2 = mRigKnm   / Math.Max(1, beams.Count);

            // Per-beam GLC 1 bending moment from Annex D Table D.1, M_Bi. Keyed by the
            // beam's ORIGINAL index in the project, which is what twist.Beams.Index carries.
            var mBeam = new Dictionary<int, double>();
            // Only a computed twist supplies moments. A beam Annex D did not include has no entry,
            // so TryGetValue below returns 0, which disables that beam's combined check.
            if (twist != null && twist.Computed)
                foreach (var b in twist.Beams) mBeam[b.Index] = b.MB;

            // This only adds a note; the loop still runs, but with all three loads at zero every
            // guard fails and no stress check is added.
            if (mBTotalKnm <= 0 && mRigKnm <= 0 && flcKn <= 0)
            {
                r.CaseNotes.Add(string.Format("{0} crossbeam section(s) entered but no case loads them: ", beams.Count)
                    + "GLC 6 was not assessed, GLC 5 is exempt or undistributed, and GLC 1 is a torsional load "
                    + "that is not reduced to a single section. The sections are recorded; nothing is checked against them.");
            }
            double sumEi = 0;
            // Only beams with both EiVert and BbhiM positive enter the stiffness sum. The GLC 5
            // check below has the same condition, so the shares of the qualifying beams add up to
            // 1.
            foreach (var cb in beams) if (cb.EiVert > 0 && cb.BbhiM > 0) sumEi += cb.EiVert / Math.Pow(cb.BbhiM, 3);
            for (int i = 0; i < beams.Count; i++)
            {
                var cb = beams[i];
                // Index i must match the original project index that Annex D stored in b.Index for
                // the lookup to find this beam's moment.
                mBeam.TryGetValue(i, out double mBi);
                var m = cb.Material != null && mats.TryGetValue(cb.Material, out var mm) ? mm : Def();
                // Allowables follow each beam's own material, so beams of different materials can
                // have different σd and τd.
                var (sD, sT, basis) = Table12(m);
                string nm = string.IsNullOrWhiteSpace(cb.Name) ? "Crossbeam" : cb.Name;

                // GLC 2 — rig bending stress on this beam's share.
                if (cb.SmCm3 > 0 && mGlc2 > 0)
                {
                    // kNm × 1e6 gives N·mm and cm³ × 1000 gives mm³, so the ratio is in N/mm². For
                    // example 15 kNm on 300 cm³ gives 15e6 / 3e5 = 50 N/mm².
                    double sig = mGlc2 * 1e6 / (cb.SmCm3 * 1000.0);   // N/mm²
                    var rc = new CheckResult { Name = nm + " — GLC 2 rig bending stress", Quantity = "stress", Unit = "N/mm²",
                        Required = Math.Round(sig, 1), Actual = Math.Round(sD, 1), Clause = P7 + " 12.6 / Table 12",
                        Formula = "σ = M_rig / SM(horizontal)",
                        Expr = "σ = " + F(mGlc2) + " kNm / " + F(cb.SmCm3) + " cm³ = " + F(sig) + " N/mm² vs σd = " + F(sD) };
                    rc.Detail["σd basis"] = basis;
                    rc.Detail["M_rig share [kNm]"] = Math.Round(mGlc2, 1);
                    rc.Notes.Add("Shared equally between the beams, as GLC 6 is. Where the mast steps on one beam rather than on the cross structure as a whole, that beam carries more than its share and this is unconservative for it.");
                    r.Checks.Add(rc);
                }

                // GLC 1 + GLC 2 combination — §12.7 (Table 11 note c).
                //   M_c = max( 0,5·GLC1 + GLC2 ; GLC1 + 0,5·GLC2 )
                //   σ   = M_c / SM(horizontal)   vs   σ_d (Table 12)
                if (cb.SmCm3 > 0 && mBi > 0 && mGlc2 > 0)
                {
                    // Same combination rule as Run's 12.7 check, but using this beam's own M_Bi
                    // and its equal share of the rig moment. For example M_Bi 20 kNm and a 15 kNm
                    // share give c1 = 25 and c2 = 27,5, so 27,5 kNm governs.
                    double c1 = 0.5 * mBi + mGlc2;
                    double c2 =       mBi + 0.5 * mGlc2;
                    double mGlc7 = Math.Max(c1, c2);
                    double sigC = mGlc7 * 1e6 / (cb.SmCm3 * 1000.0);
                    var cc = new CheckResult { Name = nm + " — GLC 1+2 combined bending stress", Quantity = "stress", Unit = "N/mm²",
                        Required = Math.Round(sigC, 1), Actual = Math.Round(sD, 1), Clause = P7 + " 12.7 / Table 11 footnote c / Table 12",
                        Formula = "M_c = max(0,5·GLC1 + GLC2 ; GLC1 + 0,5·GLC2),  σ = M_c / SM(horizontal)",
                        Expr = "0,5·GLC1 + GLC2 = 0,5×" + F(mBi) + " + " + F(mGlc2) + " = " + F(c1) + " kNm  |  "
                             + "GLC1 + 0,5·GLC2 = " + F(mBi) + " + 0,5×" + F(mGlc2) + " = " + F(c2) + " kNm  →  "
                             + "greater = " + F(mGlc7) + " kNm (" + (c1 >= c2 ? "0,5·GLC1 + GLC2" : "GLC1 + 0,5·GLC2") + ")  →  "
                             + "σ = " + F(mGlc7) + " kNm / " + F(cb.SmCm3) + " cm³ = " + F(sigC) + " N/mm² vs σd = " + F(sD) };
                    cc.Detail["σd basis"] = basis;
                    cc.Detail["GLC 1 M_Bi, Annex D [kNm]"] = Math.Round(mBi, 1);
                    cc.Detail["GLC 2 share [kNm]"] = Math.Round(mGlc2, 1);
                    cc.Detail["0,5·GLC1 + GLC2 [kNm]"] = Math.Round(c1, 1);
                    cc.Detail["GLC1 + 0,5·GLC2 [kNm]"] = Math.Round(c2, 1);
                    cc.Detail["governing alternative"] = c1 >= c2 ? "0,5·GLC1 + GLC2" : "GLC1 + 0,5·GLC2";
                    cc.Detail["margin between alternatives [kNm]"] = Math.Round(Math.Abs(c1 - c2), 1);
                    cc.Notes.Add("Combined as bending moments, not as stresses. 12.7 does not state the quantity to combine on; combining at stress level gives the same answer here, because both shares act on the same horizontal-axis modulus, but would differ if the two cases were ever taken on different sections.");
                    cc.Notes.Add("GLC 1 is this beam's own Annex D moment; the GLC 2 share is the TOTAL divided equally "
                        + string.Format("between the {0} beam(s). Where the mast steps on ", beams.Count)
                        + "one beam rather than on the cross structure as a whole, that beam carries more than its share and this is unconservative for it.");
                    cc.Notes.Add("Table 11 scopes this combination to the Figure 9 d) arrangement. It is applied here whenever both cases produce a moment, which is the cautious reading — check the arrangement before relying on it, or before dismissing it.");
                    r.Checks.Add(cc);
                }

                // GLC 6 — bending stress from this beam's share of M_B.
                if (cb.SmCm3 > 0 && mGlc6 > 0)
                {
                    // For example 42,9 kNm on 400 cm³ gives 42,9e6 / 4e5 ≈ 107,3 N/mm², compared
                    // with σd.
                    double sG = mGlc6 * 1e6 / (cb.SmCm3 * 1000.0);
                    var cG = new CheckResult { Name = nm + " — GLC 6 bending stress", Quantity = "stress", Unit = "N/mm²",
                        Required = Math.Round(sG, 1), Actual = Math.Round(sD, 1), Clause = P7 + " 12.11 / Table 12",
                        Formula = "σ = M_B / SM",
                        Expr = "σ = " + F(mGlc6) + " kNm / " + F(cb.SmCm3) + " cm³ = " + F(sG) + " N/mm² vs σd = " + F(sD) };
                    cG.Detail["σd basis"] = basis;
                    cG.Detail["M_B share [kNm]"] = Math.Round(mGlc6, 1);
                    r.Checks.Add(cG);
                }

                // GLC 6 — shear stress from F on the web area.
                if (cb.AwCm2 > 0 && fShearKn > 0)
                {
                    // kN × 1000 gives N and cm² × 100 gives mm². The full GLC 6 shear F is applied
                    // to each beam's web, not a share. For example 49,1 kN on 20 cm² gives 49 100
                    // / 2000 ≈ 24,5 N/mm² against τd.
                    double tau = fShearKn * 1000.0 / (cb.AwCm2 * 100.0);
                    var cS = new CheckResult { Name = nm + " — GLC 6 shear stress", Quantity = "stress", Unit = "N/mm²",
                        Required = Math.Round(tau, 1), Actual = Math.Round(sT, 1), Clause = P7 + " 12.11 / Table 12",
                        Formula = "τ = F / Aw",
                        Expr = "τ = " + F(fShearKn) + " kN / " + F(cb.AwCm2) + " cm² = " + F(tau) + " N/mm² vs τd = " + F(sT) };
                    cS.Detail["σd basis"] = basis;
                    r.Checks.Add(cS);
                }

                // GLC 5 — F_LC shared in proportion to EI about the vertical axis.
                if (glc5Assessed && sumEi > 0 && cb.EiVert > 0 && cb.BbhiM > 0 && cb.SmVertCm3 > 0)
                {
                    // For example two qualifying beams with EI/B³ of 30 and 10 give this beam a
                    // share of 30/40 = 0,75. Then 12,5 kN gives F_Li ≈ 9,4 kN, and with B_BHi 2 m,
                    // M_Li ≈ 18,8 kNm.
                    double share = cb.EiVert / Math.Pow(cb.BbhiM, 3) / sumEi;
                    double fLi = flcKn * share;
                    double mLi = fLi * cb.BbhiM;
                    // The stress uses SmVertCm3, the vertical-axis modulus, not SmCm3, with the
                    // same unit conversion as the other stress checks.
                    double sV = mLi * 1e6 / (cb.SmVertCm3 * 1000.0);
                    var c5 = new CheckResult { Name = nm + " — GLC 5 bending stress", Quantity = "stress", Unit = "N/mm²",
                        Required = Math.Round(sV, 1), Actual = Math.Round(sD, 1), Clause = P7 + " 12.10 / Table 12",
                        Formula = "F_Li = F_L·(EI/B_BHi³)/Σ(EI/B_BHi³),  M_Li = F_Li·B_Bi,  σ = M_Li/SM(vertical)",
                        Expr = string.Format("share {0:0}% → F_Li = {1} kN, ", share * 100, F(fLi))
                             + "M_Li = " + F(mLi) + " kNm, σ = " + F(sV) + " N/mm² vs " + F(sD) };
                    c5.Detail["stiffness share"] = Math.Round(share, 4);
                    c5.Detail["σd basis"] = basis;
                    c5.Notes.Add("SM about the VERTICAL axis — this is in-plane horizontal bending, not the vertical bending of GLC 6.");
                    r.Checks.Add(c5);
                }
            }

            // Added once, after the loop. When sumEi is positive this note is not written, even if
            // some beams lacked the data and got no GLC 5 check.
            if (sumEi <= 0 && glc5Assessed) r.CaseNotes.Add("GLC 5 not distributed — no crossbeam carries an EI about a vertical axis and a B_BHi, which the stiffness split needs. The total force is reported instead.");
            r.CaseNotes.Add("GLC 1 is reported as a load only: the torsional moment is resisted by the cross structure as a whole, and reducing it to a stress needs a structural model rather than a single section.");
        }

        /// <summary>GLC 4 — pitchpoling.</summary>
        static void Glc4Block(Project p, GlobalLoadResult r, double kDC, bool trimaran)
        {
            // The overhang stress check below uses this first-or-default material for every
            // overhang, not any crossbeam's own material.
            Material DefG() => p.Materials.Count > 0 ? p.Materials[0] : new Material();

            // Iso7Glc4.Run decides both whether GLC 4 applies (Required) and whether the reactions
            // could be found (Computed); this block only turns its results into checks.
            var g = Iso7Glc4.Run(p, trimaran);

            // 12.9.1 overhang exemption.
            CheckResult c;
            // The exemption check is recorded whenever overhangs exist, even if the block then
            // stops at the early return below. Required is stored as 1 or 0.
            if (g.Overhangs.Count > 0)
            {
                c = new CheckResult { Name = "GLC 4 — pitchpoling, overhang exemption", Quantity = "ratio", Unit = "-",
                    Required = g.Required ? 1 : 0, Clause = P7 + " 12.9.1 / Table 11",
                    Formula = "assess where L_nOHi > 4·D_nOHi   (DEPTH at the overhang root — GLC 3's twin test uses the BEAM)",
                    Expr = g.Required ? "at least one overhang exceeds 4× its root depth — GLC 4 applies"
                                       : "every overhang is within 4× its root depth — GLC 4 need not be performed (12.9.1)" };
                foreach (var oh in g.Overhangs)
                    c.Detail[oh.Name + (oh.IsFloat ? " (float)" : "")] = "L = " + F(oh.L) + " m vs 4·D = " + F(oh.Limit)
                        + " m → " + (oh.Assess ? "ASSESS" : "exempt");
                c.Notes.Add("Table 11 NOTE — \"The wish to simplify calculations and the limited bending moments due to small overhangs or distance between supports, and hulls/floats with large beam or depth are the basis for the exemption of checking.\"");
                r.Checks.Add(c);
            }

            // If either flag is false the block ends with g.Why as the note, so no reaction or
            // root-moment check is added.
            if (!g.Required || !g.Computed) { r.CaseNotes.Add("GLC 4 (longitudinal broaching / pitchpoling) — " + g.Why); return; }

            // Per the formula text, F_B is split between the supports by the opposite lever. For
            // example F_B 30 kN with x₁ 1 m and x₂ 2 m gives F_A1 = 30·2/3 = 20 kN and F_A2 = 10
            // kN.
            c = new CheckResult { Name = "GLC 4 — buoyancy reactions when pitchpoling", Quantity = "force", Unit = "kN",
                Required = Math.Round(g.Fb, 1), Clause = P7 + " 12.9.2 (Figure 12)",
                Formula = "F_A1 + F_A2 = F_B,  F_A1 = F_B·x_2/(x_1+x_2),  F_Ai = R_Ai",
                Expr = "F_B = " + F(g.Fb) + " kN at x = " + F(g.FbX) + " m  →  "
                     + string.Join(",  ", g.Supports.ConvertAll(s => s.Name + ": " + F(s.Reaction) + " kN (lever " + F(s.Lever) + " m)")) };
            c.Detail["F_B [kN]"] = Math.Round(g.Fb, 2);
            c.Detail["F_B station x [m]"] = Math.Round(g.FbX, 3);
            foreach (var s in g.Supports)
            {
                c.Detail[s.Name + " — lever to F_B [m]"] = Math.Round(s.Lever, 3);
                c.Detail[s.Name + " — R_A [kN]"] = Math.Round(s.Reaction, 2);
            }
            foreach (var n in g.Notes) c.Notes.Add(n);
            r.Checks.Add(c);

            // Overhang root moment and bending stress — 12.9.1, Table 12.
            var mats = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in p.Materials) if (m.Name != null) mats[m.Name] = m;
            var d = DefG();
            // The shear allowable is discarded; overhang roots are checked in bending only.
            var (sD, _, basis) = Table12(d);
            foreach (var oh in g.Overhangs)
            {
                // Exempt overhangs get no moment check. Name matching ignores letter case, so
                // "Fwd" or "FORWARD" selects the first support and any other name takes the last.
                if (!oh.Assess) continue;
                // A forward overhang takes the first support's reaction, any other the last.
                var sup = oh.Name.IndexOf("fwd", StringComparison.OrdinalIgnoreCase) >= 0
                       || oh.Name.IndexOf("forward", StringComparison.OrdinalIgnoreCase) >= 0
                    ? g.Supports[0] : g.Supports[g.Supports.Count - 1];
                // Cantilever moment at the root: the chosen reaction times the overhang length.
                // For example 12 kN × 1,5 m = 18 kNm.
                double mRoot = sup.Reaction * oh.L;
                CheckResult mc = new CheckResult { Name = "GLC 4 — " + oh.Name + " overhang root moment",
                    Quantity = "bending_moment", Unit = "kNm", Required = Math.Round(mRoot, 2),
                    Clause = P7 + " 12.9.1 / Table 12",
                    Formula = "M_root = R_A·L_nOHi at the overhang root, the point of maximum bending moment (12.9.1)",
                    Expr = "M = " + F(sup.Reaction) + " kN × " + F(oh.L) + " m = " + F(mRoot) + " kNm (reaction at " + sup.Name + ")" };
                mc.Detail["L_nOHi [m]"] = Math.Round(oh.L, 3);
                mc.Detail["D_nOHi [m]"] = Math.Round(oh.D, 3);
                mc.Detail["reaction used"] = sup.Name;
                // Stress uses the reacting structure's section — that is what carries the reaction.
                if (sup.SmCm3 > 0)
                {
                    double sig = mRoot * 1e6 / (sup.SmCm3 * 1000.0);
                    // Here Actual is an allowable moment, not a stress: σd in N/mm² × SM in cm³ /
                    // 1000 gives kNm, so it compares directly with Required. For example 140 N/mm²
                    // on 300 cm³ allows 42 kNm.
                    mc.Actual = Math.Round(sD * sup.SmCm3 / 1000.0, 2); mc.Detail["σ [N/mm²]"] = Math.Round(sig, 1); mc.Detail["σd [N/mm²]"] = Math.Round(sD, 1);
                    mc.Detail["σd basis"] = basis;
                    mc.Notes.Add("σ = M/SM = " + F(sig) + " N/mm² against σd = " + F(sD) + " N/mm² (Table 12). The section modulus is the cross structure's, which is what carries the reaction — the hull girder's own section at the overhang root is a separate check this tool does not hold a section for.");
                }
                else
                {
                    mc.Notes.Add("No section modulus for the reacting structure, so the moment is reported without a stress. Enter the crossbeam or wet deck SM to check it against Table 12.");
                }
                r.Checks.Add(mc);
            }
            r.CaseNotes.Add("GLC 4 assessed — F_B = " + F(g.Fb) + " kN split into " + string.Join(" and ", g.Supports.ConvertAll(s => F(s.Reaction) + " kN")) + " at the two supports.");
        }

        /// <summary>GLC 3 — asymmetric broaching, EN ISO 12215-7:2020 Table 14 / 12.2.</summary>
        static void Glc3Block(Project p, GlobalLoadResult r, bool trimaran, bool sail)
        {
            // When overhangs exist the exemption check is added first in any case, and Computed
            // alone decides whether the force checks follow.
            var g = Iso7Glc3.Run(p, trimaran, sail);

            CheckResult c;
            if (g.Overhangs.Count > 0)
            {
                c = new CheckResult { Name = "GLC 3 — asymmetric broaching, overhang exemption", Quantity = "ratio", Unit = "-",
                    Required = g.Required ? 1 : 0, Clause = P7 + " Table 11 (GLC 3 column)",
                    Formula = "assess where L_nOHi > 4·B_nOHi   (BEAM at the overhang root — GLC 4's twin test uses the DEPTH)",
                    Expr = g.Required ? "at least one overhang exceeds 4× its root beam — GLC 3 applies"
                                       : "every overhang is within 4× its root beam — GLC 3 need not be performed" };
                foreach (var oh in g.Overhangs)
                    c.Detail[oh.Name + (oh.IsFloat ? " (float)" : "")] = "L = " + F(oh.L) + " m vs 4·B = " + F(oh.Limit)
                        + " m → " + (oh.Assess ? "ASSESS" : "exempt");
                r.Checks.Add(c);
            }

            if (!g.Computed) { r.CaseNotes.Add("GLC 3 (asymmetric broaching) — " + g.Why); return; }

            // The side forces are shares of F_T1MAX computed by Iso7Glc3. For example F_T1MAX 10
            // kN with a = 0,6 puts 6 kN leeward and 4 kN windward.
            c = new CheckResult { Name = "GLC 3 — transverse broaching force F_T1MAX", Quantity = "force", Unit = "kN",
                Required = Math.Round(g.Ft1Max, 1), Clause = P7 + " Table 14 / " + P10 + " sail configuration 1",
                Formula = "F_T1MAX = max of the transverse forces in S_C1;  leeward a·F_T1MAX, windward (1−a)·F_T1MAX, both at 0,67·L_FOH",
                Expr = "F_T1MAX = " + F(g.Ft1Max) + " kN,  a = " + F(g.A) + "  →  "
                     + string.Join(",  ", g.Sides.ConvertAll(sd => sd.Name + ": " + F(sd.Force) + " kN")) };
            c.Detail["F_T1MAX [kN]"] = Math.Round(g.Ft1Max, 2);
            c.Detail["F_T1MAX basis"] = g.Ft1Source;
            c.Detail["rig design force F_AT1 [kN]"] = Math.Round(g.FatDesign, 2);
            c.Detail["a"] = Math.Round(g.A, 3);
            c.Detail["a basis"] = g.ASource;
            foreach (var n in g.Notes) c.Notes.Add(n);
            r.Checks.Add(c);

            foreach (var sd in g.Sides)
            {
                // No stress is derived from these moments, so each check carries only Required and
                // no Actual.
                c = new CheckResult { Name = "GLC 3 — " + sd.Name + " root moment", Quantity = "bending_moment", Unit = "kNm",
                    Required = Math.Round(sd.MRoot, 2), Clause = P7 + " Table 14",
                    Formula = "M = share·F_T1MAX × 0,67·L_FOH, as a cantilever longitudinal beam",
                    Expr = "M = " + F(sd.Share) + "·" + F(g.Ft1Max) + " × " + F(sd.Lever) + " = " + F(sd.MRoot) + " kNm" };
                c.Detail["share of F_T1MAX"] = Math.Round(sd.Share, 3);
                c.Detail["force [kN]"] = Math.Round(sd.Force, 2);
                c.Detail["L_FOH [m]"] = Math.Round(sd.Lfoh, 3);
                c.Detail["lever 0,67·L_FOH [m]"] = Math.Round(sd.Lever, 3);
                r.Checks.Add(c);
            }

            r.CaseNotes.Add("GLC 3 assessed — F_T1MAX = " + F(g.Ft1Max) + " kN split " + F(g.A) + " leeward / "
                + F(1 - g.A) + " windward at 0,67·L_FOH. Reported as moments only: the resisting section is the hull's"
                + " own in transverse bending, which this project does not hold.");
        }

        /// <summary>
        /// Exact, case-sensitive matches on the stored hull type code. Anything else, including
        /// null or different casing, is not a multihull, and Run returns null for it.
        /// </summary>
        static bool IsMultihull(string t) => t == "twin_hull" || t == "catamaran" || t == "wave_piercer" || t == "swath" || t == "trimaran";
        static bool IsCatamaran(string t) => t == "twin_hull" || t == "catamaran" || t == "wave_piercer" || t == "swath";
        /// <summary>
        /// Invariant culture with up to three decimals and no trailing zeros, so 12.34567 prints as
        /// "12.346" and 5 as "5" on any machine. The output uses a dot separator, while the formula
        /// texts use commas.
        /// </summary>
        static string F(double x) => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
