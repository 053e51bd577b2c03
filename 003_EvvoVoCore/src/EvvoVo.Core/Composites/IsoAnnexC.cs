using System;

namespace EvvoVo.Core.Composites
{
    /// <summary>
    /// ISO 12215-5:2019 Annex C — design properties for an ISO laminate.
    ///
    /// Everything is a polynomial in the fibre fraction ψ. UD plies use the equations parallel
    /// or perpendicular to the fibres according to the ply direction.
    /// </summary>
    public static class IsoAnnexC
    {
        // ---- equation-(C.2) coefficients ------------------------------------------------
        // t/w = (γ/ψ − δ)/ε, where the thickness ratio is t/w [mm per kg/m²].

        private static (double gamma, double delta, double eps) Curve(FibreFamily f)
        {
            // Coefficients of equation (C.2). The default branch covers E glass and every other
            // family, including None, so a core family would silently get glass values here.
            switch (f)
            {
                case FibreFamily.HSCarbon: return (1.8, 0.6, 2.16);
                case FibreFamily.Aramid: return (1.45, 0.25, 1.74);
                default: return (2.56, 1.36, 3.072);   // E glass
            }
        }

        /// <summary>Equation (C.2): thickness per fibre mass per unit area, t/w.</summary>
        public static double ThicknessPerFibreMass(double psi, FibreFamily family)
        {
            // The interval is open: ψ = 0 would divide by zero and ψ ≥ 1 is not a fibre fraction.
            // Example for E glass at ψ = 0,5: (2,56/0,5 − 1,36)/3,072 = 3,76/3,072 ≈ 1,224 mm per
            // kg/m².
            if (psi <= 0 || psi >= 1)
                throw new ArgumentOutOfRangeException(nameof(psi), psi, "ψ must lie in (0,1).");
            var (g, d, e) = Curve(family);
            return (g / psi - d) / e;
        }

        /// <summary>Equation (C.4): ψ_thickness/mass from a thickness ratio t/w.</summary>
        public static double PsiFromThicknessRatio(double tOverW, FibreFamily family)
        {
            if (tOverW <= 0) throw new ArgumentOutOfRangeException(nameof(tOverW), tOverW, "t/w must be positive.");
            var (g, d, e) = Curve(family);
            // This is equation (C.2) solved for ψ, so the two methods round-trip. Example: t/w =
            // 1,224 for E glass gives 2,56/(3,072·1,224 + 1,36) ≈ 0,50. With positive t/w the
            // denominator is positive, but the result is not checked against the table range.
            return g / (e * tOverW + d);
        }

        /// <summary>Fibre mass per unit area in kg/m² for a laminate of thickness t (mm) at ψ.</summary>
        public static double FibreMassForThickness(double t_mm, double psi, FibreFamily family)
            => t_mm / ThicknessPerFibreMass(psi, family);

        /// <summary>Thickness in mm from a fibre mass per unit area and ψ.</summary>
        public static double ThicknessFromFibreMass(double w_kgm2, double psi, FibreFamily family)
            => w_kgm2 * ThicknessPerFibreMass(psi, family);

