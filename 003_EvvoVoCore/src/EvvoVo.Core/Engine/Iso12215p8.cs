using System;
using System.Collections.Generic;
using System.Globalization;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    ///   EN ISO 12215-8:2009 — rudders. Design force (Clause 7), bending and bearing reactions
    ///   (Clause 8), torque (Clause 9, Table 5) and the solid circular stock of 10.3/10.4,
    ///   sized at each section by Equation (18). Each rudder is computed on its own area.
    ///   The coefficients are named beside the clause they belong to; they have not been
    ///   checked against the printed text of the standard and must be before the figures
    ///   are relied on.
    /// </summary>
    public static class Iso12215p8
    {
        /// <summary>A rudder-stock metal of Table A.1; strengths in N/mm², welded = heat-affected zone.</summary>
        public sealed class Metal
        {
            public string Name = "";
            public double Rp02, Rm, Rp02Welded, RmWelded;
        }

        /// <summary>Table A.1 — rudder-stock metals. Minimum values of the material standard named.</summary>
        public static readonly List<Metal> TableA1 = new List<Metal>
        {
            new Metal { Name = "AISI 316",  Rp02 = 200, Rm = 500, Rp02Welded = 200, RmWelded = 500 },   // EN 10088-3, 1.4401 annealed bar
            new Metal { Name = "AISI 304",  Rp02 = 190, Rm = 500, Rp02Welded = 190, RmWelded = 500 },   // EN 10088-3, 1.4301 annealed bar
            new Metal { Name = "Duplex 2205", Rp02 = 450, Rm = 650, Rp02Welded = 450, RmWelded = 650 }, // EN 10088-3, 1.4462 annealed bar
            new Metal { Name = "Aluminium 6082-T6", Rp02 = 260, Rm = 310, Rp02Welded = 125, RmWelded = 185 }, // EN 755-2 bar; HAZ EN 1999-1-1 Table 3.2b
            new Metal { Name = "Aluminium 5083-H111", Rp02 = 110, Rm = 270, Rp02Welded = 110, RmWelded = 270 }, // EN 755-2 bar; O-temper, no HAZ loss
            new Metal { Name = "Steel S235", Rp02 = 235, Rm = 360, Rp02Welded = 235, RmWelded = 360 },  // EN 10025-2
            new Metal { Name = "Steel S355", Rp02 = 355, Rm = 470, Rp02Welded = 355, RmWelded = 470 },  // EN 10025-2
            new Metal { Name = "Titanium Grade 5", Rp02 = 828, Rm = 895, Rp02Welded = 828, RmWelded = 895 }, // ASTM B348
        };

        public static Metal FindMetal(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return TableA1.Find(m => string.Equals(m.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public sealed class Section
        {
            public string Name = "";
            public double M, T, Meq, DReq;      // N·m, N·m, N·m, mm
        }

        public sealed class RudderResult
        {
            public string Name = "";
            public int Type;
            public bool Valid;
            public string Why = "";
            public List<string> Notes = new List<string>();

            public double Fdesign, Torque, DReq, DActual;     // N, N·m, mm, mm
            public double? Utilisation;                      // (d_req/d)³, the stress ratio; null without d

            public string ForceBasis = "";
            public double F1, F2;                            // N; F2 = 0 for sailing craft
            public double KSea, KLd, KGap, KUse, KServ, KFlat, KSig;

            public double A0, Lambda, Chord, Rarm, Rmin;     // m², -, m, m, m
            public string A0Basis = "", ChordBasis = "", ArmBasis = "";
            public double Kb, Zb;                            // type I

            public string SkegMethod = "";                   // types II–V
            public double W, Chi, MSkegRoot;                 // -, R_S/F, N·m
            public double RU, RH, RS;                        // N

            public double SigmaD;                            // N/mm²
            public string MaterialBasis = "";
            public List<Section> Sections = new List<Section>();
        }

        const double CForce = 132.0;   // ½·ρ·C_N with ρ = 1025 kg/m³ and V in knots, N/(m²·kn²) — Eq (8), Eq (10)
        const double XCp = 0.33;       // centre of pressure aft of the leading edge, fraction of chord — Table 5
        const double RMinC = 0.10;     // r_min = 0,1·c — Table 5

        static string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);

        static RudderResult Fail(RudderResult r, string why) { r.Valid = false; r.Why = why; return r; }

        public static RudderResult Compute(Project p, Rudder r)
        {
            var res = new RudderResult
            {
                Name = string.IsNullOrWhiteSpace(r.Name) ? "Rudder" : r.Name,
                Type = r.Type,
                DActual = r.StockDMm,
            };
            int t = r.Type;
            if (t < 1 || t > 5) return Fail(res, "rudder type " + t + " is not one of types I to V.");
            if (r.AM2 <= 0) return Fail(res, "no rudder area A entered.");
            if (r.HrM <= 0) return Fail(res, "no rudder span h_r entered.");
            if (r.HuM <= 0) return Fail(res, "no bearing spacing h_u entered.");
            Metal metal = FindMetal(r.StockMaterial);
            if (metal == null)
                return Fail(res, "stock material '" + (r.StockMaterial ?? "") + "' is not in Table A.1.");
            double L = p.Vessel?.L ?? 0, V = p.Vessel?.VMaxKn ?? 0;
            if (L <= 0) return Fail(res, "no hull length L entered.");
            bool sail = (p.ShipType ?? "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!sail && V <= 0) return Fail(res, "no maximum speed V entered for a motor craft.");
            if (t > 1 && r.HdM <= r.HbM) return Fail(res, "the heel/skeg bearing depth h_d must lie below the blade top h_b.");
            if ((t == 3 || t == 5) && (r.A3M2 <= 0 || r.HeM <= 0))
                return Fail(res, "a type " + (t == 3 ? "III" : "V") + " rudder needs the area A_3 and depth h_e of the blade below the skeg bearing.");

            // ---- geometry ----
            res.A0 = r.AM2;
            res.A0Basis = t == 1 ? "A, the whole blade" : "A, the movable blade; the skeg carries its own load to the hull";
            res.Lambda = r.HrM * r.HrM / r.AM2;                                  // Λ = h_r²/A
            bool chords = t == 1 && r.C1M > 0 && r.C2M > 0;
            res.Chord = chords ? (r.C1M + r.C2M) / 2 : r.AM2 / r.HrM;
            res.ChordBasis = chords ? "c = (c_1 + c_2)/2" : "c = A/h_r";
            res.Kb = chords ? (r.C1M + 2 * r.C2M) / (3 * (r.C1M + r.C2M)) : 0.5;  // Eq (3), centre of area below the root

            // ---- force, Clause 7 ----
            string cat = (p.IsoDesignCategory ?? "").Trim().ToUpperInvariant();
            res.KSea = cat == "C" ? 0.9 : cat == "D" ? 0.8 : 1.0;              // design category, 7.2
            res.KLd = Math.Max(6.15, V * V / L);                                 // Eq (9): (V/√L)², not below 6,15
            res.KGap = r.SurfacePiercing ? 0.9 : 1.0;                            // 7.2, surface-piercing blade
            res.KUse = r.KUseRelief ? 0.8 : 1.0;                                 // 7.2, relief for use
            res.F1 = CForce * res.KSea * res.KLd * L * res.KGap * res.KUse * res.A0;   // Eq (8), V_D² = k_LD·L
            string vd = "V_D = √(k_LD·L) = " + F(Math.Sqrt(res.KLd * L)) + " kn";
            if (sail)
            {
                res.Fdesign = res.F1;
                res.ForceBasis = "sailing craft: F = F_1, " + vd;
            }
            else
            {
                res.KServ = r.KServRelief ? 0.9 : 1.0;                           // 7.3, relief for service
                res.KFlat = 1.0;                                                 // 7.3, profiled section
                res.KSig = (Math.Min(res.Lambda, 2.0) + 2) / 3;                  // 7.3, aspect ratio, Λ ≤ 2
                res.F2 = CForce * res.KServ * res.KFlat * res.KSig * res.A0 * V * V;   // Eq (10)
                res.Fdesign = Math.Max(res.F1, res.F2);
                res.ForceBasis = "motor craft: F = max(F_1, F_2) = " + (res.F2 >= res.F1 ? "F_2" : "F_1") + ", " + vd;
            }
            double Fd = res.Fdesign;

            // ---- torque, Clause 9 and Table 5 ----
            double arm;
            if (chords)
            {
                double cb = r.C1M + (r.C2M - r.C1M) * res.Kb, cob = r.Co1M + (r.Co2M - r.Co1M) * res.Kb;
                arm = XCp * cb - cob;
                res.ArmBasis = "r = 0,33·c − c_o at the centre of area (c = " + F(cb) + ", c_o = " + F(cob) + ")";
            }
            else
            {
                arm = XCp * res.Chord - r.UM;
                res.ArmBasis = "r = 0,33·c − u";
            }
            res.Rmin = RMinC * res.Chord;
            res.Rarm = Math.Max(Math.Abs(arm), res.Rmin);
            if (res.Rarm > Math.Abs(arm)) res.ArmBasis += "; r_min governs";
            res.Torque = Fd * res.Rarm;

            // ---- design stress, 6 and Table A.1 ----
            double rp = r.StockWelded ? metal.Rp02Welded : metal.Rp02, rm = r.StockWelded ? metal.RmWelded : metal.Rm;
            res.SigmaD = Math.Min(rp, 0.5 * rm);
            res.MaterialBasis = metal.Name + (r.StockWelded ? " welded" : "") + ", Table A.1: R_p0,2 = " + F(rp)
                                + ", R_m = " + F(rm) + " N/mm², σ_d = min(R_p0,2; 0,5·R_m)";

            // ---- bending, Clause 8 ----
            if (t == 1)
            {
                res.Zb = res.Kb * r.HrM + r.HbM;                                 // Eq (13)
                double mh = Fd * res.Zb;
                res.RU = mh / r.HuM;
                res.RH = Fd + res.RU;
                res.Sections.Add(Sec("Lower bearing", mh, res.Torque, res.SigmaD));
            }
            else Skeg(res, r, Fd);

            foreach (Section s in res.Sections) res.DReq = Math.Max(res.DReq, s.DReq);
            if (r.StockDMm > 0) res.Utilisation = Math.Pow(res.DReq / r.StockDMm, 3);
            res.Valid = true;
            return res;
        }

        static Section Sec(string name, double m, double tq, double sigmaD)
        {
            double meq = Math.Sqrt(m * m + 0.75 * tq * tq);                      // 10.3
            return new Section { Name = name, M = m, T = tq, Meq = meq, DReq = 21.68 * Math.Cbrt(meq / sigmaD) };  // Eq (18)
        }

        /// <summary>
        ///   Types II–V: the stock is a beam over the upper bearing U (h_u above), the hull bearing H
        ///   (z = 0) and the heel or skeg bearing S (z = h_d below H). The blade load is spread evenly,
        ///   F·(A − A_3)/A over h_b..h_d and F·A_3/A over the h_e below S. S is released and restored by
        ///   compatibility: R_S = δ_0/(f_SS + f_skeg), the deflections by the unit-load integral ∫M·m/EI.
        /// </summary>
        static void Skeg(RudderResult res, Rudder r, double Fd)
        {
            double hu = r.HuM, hd = r.HdM, below = (r.Type == 3 || r.Type == 5) ? r.HeM : 0;
            double fBelow = below > 0 ? Fd * r.A3M2 / r.AM2 : 0;
            var loads = new List<(double z, double P)>();
            const int n = 400;
            for (int i = 0; i < n; i++)
            {
                loads.Add((r.HbM + (hd - r.HbM) * (i + 0.5) / n, (Fd - fBelow) / n));
                if (below > 0) loads.Add((hd + below * (i + 0.5) / n, fBelow / n));
            }

            // M0: S released, moment from the loads below z (cantilever below H, linear to zero at U).
            double m0H = 0;
            foreach (var l in loads) m0H += l.P * l.z;
            Func<double, double> m0 = z =>
            {
                if (z < 0) return m0H * (z + hu) / hu;
                double m = 0;
                foreach (var l in loads) if (l.z > z) m += l.P * (l.z - z);
                return m;
            };
            Func<double, double> m1 = z => z < 0 ? hd * (z + hu) / hu : Math.Max(hd - z, 0);   // unit load at S

            bool stiff = r.EiUpper > 0 && r.EiRudder > 0;
            double eiU = stiff ? r.EiUpper : 1, eiR = stiff ? r.EiRudder : 1;
            double d0 = 0, fss = 0, zMax = hd + below;
            const int steps = 4000;
            double dz = (zMax + hu) / steps;
            for (int i = 0; i < steps; i++)
            {
                double z = -hu + (i + 0.5) * dz, ei = z < 0 ? eiU : eiR, mu = m1(z);
                d0 += m0(z) * mu / ei * dz;
                fss += mu * mu / ei * dz;
            }

            // Skeg or solepiece as a spring: bending of its cantilever, and for a skeg the twist of r_s.
            double fSkeg = 0;
            double lever = r.Type == 2 ? r.LsM : r.HsM;
            if (stiff && r.EiSkeg > 0 && lever > 0)
            {
                fSkeg = Math.Pow(lever, 3) / (3 * r.EiSkeg);
                if (r.Type > 2 && r.GjSkeg > 0 && r.RsM > 0) fSkeg += r.RsM * r.RsM * r.HsM / r.GjSkeg;
                res.W = fSkeg / fss;
                res.SkegMethod = (r.Type == 2 ? "flexible solepiece" : "flexible skeg") + " — spring support at S, w = f_skeg/f_SS (Clause 8)";
            }
            else
            {
                res.SkegMethod = (r.Type == 2 ? "rigid solepiece" : "rigid skeg") + " — continuous beam over U, H and S (Clause 8)";
                if (r.EiSkeg > 0) res.Notes.Add("EI_skeg is used only with EI upper stock and EI rudder and a skeg lever; the skeg was taken as rigid.");
            }
            if (!stiff) res.Notes.Add("No EI upper stock / EI rudder entered: the stock taken as of one stiffness throughout.");

            double rs = d0 / (fss + fSkeg);
            Func<double, double> m = z => m0(z) - rs * m1(z);
            double mh = m(0);
            res.RS = Math.Abs(rs);
            res.Chi = rs / Fd;
            res.RU = Math.Abs(mh / hu);
            res.RH = Math.Abs(Fd - rs + mh / hu);
            if (lever > 0) res.MSkegRoot = res.RS * lever;

            Func<double, double> torque = z =>
            {
                double p = 0;
                foreach (var l in loads) if (l.z > z) p += l.P;
                return res.Rarm * p;
            };
            res.Sections.Add(Sec("Hull bearing H", Math.Abs(mh), res.Torque, res.SigmaD));
            double zPk = 0, mPk = 0;
            for (int i = 1; i < steps; i++)
            {
                double z = hd * i / steps, mz = Math.Abs(m(z));
                if (mz > mPk) { mPk = mz; zPk = z; }
            }
            if (mPk > Math.Abs(mh) && mPk > Math.Abs(m(hd)))
                res.Sections.Add(Sec("Blade between H and S, z = " + F(zPk) + " m", mPk, torque(zPk), res.SigmaD));
            if (below > 0)
                res.Sections.Add(Sec("Skeg bearing S", Math.Abs(m(hd)), torque(hd), res.SigmaD));
        }
    }
}
