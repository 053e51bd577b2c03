/*
 * Tests Iso12215p10.Compute on two fixtures. In the monohull the righting moment is the smaller,
 * so case "a" applies. In the catamaran the heeling moment is the smaller, so case "b" applies.
 * Each test checks the design moment and the chainplate and rig element loads worked by hand. It
 * also checks the refusal message for a rig with missing inputs and the built-in Annex E
 * self-tests. The last two tests run IsoEngine.RunProject on the catamaran with crossbeams and
 * read the per-beam global load checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Core.Tests
{
    public class Iso12215p10Tests
    {
        static Project Monohull() => new Project
        {
            Ruleset = "ISO 12215", ShipType = "sailing",
            Vessel = new Vessel { HullType = "monohull", L = 10, B = 3.5, T = 1.8, DisplacementT = 6 },
            Rig = new Rig { IM = 12, JM = 4, PM = 11, EM = 4, KLp = 1.2, KRoach = 1.1, BAsM = 1.4, HBiM = 1.0, EsM = 3,
                            BCpM = 2.0, KSagF = 0.02, Beta1Deg = 12.2, Gz30M = 0.8, NPh = 3 },
        };

        static Project Catamaran() => new Project
        {
            Ruleset = "ISO 12215", ShipType = "sailing", IsoDesignCategory = "B",
            Vessel = new Vessel { HullType = "catamaran", NHulls = 2, L = 11, B = 6.5, BDk = 6.5, T = 1.0, DisplacementT = 7,
                                  CanoeBodyDraughtM = 0.5, BeamCbM = 5 },
            Rig = new Rig { IM = 14, JM = 5, PM = 14, EM = 5.5, EHbM = 1.5, BAsM = 1.0, HBiM = 1.5, EsM = 4,
                            BCpM = 5.5, KSagF = 0.02, Beta1Deg = 10, NPh = 4 },
        };

        [Fact]
        public void Monohull_case_a_design_moment_chainplate_and_shroud()
        {
            // The hand figures give M_RUP ≈ 50,4 kNm against M_HUP ≈ 63,8 kNm, so the smaller
            // righting moment governs.
            var r = Iso12215p10.Compute(Monohull());

            // Areas: main 0,5·11·4·1,1 = 24,2; fore 0,5·1,2·12·4 = 28,8; A_T1 = 53 m².
            // Heights above the waterline: h_CEM1 = 1,0 + 1,4 + 0,39·11 = 6,69; h_CEF1 = 1,0 + 0,39·12 = 5,68.
            double hCet = (24.2 * 6.69 + 28.8 * 5.68) / 53.0;
            double lever = hCet + 0.5 * 1.8;                                   // h_CLR = 0,5·T_MAX
            // 47 088 + 2207·1,75·0,866 ≈ 50 433 N·m. NPh people count as 75 kg each at half the
            // beam.
            double mRup = 6000 * 9.81 * 0.8 + 3 * 75 * 9.81 * 0.5 * 3.5 * Math.Cos(Math.PI / 6);
            double mHup = 0.190 * 53.0 * 30 * 30 * lever;                      // V_ACEK1b = 30 kn
            Assert.True(r.Valid, r.Why);
            Assert.Equal("a", r.Case);
            Assert.True(mRup < mHup);
            Assert.Equal(mRup, r.MD, 6);

            double mSails = mRup * (hCet - 1.0) / lever;
            // Divides by half of BCpM = 2,0 m. This gives ≈ 36 824·1,5 ≈ 55 236 N.
            double fChd = mSails / (2.0 / 2) * 1.5;                           // k_DSR CORR 1,5
            Assert.Equal(fChd, r.FChd, 6);
            // ≈ 36 824/cos 12,2° ≈ 37 675 N.
            double fSh1 = 2 * mSails / 2.0 / Math.Cos(12.2 * Math.PI / 180);
            Assert.Equal(fSh1, r.Elements.FShroudTotal, 6);
        }

        [Fact]
        public void Catamaran_case_b_design_moment_chainplate_and_forestay()
        {
            var r = Iso12215p10.Compute(Catamaran());

            // Heel: φ_LIM = atan(2·0,5/5) = 11,31°, V_CG = 0,8·1,5 + 0,5 = 1,7, G_Z = 2,5·cos φ − 1,7·sin φ.
            double phi = Math.Atan(2 * 0.5 / 5);
            double gz = 2.5 * Math.Cos(phi) - 1.7 * Math.Sin(phi);
            // G_Z ≈ 2,452 − 0,333 = 2,118, so M_RUP ≈ 145 443 + 16 594 ≈ 162 037 N·m.
            double mRup = 7000 * 9.81 * gz + 4 * 75 * 9.81 * 0.5 * (6.5 + 5) * Math.Cos(phi);
            // Areas: main 0,5·14·(5,5 + 1,5) = 49; fore 0,5·14·5 = 35; A_T1 = 84 m².
            // h_CEM1 = 1,5 + 1,0 + 0,39·14 = 7,96; h_CEF1 = 1,5 + 0,39·14 = 6,96.
            double hCet = (49 * 7.96 + 35 * 6.96) / 84.0;
            double lever = hCet + 0.5 * 1.0;
            double fAt1b = 0.190 * 84 * 30 * 30;
            // 14 364·8,067 ≈ 115 874 N·m, below M_RUP, so case "b" governs.
            double mHup = fAt1b * lever;
            Assert.True(r.Valid, r.Why);
            Assert.Equal("b", r.Case);
            Assert.True(mHup < mRup);
            Assert.Equal(mHup, r.MD, 6);
            Assert.Equal(11.31, r.PhiUpDeg, 2);

            // 115 874·6,067/8,067/2,75·1,5 ≈ 47 535 N.
            double fChd = mHup * (hCet - 1.5) / lever / (5.5 / 2) * 1.5;
            Assert.Equal(fChd, r.FChd, 6);
            // 14 364·35/84 = 5985, then 5985/0,16·1,5 ≈ 56 109 N.
            double forestay = fAt1b * 35 / 84 / (8 * 0.02) * 1.5;           // F_F1/(8·k_SAGF)·k_DSR CORR
            Assert.Equal(forestay, r.Elements.FForestayDesign, 6);
        }

        [Fact]
        public void Incomplete_rig_is_refused_with_what_is_missing()
        {
            var p = Monohull();
            p.Rig.PM = 0;
            // Zeroing two inputs checks that the message lists every missing field, in this order,
            // rather than stopping at the first.
            p.Rig.Gz30M = 0;
            var r = Iso12215p10.Compute(p);
            Assert.False(r.Valid);
            Assert.Equal("P, GZ_30 (righting lever at 30° heel) are not entered.", r.Why);
        }

        [Fact]
        public void Annex_E_self_tests_pass()
        {
            // The two self-tests together yield eleven items. The failure text shows each item's
            // actual and expected values.
            var all = Iso12215p10.SelfTestAnnexE().Concat(Iso12215p10.SelfTestAnnexE2()).ToList();
            Assert.Equal(11, all.Count);
            Assert.All(all, c => Assert.True(c.Pass, c.Item + ": " + c.Actual + " vs " + c.Expected));
        }

        [Fact]
        public void Sailing_catamaran_gets_a_per_beam_glc1_plus_glc2_check()
        {
            var p = Catamaran();
            p.Crossbeams = new List<Crossbeam>
            {
                new Crossbeam { Name = "Forward beam", BbhiM = 4.5, XStarM = 7, EiHoriz = 420, SmCm3 = 300 },
                new Crossbeam { Name = "Aft beam", BbhiM = 4.5, XStarM = 1, EiHoriz = 300, SmCm3 = 300 },
            };
            var gl = IsoEngine.RunProject(p).GlobalLoads;

            var glc2 = gl.Checks.Single(c => c.Name == "GLC 2 — rig loads");
            // The GLC 2 moment is split equally over the two beams.
            double mGlc2 = glc2.Required / 2;                                  // equal share per beam, kNm
            foreach (var name in new[] { "Forward beam", "Aft beam" })
            {
                double mBi = gl.Checks.Single(c => c.Name == name + " — GLC 1 bending moment (Annex D)").Required;
                var cc = gl.Checks.Single(c => c.Name == name + " — GLC 1+2 combined bending stress");
                // The larger of the two combinations, each taking half of one load with all of the
                // other.
                double mC = Math.Max(0.5 * mBi + mGlc2, mBi + 0.5 * mGlc2);
                // kNm·10⁶ gives N·mm, and cm³·1000 gives mm³, so the result is in N/mm². Precision
                // 0 compares rounded values.
                Assert.Equal(mC * 1e6 / (300 * 1000.0), cc.Required, 0);  // N/mm²
            }
        }

        [Fact]
        public void Sailing_catamaran_glc4_root_moment_against_the_section_and_no_glc6_shear()
        {
            var p = Catamaran();
            p.Crossbeams = new List<Crossbeam>
            {
                new Crossbeam { Name = "Forward beam", BbhiM = 4.5, XStarM = 7, EiHoriz = 420, SmCm3 = 300, AwCm2 = 20 },
                new Crossbeam { Name = "Aft beam", BbhiM = 4.5, XStarM = 1, EiHoriz = 300, SmCm3 = 300, AwCm2 = 20 },
            };
            // Sets the reference point the overhang reaction is split about.
            p.Vessel.FbXM = 4;
            p.Vessel.Overhangs = new List<Overhang> { new Overhang { Name = "Forward, hull", LM = 4, DM = 0.8, BM = 1.5 } };
            var gl = IsoEngine.RunProject(p).GlobalLoads;

            // F_B = 9,81·7/2 split evenly between x* = 7 and 1 about x = 4; M = R_A·L_FOH on the forward beam.
            var root = gl.Checks.Single(c => c.Name == "GLC 4 — Forward, hull overhang root moment");
            // 34,34 kN split over beams equally 3 m either side of x = 4 gives 17,17 kN each.
            // Times the 4 m overhang that is ≈ 68,7 kNm.
            Assert.Equal(9.81 * 7 / 2 / 2 * 4, root.Required, 0.01);
            // ≈ 68,7·10⁶/300 000 ≈ 229 N/mm². σd is taken from the check's own Detail.
            double sig = root.Required * 1e6 / (300 * 1000.0), sd = (double)root.Detail["σd [N/mm²]"];
            Assert.Equal(sig / sd, root.Utilisation!.Value, 0.005);
            Assert.Equal(sig <= sd, root.Passes);
            // Table 11: no GLC 6 on a sailing craft, so no per-beam GLC 6 shear either.
            Assert.DoesNotContain(gl.Checks, c => c.Name.Contains("GLC 6"));
        }
    }
}