        /// <summary>
        /// Nominal ψ for glass from the reinforcement form and the moulding method.
        /// R is the sprayed roving's proportion for a roving/mat combination (clamped to 0..1).
        /// </summary>
        public static double NominalPsiGlass(ReinforcementForm form, MouldMethod mould, double R = 0.0)
        {
            // The clamp keeps the roving/mat blends between their end values, for example vacuum
            // bag 0,56 at R = 0 to 0,34 at R = 1.
            R = Math.Max(0, Math.Min(1, R));
            switch (form)
            {
                case ReinforcementForm.CsmHandLaid:
                case ReinforcementForm.CsmSprayed:
                    switch (mould)
                    {
                        case MouldMethod.VacuumBag: return 0.36;
                        case MouldMethod.OpenMouldComplex: return 0.25;
                        default: return 0.30;                 // open mould, simple surface
                    }
                case ReinforcementForm.WovenRoving:
                    switch (mould)
                    {
                        case MouldMethod.VacuumBag: return 0.58;
                        case MouldMethod.OpenMouldComplex: return 0.36;
                        default: return 0.48;
                    }
                case ReinforcementForm.RovingMatCombination:
                    // from R = 0 to R = 1: 0.56 → 0.34 (vacuum), 0.35 → 0.24 (complex), 0.46 → 0.28 (simple)
                    switch (mould)
                    {
                        // Example: R = 0,5 under a vacuum bag gives 0,56 − 0,11 = 0,45.
                        case MouldMethod.VacuumBag: return 0.56 - 0.22 * R;
                        case MouldMethod.OpenMouldComplex: return 0.35 - 0.11 * R;
                        default: return 0.46 - 0.18 * R;
                    }
                case ReinforcementForm.UniDirectional:
                    switch (mould)
                    {
                        case MouldMethod.VacuumBag: return 0.66;
                        case MouldMethod.OpenMouldComplex: return 0.41;
                        default: return 0.55;
                    }
                // This branch also takes Biaxial0_90, together with double bias, triaxial and
                // quadraxial.
                default:                                      // biaxial, ±45, tri-, quad-axial
                    switch (mould)
                    {
                        case MouldMethod.VacuumBag: return 0.6;
                        case MouldMethod.OpenMouldComplex: return 0.38;
                        default: return 0.5;
                    }
            }
        }

        /// <summary>Nominal ψ for carbon or aramid when no measurement was done.</summary>
        public static double NominalPsi(FibreFamily family, ReinforcementForm form,
                                        MouldMethod mould, double R = 0.0)
        {
            double glass = NominalPsiGlass(form, mould, R);
            switch (family)
            {
                // These are linear shifts of the glass value. Example: biaxial under a vacuum bag
                // has glass ψ 0,6, which gives carbon 0,99·0,6 − 0,08 = 0,514 and aramid 0,95·0,6
                // − 0,11 = 0,46.
                case FibreFamily.HSCarbon: return 0.99 * glass - 0.08;
                case FibreFamily.Aramid: return 0.95 * glass - 0.11;
                default: return glass;
            }
        }

        // ---- the property tables --------------------------------------------------------

        /// <summary>
        /// Design properties of a ply per Annex C, tables C.4–C.7. At EL-c every value is
        /// multiplied by 0,8.
        /// </summary>
        /// <param name="rSpray">Sprayed roving proportion of R-M-WR (0..1); only the strength
        /// σuf uses it (see <see cref="NominalPsiGlass"/> for the ψ it also needs).</param>
        public static PlyProperties Properties(FibreFamily family, ReinforcementForm form, double psi,
                                               EvaluationLevel el = EvaluationLevel.ELc,
                                               FibreDirection direction = FibreDirection.Parallel,
                                               double rSpray = 0.0)
        {
            // None must be rejected here, because otherwise the dispatch below would route it to
            // the glass equations.
            if (family == FibreFamily.None)
                throw new ArgumentException("Core materials have no Annex C properties; use Annex D.", nameof(family));

            // Any family other than carbon or aramid (that is, E glass) goes to Glass. Only Glass
            // receives rSpray.
            var p = family == FibreFamily.HSCarbon ? Carbon(form, psi, direction)
                  : family == FibreFamily.Aramid ? Aramid(form, psi, direction)
                  : Glass(form, psi, direction, rSpray);

            p.Psi = psi;
            p.EL = el;
            // Only EL-c is penalised. EL-a and EL-b keep the raw table values.
            p.ELFactor = el == EvaluationLevel.ELc ? 0.8 : 1.0;
            if (p.ELFactor != 1.0)
            {
                // Scaling comes after the branch builders have run Flex, so a derived σuf is
                // scaled together with the tabulated values.
                p.Scaled(p.ELFactor);
                p.Notes.Add($"EL-c: all Table C.4–C.7 values multiplied by 0,8 (Table C.1). Measuring the fibre content (EL-b) removes this penalty.");
            }

            // Range notes are added last so they run for every family. The non-positive check
            // therefore sees the scaled values, and 0,8 does not change the sign of any value.
            AddRangeNotes(p, family, form, psi);
            return p;
        }

