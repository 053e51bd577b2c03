/*
 * Runs each entry point on inputs built in code: ScantlingEngine for ISO, RINA and the project's
 * default rules, CheckJson for a JSON string in and out, plus RinaEngine, IsoGlazing, SectionCalc
 * and Iso12215p3. It also round-trips a project through ProjectJson. The tests share no state.
 * Most of them find their results through the static Check helper, which picks one check by
 * element name and check name. Each figure is compared with a hand-worked value within a stated
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;
using EvvoVo.Core.Geometry;

namespace EvvoVo.Core.Tests
{
    // Each test builds its own project, runs the core as the programs call it and checks the
    // figures against the rule's formula worked by hand for that input.
    public class CoreTests
    {
        /// <summary>
        /// Turns a JSON object string into the per-key map used for Element.Extra. Keys such as
        /// "hb" and "r_curv" then reach the engine as they would from a project file.
        /// </summary>
        static Dictionary<string, JsonElement> X(string json)
            => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

        /// <summary>
        /// Both lookups use Single, so a missing or duplicated element name or check name throws. A
        /// renamed check fails loudly instead of matching the wrong one.
        /// </summary>
        static CheckResult Check(ProjectResult r, string element, string name)
            => r.ElementResults.Single(e => e.Element.Name == element).Checks.Single(c => c.Name == name);

        // ISO 12215-5 Table 3 aspect ratio factor k2 at l/b = 2.
        static readonly double K2At2 = (0.271 * 4 + 0.91 * 2 - 0.554) / (4 - 0.313 * 2 + 1.351);

        /// <summary>
        /// With m = 5000 kg and b = 500 mm the hand figures come to roughly P ≈ 30,6 kN/m²,
        /// required t ≈ 5,8 mm and minimum t ≈ 2,1 mm. The 6 mm plate therefore passes.
        /// </summary>
        [Fact]
        public void ScantlingEngine_IsoMonohull_BottomPlate()
        {
            var p = new Project
            {
                Ruleset = "ISO 12215-5", ShipType = "sail", IsoDesignCategory = "A",
                Vessel = { L = 10, BWL = 3, T = 0.5, D = 1.5, DisplacementT = 5 },
                Elements = { new Element { Name = "Bottom", Kind = "plate", Area = "bottom", XL = 0.7, Spacing = 0.5, Span = 1.0, ActualT = 6 } }
            };
            var r = ScantlingEngine.Run(p);

            // Sailing bottom, 8.2.1: P = max(P_base·kAR·kDC·kL ; 0,35·m^0,33 + 1,4·LWL·kDC), kL = 1 aft of 0,6 L.
            double m33 = Math.Pow(5000, 0.33);
            // With b = 500 mm the first bracket is 1,35. A_D = spacing·span = 0,5 m², which gives
            // k_AR ≈ 0,135·3,59/0,81 ≈ 0,60.
            double kAR = (1.5 - 0.0003 * 500) * 0.1 * Math.Pow(5000, 0.15) / Math.Pow(0.5 * 1.0, 0.3);
            // (2·16,6 + 18)·0,60 ≈ 30,6 beats the floor 0,35·16,6 + 14 ≈ 19,8. The hand value
            // carries no k_DC or k_L factor, so both are taken as 1 here.
            double pb = Math.Max((2 * m33 + 18) * kAR, 0.35 * m33 + 1.4 * 10);
            // 10.3.2 (36) with σd = min(0,6·270 ; 0,9·125) for welded 5083.
            double t = 500 * Math.Sqrt(pb * K2At2 / (1000 * 112.5));
            // The plating check is named after its element.
            var plate = Check(r, "Bottom", "Bottom");
            Assert.Equal(pb, plate.Pressure!.Value, 0.01);
            Assert.Equal(t, plate.Required, 0.01);
            Assert.True(plate.Passes);
            // 10.6.2 (46): √(125/σy)·(1 + 0,02·V + 0,1·m^0,33), σy = 215 unwelded, V = 2,36·√LWL for sail.
            double tMin = Math.Sqrt(125.0 / 215) * (1 + 0.02 * 2.36 * Math.Sqrt(10) + 0.1 * m33);
            // The minimum thickness is a separate check with its own name, so it is looked up on
            // its own.
            Assert.Equal(tMin, Check(r, "Bottom", "Bottom (min t)").Required, 0.01);
        }

        [Fact]
        public void ScantlingEngine_IsoMultihull_GlobalLoads()
        {
            // There are no elements here, so only the global loads block gives results.
            var p = new Project
            {
                Ruleset = "ISO 12215-5", ShipType = "motor", Planing = false, IsoDesignCategory = "B",
                Vessel = { HullType = "catamaran", L = 12, B = 6, BWL = 1.2, T = 0.6, D = 1.8, DisplacementT = 8,
                           BeamCbM = 4.5, CrossbeamCount = 2 }
            };
            var g = ScantlingEngine.Run(p).GlobalLoads;
            Assert.NotNull(g);
            // Matches by prefix because the check names carry descriptive suffixes. Single throws
            // if a prefix matches two checks.
            CheckResult Glc(string prefix) => g.Checks.Single(c => c.Name.StartsWith(prefix));

            // k_DC = 0,8 (category B), k_DYNM = 1 (displacement motor), mLDC = 8 t.
            double kdc = Math.Sqrt(0.8), w = 8 * 9.81;
            // GLC 1, Table 13: M_TD = k_DC^0,5·(m/1000)·9,81·k_DYNM·0,076·√(LWL² + B_CB²)
            Assert.Equal(kdc * w * 0.076 * Math.Sqrt(12 * 12 + 4.5 * 4.5), Glc("GLC 1 — diagonal").Required, 0.05);
            // GLC 6, Table 16: M_B = k_DC^0,5·(m/1000)·9,81·k_DYNM^0,5·B_CB/8, shared by 2 crossbeams.
            Assert.Equal(kdc * w * 4.5 / 8 / 2, Glc("GLC 6").Required, 0.05);
            // GLC 5, Table 15: F_LC = 2,5·mLDC/1000 (hull mass not entered).
            Assert.Equal(2.5 * 8, Glc("GLC 5").Required, 0.05);
        }

        [Fact]
        public void ScantlingEngine_Rina_BottomPlateAndStiffener()
        {
            var p = new Project
            {
                Ruleset = "RINA-HSC", Planing = false,
                Vessel = { L = 20, B = 5, BWL = 4.5, T = 1.5, D = 2.0, DisplacementT = 30, VMaxKn = 12 },
                Materials = { new Material { Name = "NV-32", MaterialClass = "steel", Reh = 315 } },
                DefaultMaterial = "NV-32",
                Elements =
                {
                    new Element { Name = "Btm", Kind = "plate", Area = "bottom", XL = 0.4, Z0 = 0, Spacing = 0.5, Span = 1.2 },
                    new Element { Name = "Long", Kind = "stiffener", Area = "bottom", XL = 0.4, Z0 = 0, Spacing = 0.5, Span = 1.2 },
                }
            };
            // Worked figures: K = (235/315)^0,75 ≈ 0,803 and p1 ≈ 0,537 + 22,2 ≈ 22,7 kN/m², which
            // is above the 20 floor.
            var r = ScantlingEngine.Run(p);

            // p1 = 0,24·√L·(1 − h0/2T) + 10·(h0 + α·L) with h0 = T, α = 0,036 aft of midship; floor 10·D.
            double p1 = Math.Max(0.24 * Math.Sqrt(20) * (1 - 1.5 / 3.0) + 10 * (1.5 + 0.036 * 20), 10 * 2.0);
            double K = Math.Pow(235.0 / 315, 0.75);
            // Takes index 0, which assumes element results come back in the order of p.Elements.
            Assert.Equal(p1, r.ElementResults[0].Pressures["bottom_p1"], 0.001);
            // Steel plating: t = max(0,11·k_a·s·√(p1·K) ; 8·s·√(T·K)), k_a = 22,4 for S/s ≥ 2.
            double t = Math.Max(0.11 * 22.4 * 0.5 * Math.Sqrt(p1 * K), 8 * 0.5 * Math.Sqrt(1.5 * K));
            // S/s = 1,2/0,5 = 2,4, so k_a = 22,4 applies. The pressure term gives ≈ 5,26 mm and
            // governs the draught term ≈ 4,39 mm.
            Assert.Equal(t, Check(r, "Btm", "Btm").Required, 0.01);
            // Steel stiffener: Z = 0,83·s·S²·K·p.
            Assert.Equal(0.83 * 0.5 * 1.2 * 1.2 * K * p1, Check(r, "Long", "Long (Z)").Required, 0.01);
        }

        [Fact]
        public void ScantlingEngine_Melvenix_BulkheadPlateAndStiffener()
        {
            // No ruleset or material is set, so the project defaults decide the rules and alloy
            // used.
            var p = new Project
            {
                Vessel = { L = 20, B = 5, BWL = 4.5, T = 1.5, D = 2.5, DisplacementT = 30, VMaxKn = 25 },
                Elements =
                {
                    new Element { Name = "Bhd", Kind = "plate", Area = "watertight_bulkhead", Spacing = 0.6, Span = 1.5, Extra = X("{\"hb\":3}") },
                    new Element { Name = "Stf", Kind = "stiffener", Area = "watertight_bulkhead", Spacing = 0.6, Span = 1.5, Extra = X("{\"hb\":3}") },
                }
            };
            var r = ScantlingEngine.Run(p);

            // Default alloy 5083-H116 wrought: f1 = 0,90, σF = 215. Watertight head p = 10·hb.
            double pw = 10 * 3.0, f1 = 0.90;
            Assert.Equal(pw, r.ElementResults[0].Pressures["watertight"], 1e-9);
            // Plate bending [2.2]: t = 22,4·s·√p/√(220·f1); minimum [2.1] (3 + 0,02·L)/√(σF/240) is below it.
            var plate = Check(r, "Bhd", "Bhd");
            // 13,44·√30/√198 ≈ 5,23 mm. The minimum of ≈ 3,59 mm is only reported in Detail, which
            // is stored as object and so is cast below.
            Assert.Equal(22.4 * 0.6 * Math.Sqrt(pw) / Math.Sqrt(220 * f1), plate.Required, 0.01);
            Assert.Equal((3 + 0.02 * 20) / Math.Sqrt(215 / 240.0), (double)plate.Detail["min_thickness [2.1]"], 0.01);
            // Stiffener [3.1] eq.4: Z = m·s·l²·p/σ with m = 85, σ = 200·f1.
            Assert.Equal(85 * 0.6 * 1.5 * 1.5 * pw / (200 * f1), Check(r, "Stf", "Stf (Z)").Required, 0.01);

            // Slamming [2.3] curvature factor c_c = 1 − 0,5·s/r: a radius of four spacings gives 0,875.
            p.Elements.Add(new Element { Name = "Btm", Kind = "plate", Area = "bottom", XL = 0.5, Spacing = 0.5, Span = 1.0 });
            // Same geometry as "Btm" apart from the 2 m radius. Any difference in slamming
            // thickness comes from c_c alone: 1 − 0,5·0,5/2 = 0,875.
            p.Elements.Add(new Element { Name = "BtmR", Kind = "plate", Area = "bottom", XL = 0.5, Spacing = 0.5, Span = 1.0, Extra = X("{\"r_curv\":2}") });
            // Reruns the whole, now larger, project and replaces the earlier results.
            r = ScantlingEngine.Run(p);
            double flat = (double)Check(r, "Btm", "Btm").Detail["slamming [2.3]"];
            // Guards the ratio check below, which would also hold if both values were zero.
            Assert.True(flat > 0);
            Assert.Equal(0.875 * flat, (double)Check(r, "BtmR", "BtmR").Detail["slamming [2.3]"], 0.01);
        }

        [Fact]
        public void ProjectJson_RoundTrip_KeepsUnknownKeys()
        {
            // The unknown keys sit at three levels: the project, the vessel and the element.
            const string json = """
                { "ruleset": "RINA-HSC", "future_key": { "a": 1 },
                  "vessel": { "name": "Kestrel", "L": 14.5, "hull_colour": "red" },
                  "elements": [ { "name": "P1", "spacing": 0.4, "hb": 2.5 } ] }
                """;
            // Read, write and read again, so unknown keys must survive serialisation as well as
            // parsing.
            var back = ProjectJson.FromJson(ProjectJson.ToJson(ProjectJson.FromJson(json)));
            Assert.Equal("RINA-HSC", back.Ruleset);
            Assert.Equal(14.5, back.Vessel.L);
            Assert.Equal(0.4, back.Elements[0].Spacing);
            Assert.Equal(1, back.Extra!["future_key"].GetProperty("a").GetInt32());
            Assert.Equal("red", back.Vessel.Extra!["hull_colour"].GetString());
            // "hb" is not a known element field. It is kept with the extra keys and read back as a
            // number through Ext.
            Assert.Equal(2.5, back.Elements[0].Ext("hb"));
        }

        [Fact]
        public void CheckJson_Run_IsoBulkhead()
        {
            const string json = """
                { "ruleset": "ISO 12215-5", "ship_type": "motor", "planing": false, "iso_design_category": "C",
                  "vessel": { "L": 8, "B": 2.8, "T": 0.5, "D": 1.4, "displacement_t": 3 },
                  "materials": [ { "name": "S235", "material_class": "steel", "reh": 235 } ], "default_material": "S235",
                  "elements": [ { "name": "Bhd", "kind": "plate", "area": "watertight_bulkhead",
                                  "spacing": 0.5, "span": 1.0, "actual_t": 4, "hb": 2 } ] }
                """;
            // Goes in and out as JSON text with snake_case keys, the way the programs call it.
            var root = JsonDocument.Parse(CheckJson.Run(json)).RootElement;

            // 8.3.1: P = 7·hB; steel σd = min(0,6·400 ; 0,9·235) = 211,5; t = b·√(P·k2/(1000·σd)).
            double t = 500 * Math.Sqrt(7 * 2.0 * K2At2 / (1000 * 211.5));
            var pr = root.GetProperty("pressures")[0];
            Assert.Equal(14.0, pr.GetProperty("governing_p_kNm2").GetDouble(), 1e-9);
            Assert.Equal("ISO 12215-5 8.3.1", pr.GetProperty("clause").GetString());
            var c = root.GetProperty("checks")[0];
            // k2 ≈ 0,497, so t = 500·√(14·0,497/211500) ≈ 2,87 mm, and util ≈ 2,87/4 ≈ 0,72.
            Assert.Equal(t, c.GetProperty("required").GetDouble(), 0.01);
            Assert.Equal(t / 4, c.GetProperty("util").GetDouble(), 0.003);
            Assert.Equal("OK", c.GetProperty("status").GetString());
            // For ISO steel the reported factor is σd itself: min(240 ; 211,5) = 211,5.
            Assert.Equal(211.5, root.GetProperty("f1_or_K").GetDouble(), 1e-9);
            Assert.Equal("OK", root.GetProperty("material_checks")[0].GetProperty("status").GetString());
        }

        [Fact]
        public void RinaEngine_LongitudinalStrength()
        {
            var p = new Project
            {
                Planing = false, RinaLsWfCm3 = 50000, RinaLsJM4 = 0.05,
                Vessel = { L = 20, B = 5, BlockCoeff = 0.5, DisplacementT = 30, VMaxKn = 12 }
            };
            // The yield stress is passed in directly, so no material list is needed.
            var r = RinaEngine.LongitudinalStrength(p, 235);

            // C = 6 + 0,02·L, S = 0,21 (displacement), CB floored at 0,6 in the wave terms.
            double c = 6 + 0.02 * 20, l2b = 20 * 20 * 5;
            // C·L²·B = 6,4·2000 = 12800, so sagging ≈ 1048 + 1922 ≈ 2970 and hogging ≈ 1414 + 1532
            // ≈ 2947. Sagging is the larger and becomes MT.
            double mbls = 63 * c * l2b * 1.3e-3 + 0.55 * 0.21 * c * l2b * 1.3;   // sagging, governs
            double mblf = 85 * c * l2b * 1.3e-3 + 0.95 * 0.21 * c * l2b * 0.6;   // hogging
            Assert.Equal(mblf, r.MblH, 1e-6);
            Assert.Equal(mbls, r.MT, 1e-6);
            // σf = MT/(1000·Wf) against f·σy = 0,72·235; J ≥ 5,90·MT·10⁻⁶.
            Assert.Equal(mbls / (1000 * 0.05), r.Checks[0].Required, 0.05);
            // The checks are read by index, so their order in r.Checks is part of what is tested.
            // The allowable is 0,72·235 = 169,2.
            Assert.Equal(0.72 * 235, r.Checks[0].Actual!.Value, 0.05);
            Assert.Equal(5.90 * mbls * 1e-6, r.Checks[2].Required, 1e-4);
        }

        [Fact]
        public void IsoGlazing_Check_PmmaHatch()
        {
            var p = new Project { ShipType = "sail", IsoDesignCategory = "A", Vessel = { L = 10 } };
            // b = 400 mm and a = 800 mm give the a/b = 2 the factors are taken at.
            var g = new Glazing { Name = "Hatch", Area = "area_2b", Material = "PMMA", BMm = 400, AMm = 800, ActualTMm = 16 };
            // Single asserts that this pane yields exactly one check.
            var c = IsoGlazing.Check(p, g).Single();

            // Area II b, category A: 70 kPa. PMMA σa = 110/3,5, E = 3000. SS edges at a/b = 2: kr 0,61, kf 0,111.
            double pPa = 70e3, psi = 1.102 - 0.0004 * 400, sa = 110e6 / 3.5;
            // ψ = 1,102 − 0,16 = 0,942, which gives t_r ≈ 14,3 mm.
            double tr = 400 * Math.Sqrt(0.61 * psi * pPa / sa);
            // 400·∛(1,22·10⁻⁴) ≈ 19,8, so t_f ≈ 0,45·34,2 ≈ 15,4 mm. It exceeds t_r, so deflection
            // governs, and 16 mm passes.
            double tf = 0.45 * (tr + 400 * Math.Cbrt(0.111 * psi * pPa / (0.02 * 3000e6)));
            // The hand value uses Pa, while the check reports kPa.
            Assert.Equal(70, c.Pressure!.Value);
            Assert.Equal(Math.Max(tf, Math.Max(tr, 6.0)), c.Required, 0.01);   // tm = 6 mm in Area II
            Assert.Equal("deflection (7.1.2)", c.Detail["governed by"]);
            Assert.True(c.Passes);
        }

        [Fact]
        public void SectionCalc_AsBuiltZ_FlatBarWithSpacingAsFlange()
        {
            var p = new Project
            {
                AutoEffectiveFlange = true,
                Profiles = { new Profile { Name = "FB100x8", Type = "flatbar", Hw = 100, Tw = 8, Tp = 6 } }
            };
            // The element names its profile. With AutoEffectiveFlange set, the 0,3 m spacing
            // becomes a 300 mm attached plate.
            var el = new Element { Kind = "stiffener", Profile = "FB100x8", Spacing = 0.3 };

            // Plate 300×6 (b_e = spacing) on a 100×8 web; NA from the plate mid-plane, Z to the web toe.
            double ap = 300 * 6, aw = 100 * 8, yw = 3 + 50;
            // 800·53/2600 ≈ 16,3 mm above the plate mid-plane.
            double na = aw * yw / (ap + aw);
            // 216 is 6³ for the plate's own term. The total comes to ≈ 2,23·10⁶ mm⁴.
            double i = 300 * 216 / 12.0 + ap * na * na + 8 * 1e6 / 12.0 + aw * (yw - na) * (yw - na);
            // The toe lies 3 + 100 = 103 mm from the plate mid-plane. Z ≈ 2,23·10⁶/86,7/1000 ≈
            // 25,7 cm³.
            Assert.Equal(i / (103 - na) / 1000, SectionCalc.AsBuiltZ(p, el)!.Value, 1e-6);
        }

        [Fact]
        public void Materials_DefaultLibrary_Iso12215p3()
        {
            var p = new Project { Materials = Materials.DefaultLibrary(), DefaultMaterial = "5083-H116" };
            foreach (var m in new[] { "6082-T6-welded", "NV-NS (235)", "NV-36 (355)", "NV-47 (460)" })
                p.Elements.Add(new Element { Material = m });
            // Gives one row per material in use, plus a row for the combination of materials.
            var r = Iso12215p3.Check(p).Select(c => (c.Material, c.Status, c.Clause)).ToList();

            // The rows are expected in ordinal name order, not the order the elements were added,
            // with the combination row last. The comparison covers the sequence, so ordering is
            // asserted too.
            Assert.Equal(new[]
            {
                ("5083-H116", "OK", "ISO 12215-3 §4.7.2"),        // Al-Mg
                ("6082-T6-welded", "OK", "ISO 12215-3 §4.7.3"),   // Al-Si
                ("NV-36 (355)", "OK", "ISO 12215-3 §4.6.3"),      // ReH 315–390: higher strength
                ("NV-47 (460)", "VERIFY", "ISO 12215-3 §4.6.3"),  // above the range
                ("NV-NS (235)", "OK", "ISO 12215-3 §4.6.2"),      // normal strength
                ("(combination)", "VERIFY", "ISO 12215-3 §4.3.1"),
            }, r);
        }
    }
}
