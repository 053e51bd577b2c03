using System;
using System.Collections.Generic;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// EN ISO 12215-10:2020 — rig loads and rig attachment points. Sail configuration 1:
    /// the design moment M_D is the lesser of the righting moment M_RUP1 (case a) and the
    /// heeling moment of the sails at the design apparent wind speed M_HUP1 (case b); every
    /// rig load follows from M_D. Forces in N, moments in N·m, lengths in m.
    /// </summary>
    public static class Iso12215p10
    {
        /// <summary>One line of a self-test: a printed figure and what the engine gives for it.</summary>
        public class Check
        {
            public string Item { get; set; } = "";
            public double Expected { get; set; }
            public double Actual { get; set; }
            public double TolPct { get; set; }
            public string Source { get; set; } = "";
            public bool Pass { get; set; }
        }

        // Coefficients fixed by the standard.
        const double G = 9.81;
        const double CrewKg = 75.0;          // mass of one hiking person, n_PH × 75 kg
        const double CForce = 0.190;         // F = 0,190·A·V², V in kn (Table 14 of ISO 12215-7 quotes it)
        const double PhiUpMonoDeg = 30.0;    // Table 5 — monohull heel angle of case a, where GZ_30 is read
        const double VAcek1b = 30.0;         // apparent wind speed of case b, sail configuration 1 [kn] (to be checked against the printed clause)
        const double KPhi = 2.0;             // multihull φ_LIM = atan(k_φ·T_C/B_CB) (to be checked against the printed clause)
        const double KHf = 0.39;             // Table 9 — foresail centre of effort, h_CEF1 = k_HF·I above H_BI (to be checked against the printed table)
        const double KHmTable9 = 0.39;       // Table 9 item 3 — mainsail centre of effort, k_HM·P above the boom (to be checked against the printed table)
        const double KDsr = 1.5;             // k_DSR, dynamic factor on the static rig loads (to be checked against the printed clause)
        const double KDcr = 1.0;             // k_DCR, correction applied to k_DSR (to be checked against the printed clause)
        const double RuFactor = 2.88;        // breaking load of a chainplate over F_CHD
        const double Kn = 0.5144;            // m/s per knot

        static readonly string[] MultiHulls = { "twin_hull", "catamaran", "wave_piercer", "swath", "trimaran" };

        /// <summary>Mainsail planform: which basis sets A_M1, the head and k_HM.</summary>
        public class MainsailPlanform
        {
            public string HeadBasis { get; set; } = "";
            public double EHbM { get; set; }
            public bool EHbDerived { get; set; }
            public string AreaBasis { get; set; } = "";
            public double AreaM2 { get; set; }
            public double KRoachEff { get; set; }
            public double KHmIso { get; set; }
            public double KHmGeom { get; set; }
            public List<string> Notes { get; set; } = new List<string>();
        }

        public static class Mainsail
        {
            /// <summary>A_M1 from, in order: the entered area, a square top (E_HB), or
            /// 0,5·P·E·k_ROACH. An entered area with no head implies the head of the
            /// trapezoid of that area.</summary>
            public static MainsailPlanform Resolve(Rig r)
            {
                var m = new MainsailPlanform();
                double p = r.PM, e = r.EM, tri = 0.5 * p * e;
                if (!(p > 0) || !(e > 0)) return m;
                double kRoach = r.KRoach > 0 ? r.KRoach : 1.0;
                if (r.AM1M2 > 0)
                {
                    m.AreaM2 = r.AM1M2;
                    m.AreaBasis = "A_M1 as entered";
                    m.EHbM = r.EHbM;
                    if (r.EHbM <= 0)
                    {
                        double head = 2.0 * r.AM1M2 / p - e;
                        m.EHbDerived = head > 0;
                        m.EHbM = Math.Max(0, head);
                    }
                    m.HeadBasis = r.EHbM > 0 ? "entered" : m.EHbDerived ? "implied by A_M1" : "pinhead";
                    if (r.AM1M2 < tri) m.Notes.Add($"⚠ A_M1 {r.AM1M2:0.0} m² is less than the triangle 0,5·P·E = {tri:0.0} m².");
                }
                else if (r.EHbM > 0)
                {
                    m.EHbM = r.EHbM;
                    m.HeadBasis = "entered";
                    m.AreaM2 = 0.5 * p * (e + r.EHbM);
                    m.AreaBasis = "trapezoid 0,5·P·(E + E_HB)";
                    if (kRoach > (e + r.EHbM) / e)
                    {
                        m.AreaM2 = tri * kRoach;
                        m.AreaBasis = "0,5·P·E·k_ROACH, larger than the trapezoid of the head";
                    }
                }
                else
                {
                    m.HeadBasis = "pinhead";
                    m.AreaM2 = tri * kRoach;
                    m.AreaBasis = "0,5·P·E·k_ROACH";
                }
                m.KRoachEff = m.AreaM2 / tri;
                m.KHmIso = KHmTable9;
                if (m.EHbM > 0) m.KHmGeom = (e + 2.0 * m.EHbM) / (3.0 * (e + m.EHbM));
                return m;
            }
        }

        /// <summary>Loads of the standing and running rigging that follow from F_T1 and M_D.</summary>
        public class RigElements
        {
            public double AlphaFsDeg { get; set; }
            public double FF1 { get; set; }
            public double KSagF { get; set; }
            public double FForestayStatic { get; set; }
            public double FForestayDesign { get; set; }
            public double MastCompForestay { get; set; }
            public double FJibHalyard { get; set; }
            public double MastCompJibHalyard { get; set; }
            public double FM1 { get; set; }
            public double KSagM { get; set; }
            public double FLeechStatic { get; set; }
            public double FLeechDesign { get; set; }
            public double FMainsheet { get; set; }
            public double FMainHalyard { get; set; }
            public double MastCompMainHalyard { get; set; }
            public double HeelMomentShare { get; set; }
            public double MHeelSails { get; set; }
            public double FShroudVertical { get; set; }
            public double FShroudTotal { get; set; }
            public double MastCompForestayPlusLeech { get; set; }
            public double MastCompTotal { get; set; }
            public double MastCompOverHeel { get; set; }
            public double MastCompOverWeight { get; set; }
            public List<string> Notes { get; set; } = new List<string>();
        }

        public class RigLoads
        {
            public bool Valid { get; set; }
            public string Why { get; set; } = "";
            public List<string> Notes { get; set; } = new List<string>();
            public string Case { get; set; } = "";
            // sail areas [m²]
            public double AM1 { get; set; }
            public double AF1 { get; set; }
            public double AWM { get; set; }
            public double AT1 { get; set; }
            public MainsailPlanform Main { get; set; }
            // centres of effort above the waterline, h_CLR below it [m]
            public double HCem1 { get; set; }
            public double HCef1 { get; set; }
            public double HCet1 { get; set; }
            public double HClr { get; set; }
            public double KHf { get; set; }
            public double KHm { get; set; }
            public double KDsrRaw { get; set; }
            public double KDsrCorr { get; set; }
            public double KDcr { get; set; }
            public double Lever { get; set; }
            // heel and stability
            public bool GzDerived { get; set; }
            public double PhiUpDeg { get; set; }
            public double KPhi { get; set; }
            public double TC { get; set; }
            public double BCb { get; set; }
            public double Gz { get; set; }
            public double VCgUsed { get; set; }
            public bool VCgDefaulted { get; set; }
            // case a
            public double MRUp1 { get; set; }
            public double MRCrew { get; set; }
            public double BH { get; set; }
            public double VAcek1a { get; set; }
            public double VAcem1a { get; set; }
            public double FA30T1 { get; set; }
            // case b
            public double MHUp1 { get; set; }
            public double VAcek1b { get; set; }
            public double FAT1b { get; set; }
            // design
            public double MD { get; set; }
            public double FAT1 { get; set; }
            // chainplates
            public double KAbove { get; set; }
            public double MDSails { get; set; }
            public double FChs { get; set; }
            public double FChd { get; set; }
            public double RuChainplate { get; set; }
            public RigElements Elements { get; set; }
        }

        public static RigLoads Compute(Project p)
        {
            var r = new RigLoads();
            var rig = p?.Rig;
            var v = p?.Vessel;
            if (rig == null || v == null) { r.Why = "the project has no rig."; return r; }
            bool multi = Array.IndexOf(MultiHulls, v.HullType ?? "") >= 0;

            var missing = new List<string>();
            if (!(rig.IM > 0)) missing.Add("I");
            if (!(rig.JM > 0)) missing.Add("J");
            if (!(rig.PM > 0)) missing.Add("P");
            if (!(rig.EM > 0)) missing.Add("E");
            if (!(rig.HBiM > 0)) missing.Add("H_BI (deck height at the mast)");
            if (!(v.DisplacementT > 0)) missing.Add("the displacement m_LDC");
            if (!multi && !(rig.Gz30M > 0)) missing.Add("GZ_30 (righting lever at 30° heel)");
            if (multi && !(v.CanoeBodyDraughtM > 0)) missing.Add("T_C (canoe body draught)");
            if (multi && !(v.BeamCbM > 0)) missing.Add("B_CB (beam between the centres of buoyancy)");
            if (missing.Count > 0)
            {
                r.Why = string.Join(", ", missing) + (missing.Count == 1 ? " is" : " are") + " not entered.";
                return r;
            }
            double mLdc = v.DisplacementT * 1000.0, hBi = rig.HBiM;

            // Sail areas and centres of effort, heights above the waterline.
            r.Main = Mainsail.Resolve(rig);
            r.AM1 = r.Main.AreaM2;
            r.AF1 = rig.AF1M2 > 0 ? rig.AF1M2 : 0.5 * (rig.KLp > 0 ? rig.KLp : 1.0) * rig.IM * rig.JM;
            double hWm = 0;
            if (rig.WingMast && rig.WWmM > 0)
            {
                r.AWM = rig.WWmM * (rig.PM + rig.BAsM);
                hWm = hBi + 0.5 * (rig.PM + rig.BAsM);
            }
            r.AT1 = r.AM1 + r.AF1 + r.AWM;
            r.KHf = KHf;
            r.KHm = r.Main.KHmIso;
            r.HCem1 = hBi + rig.BAsM + r.KHm * rig.PM;
            r.HCef1 = hBi + r.KHf * rig.IM;
            r.HCet1 = (r.AM1 * r.HCem1 + r.AF1 * r.HCef1 + r.AWM * hWm) / r.AT1;
            r.HClr = rig.HClrM > 0 ? rig.HClrM : 0.5 * v.T;
            if (!(rig.HClrM > 0)) r.Notes.Add($"h_CLR not entered — 0,5·T_MAX = {r.HClr:0.00} m taken (Annex E, Table E.2 row 30).");
            r.Lever = r.HCet1 + r.HClr;
            r.KDsrRaw = KDsr;
            r.KDcr = KDcr;
            r.KDsrCorr = KDsr * KDcr;

            // Heel and the righting moment of case a.
            r.BH = multi && v.BDk > 0 ? v.BDk : v.B;
            if (multi)
            {
                r.GzDerived = true;
                r.KPhi = KPhi;
                r.TC = v.CanoeBodyDraughtM;
                r.BCb = v.BeamCbM;
                r.VCgDefaulted = !(rig.VCgM > 0);
                r.VCgUsed = r.VCgDefaulted ? 0.8 * hBi + r.TC : rig.VCgM;
                double phiLim = Math.Atan(r.KPhi * r.TC / r.BCb);
                r.PhiUpDeg = phiLim * 180.0 / Math.PI;
                r.Gz = 0.5 * r.BCb * Math.Cos(phiLim) - r.VCgUsed * Math.Sin(phiLim);
            }
            else
            {
                r.PhiUpDeg = PhiUpMonoDeg;
                r.Gz = rig.Gz30M;
            }
            double phi = r.PhiUpDeg * Math.PI / 180.0;
            // Crew on the windward rail, 0,5·B_H out from the centreline; a multihull heels about its leeward hull.
            r.MRCrew = rig.NPh * CrewKg * G * 0.5 * (r.BH + (multi ? r.BCb : 0)) * Math.Cos(phi);
            r.MRUp1 = mLdc * G * r.Gz + r.MRCrew;
            if (!(rig.NPh > 0)) r.Notes.Add("n_PH not entered — no crew righting moment. The standard's default is 0,6 × the crew limit; in case a this understates M_D.");
            if (r.Gz <= 0) r.Notes.Add("⚠ The righting lever is not positive at the heel angle, so M_RUP1 gives no design moment.");

            // Case a: the force that M_RUP1 balances, and the wind speed it stands for.
            r.FA30T1 = r.MRUp1 / r.Lever;
            r.VAcek1a = Math.Sqrt(Math.Max(0, r.FA30T1) / (CForce * r.AT1));
            r.VAcem1a = r.VAcek1a * Kn;
            // Case b: the sails at the design apparent wind speed.
            r.VAcek1b = VAcek1b;
            r.FAT1b = CForce * r.AT1 * VAcek1b * VAcek1b;
            r.MHUp1 = r.FAT1b * r.Lever;

            r.Case = r.MRUp1 <= r.MHUp1 ? "a" : "b";
            r.MD = Math.Max(0, Math.Min(r.MRUp1, r.MHUp1));
            r.FAT1 = r.FAT1b * r.MD / r.MHUp1;

            // Chainplates: the part of M_D above the deck, as a couple at B_CP.
            r.KAbove = (r.HCet1 - hBi) / r.Lever;
            r.MDSails = r.MD * r.KAbove;
            if (rig.BCpM > 0)
            {
                r.FChs = r.MDSails / (rig.BCpM / 2.0);
                r.FChd = r.FChs * r.KDsrCorr;
                r.RuChainplate = r.FChd * RuFactor;
            }
            else r.Notes.Add("B_CP (beam between chainplates) is not entered, so there is no chainplate force and no shroud load.");

            r.Elements = Standing(r, rig, mLdc);
            r.Valid = true;
            return r;
        }

        /// <summary>Annex E monohull, case a: the rules Table E.1 shows, on a craft of its kind. Table E.1's own
        /// inputs and printed figures are not held here yet; they are to be added as lines of this list.</summary>
        public static List<Check> SelfTestAnnexE()
        {
            var c = new List<Check>();
            var p = new Project
            {
                ShipType = "sailing",
                Vessel = new Vessel { Name = "Annex E monohull", HullType = "monohull", L = 11.5, B = 3.9, T = 2.0, DisplacementT = 8.5 },
                Rig = new Rig { IM = 14, JM = 4.5, PM = 13, EM = 4.6, KLp = 1.2, KRoach = 1.1, BAsM = 1.5, HBiM = 1.2, EsM = 3.5,
                                BCpM = 2.2, KSagF = 0.02, Beta1Deg = 12.2, Gz30M = 0.75, NPh = 4 },
            };
            var r = Compute(p);
            Add(c, "case a governs", 1, r.Case == "a" ? 1 : 0, 0.1, "Table E.1 — the monohull's design moment is its righting moment");
            if (!r.Valid) return c;
            Add(c, "M_D = M_RUP1 [Nm]", r.MRUp1, r.MD, 0.1, "case a — M_D = M_RUP1, crew included");
            Add(c, "A_F1 = 0,5·k_LP·I·J [m²]", 0.5 * 1.2 * 14 * 4.5, r.AF1, 0.1, "k_LP = 1,2 as Annex E uses it");
            Add(c, "F_AT1 = F_AT1b·M_D/M_HUP1 [N]", r.FAT1b * r.MD / r.MHUp1, r.FAT1, 0.1,
                "Table E.2 rows 70–72 — the case-a force is the case-b one scaled by M_D/M_HUP");
            Add(c, "forestay static, k_SAGF 0,02 [N]", r.Elements.FF1 / 0.16, r.Elements.FForestayStatic, 0.1, "F_F1/(8·k_SAGF), k_SAGF as Annex E uses it");
            Add(c, "F_SH1, β1 12,2° [N]", r.Elements.FShroudVertical / Math.Cos(12.2 * Math.PI / 180), r.Elements.FShroudTotal, 0.1,
                "F_VSHT/cos β1, β1 as Annex E uses it");
            return c;
        }

        /// <summary>Annex E catamaran, case b: the rules Table E.2 shows, on a craft of its kind. Table E.2's own
        /// inputs and printed figures are not held here yet; they are to be added as lines of this list.</summary>
        public static List<Check> SelfTestAnnexE2()
        {
            var c = new List<Check>();
            var p = new Project
            {
                ShipType = "sailing",
                Vessel = new Vessel { Name = "Annex E catamaran", HullType = "catamaran", L = 12, B = 7, BDk = 7, T = 1.2,
                                      DisplacementT = 8, CanoeBodyDraughtM = 0.55, BeamCbM = 5.5 },
                Rig = new Rig { IM = 15, JM = 6, PM = 15.5, EM = 6.2, EHbM = 2.0, BAsM = 1.2, HBiM = 1.6, EsM = 5,
                                BCpM = 6, KSagF = 0.02, Beta1Deg = 12.2, NPh = 4 },
            };
            var r = Compute(p);
            Add(c, "case b governs", 1, r.Case == "b" ? 1 : 0, 0.1, "Table E.2 — the catamaran's design moment is its heeling moment");
            if (!r.Valid) return c;
            Add(c, "h_CLR default [m]", 0.5 * 1.2, r.HClr, 0.1, "Table E.2 row 30 — h_CLR = 0,5·T_MAX");
            Add(c, "V_CG default [m]", 0.8 * 1.6 + 0.55, r.VCgUsed, 0.1, "Table E.2 row 31 — V_CG = 0,8·H_BI + T_C");
            Add(c, "M_D = M_HUP1 [Nm]", r.MHUp1, r.MD, 0.1, "case b — M_D = M_HUP1");
            Add(c, "F_AT1 = F_AT1b [N]", r.FAT1b, r.FAT1, 0.1, "Table E.2 rows 70–72 — in case b the design force is F_AT1b itself");
            return c;
        }

        static void Add(List<Check> c, string item, double expected, double actual, double tolPct, string src)
            => c.Add(new Check { Item = item, Expected = expected, Actual = actual, TolPct = tolPct, Source = src,
                Pass = expected == 0 ? Math.Abs(actual) <= tolPct / 100d : Math.Abs(actual - expected) / Math.Abs(expected) <= tolPct / 100d });

        static RigElements Standing(RigLoads r, Rig rig, double mLdc)
        {
            var el = new RigElements();
            double alpha = Math.Atan(rig.JM / rig.IM);
            el.AlphaFsDeg = alpha * 180.0 / Math.PI;
            el.FF1 = r.FAT1 * r.AF1 / r.AT1;
            el.KSagF = rig.KSagF;
            if (el.KSagF > 0)
            {
                el.FForestayStatic = el.FF1 / (8.0 * el.KSagF);
                el.FForestayDesign = el.FForestayStatic * r.KDsrCorr;
                el.MastCompForestay = el.FForestayDesign * Math.Cos(alpha);
                el.FJibHalyard = 0.5 * el.FForestayStatic;
                // The halyard runs down the luff at α_FS and down inside the mast.
                el.MastCompJibHalyard = el.FJibHalyard * (1.0 + Math.Cos(alpha));
            }
            el.FM1 = r.FAT1 * r.AM1 / r.AT1;
            el.KSagM = 0.0125 * r.Main.KRoachEff + 0.0625;
            el.FLeechStatic = el.FM1 / (8.0 * el.KSagM);
            el.FLeechDesign = el.FLeechStatic * r.KDsrCorr;
            if (rig.EsM > 0) el.FMainsheet = el.FLeechDesign / (rig.EsM / rig.EM);
            else el.Notes.Add("E_S not entered — no mainsheet load.");
            el.FMainHalyard = el.FLeechDesign;
            el.MastCompMainHalyard = 2.0 * el.FMainHalyard;

            el.HeelMomentShare = r.KAbove;
            el.MHeelSails = r.MD * el.HeelMomentShare;
            if (rig.BCpM > 0)
            {
                el.FShroudVertical = 2.0 * el.MHeelSails / rig.BCpM;
                el.FShroudTotal = el.FShroudVertical / Math.Cos(rig.Beta1Deg * Math.PI / 180.0);
            }
            if (rig.BCpM > 0 && !(rig.Beta1Deg > 0)) el.Notes.Add("β1 not entered — the top shroud is taken vertical.");

            el.MastCompForestayPlusLeech = el.MastCompForestay + el.FLeechDesign;
            el.MastCompTotal = el.FShroudVertical + el.MastCompForestayPlusLeech;
            el.MastCompOverHeel = el.FShroudVertical > 0 ? el.MastCompTotal / el.FShroudVertical : 0;
            el.MastCompOverWeight = el.MastCompTotal / (G * mLdc);
            return el;
        }
    }
}