        // ---- E glass --------------------------------------------------------------------

        private static PlyProperties Glass(ReinforcementForm form, double psi,
                                           FibreDirection dir, double rSpray)
        {
            // Ply direction only matters for UD. Every other form ignores it.
            if (form == ReinforcementForm.UniDirectional)
            {
                // σuf is zeroed so that Flex derives it. Example: 2,5·42/(1 + 42/105) = 105/1,4 =
                // 75 MPa, independent of ψ.
                if (dir == FibreDirection.Perpendicular)
                {
                    // C.4 a): UD perpendicular to fibres
                    return Flex(new PlyProperties
                    {
                        SigmaUt = 42,
                        SigmaUc = 105,
                        E = 48600 * psi * psi - 39000 * psi + 12500,
                        G = 14380 * psi * psi - 10560 * psi + 3840,
                        TauU = 50,
                        Nu = 0.30,
                        TauUInter = 22.5 - 17.5 * psi,
                        SigmaUf = 0,                              // flexural: equation (C.11)
                        Source = "Table C.4 a), UD perpendicular to fibres"
                    });
                }
                // C.4 a): UD parallel to fibres
                return Flex(new PlyProperties
                {
                    SigmaUt = 880 * psi * psi + 140 * psi + 140,
                    SigmaUc = 250 * psi + 190,
                    E = 46600 * psi * psi + 7200 * psi + 7250,
                    G = 14380 * psi * psi - 10560 * psi + 3840,
                    TauU = 50,
                    Nu = 0.30,
                    TauUInter = 22.5 - 17.5 * psi,
                    Source = "Table C.4 a), UD parallel to fibres"
                });
            }

            // Multiaxial glass leaves the C.4 polynomials here. CSM, woven roving, roving/mat and
            // Biaxial0_90 all fall through to the shared C.4 equations below.
            if (form == ReinforcementForm.DoubleBias45 || form == ReinforcementForm.Quadraxial
                || form == ReinforcementForm.Triaxial)
            {
                // glass multiaxial needs Table C.7
                return GlassMultiaxial(form, psi);
            }

            // C.4 a): hand-laid CSM, mat-WR, WR and crossplied 0-90
            var p = new PlyProperties
            {
                SigmaUt = 800 * psi * psi - 80 * psi + 37,
                SigmaUc = 150 * psi + 72,
                SigmaUf = 502 * psi * psi + 107,
                TauU = 80 * psi + 38,
                E = 38000 * psi - 5000,
                G = 1700 * psi + 2240,
                TauUInter = 22.5 - 17.5 * psi,
                Nu = 0.30,
                Source = "Table C.4 a), hand-laid CSM / mat-WR / WR / crossplied 0-90"
            };

            // Sprayed CSM overrides only σut and σuf. Because it is tested first, rSpray is
            // ignored for it. Example at ψ = 0,5: σut = 100, σuf = 182 MPa.
            if (form == ReinforcementForm.CsmSprayed)
            {
                // C.4 a): sprayed CSM, "rest of properties as CSM"
                p.SigmaUt = 150 * psi + 25;
                p.SigmaUf = 300 * psi * psi + 107;
                p.Source = "Table C.4 a), sprayed CSM (other properties from the CSM equations)";
            }
            else if (rSpray > 0)
            {
                // C.3.5: mixed spray and woven roving — the spray proportion R scales the
                // flexural leading term from 502 (R = 0) linearly down to 300 (R = 1) while
                // σuf keeps its 107 intercept. Test data is preferred for such panels.
                double lead = 502 - 202 * Math.Max(0, Math.Min(1, rSpray));
                // rSpray applies to any non-sprayed, non-UD, non-multiaxial glass form, and only
                // when it is above 0. Example: R = 0,5 gives lead 401, and at ψ = 0,4 σuf =
                // 401·0,16 + 107 ≈ 171 MPa.
                p.SigmaUf = lead * psi * psi + 107;
                p.Notes.Add($"σuf from C.3.5 for mixed sprayed CSM and WR: ({lead:0.#}) ψ² + 107 at R_spray = {rSpray:0.###}. Test data is the preferred method.");
                p.Source += $" · σuf per C.3.5 (R_spray = {rSpray:0.###})";
            }
            return p;
        }

