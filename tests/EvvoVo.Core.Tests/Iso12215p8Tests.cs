/*
 * Checks Iso12215p8.Compute against figures worked out by hand from the same Project and Rudder
 * inputs. The two facts rebuild design force, torque, bending moment and required stock diameter
 * step by step: one for a spade rudder on a sailing craft, one for a full-skeg rudder on a motor
 * craft. The theory checks that an unusable input gives an invalid result with its reason.
 */
using System;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Core.Tests
{
    public class Iso12215p8Tests
    {
        /// <summary>
        /// Required stock diameter in mm from the equivalent moment in N·m, taken as a cube root;
        /// 1600 N·m gives 21,68·2 = 43,36 mm.
        /// </summary>
        static double D(double meq) => 21.68 * Math.Cbrt(meq / 200);   // Eq (18); AISI 316: σ_d = min(200; 0,5·500)

        [Fact]
        public void Spade_SailingCraft_ForceTorqueAndStockByHand()
        {
            var p = new Project { ShipType = "sailing", IsoDesignCategory = "A", Vessel = { L = 10, VMaxKn = 7 } };
            var r = new Rudder { Type = 1, AM2 = 0.5, HrM = 1.25, HbM = 0.1, HuM = 0.6, C1M = 0.5, C2M = 0.3,
                                 Co1M = 0.08, Co2M = 0.05, StockMaterial = "AISI 316", StockDMm = 60 };
            var res = Iso12215p8.Compute(p, r);

            Assert.True(res.Valid, res.Why);
            Assert.Equal(6.15, res.KLd, 9);                                 // 7²/10 = 4,9 → the floor
            double f = 132 * 6.15 * 10 * 0.5;                               // 4059 N
            double kb = (0.5 + 2 * 0.3) / (3 * 0.8);                        // 0,4583
            double arm = 0.33 * (0.5 - 0.2 * kb) - (0.08 - 0.03 * kb);      // 0,0685 m
            double m = f * (kb * 1.25 + 0.1), t = f * arm;                  // 2731,4 N·m, 278,0 N·m
            // Bending and torque combine as √(m² + 0,75·t²), here √(2731,4² + 0,75·278,0²) ≈ 2742
            // N·m, which gives a required diameter near 51,9 mm.
            double d = D(Math.Sqrt(m * m + 0.75 * t * t));
            Assert.Equal(f, res.Fdesign, 1e-6);
            Assert.Equal(t, res.Torque, 1e-6);
            Assert.Equal(d, res.DReq, 1e-9);
            Assert.Equal(m / 0.6, res.RU, 1e-6);
            // Stock strength grows with the cube of the diameter, so 51,9 mm needed against 60 mm
            // fitted gives a utilisation of about 0,65.
            Assert.Equal(Math.Pow(d / 60, 3), res.Utilisation.Value, 1e-9);
        }

        [Fact]
        public void FullSkeg_MotorCraft_ContinuousBeamByHand()
        {
            var p = new Project { ShipType = "motor", IsoDesignCategory = "B", Vessel = { L = 8, VMaxKn = 20 } };
            var r = new Rudder { Type = 4, AM2 = 0.3, HrM = 0.75, HdM = 0.75, HuM = 0.5, StockMaterial = "AISI 316" };
            var res = Iso12215p8.Compute(p, r);

            Assert.True(res.Valid, res.Why);
            Assert.Equal(132 * 50 * 8 * 0.3, res.F1, 1e-6);                 // k_LD = 20²/8 = 50
            double f = 132 * ((1.875 + 2) / 3) * 0.3 * 20 * 20;              // F_2 = 20 460 N, Λ = 0,75²/0,3
            double t = f * 0.33 * 0.4;                                      // c = 0,3/0,75
            // Two spans, U–H 0,5 m unloaded, H–S 0,75 m under F spread evenly: M_H = F·b²/(8·(a + b)).
            double mh = f * 0.75 * 0.75 / (8 * 1.25);
            double rs = f / 2 - mh / 0.75;
            // The design force is expected to be F_2 (20 460 N), not F_1 (15 840 N).
            Assert.Equal(f, res.Fdesign, 1e-6);
            Assert.Equal(t, res.Torque, 1e-6);
            // R_S = 10 230 − 1151/0,75 ≈ 8695 N against F = 20 460 N gives the ratio 0,425.
            Assert.Equal(rs / f, res.Chi, 1e-4);                            // 0,425
            Assert.Equal(mh, res.Sections[0].M, mh * 1e-4);
            Assert.Equal(D(Math.Sqrt(mh * mh + 0.75 * t * t)), res.DReq, 1e-3);
        }

        [Theory]
        [InlineData("Unobtainium", 0.5, "'Unobtainium' is not in Table A.1")]
        [InlineData("AISI 316", 0.0, "no rudder area A")]
        public void IncompleteInput_NotEvaluated(string metal, double area, string why)
        {
            var p = new Project { ShipType = "sailing", Vessel = { L = 10 } };
            // Each row leaves one input unusable. Contains lets Why carry more text than the
            // expected reason.
            var res = Iso12215p8.Compute(p, new Rudder { Type = 1, AM2 = area, HrM = 1, HuM = 0.5, StockMaterial = metal });
            Assert.False(res.Valid);
            Assert.Contains(why, res.Why);
        }
    }
}
