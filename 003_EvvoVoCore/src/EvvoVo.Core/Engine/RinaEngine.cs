/*
 * Runs the RINA-mode checks for a project. RunProject resolves materials by name, picks a default
 * and caches one scantling calculator per material label. For each element it builds named design
 * pressures, reduces them to a governing pair, and runs either a plate-thickness check or a
 * stiffener section-modulus check. The result also carries the design acceleration, material
 * factors and notes. When the project enables it, the result gets the hull-girder checks as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Geometry;
using EvvoVo.Core.Loads;
using EvvoVo.Core.Scantlings;

namespace EvvoVo.Core.Engine
{
    public static class RinaEngine
    {
        public static ProjectResult RunProject(Project project)
        {
            var v = project.Vessel;
            var lc = new RinaLoadCalculator(project);

            // Materials with empty names are skipped, and a later material with the same name
            // replaces an earlier one.
            var mats = new Dictionary<string, Material>();
            foreach (var m in project.Materials)
                if (!string.IsNullOrEmpty(m.Name)) mats[m.Name] = m;
            // The default is the named default material if it is found, else the first listed
            // material, else a built-in 5083-H116 aluminium record.
            Material pick = (project.DefaultMaterial != null && mats.TryGetValue(project.DefaultMaterial, out var pm))
                ? pm : (project.Materials.Count > 0 ? project.Materials[0]
                       : new Material { Name = "5083-H116", MaterialClass = "aluminium", Grade = "NV 5083", Temper = "H116" });

            // Calculators are keyed by label, so materials that produce the same label share
            // whichever calculator was created first.
            var scCache = new Dictionary<string, RinaScantlingCalculator>();
            RinaScantlingCalculator ScFor(Material m)
            {
                var key = Materials.Label(m);
                if (!scCache.TryGetValue(key, out var sc)) { sc = new RinaScantlingCalculator(m); scCache[key] = sc; }
                return sc;
            }

            var sc0 = ScFor(pick);
            double acgG = lc.AcgG();

            var result = new ProjectResult
            {
                Project = project,
                AlloyLabel = Materials.Label(pick),
                AcgG = acgG,
                Acg = acgG * 9.81,
                MaterialFactor = sc0.K,
            };
            result.Notes.Add("RINA RES31 Pt B Ch.1 Sec.5: a_CG = S·V/√L");
            if (lc.CsWarning != null) result.Notes.Add("⚠ " + lc.CsWarning);

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            result.General["Design acceleration  a_CG"] = acgG.ToString("0.000", inv) + " g";
            result.General["Material factor  K (default material)"] = sc0.K.ToString("0.000", inv);

            void AddMat(Material m, bool def)
            {
                var lab = Materials.Label(m);
                var key = lab + (def ? "  (default)" : "");
                // The default material is added first, so an element using it finds its label with
                // the default suffix and adds no second entry; repeated labels are skipped
                // likewise.
                if (result.MaterialsUsed.ContainsKey(key) || result.MaterialsUsed.ContainsKey(lab) || result.MaterialsUsed.ContainsKey(lab + "  (default)")) return;
                result.MaterialsUsed[key] = (Materials.IsSteel(m) ? "steel" : "aluminium") + "  ·  K = " + ScFor(m).K.ToString("0.000", inv);
            }
            AddMat(pick, true);
            foreach (var e in project.Elements)
                if (e.Material != null && mats.TryGetValue(e.Material, out var em)) AddMat(em, false);

            foreach (var el in project.Elements)
            {
                string kind = el.Kind ?? "plate";
                string area = el.Area ?? "bottom";
                // Spacing takes precedence over B, and span over S. Pos treats zero like null, so
                // a zero spacing falls back to 0.35 rather than to B.
                double s     = Pos(el.Spacing ?? el.B, 0.35);
                double span  = Pos(el.Span ?? el.S,   1.0);
                string name  = !string.IsNullOrEmpty(el.Name) ? el.Name : area;
                // An element whose material name is absent or unknown is checked with the default
                // material.
                Material mat = el.Material != null && mats.TryGetValue(el.Material, out var m2) ? m2 : pick;
                var sc = ScFor(mat);

                var ps = Pressures(lc, el);
                var (p1, p2) = Governing(ps);

                var cb = new ElementResult { Element = el, Pressures = ps, Material = sc.Label };
                CheckResult chk;
                if (kind == "plate")
                {
                    // The constant passed to the plate check is 6.5 for steel side plating, 8.0
                    // for other steel and 11.0 for aluminium.
                    double e = (sc.IsSteel && area == "side") ? 6.5 : sc.IsSteel ? 8.0 : 11.0;
                    // The shorter of spacing and span goes in as the short side and the longer as
                    // the long side, so their order in the input does not matter.
                    chk = sc.PlateThickness(Math.Min(s, span), p1, p2, Math.Max(s, span), v.T,
                                            el.CurvatureH ?? 0.0, e);
                    chk.Name = name;
                    chk.Actual = el.ActualT;
                    chk.Pressure = Math.Max(p1, p2);
                }
                else
                {
                    // A girder takes its loaded width from B and falls back to the spacing when B
                    // is null or zero; stiffeners use the spacing.
                    double spb = kind == "girder" ? Pos(el.B, s) : s;
                    // An explicit RinaC overrides the coefficient; otherwise steel side stiffeners
                    // use 0.9 and everything else uses 0.83.
                    double er  = el.RinaC ?? ((sc.IsSteel && area == "side" && kind == "stiffener") ? 0.9 : 0.83);
                    chk = sc.StiffenerZ(spb, span, p1, p2, name, er);
                    // A modulus computed from the element's section, when AsBuiltZ returns one,
                    // takes precedence over the entered ActualZ.
                    chk.Actual = SectionCalc.AsBuiltZ(project, el) ?? el.ActualZ;
                    chk.Pressure = Math.Max(p1, p2);
                }
                // Bottom-area checks repeat the load calculator's warning, which already appears
                // in the project notes.
                if (lc.CsWarning != null && Bottom.Contains(area))
                    chk.Notes.Add("⚠ " + lc.CsWarning);
                cb.Checks.Add(chk);
                result.ElementResults.Add(cb);
            }

            if (project.RinaLsCheck)
            {
                // Steel uses its own yield stress, and any other default material uses 235.
                double sy = Materials.IsSteel(pick) ? Materials.YieldStress(pick) : 235.0;
                result.Longitudinal = LongitudinalStrength(project, sy);
            }
            return result;
        }

        // ---------------------------------------------------------------
        private static Dictionary<string, double> Pressures(RinaLoadCalculator lc, Element el)
        {
            // Returns named pressures for the element's area group, with p2 entries only for
            // planing craft. An area outside every group returns an empty dictionary, which
            // Governing turns into zero pressures.
            var v = lc.Vessel;
            string area = el.Area ?? "bottom";
            double x  = el.XL ?? 0.5;
            double s  = Pos(el.Spacing ?? el.B, 0.35);
            double span = Pos(el.Span ?? el.S,  1.0);
            double? z0 = el.Z0;
            var ns = new Dictionary<string, double>();

            if (Bottom.Contains(area))
            {
                // The head is the depth below the draught, clamped at zero so elements above it
                // get no head. Spacing times span is passed as the load area.
                double hs = Math.Max(v.T - (z0 ?? 0.0), 0.0);
                var bp = lc.BottomPressureCalc(x, hs, s * span, el.BetaXDeg, null);
                ns["bottom_p1"] = bp.P1;
                if (lc.Planing) ns["bottom_p2"] = bp.P2;
            }
            else if (area == "side")
            {
                double zo = z0 ?? 0.0;
                // The side pressure needs the bottom pressure at the same height, so that is
                // computed first and its P is passed on.
                double p = lc.BottomPressureCalc(x, Math.Max(v.T - zo, 0.0), s * span,
                                                 el.BetaXDeg, null).P;
                var sp = lc.SidePressureCalc(x, zo, s * span, el.Ext("flare_alpha_deg"),
                                             el.Ext("waterline_gamma_deg"), p);
                ns["side_p1"] = sp.P1;
                if (lc.Planing) ns["side_p2"] = sp.P2;
            }
            else if (Deck.Contains(area))
            {
                // Elements beyond 0.85 use the forward weather-deck head with default 1.5, and
                // others use the aft head with default 1.0. An element's h_d value overrides
                // either.
                double hd = x > 0.85
                    ? RinaLoadCalculator.DeckHead("weather_fwd", 1.5)
                    : RinaLoadCalculator.DeckHead("weather_aft", 1.0);
                ns["deck"] = lc.DeckPressure(el.Ext("h_d") ?? hd);
            }
            else if (Bhd.Contains(area))
            {
                // Tank bulkheads derive their head from hs and hp, each defaulting to 1.0; other
                // bulkheads use hb directly, also defaulting to 1.0.
                double h = area == "tank_bulkhead"
                    ? lc.TankHead(el.Ext("hs") ?? 1.0, el.Ext("hp") ?? 1.0)
                    : (el.Ext("hb") ?? 1.0);
                ns["bulkhead"] = lc.BulkheadPressure(h);
            }
            return ns;
        }

        private static (double, double) Governing(Dictionary<string, double> p)
        {
            // Bottom pressures take precedence over side pressures, and a missing p2 becomes zero.
            // Otherwise the largest remaining entry is used, with p2 zero.
            if (p.ContainsKey("bottom_p1")) return (p["bottom_p1"], p.TryGetValue("bottom_p2", out var b2) ? b2 : 0.0);
            if (p.ContainsKey("side_p1"))   return (p["side_p1"],   p.TryGetValue("side_p2", out var s2)   ? s2   : 0.0);
            return (p.Count > 0 ? p.Values.Max() : 0.0, 0.0);
        }

        /// <summary>RINA RES31 Pt B Ch.2 Sec.4 [§2.1/§2.3, §3.1] hull-girder strength.</summary>
        public static LongitudinalResult LongitudinalStrength(Project project, double sigmaY = 235.0)
        {
            var v = project.Vessel;
            double L = v.L, B = v.B, CB = v.CB, V = v.DisplacementT;
            bool planing = project.Planing;

            double Tt = v.SpeedLengthRatio;
            // This acceleration is recomputed from the speed-length ratio, apart from the load
            // calculator. With Tt 10, max(0.26, 0.32) gives 0.32, and ar = 0.65·0.32·10 = 2.08.
            double Acg = Tt > 0 ? Math.Max(0.2 + 0.6 / Tt, 0.32) : 0.32;
            double ar = 0.65 * Acg * Tt;                                 // §2.2
            double C = 6.0 + 0.02 * L;                                   // §2.2.3.1
            double Sm = planing ? 0.28 : 0.21;                           // §2.2.3.1
            // CBc floors the block coefficient at 0.6 for mshf, mshs, mblf and mbls, while mbla
            // uses the raw CB.
            double CBc = Math.Max(CB, 0.6);
            double mbla = 0.55 * V * L * (CB + 0.7) * (1 + ar);
            double mshf = 85.0 * C * L * L * B * (CBc + 0.7) * 1e-3;
            double mshs = 63.0 * C * L * L * B * (CBc + 0.7) * 1e-3;
            double mblf = mshf + 0.95 * Sm * C * L * L * B * CBc;
            double mbls = mshs + 0.55 * Sm * C * L * L * B * (CBc + 0.7);
            bool lowL = L <= 100.0;
            // mbla competes for the maximum only when L is at most 100; mt is the governing moment
            // used by every check below.
            double mt = new[] { mblf, mbls }.Concat(lowL ? new[] { mbla } : Array.Empty<double>()).Max();
            double tt = L > 0 ? 3.1 * mt / L : 0.0;                      // §3.1

            double f = planing ? 0.8 : 0.72;
            double sigmaAllow = f * sigmaY;
            double tauAllow = sigmaAllow / Math.Sqrt(3.0);
            double jmin = (planing ? 5.32 : 5.90) * mt * 1e-6;

            // The entered moduli in cm3 are converted to m3. A zero entry leaves that check's
            // Required at 0 and adds a note asking for the as-built figure.
            double wf = project.RinaLsWfCm3 / 1e6, wp = project.RinaLsWpCm3 / 1e6;
            double j  = project.RinaLsJM4, at = project.RinaLsAtM2;

            var r = new LongitudinalResult
            {
                MblA = mbla, MsH = mshf, MsS = mshs, MblH = mblf, MblS = mbls, MT = mt, Tt = tt,
                AcgG = ar, C = C, S = Sm, F = f, SigmaAllow = sigmaAllow, TauAllow = tauAllow,
                Jmin = jmin, SigmaY = sigmaY
            };
            // In the stress checks, Required holds the computed stress and Actual holds the
            // allowable stress, both rounded to one decimal.
            r.Checks.Add(new CheckResult { Name = "Long. bending — bottom σf", Quantity = "stress", Unit = "N/mm2",
                Required = wf > 0 ? Math.Round(mt / (1000.0 * wf), 1) : 0, Actual = Math.Round(sigmaAllow, 1),
                Clause = "RINA RES31 Pt B Ch.2 Sec.4 [2.1]", Formula = "σf = MT/(1000·Wf) ≤ f·σs",
                Notes = wf > 0 ? new List<string>() : new List<string> { "Enter as-built bottom section modulus Wf." } });
            r.Checks.Add(new CheckResult { Name = "Long. bending — deck σp", Quantity = "stress", Unit = "N/mm2",
                Required = wp > 0 ? Math.Round(mt / (1000.0 * wp), 1) : 0, Actual = Math.Round(sigmaAllow, 1),
                Clause = "RINA RES31 Pt B Ch.2 Sec.4 [2.1]", Formula = "σp = MT/(1000·Wp) ≤ f·σs",
                Notes = wp > 0 ? new List<string>() : new List<string> { "Enter as-built deck section modulus Wp." } });
            r.Checks.Add(new CheckResult { Name = "Min. moment of inertia J", Quantity = "inertia", Unit = "m4",
                Required = Math.Round(jmin, 4), Actual = j > 0 ? Math.Round(j, 4) : (double?)null,
                Clause = "RINA RES31 Pt B Ch.2 Sec.4 [2.3]",
                Formula = planing ? "J ≥ 5.32·MT·10⁻⁶" : "J ≥ 5.90·MT·10⁻⁶",
                Notes = j > 0 ? new List<string>() : new List<string> { "Enter as-built midship inertia J." } });
            r.Checks.Add(new CheckResult { Name = "Long. shear τ", Quantity = "stress", Unit = "N/mm2",
                Required = at > 0 ? Math.Round(tt * 1e-3 / at, 1) : 0, Actual = Math.Round(tauAllow, 1),
                Clause = "RINA RES31 Pt B Ch.2 Sec.4 [3.1]", Formula = "τ = Tt·10⁻³/At ≤ f·σs/√3",
                Notes = at > 0 ? new List<string>() : new List<string> { "Enter as-built shear area At." } });
            return r;
        }

        /// <summary>
        /// Area names match exactly and case-sensitively. An area in none of these sets, other than
        /// side, gets no pressure.
        /// </summary>
        static readonly HashSet<string> Bottom = new HashSet<string> { "bottom", "bottom_aft", "inner_bottom" };
        static readonly HashSet<string> Deck   = new HashSet<string> { "strength_deck_fwd", "strength_deck_aft",
                                                                       "car_deck", "cargo_deck", "accommodation_deck", "superstructure_deck" };
        static readonly HashSet<string> Bhd    = new HashSet<string> { "watertight_bulkhead", "collision_bulkhead",
                                                                       "tank_bulkhead" };
        /// <summary>
        /// Null and zero both select the fallback, and negative values pass through unchanged.
        /// </summary>
        static double Pos(double? x, double fallback) => (x is null || x.Value == 0) ? fallback : x.Value;
    }
}