        /// <summary>
        /// The 0/90 base values are recomputed from the C.4 equations and then scaled by the C.7
        /// ratios. G, ν and the interlaminar shear keep their 0/90 values. Example at ψ = 0,5: s0 =
        /// 197, sc = 147, t0 = 78, e0 = 14000.
        /// </summary>
        private static PlyProperties GlassMultiaxial(ReinforcementForm form, double psi)
        {
            double s0 = 800 * psi * psi - 80 * psi + 37;   // hand-lay 0/90 σut
            double sc = 150 * psi + 72;                    // σuc
            double t0 = 80 * psi + 38;                     // τu
            double e0 = 38000 * psi - 5000;                // E
            var p = new PlyProperties
            {
                TauUInter = 22.5 - 17.5 * psi,
                G = 1700 * psi + 2240,
                Nu = 0.30
            };

            // Both σ values are fixed at 95 regardless of ψ. Example at ψ = 0,5: τu = 1,8·78 =
            // 140,4 and E = 0,45·14000 = 6300.
            if (form == ReinforcementForm.DoubleBias45)
            {
                // Table C.7, double bias ±45: strength absolute, the rest ratios of 0/90
                p.SigmaUt = 95;
                p.SigmaUc = 95;
                p.TauU = 1.8 * t0;
                p.E = 0.45 * e0;
                p.Source = "Table C.7, E glass double bias ±45 (σ absolute, τ and E as ratios of 0/90)";
                p.Notes.Add("Double bias has low σ and high τ: C.2.3 suggests restricting it to predominantly shear-loaded elements such as tall stiffener webs or multihull crossbeam webs.");
            }
            else
            {
                // Table C.7, balanced quadraxial [0/45/90/-45]: 0.75 / 1.0 / 1.1 / 0.75
                p.SigmaUt = 0.75 * s0;
                p.SigmaUc = 1.0 * sc;
                p.TauU = 1.1 * t0;
                p.E = 0.75 * e0;
                p.Source = "Table C.7, E glass balanced quadraxial 0/45/90/−45 (ratios of 0/90)";
                if (form == ReinforcementForm.Triaxial)
                {
                    // Table C.7 has no triaxial row; the quadraxial ratios are applied.
                    p.Notes.Add("Triaxial has no row in Table C.7. The quadraxial ratios have been applied, which is the conservative reading for glass (σut 0,75 of 0/90). Test a representative laminate if the panel is governed by this value.");
                    p.Source += " — applied to triaxial (no ISO row)";
                }
            }

            // No σuf is assigned in this method, so it always comes from C.11. Example for double
            // bias: 2,5·95/(1 + 95/95) ≈ 119. Flex mutates p in place, so its return value can be
            // ignored.
            Flex(p);
            p.Notes.Add("Table C.7 data is informative only, due to the absence of extensive test data. Testing of double bias laminates is highly recommended.");
            return p;
        }

        // ---- carbon ---------------------------------------------------------------------

