/*
 * Builds a scantling result for a whole project. It resolves the materials, computes project-level
 * acceleration and wave data, and then handles each element in turn. For each element it derives
 * pressures by area, splits them into a slamming peak and a non-slamming design pressure, and runs
 * plate, stiffener or girder checks on a calculator cached per material label. PressuresFor and
 * LoadPointH0 build the load dictionary, and LocationKey turns the area into the location string
 * the checks take. An element whose kind is none of the three still gets an ElementResult, with no
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Geometry;
using EvvoVo.Core.Loads;
using EvvoVo.Core.Scantlings;

namespace EvvoVo.Core.Engine
{
    /// <summary>
    /// Drives the whole scantling: project-level loads + per-member strength checks (Pt 3).
    /// </summary>
    public static class MelvenixEngine
    {
        public static ProjectResult RunProject(Project project)
        {
            var loads = new MelvenixLoadCalculator(project);
            Vessel v = project.Vessel;

            // Nameless materials are skipped, and a later material with a duplicate name
            // overwrites an earlier one, so element lookups resolve to the last one listed.
            var matByName = new Dictionary<string, Material>();
            foreach (Material m in project.Materials)
                if (!string.IsNullOrEmpty(m.Name)) matByName[m.Name] = m;
            // The default material is chosen in this order: the named default if it resolves, then
            // the first listed material, then the built-in alloy when the list is empty.
            Material defMat = project.DefaultMaterial != null && matByName.TryGetValue(project.DefaultMaterial!, out Material? d1)
                ? d1
                : (project.Materials.Count > 0 ? project.Materials[0] : MelvenixMaterials.DefaultAlloy());

            // The cache is keyed by label rather than by instance, so materials that share a label
            // also share one calculator.
            var scCache = new Dictionary<string, CyroNiaCalculator>();
            MelvenixAcceleration acc = loads.VerticalAcceleration();
            var result = new ProjectResult
            {
                Project = project,
                AlloyLabel = Materials.Label(defMat),
                AcgG = acc.AcgG,
                Acg = acc.Acg,
                WaveCoefficient = loads.WaveCoefficient(),
                MaterialFactor = MelvenixMaterials.F1(defMat),
                Notes = new List<string>(acc.Notes),
            };

            // Invariant culture keeps the decimal point as '.' in every formatted value, whatever
            // the machine locale.
            var ci = CultureInfo.InvariantCulture;
            // Scantling calculator per material, cached by material label
            CyroNiaCalculator ScFor(Material mat)
            {
                string key = Materials.Label(mat);
                if (!scCache.TryGetValue(key, out var sc))
                {
                    // The first material seen with a given label builds the calculator, and any
                    // later material with that label reuses it even if its properties differ.
                    sc = new CyroNiaCalculator(v, mat);
                    scCache[key] = sc;
                }
                return sc;
            }
            void AddMat(Material mat, bool def)
            {
                string baseLabel = Materials.Label(mat);
                string label = baseLabel + (def ? "  (default)" : "");
                // A material is skipped if it is present under either form of its label. Example:
                // the default "X" is stored as "X  (default)", so an element that also uses X
                // finds that key and adds nothing.
                if (result.MaterialsUsed.ContainsKey(label) || result.MaterialsUsed.ContainsKey(baseLabel) || result.MaterialsUsed.ContainsKey(baseLabel + "  (default)"))
                    return;
                result.MaterialsUsed[label] = (Materials.IsSteel(mat) ? "steel" : "aluminium")
                    + " — σy " + MelvenixMaterials.YieldStress(mat).ToString("0", ci)
                    + " N/mm²  ·  f1 = " + MelvenixMaterials.F1(mat).ToString("0.000", ci);
            }

            // A blank or whitespace service shows a placeholder instead of an empty value.
            result.General["Navigation notation"] = string.IsNullOrWhiteSpace(project.Service) ? "— (R0 factors assumed)" : project.Service;
            result.General["Design acceleration  a_CG"] = acc.AcgG.ToString("0.000", ci) + " g";
            result.General["Wave coefficient  C_W"] = result.WaveCoefficient.ToString("0.00", ci);
            result.General["Material factor  f1 (default material)"] = result.MaterialFactor.ToString("0.000", ci);

            // The default is added before the element materials so that its entry is the one
            // carrying the "(default)" suffix.
            AddMat(defMat, true);
            foreach (Element el in project.Elements)
                if (el.Material != null && matByName.TryGetValue(el.Material, out Material? x1)) AddMat(x1, false);

            foreach (Element el in project.Elements)
            {
                // An element material name that does not resolve falls back to the default
                // material without any note.
                Material mat = (el.Material != null && matByName.TryGetValue(el.Material, out Material? x2)) ? x2 : defMat;
                CyroNiaCalculator sc = ScFor(mat);
                var pressures = PressuresFor(loads, el);
                string kind = el.Kind ?? "plate";
                string area = el.Area ?? "bottom";
                // A missing spacing defaults to 0.5 and a missing span to 1.0.
                double s = el.Spacing ?? 0.5, span = el.Span ?? 1.0;
                string name = !string.IsNullOrEmpty(el.Name) ? el.Name! : area + " " + kind;
                // Missing slam keys count as 0. Example: {sea 40, slamming 120} gives slam 120,
                // and the next line gives design 40.
                double slam = SlamKeys.Select(k => pressures.TryGetValue(k, out double p) ? p : 0.0).DefaultIfEmpty(0.0).Max();
                double design = pressures.Where(kv => !SlamKeys.Contains(kv.Key)).Select(kv => kv.Value).DefaultIfEmpty(0.0).Max();
                // A zero slam peak marks the element as non-slamming, so the checks receive a null
                // slamming pressure and a "_sea" location key.
                bool hasSlam = slam > 0;
                string locKey = LocationKey(area, hasSlam);

                var er = new ElementResult { Element = el, Pressures = pressures, Material = sc.Label };
                if (kind == "plate")
                {
                    var t0tab = sc.IsSteel ? T0kSteel : T0kAlu;
                    double t0, k;
                    // An area not in the table gets the family fallback: t0 5.0 and k 0.04 for
                    // steel, 3.0 and 0.02 for aluminium. Extension values override either source.
                    if (!t0tab.TryGetValue(area, out var tk)) { t0 = sc.IsSteel ? 5.0 : 3.0; k = sc.IsSteel ? 0.04 : 0.02; }
                    else { t0 = tk.Item1; k = tk.Item2; }
                    t0 = el.Ext("t0") ?? t0;
                    k = el.Ext("k") ?? k;
                    // Spacing and span are ordered so the check always receives the shorter edge
                    // first. Example: s 1.2 and span 0.8 pass as 0.8, 1.2.
                    double shorter = Math.Min(s, span), longer = Math.Max(s, span);
                    er.Checks.Add(sc.CheckPlate(name, shorter, longer, design, locKey, t0, k,
                        actualT: el.ActualT, pSlam: hasSlam ? slam : (double?)null, rCurv: el.Ext("r_curv") ?? 0.0));
                }
                else if (kind == "stiffener")
                {
                    // mSlam defaults to 85 only for areas whose name starts with "bottom", which
                    // means bottom and bottom_aft but not inner_bottom. Every other area defaults
                    // to 100.
                    double m = el.M ?? 85.0, mSlam = el.Ext("m_slam")
                        ?? (area.StartsWith("bottom") ? 85.0 : 100.0);
                    // A section modulus computed by SectionCalc takes precedence over the
                    // element's stated ActualZ.
                    er.Checks.AddRange(sc.CheckStiffener(name, s, span, design, locKey, m,
                        actualZ: SectionCalc.AsBuiltZ(project, el) ?? el.ActualZ,
                        pSlam: hasSlam ? slam : (double?)null, mSlam: mSlam));
                }
                else if (kind == "girder")
                {
                    // A girder's span and spacing come from S and B, falling back to the element's
                    // span and spacing.
                    double girderSpan = el.S ?? span, girderSpacing = el.B ?? s;
                    // Girders are checked against a single pressure, the larger of the design and
                    // slamming values, with no separate slamming input.
                    er.Checks.AddRange(sc.CheckGirder(name, girderSpan, girderSpacing, Math.Max(design, slam), el.M ?? 85.0,
                        el.Ext("ks") ?? 0.5, actualZ: SectionCalc.AsBuiltZ(project, el) ?? el.ActualZ,
                        actualWebCm2: el.Ext("actual_web_cm2"),
                        a: el.Ext("a") ?? 0.0, r: el.Ext("r") ?? 0.0, n: el.Ext("n") ?? 0.0));
                }
                result.ElementResults.Add(er);
            }
            return result;
        }

        static double LoadPointH0(MelvenixLoadCalculator loads, Element el)
        {
            // h0 is measured from the draught T, so a negative value is below the waterline.
            // Example: Z0 0.8 with T 1.2 gives h0 -0.4.
            if (el.Z0 != null) return el.Z0.Value - loads.Vessel.T;
            return el.Ext("h0") ?? 0.0;
        }

        static Dictionary<string, double> PressuresFor(MelvenixLoadCalculator loads, Element el)
        {
            double x = el.XL ?? 0.5, s = el.Spacing ?? 0.5, span = el.Span ?? 1.0;
            string kind = el.Kind ?? "plate";
            // Any kind other than plate or girder loads as a stiffener.
            string loc = kind == "plate" ? "plate" : (kind == "girder" ? "girder" : "stiffener");
            string area = el.Area ?? "bottom";
            double h0 = LoadPointH0(loads, el);
            var p = new Dictionary<string, double>();
            Vessel v = loads.Vessel;

            if (area == "bottom" || area == "bottom_aft" || area == "inner_bottom")
            {
                // Bottom sea pressure is taken at the draught unless a "depth" extension is given.
                double depth = el.Ext("depth") ?? v.T;
                p["sea"] = loads.SeaPressureSubmerged(x, depth, "bottom");
                p["slamming"] = loads.BottomSlamming(x, s, span, loc, el.BetaXDeg);
                p["pitching_slamming"] = loads.PitchingSlamming(x, s, span, loc, el.BetaXDeg);
            }
            else if (area == "side")
            {
                // Below the waterline the submerged formula uses -h0 as the depth, so h0 -0.4
                // becomes a depth of 0.4.
                if (h0 < 0) p["sea"] = loads.SeaPressureSubmerged(x, -h0, "side");
                else p["sea"] = loads.SeaPressure(x, h0, "side");
                // Bow impact is added only when the flag is nonzero. Its height is clamped at 0,
                // and both angles default to 30.
                if ((el.Ext("bow_impact") ?? 0.0) != 0)
                    p["bow_impact"] = loads.BowImpact(x, s, span, Math.Max(h0, 0.0),
                        el.Ext("flare_alpha_deg") ?? 30.0, el.Ext("waterline_gamma_deg") ?? 30.0, loc);
            }
            else if (area == "strength_deck_fwd" || area == "strength_deck_aft" || area == "car_deck"
                     || area == "cargo_deck" || area == "accommodation_deck" || area == "superstructure_deck")
            {
                // Every listed area contains "deck", so all of them load as weather deck except
                // accommodation_deck.
                string deckType = (area.Contains("deck") && !area.Contains("accommodation")) ? "weather_deck" : "deck";
                p["sea"] = loads.SeaPressure(x, h0, deckType);
                double? rho = el.Ext("rho_H");
                // A deck load entry is added only when rho_H is given and nonzero.
                if (rho != null && rho.Value != 0) p["deck_load"] = loads.DeckLoad(rho.Value, x);
            }
            else if (area == "tank_bulkhead")
            {
                // The tank heights hs and hp default to 1.0, and the density passed is fixed at
                // 1.025.
                p["tank"] = loads.TankPressure(el.Ext("hs") ?? 1.0, el.Ext("hp") ?? 1.0, x, 1.025);
            }
            else if (area == "watertight_bulkhead" || area == "collision_bulkhead")
            {
                p["watertight"] = loads.WatertightBulkheadPressure(el.Ext("hb") ?? 1.0);
            }
            else if (area == "crossdeck" || area == "flat_cross_structure" || area == "wetdeck")
            {
                // Hc defaults to h0 clamped at zero. Crossdeck areas also get a bottom-type sea
                // pressure alongside the slamming pressure.
                double hc = el.Ext("Hc") ?? Math.Max(0.0, h0);
                p["crossdeck_slamming"] = loads.CrossdeckSlamming(x, s, span, hc, loc);
                p["sea"] = loads.SeaPressure(x, h0, "bottom");
            }
            else if (area == "superstructure_front" || area == "superstructure_side")
            {
                p["sea"] = loads.SeaPressure(x, h0, "superstructure_side");
            }
            else
            {
                // Any unrecognised area is loaded as bottom sea pressure at h0.
                p["sea"] = loads.SeaPressure(x, h0, "bottom");
            }
            return p;
        }

        static string LocationKey(string area, bool hasSlam)
        {
            // The order of these tests matters: crossdeck and wetdeck contain "deck", so they must
            // be matched before the general deck test below.
            if (area == "bottom" || area == "bottom_aft" || area == "inner_bottom") return hasSlam ? "bottom_slamming" : "bottom_sea";
            if (area == "side") return "side";
            if (area == "crossdeck" || area == "flat_cross_structure" || area == "wetdeck") return hasSlam ? "crossdeck_slamming" : "crossdeck_sea";
            if (area.Contains("deck")) return "deck";
            if (area == "tank_bulkhead") return "bulkhead_tank";
            if (area == "watertight_bulkhead") return "bulkhead_watertight";
            if (area == "collision_bulkhead") return "bulkhead_collision";
            if (area == "superstructure_front") return "superstructure_front";
            if (area == "superstructure_side") return "superstructure_side";
            // An unrecognised area maps to bottom_sea, matching the bottom pressure used for it in
            // PressuresFor.
            return "bottom_sea";
        }

        // Plating defaults by location (t₀, k).
        static readonly Dictionary<string, (double, double)> T0kAlu = new Dictionary<string, (double, double)>
        {
            ["bottom"] = (4.0, 0.03), ["side"] = (3.5, 0.02), ["bottom_aft"] = (10.0, 0.10),
            ["strength_deck_fwd"] = (3.0, 0.03), ["strength_deck_aft"] = (2.5, 0.02), ["inner_bottom"] = (3.0, 0.03),
            ["car_deck"] = (4.0, 0.03), ["accommodation_deck"] = (2.0, 0.02), ["cargo_deck"] = (4.0, 0.03),
            ["superstructure_deck"] = (1.0, 0.01), ["collision_bulkhead"] = (3.0, 0.03), ["tank_bulkhead"] = (3.0, 0.03),
            ["watertight_bulkhead"] = (3.0, 0.02), ["superstructure_front"] = (3.0, 0.01), ["superstructure_side"] = (2.5, 0.01),
        };
        /// <summary>
        /// The steel table has the same area keys as the aluminium one. It is chosen when the
        /// calculator reports steel, and each pair is read as (t0, k).
        /// </summary>
        static readonly Dictionary<string, (double, double)> T0kSteel = new Dictionary<string, (double, double)>
        {
            ["bottom"] = (5.0, 0.04), ["side"] = (5.0, 0.04), ["bottom_aft"] = (7.0, 0.05),
            ["strength_deck_fwd"] = (4.5, 0.025), ["strength_deck_aft"] = (4.5, 0.025), ["inner_bottom"] = (4.0, 0.02),
            ["car_deck"] = (4.0, 0.02), ["accommodation_deck"] = (4.5, 0.025), ["cargo_deck"] = (4.0, 0.02),
            ["superstructure_deck"] = (4.0, 0.02), ["collision_bulkhead"] = (5.0, 0.025), ["tank_bulkhead"] = (5.0, 0.025),
            ["watertight_bulkhead"] = (5.0, 0.025), ["superstructure_front"] = (5.0, 0.01), ["superstructure_side"] = (5.0, 0.01),
        };
        /// <summary>
        /// Only these keys feed the slamming peak, and every other key counts toward the design
        /// pressure. A slamming key added in PressuresFor must also be listed here, or it will be
        /// counted as design pressure.
        /// </summary>
        static readonly string[] SlamKeys = { "slamming", "pitching_slamming", "crossdeck_slamming" };
    }
}