        private static PlyProperties Carbon(ReinforcementForm form, double psi, FibreDirection dir)
        {
            if (form == ReinforcementForm.UniDirectional)
            {
                if (dir == FibreDirection.Perpendicular)
                {
                    // C.5 a): UD perpendicular to fibres
                    return Flex(new PlyProperties
                    {
                        SigmaUt = 50 * psi * psi - 20 * psi + 20,
                        SigmaUc = 150 * psi * psi - 60 * psi + 60,
                        E = 10700 * psi * psi - 4200 * psi + 4400,
                        G = 22000 * psi * psi - 17300 * psi + 5700,
                        TauU = 310 * psi * psi - 240 * psi + 80,
                        Nu = 0.32,
                        Source = "Table C.5 a), HS carbon UD perpendicular to fibres"
                    });
                }
                // C.5 a): UD parallel to fibres
                return Flex(new PlyProperties
                {
                    SigmaUt = 2000 * psi - 200,
                    SigmaUc = 1100 * psi - 110,
                    E = 202000 * psi - 21000,
                    G = 22000 * psi * psi - 17300 * psi + 5700,
                    TauU = 310 * psi * psi - 240 * psi + 80,
                    Nu = 0.32,
                    Source = "Table C.5 a), HS carbon UD parallel to fibres"
                });
            }

            // C.5 a): carbon woven roving and crossplied 0-90, with Table C.7 ratios for the others
            double s0 = 990 * psi - 90;    // σut
            double sc = 610 * psi - 55;    // σuc
            double t0 = 40 * psi + 31;     // τu
            // Woven roving base values. Example at ψ = 0,45: s0 = 355,5, sc = 219,5, t0 = 49, e0 =
            // 36000.
            double e0 = 100000 * psi - 9000;

            // Example at ψ = 0,45: σut ≈ 71, σuc ≈ 66, τu = 196, E = 9000.
            if (form == ReinforcementForm.DoubleBias45)
            {
                return Note(Flex(new PlyProperties
                {
                    SigmaUt = 0.2 * s0,
                    SigmaUc = 0.3 * sc,
                    TauU = 4.0 * t0,
                    E = 0.25 * e0,
                    G = 5100,
                    Nu = 0.05,
                    Source = "Table C.7, HS carbon double bias ±45 (ratios of woven roving)"
                }), "Table C.7 data is informative only, due to the absence of extensive test data.");
            }
            // Triaxial reuses the quadraxial ratios and adds a note saying so.
            if (form == ReinforcementForm.Quadraxial || form == ReinforcementForm.Triaxial)
            {
                var p = Note(Flex(new PlyProperties
                {
                    SigmaUt = 0.6 * s0,
                    SigmaUc = 0.6 * sc,
                    TauU = 2.5 * t0,
                    E = 0.7 * e0,
                    G = 5100,
                    Nu = 0.05,
                    Source = "Table C.7, HS carbon balanced quadraxial (ratios of woven roving)"
                }), "Table C.7 data is informative only, due to the absence of extensive test data.");
                if (form == ReinforcementForm.Triaxial) p.Notes.Add("Triaxial has no row in Table C.7; the quadraxial ratios were applied.");
                return p;
            }

            // Woven roving, Biaxial0_90 and any other non-UD, non-multiaxial form land here,
            // including the CSM forms.
            return Flex(new PlyProperties
            {
                SigmaUt = s0,
                SigmaUc = sc,
                TauU = t0,
                E = e0,
                G = 5100,
                Nu = 0.05,
                Source = "Table C.5 a), HS carbon WR / crossplied 0-90"
            });
        }

        // ---- aramid ---------------------------------------------------------------------

        private static PlyProperties Aramid(ReinforcementForm form, double psi, FibreDirection dir)
        {
            if (form == ReinforcementForm.UniDirectional)
            {
                if (dir == FibreDirection.Perpendicular)
                {
                    // C.6 a): aramid UD perpendicular to fibres
                    return Flex(new PlyProperties
                    {
                        SigmaUt = 12 * psi + 20,
                        SigmaUc = 30 * psi + 50,
                        E = 1550 * psi + 2600,
                        G = 6900 * psi * psi - 2250 * psi + 1800,
                        TauU = 100 * psi * psi - 32 * psi + 25,
                        Nu = 0.40,
                        Source = "Table C.6, aramid UD perpendicular to fibres"
                    });
                }
                // C.6 a): aramid UD parallel to fibres
                return Flex(new PlyProperties
                {
                    SigmaUt = 1400 * psi - 20,
                    SigmaUc = 340 * psi,
                    E = 103000 * psi - 1400,
                    G = 6900 * psi * psi - 2250 * psi + 1800,
                    TauU = 100 * psi * psi - 32 * psi + 25,
                    Nu = 0.40,
                    Source = "Table C.6, aramid UD parallel to fibres"
                });
            }

            // C.6 a): aramid woven roving and crossplied 0-90. Note Table C.7 has NO aramid rows
            // at all — "values for aramid laminates are currently not available" — so the 0/90
            // values are used and the result is marked for test
            var pw = Flex(new PlyProperties
            {
                SigmaUt = 720 * psi - 10,
                SigmaUc = 250 * psi,
                TauU = 45,
                E = 50000 * psi + 750,
                G = 3400,
                Nu = 0.05,
                Source = "Table C.6, aramid WR / crossplied 0-90"
            });

            // Multiaxial aramid gets the 0/90 numbers unchanged. Only the note marks the
            // difference.
            if (form == ReinforcementForm.DoubleBias45 || form == ReinforcementForm.Quadraxial
                || form == ReinforcementForm.Triaxial)
            {
                pw.Notes.Add("Table C.7 gives no double bias or quadraxial values for aramid (\"values for aramid laminates are currently not available\"). The 0/90 properties have been used, which OVERSTATES an off-axis laminate — test a representative sample (EL-a) before relying on this result.");
            }
            return pw;
        }

        // ---- flexural strength, equation (C.11) -----------------------------------------

        /// <summary>
        /// Equation (C.11): σuf = 2,5 · σut/(1 + σut/σuc), used when no flexural strength was
        /// tabulated for the ply.
        /// </summary>
        private static PlyProperties Flex(PlyProperties p)
        {
            // Any positive tabulated σuf wins. A zero or negative σuf means derive it. The formula
            // equals 2,5·σut·σuc/(σut + σuc); for example, σut = 430 and σuc = 315 give ≈ 454.
            if (p.SigmaUf > 0) return p;                       // a direct value was tabulated
            // Non-positive strengths would give a meaningless ratio or a division by zero, so σuf
            // becomes 0 and no note is added.
            if (p.SigmaUt <= 0 || p.SigmaUc <= 0) { p.SigmaUf = 0; return p; }
            p.SigmaUf = 2.5 * p.SigmaUt / (1.0 + p.SigmaUt / p.SigmaUc);
            p.Notes.Add("σuf estimated as 2,5 σut/(1 + σut/σuc) — no direct flexural equation exists for this reinforcement. For an all-carbon or all-aramid single-skin panel C.2.4/C.2.5 note this is approximate and strongly recommend testing a representative laminate.");
            return p;
        }

        /// <summary>
        /// Returns the same instance so it can wrap Flex inside an initializer chain.
        /// </summary>
        private static PlyProperties Note(PlyProperties p, string note)
        {
            p.Notes.Add(note);
            return p;
        }

        private static void AddRangeNotes(PlyProperties p, FibreFamily family, ReinforcementForm form, double psi)
        {
            bool multiax = form == ReinforcementForm.DoubleBias45 || form == ReinforcementForm.Quadraxial
                           || form == ReinforcementForm.Triaxial;

            // Aramid gets no table-range note, only the non-positive check at the end. A UD glass
            // ply below 0,25 collects two notes.
            if (family == FibreFamily.EGlass)
            {
                // C.7: "0,5 < ψ < 0,6" for glass; C.4 b): tables 0,25–0,60, UD from 0,35
                if (multiax && (psi < 0.5 || psi > 0.6))
                    p.Notes.Add($"Table C.7 states 0,5 < ψ < 0,6 for glass; ψ = {psi:0.###} is outside that range and the ratios are extrapolated.");
                else if (psi < 0.25 || psi > 0.6)
                    p.Notes.Add($"Table C.4 b) tabulates ψ from 0,25 to 0,60; ψ = {psi:0.###} is outside that range and the equations are extrapolated.");

                if (form == ReinforcementForm.UniDirectional && psi < 0.35)
                    p.Notes.Add($"Table C.4 b) tabulates UD glass from ψ = 0,35; ψ = {psi:0.###} is below that.");
            }
            else if (family == FibreFamily.HSCarbon)
            {
                // C.7: "0,4 < ψ < 0,5" for carbon; C.5 b): 0,40–0,50
                if (multiax && (psi < 0.4 || psi > 0.5))
                    p.Notes.Add($"Table C.7 states 0,4 < ψ < 0,5 for carbon; ψ = {psi:0.###} is outside that range and the ratios are extrapolated.");
                else if (psi < 0.4 || psi > 0.5)
                    p.Notes.Add($"Table C.5 b) tabulates ψ from 0,40 to 0,50; ψ = {psi:0.###} is outside that range and the equations are extrapolated.");
            }

            // Example: glass E = 38000ψ − 5000 becomes non-positive at ψ ≤ 0,132.
            if (p.SigmaUt <= 0 || p.SigmaUc <= 0 || p.E <= 0)
                p.Notes.Add("⚠ One or more properties came out non-positive: ψ is far outside the table range. These values must not be used.");
        }

        // ---- presentation ---------------------------------------------------------------

        public static string ELabel(EvaluationLevel el) => el switch
        {
            EvaluationLevel.ELa => "EL-a",
            EvaluationLevel.ELb => "EL-b",
            _ => "EL-c",
        };

        /// <summary>
        /// None maps to "core", matching its rejection in Properties.
        /// </summary>
        public static string FamilyLabel(FibreFamily f) => f switch
        {
            FibreFamily.HSCarbon => "high-strength carbon",
            FibreFamily.Aramid => "aramid",
            FibreFamily.None => "core",
            _ => "E glass",
        };

        public static string FormLabel(ReinforcementForm f) => f switch
        {
            ReinforcementForm.CsmHandLaid => "CSM, hand lay-up",
            ReinforcementForm.CsmSprayed => "CSM, sprayed up",
            ReinforcementForm.WovenRoving => "woven roving",
            ReinforcementForm.RovingMatCombination => "roving/mat combination",
            ReinforcementForm.Biaxial0_90 => "biaxial 0/90",
            ReinforcementForm.DoubleBias45 => "double bias ±45",
            ReinforcementForm.Triaxial => "triaxial",
            ReinforcementForm.Quadraxial => "quadraxial",
            ReinforcementForm.UniDirectional => "unidirectional",
            _ => f.ToString(),
        };

        public static string MouldLabel(MouldMethod m) => m switch
        {
            MouldMethod.OpenMouldComplex => "open mould, complex surface",
            MouldMethod.VacuumBag => "vacuum bag",
            _ => "open mould, simple surface",
        };

        /// <summary>C.2 says the ISO laminate equations "should be used only when its E-modulus,
        /// σut and σuc are similar (preliminary scantling of up to 25 % difference) to the actual
        /// laminate".</summary>
        public static bool AreSimilar(PlyProperties a, PlyProperties b, double tol = 0.25)
            => Within(a.E, b.E, tol) && Within(a.SigmaUt, b.SigmaUt, tol) && Within(a.SigmaUc, b.SigmaUc, tol);

        /// <summary>
        /// Magnitudes are compared relative to the smaller value. For example, 100 against 125
        /// gives 0,25, which passes at the default tolerance. Two zeros count as similar; exactly
        /// one zero does not.
        /// </summary>
        private static bool Within(double x, double y, double tol)
        {
            double lo = Math.Min(Math.Abs(x), Math.Abs(y)), hi = Math.Max(Math.Abs(x), Math.Abs(y));
            if (hi <= 0) return true;
            if (lo <= 0) return false;
            return hi / lo - 1.0 <= tol;
        }

        /// <summary>Worst fractional disagreement between two property sets, for the
        /// similarity warning.</summary>
        public static double Dissimilarity(PlyProperties a, PlyProperties b)
            => Math.Max(
                Math.Max(Ratio(a.E, b.E), Ratio(a.SigmaUt, b.SigmaUt)),
                Ratio(a.SigmaUc, b.SigmaUc));

        /// <summary>
        /// Same measure as Within, for example 100 against 125 gives 0,25. If either value is zero
        /// the result is 0.
        /// </summary>
        private static double Ratio(double x, double y)
        {
            double lo = Math.Min(Math.Abs(x), Math.Abs(y)), hi = Math.Max(Math.Abs(x), Math.Abs(y));
            return (hi > 0 && lo > 0) ? hi / lo - 1.0 : 0.0;
        }
    }
}
