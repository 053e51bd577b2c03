/*
 * Works out ISO 12215 local design pressures for each element of a project and turns them into
 * scantling checks. RunProject builds one Env from the project's particulars. For each element it
 * sizes the panel and sends it to PressureMH (multihull, using the -7 heights and factors) or to
 * Pressure (monohull). It then passes that pressure to the plate or stiffener checks. Both
 * pressure routes write their intermediate factors into a detail dictionary that the checks copy
 * into each CheckResult, so the route must run before the checks. Area-name substrings choose the
 * route, and optional per-element keys read through Ext override heights, slopes and flags.
 * Composite helpers build fibre-mass, sandwich and skin-minimum checks from a laminate
 * description, and two self-test methods compare the factor functions and the float and well rules
 * with expected values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using EvvoVo.Core.Composites;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Geometry;

namespace EvvoVo.Core.Engine {
    public static class IsoEngine {
        /// <summary>
        /// Clause prefix added to the expression text of each multihull route, so every -7 result
        /// cites the same reference string.
        /// </summary>
        private const string P7 = "EN ISO 12215-7:2020";

        // ------------------------------------------------------------------
        // Multihull heights
        // ------------------------------------------------------------------
        private static double ZSDTM(IsoEngine.Env e, double xL) =>
            (0.0286 * e.LWL + 0.115) * xL + 0.0571 * e.LWL + 0.229;

        /// <summary>
        /// Z_WDTx, the theoretical wet deck height, is a straight line in x/L_WL like Z_SDTMx above
        /// it, with slope and intercept growing with LWL. For LWL 10 m at x/L 0.5 this gives about
        /// 0.65 m, while Z_SDTMx gives about 1.00 m.
        /// </summary>
        private static double ZWDT(IsoEngine.Env e, double xL) =>
            (0.0186 * e.LWL + 0.0748) * xL + 0.0371 * e.LWL + 0.1489;

        /// <summary>
        /// Returns only the height from ZSDAMx and drops its profile flag and source text; KSup7
        /// uses it in this form.
        /// </summary>
        private static double ZSDAM(IsoEngine.Env e, double xL) =>
            ZSDAMx(e, xL).value;

        /// <summary>
        /// Z_SDAMx — side/deck limit, taken from the deck-at-side profile, with a
        /// warning when it cannot be.
        /// </summary>
        private static (double value, bool fromProfile, string source) ZSDAMx(IsoEngine.Env e, double xL)
        {
            // The profile is queried at the longitudinal position x/L_WL·LWL in metres. A missing
            // profile or a null ZAt result leaves da empty.
            double? da = e.Profile("deck_at_side")?.ZAt(xL * e.LWL);
            // The profile height is absolute, so T is subtracted to get the height above the
            // waterline. A deck edge less than 0.01 m above the waterline is treated as no usable
            // value.
            if (da.HasValue && da.Value - e.T > 0.01)
                return (da.Value - e.T, true, "deck at side profile");

            // Without a usable profile Z_SDAMx equals Z_SDTMx. The false flag lets PressureMHCore
            // report the §9.2 comparison as not assessed instead of as equal.
            return (ZSDTM(e, xL),
                    false,
                    "⚠ no deck at side profile — Z_SDAMx assumed equal to Z_SDTMx, so the §9.2 test for an increased deck pressure cannot fire");
        }

        /// <summary>
        /// Z_WDAx: the local clearance of the wet deck underside above the waterline.
        /// An element override wins, then the wet deck profile, then the project value.
        /// </summary>
        private static (double value, string source) ZWDA(IsoEngine.Env e, Element el, double xL)
        {
            // The key "fwd" is read before "zwda", so "fwd" wins when both are set. Either must
            // exceed 0.01 m to count as an override.
            double? ext = el.Ext("fwd") ?? el.Ext("zwda");
            if (ext.HasValue && ext.Value > 0.01)
                return (ext.Value, "element override");

            // A wet deck profile beats the project-wide clearance but not an element override.
            double? prof = e.Profile("wetdeck")?.ZAt(xL * e.LWL);
            if (prof.HasValue)
            {
                // Clearance above the waterline is the profile's absolute height less the draught
                // T. A negative value means the underside is submerged.
                double clear = prof.Value - e.T;
                if (clear > 0.01)
                    return (clear, "wet deck profile");

                // The underside is at or below the waterline: k_ZWD is pinned at its
                // upper bound of 2,0.
                return (ZWDT(e, xL) / Math.Pow(2.0, 2.0 / 3.0),
                        "⚠ wet deck profile puts the underside " + Inv(-clear, "0.###") +
                        " m at or below the waterline at this station — k_ZWD pinned to " +
                        "its upper bound of 2,0");
            }

            // The project clearance is used only when it exceeds 0.01 m. Otherwise the theoretical
            // height is returned below.
            if (e.WetdeckClearance > 0.01)
                return (e.WetdeckClearance, "project wet deck clearance");

            // Nothing entered at all: the theoretical wet deck height, which makes k_ZWD = 1.
            return (ZWDT(e, xL),
                    "⚠ theoretical Z_WDTx assumed — no wet deck clearance or profile entered, so k_ZWD comes out at exactly 1");
        }

        /// <summary>
        /// Z_Tx: the local canoe body bottom height relative to the waterline.
        /// </summary>
        private static (double value, string source) ZT(IsoEngine.Env e, double xL)
        {
            // Keel profile height relative to the waterline, capped at −0.05 m. Z_Tx from a
            // profile therefore always lies at least 5 cm below the waterline, even where the
            // profile rises above it.
            double? prof = e.Profile("keel")?.ZAt(xL * e.LWL);
            if (prof.HasValue)
                return (Math.Min(prof.Value - e.T, -0.05), "keel profile");

            // Without a profile the canoe body draught T_C gives a constant depth of at least 0.05
            // m. T_C 0.9 m gives −0.9 m at every station.
            double fallback = -Math.Max(0.05, e.TC);   // flat −T_C, named below
            return (fallback,
                    "⚠ flat −T_C = " + Inv(fallback, "0.###") + " m assumed — no keel profile entered. " +
                    "Z_Tx is a LOCAL height, so this is right only at the deepest section and " +
                    "understates side pressure toward the ends");
        }

        /// <summary>Z_Qx from the element: an explicit zq override (absolute), else z0 − T.</summary>
        private static (double value, bool derived) ZQ(IsoEngine.Env e, Element el)
        {
            // An element "zq" value is an absolute height, like z0. Both are turned into a height
            // above the waterline by subtracting T.
            double? over = el.Ext("zq");
            // The true flag marks Z_Qx as coming from an explicit mid-panel height. PressureMHCore
            // uses this flag to choose the note on the Z_Qx source.
            if (over.HasValue) return (over.Value - e.T, true);
            // With no z0 either, the panel is placed at the waterline, so Z_Qx is 0.
            return ((el.Z0 ?? e.T) - e.T, false);
        }

        /// <summary>
        /// k_DYNM.  Sailing craft: 2,5·LWL²/mLDC^0,66 clamped to [1;2].  Displacement
        /// motor: 1.  Planing motor: the dynamic factor, clamped to [3;6] above 3.
        /// </summary>
        private static double KDynm(IsoEngine.Env e) {
            // Sailing example, LWL 16 m: mLDC 5 000 kg gives 2.5·256/5000^0.66 ≈ 2.3, clamped to
            // 2. mLDC 30 000 kg gives about 0.71, clamped to 1. The figure self test relies on
            // both clamps.
            if (e.Sail)
                return Math.Min(2.0, Math.Max(1.0, 2.5 * e.LWL * e.LWL / Math.Pow(e.MLdc, 0.66)));
            if (!e.Planing) return 1.0;   // displacement motor — no planing factor
            // The chine beam is floored at 0.1 m and the deadrise held in 10°–30°, so the
            // quasi-static expression stays finite and within the range it is written for.
            double bC = Math.Max(0.1, e.BC), beta = Math.Min(30.0, Math.Max(10.0, e.Beta));
            // Quasi-static planing load factor: the same expression Env uses for nCG, but with
            // this floored beam and clamped deadrise.
            double v = 0.32 * (e.LWL / (10.0 * bC) + 0.084) * (50.0 - beta) * (e.VKn * e.VKn * bC * bC / e.MLdc);
            // At or below 3 the quasi-static value is returned as it is, with no lower clamp.
            if (v <= 3.0) return v;
            // Above 3 the speed-over-displacement form replaces it and is held in [3;6]. For
            // example, V 30 kn and mLDC 10 000 kg give 15/10000^0.17 ≈ 15/4.79 ≈ 3.13.
            double alt = 0.5 * e.VKn / Math.Pow(e.MLdc, 0.17);
            return Math.Min(6.0, Math.Max(3.0, alt));
        }

        /// <summary>k_LMx as a function of x/L_WL and k_DYNM.</summary>
        private static double KLM(double xL, double kDynm) =>
            Math.Min(1.0, (1.667 - 0.222 * kDynm) * xL + 0.133 * kDynm);

        /// <summary>
        /// KLM with k_DYNM fixed at 3, used by the non-planing routes. For k 3 the line is
        /// 1.001·x/L + 0.399, which gives 0.40 at x/L 0 and reaches the cap of 1 at x/L 0.6.
        /// </summary>
        private static double KLM(double xL) => KLM(xL, 3.0);

        /// <summary>True for an element on a trimaran float (area name or float flag).</summary>
        private static bool IsFloat(IsoEngine.Env e, Element el)
        {
            // Only trimarans have floats. On a catamaran every element is a hull element, whatever
            // its name.
            if (!e.Trimaran) return false;
            // An explicit "float" flag above 0.5 marks a float element regardless of its area
            // name.
            if ((el.Ext("float") ?? 0.0) > 0.5) return true;
            // Otherwise any area name containing "float", in any letter case, counts, such as
            // "float_bottom" or "Float_Inner".
            return (el.Area ?? "").IndexOf("float", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>x/L_FLOAT for a float element (§9.4.1), else the hull's x/L_WL with a warning.</summary>
        private static (double value, bool fromFloat, string source) XLFloat(IsoEngine.Env e, Element el, double xLHull)
        {
            // An element override is taken as given, with no range check.
            double? over = el.Ext("xl_float");
            if (over.HasValue)
                return (over.Value, true, "element override x/L_FLOAT = " + Inv(over.Value, "0.###"));

            // L_FLOAT must exceed 0.05 m before the float ratio is worked out, which also keeps
            // the division away from zero.
            if (e.LFloat > 0.05)
            {
                // The hull station is converted to metres, measured from the float's aft end and
                // divided by the float length. Hull x/L 0.46875 on LWL 16 m is 7.5 m; with the aft
                // end at 2 m and L_FLOAT 6 m the result is 5.5/6 ≈ 0.917.
                double xF = (xLHull * e.LWL - e.FloatAftX) / e.LFloat;
                return (xF, true,
                        "x/L_FLOAT = (x/L_WL·L_WL − float aft x)/L_FLOAT = (" + Inv(xLHull, "0.###") + "·" +
                        Inv(e.LWL, "0.###") + " − " + Inv(e.FloatAftX, "0.###") + ")/" + Inv(e.LFloat, "0.###") +
                        " = " + Inv(xF, "0.###"));
            }

            // The fallback returns the hull ratio with fromFloat false, so PressureMHCore records
            // that no float length was used.
            return (xLHull, false,
                    "⚠ L_FLOAT not entered — k_LMTx and k_DLMTx fall back to the hull's x/L_WL. §9.4.1 requires x/L_FLOAT; a float is short, so the hull ratio UNDERSTATES the pressure at the float's forward end");
        }

        /// <summary>Z_SDAFx — side/deck limit of a float, else the main hull's Z_SDAMx with a warning.</summary>
        private static (double value, bool fromProfile, string source) ZSDAF(IsoEngine.Env e, Element el, double xL, double zT)
        {
            // A height above the waterline is accepted only if it lies above the local float
            // bottom Z_Tx.
            double? wl = el.Ext("zsdaf_wl");
            if (wl.HasValue && wl.Value > zT)
                return (wl.Value, true, "Z_SDAFx entered as a height above the waterline");

            // A height measured from the float bottom is moved to the waterline datum by adding
            // Z_Tx. For example, 0.55 m above a bottom at −0.9 m gives −0.35 m.
            double? fromBottom = el.Ext("zsdaf");
            if (fromBottom.HasValue && fromBottom.Value > 0.01)
                return (zT + fromBottom.Value, true,
                        "Z_SDAFx " + Inv(fromBottom.Value, "0.###") + " m above the float bottom (Table 4 item 3 datum) → " +
                        Inv(zT + fromBottom.Value, "0.###") + " m above the waterline, via the local float bottom Z_Tx");

            // The hull value and its profile flag are passed on unchanged; only the source text is
            // replaced by the float warning.
            var (hullValue, hullFromProfile, _) = ZSDAMx(e, xL);
            return (hullValue, hullFromProfile,
                    "⚠ no Z_SDAFx entered for this float — the main hull's side/deck limit is used. A float's deck sits far lower than the hull's, so this overstates the height the side pressure decays over");
        }

        /// <summary>k_DRx — planing bottoms only: 1 up to 30° deadrise, (90 − β)/60 above, floored at 0,5.</summary>
        private static double KDR(IsoEngine.Env e, Element el)
        {
            // Sailing craft and displacement motor craft never take a deadrise reduction.
            if (!e.Planing || e.Sail) return 1.0;
            // The element's local deadrise wins over the vessel value. Env.Beta is already clamped
            // to 10°–30°, so only an element value can pass 30° and lower the factor.
            double beta = el.BetaXDeg ?? e.Beta;
            if (beta <= 30.0) return 1.0;
            // Example: β 45° gives 0.75; β 70° gives 0.33, which is floored to 0.5.
            return Math.Min(1.0, Math.Max(0.5, (90.0 - beta) / 60.0));
        }

        /// <summary>Basic bottom pressure for a planing multihull, with the (1 + √k_DC·k_DYNM) factor.</summary>
        private static double BottomPlaningBaseMH(IsoEngine.Env e)
            => 0.1 * e.MLdc / (e.LWL * Math.Max(0.1, e.BC))
               * (1.0 + Math.Sqrt(e.KDC) * KDynm(e));

        /// <summary>
        /// Chine height Z_C: element-level Extra["zc"] overrides the vessel default.
        /// </summary>
        private static double ZC(IsoEngine.Env e, Element el)
            => el.Ext("zc") ?? e.ChineHeight;

        /// <summary>k_LDMx — side, superstructure and deck longitudinal factor.</summary>
        private static double KLDM(IsoEngine.Env e, double xL)
        {
            // Motor craft use k_LMx at k_DYNM 3 as the deck longitudinal factor.
            if (!e.Sail) return KLM(xL);
            // Sailing craft aft of 0.6 follow a line that does not depend on k_DYNM: 0.4 at x/L 0
            // and 1.0 at 0.6.
            if (xL < 0.6) return 0.4 + xL;
            // From 0.6 forward the factor grows with k_DYNM. k_DYNM 2 at x/L 1.0 gives 1 +
            // 2.5·1·0.4 = 2.0, while k_DYNM 1 keeps it at 1. There is no upper cap, so it keeps
            // rising past x/L 1.
            return 1.0 + 2.5 * (KDynm(e) - 1.0) * (xL - 0.6);
        }

        /// <summary>
        /// k_LWDx is 0.416·x/L + 0.5 aft of 0.6 and 1.25·x/L from there, capped at 1.25. The two
        /// pieces meet at about 0.75 at x/L 0.6, and the cap is reached at x/L 1.0.
        /// </summary>
        private static double KLWD(double xL) =>
            Math.Min(1.25, xL < 0.6 ? 0.416 * xL + 0.5 : 1.25 * xL);

        /// <summary>k_BWD: 1,3·(B_BH/L_WL) + 0,39, the wet deck beam measured outside any
        /// fairings at its connection with the hulls.</summary>
        private static double KBWD(IsoEngine.Env e)
        {
            // The negated test also catches NaN. With no usable LWL the beam term is dropped and
            // only 0.39 remains.
            if (!(e.LWL > 0)) return 0.39;
            // Example: B_BH 3 m on LWL 16 m gives 1.3·0.1875 + 0.39 ≈ 0.634.
            return 1.3 * e.BBH / e.LWL + 0.39;
        }

        /// <summary>
        /// k_ZWD = (Z_WDTx / Z_WDAx)^q: exponent 1,5 capped at 2 where the wet deck is
        /// below its theoretical height, else 0,8 floored at 0,5.
        /// </summary>
        private static double KZWD(double zWDA, double zWDT)
        {
            // Tiny or non-positive heights return the neutral factor rather than divide by zero or
            // raise a negative ratio to a fractional power.
            if (zWDA <= 0.01 || zWDT <= 0.01) return 1.0;
            double ratio = zWDT / zWDA;
            // Example at Z_WDTx 0.65 m: Z_WDAx 0.5 gives 1.3^1.5 ≈ 1.48, and Z_WDAx 1.3 gives
            // 0.5^0.8 ≈ 0.57. The clearance Z_WDTx/2^(2/3), which ZWDA returns for a submerged
            // underside, gives exactly 2.
            return zWDA / zWDT < 1.0
                ? Math.Min(Math.Pow(ratio, 1.5), 2.0)
                : Math.Max(Math.Pow(ratio, 0.8), 0.5);
        }

        /// <summary>
        /// k_AR area factor for the multihull pressures: k_R = 1 − 2e-4·lu (stiffeners)
        /// or 1,5 − 3e-4·b (plating), A_D capped at 4b² for plating.
        /// </summary>
        private static double KAR7(IsoEngine.Env e, bool stiff, double bMm, double lMm)
        {
            // k_R falls with the stiffener span lu or with the plate's short side b, both in
            // millimetres.
            double kR = stiff ? (1.0 - 0.0002 * lMm) : (1.5 - 0.0003 * bMm);
            // Design area in m²: for a stiffener at least 0.33·lu², for a plate at most 4·b².
            double aD = stiff ? Math.Max(lMm * bMm, 0.33 * lMm * lMm) * 1e-6
                              : Math.Min(lMm * bMm, 4.0 * bMm * bMm) * 1e-6;
            // A floor of 1 cm² keeps the power below finite when b or l is zero.
            aD = Math.Max(aD, 0.0001);
            // Example for a plate with b 500 mm, l 1500 mm and mLDC 12 000 kg: k_R is 1.35 and A_D
            // is 0.75 m². With 12000^0.15 ≈ 4.09 and 0.75^0.3 ≈ 0.917, k_AR ≈ 0.60.
            double v = kR * 0.1 * Math.Pow(e.MLdc, 0.15) / Math.Pow(aD, 0.3);
            // The result is held in [0;1]. Unlike KAR for the monohull route, this factor has no
            // 0.25 or 0.4 floor.
            return Math.Min(1.0, Math.Max(0.0, v));
        }

        /// <summary>
        /// Slope factor min[1/cos α ; 1,5], applied only from 10°.
        /// </summary>
        private static double KSlope(double angleDeg)
        {
            // The sign of the angle is ignored, so slopes either way act alike.
            double a = Math.Abs(angleDeg);
            // Below 10° the factor is 1. Exactly 10° already takes 1/cos 10° ≈ 1.015.
            if (a < 10.0) return 1.0;
            double c = Math.Cos(a * Math.PI / 180.0);
            // Example: 30° gives 1.155. From about 48.2° upward 1/cos passes 1.5 and the cap
            // holds. At 90° the guard returns the cap instead of dividing by zero.
            return c <= 1e-6 ? 1.5 : Math.Min(1.0 / c, 1.5);
        }

        /// <summary>
        /// Panel slope for KSlope: an explicit override, else the panel's own surface
        /// slope where that is the input, else 0.
        /// </summary>
        private static double SlopeDeg(Element el, string overrideKey, bool ownSurface)
        {
            // An override key such as "alpha_lwd_deg" applies to any panel, whatever its own
            // surface.
            double? ov = el.Ext(overrideKey);
            if (ov.HasValue) return ov.Value;
            // The generic "alpha_deg" is used only when the panel is itself the surface in
            // question: a wet deck for k_SWD, or a deck or cockpit for k_SD. A side panel's own
            // slope therefore does not raise its deck pressure.
            return ownSurface ? (el.Ext("alpha_deg") ?? 0.0) : 0.0;
        }

        /// <summary>
        /// k_SUP for superstructure panels, from H_SUP above the side/deck limit.
        /// The protected-aft value is set by el.Ext["protected"].
        /// </summary>
        private static (double factor, string basis) KSup7(IsoEngine.Env e, Element el, double xL, double zQ)
        {
            // The area name selects the superstructure face by substring, tested in the order
            // front, top, aft, cockpit, then plain side. A name containing two of these takes the
            // first match.
            string area = (el.Area ?? "").ToLowerInvariant();
            // Walking surfaces are assumed unless "walking" is set to 0.5 or less. A walking
            // surface raises the floors below.
            bool walking = (el.Ext("walking") ?? 1.0) > 0.5;
            double zSdtm = ZSDTM(e, xL);
            // The side/deck limit used here is never above Z_SDTMx, so H_SUP is measured from the
            // lower of the two heights.
            double zSdam = Math.Min(ZSDAM(e, xL), zSdtm);
            // H_SUP is how far the panel mid-height Z_Qx sits above that limit, and is never
            // negative.
            double hSup = Math.Max(0.0, zQ - zSdam);
            double aLs = el.Ext("alpha_ls_deg") ?? 0.0, aTs = el.Ext("alpha_ts_deg") ?? 0.0;
            // Cosines of the front and side slope angles, floored at 0.2 so that an angle near 90°
            // cannot make the divisions below blow up.
            double kSLsF = Math.Max(0.2, Math.Cos(aLs * Math.PI / 180.0));
            double kSLsA = Math.Max(0.2, Math.Cos(aTs * Math.PI / 180.0));
            double hardMin = walking ? 0.67 : 0.5;

            if (area.Contains("front")) {
                // Example for an upright front: H_SUP 1 m and Z_SDTMx 1 m give 1 − 0.3 = 0.7.
                return (Math.Max(1.0 - 0.3 * hSup / (kSLsF * Math.Max(zSdtm, 0.05)), hardMin),
                        "front of superstructure, H_SUP " + Inv(hSup, "0.###") + " m");
            }
            if (area.Contains("top") || area.Contains("superstructure_deck")) {
                // On the top face H_SUP is scaled by 0.067·LWL. LWL 16 m and H_SUP 1 m give 1 −
                // 0.5/1.072 ≈ 0.53.
                return (Math.Max(1.0 - 0.5 * hSup / (0.067 * e.LWL), walking ? 0.5 : 0.35),
                        "top of superstructure, H_SUP " + Inv(hSup, "0.###") + " m");
            }
            if (area.Contains("aft")) {
                // A protected aft face uses coefficient 0.7 instead of 0.6. Both share the 0.35
                // floor, whether or not the surface is walked on.
                bool prot = (el.Ext("protected") ?? 0) > 0.5;
                double minV = prot ? 0.7 : 0.6;
                return (Math.Max(1.0 - minV * hSup / (0.067 * e.LWL), 0.35),
                        (prot ? "protected" : "non-protected") + " aft side, H_SUP " + Inv(hSup, "0.###") + " m");
            }
            // A cockpit face takes the walking or non-walking floor directly, whatever its height.
            if (area.Contains("cockpit")) return (hardMin, "cockpit side");

            // plain side
            return (Math.Max(1.0 - 0.4 * hSup / (kSLsA * Math.Max(zSdtm, 0.05)), hardMin),
                    "side of superstructure, H_SUP " + Inv(hSup, "0.###") + " m");
        }

        // ------------------------------------------------------------------
        // Multihull base pressures
        // ------------------------------------------------------------------
        private static double BottomBaseMH(IsoEngine.Env e)
        {
            // P_BMU BASE = (2·mLDC^0.33 + 18)·k_DYNM, in kN/m².
            double f = 2.0 * Math.Pow(e.MLdc, 0.33) + 18.0;
            return f * KDynm(e);
        }

        /// <summary>
        /// P_DMU BASE does not scale with k_DYNM. The dynamic effect reaches deck pressure through
        /// k_LDMx instead.
        /// </summary>
        private static double DeckBaseMH(IsoEngine.Env e)
            => 0.375 * Math.Pow(e.MLdc, 0.33) + 9.0;

        /// <summary>
        /// Shared minimum term, scaled by the longitudinal factor. The bottom and wet deck minima
        /// both start from it.
        /// </summary>
        private static double MinCommon(IsoEngine.Env e, double kLM)
            => (0.3 * Math.Pow(e.MLdc, 0.33) + 0.66 * e.LWL * e.KDC) * kLM;

        // ------------------------------------------------------------------
        // Multihull pressure
        // ------------------------------------------------------------------

        /// <summary>
        /// Multihull panel pressure, with the 10·T_C floor for panels of a
        /// centreboard, dagger board or foil well below D_WL (Table 9 item 4).
        /// </summary>
        private static (double value, string clause, string expr) PressureMH(
            IsoEngine.Env e, Element el, bool stiff, double bMm, double lMm,
            Dictionary<string, object> det)
        {
            // The core route runs first, so its detail entries stay in det whether or not the
            // floor below changes the result.
            var result = PressureMHCore(e, el, stiff, bMm, lMm, det);
            string area = (el.Area ?? "").ToLowerInvariant();
            // Well panels are recognised by area name only: well, centreboard, centerboard,
            // daggerboard or foil.
            bool well = area.Contains("well") || area.Contains("centreboard") || area.Contains("centerboard")
                        || area.Contains("daggerboard") || area.Contains("foil");
            if (!well) return result;

            double zQ = ZQ(e, el).value;
            // The floor is 10·T_C, so T_C 1.2 m gives 12 kN/m².
            double floor = 10.0 * e.TC;
            det["Table 9 item 4 floor  10·T_C"] = Math.Round(floor, 2);
            // A Z_Qx of exactly 0 counts as at the waterline rather than below it, so the floor is
            // skipped.
            if (zQ >= 0.0)
            {
                det["Table 9 item 4"] = "panel mid height " + Inv(zQ, "0.###") + " m is above D_WL, so the centreboard/foil well floor does not apply";
                return result;
            }
            if (result.value >= floor)
            {
                det["Table 9 item 4"] = "area pressure " + Inv(result.value, "0.00") + " kN/m² already exceeds the 10·T_C floor of " + Inv(floor, "0.00") + " kN/m²";
                return result;
            }
            det["Table 9 item 4"] = "well below D_WL — pressure raised from " + Inv(result.value, "0.00") + " to the 10·T_C floor of " + Inv(floor, "0.00") + " kN/m²";
            // Only the value and the expression text change. The clause key of the core route is
            // kept, so the result stays under that route's pressure key.
            return (floor, result.clause, P7 + " Table 9 item 4 (centreboard/foil well, 10·T_C)");
        }

        private static (double value, string clause, string expr) PressureMHCore(
            IsoEngine.Env e, Element el, bool stiff, double bMm, double lMm,
            Dictionary<string, object> det)
        {
            // The area defaults to "bottom" and x/L_WL to midships. All routing below tests
            // lower-case substrings of this name.
            string area = (el.Area ?? "bottom").ToLowerInvariant();
            double xL = el.XL ?? 0.5;
            bool isFloat = IsFloat(e, el);
            // xLLong is used only for the longitudinal factors k_LM and k_LDM. Every height and
            // the wet deck factors stay on the hull station xL.
            double xLLong = xL;
            if (isFloat)
            {
                var (xLF, fromFloat, xLFSource) = XLFloat(e, el, xL);
                xLLong = xLF;
                det["hull  x/L_WL"] = Math.Round(xL, 3);
                det["float x/L_FLOAT"] = Math.Round(xLF, 3);
                det["x/L_FLOAT basis"] = xLFSource;
                det["§9.4 float"] = fromFloat
                    ? "on a trimaran float — k_LMTx and k_DLMTx evaluated on x/L_FLOAT (§9.4.1); all other factors on the hull's x/L_WL, as printed"
                    : "on a trimaran float, but no L_FLOAT — see the warning above";
                det["L_FLOAT [m]"] = Math.Round(e.LFloat, 3);
            }

            // k_DYNM is computed once here for reporting and k_LM. BottomPlaningBaseMH, and KLDM
            // for sailing craft, work it out again from the same Env.
            double kDynm = KDynm(e);
            bool planingMode = e.Planing && !e.Sail;
            // Planing craft use their own k_DYNM in k_LM; all other craft use the fixed value of
            // 3.
            double kLM = planingMode ? KLM(xLLong, kDynm) : KLM(xLLong);
            double kAR = KAR7(e, stiff, bMm, lMm);
            double pBmuBase = BottomBaseMH(e);
            double pDmuBase = DeckBaseMH(e);
            var (zQ, zQDerived) = ZQ(e, el);
            // Z_Tx is always the hull's local canoe body bottom, also for a float element.
            var (zT, zTSource) = ZT(e, xL);
            double zSdtm = ZSDTM(e, xL);
            double zSdam; bool sdamFromProfile; string sdamSource;
            // Floats take their own side/deck limit; every other element takes the main hull's.
            if (!isFloat)
                (zSdam, sdamFromProfile, sdamSource) = ZSDAMx(e, xL);
            else
                (zSdam, sdamFromProfile, sdamSource) = ZSDAF(e, el, xL, zT);

            string zQNote = null;
            // A cockpit panel below the side/deck limit is lifted to it. This moves the panel up
            // the bottom-to-deck interpolation and lowers its pressure.
            if (area.Contains("cockpit") && zQ < zSdam)
            {
                zQNote = "raised from " + Inv(zQ, "0.###") + " m to Z_SDAMx — cockpit bottom need not be taken below the deck at side (Table 6 item 1)";
                zQ = zSdam;
            }

            det["k_DYNM"] = Math.Round(kDynm, 3);
            det["k_DC"] = Math.Round(e.KDC, 3);
            // The key name changes on a float, so the report shows which longitudinal ratio fed
            // k_LM.
            det[isFloat ? "k_LMTx (§9.4.1)" : "k_LMx"] = Math.Round(kLM, 3);
            det["k_AR"] = Math.Round(kAR, 3);
            det["k_AR basis"] = stiff
                ? "stiffener: k_R = 1 − 2e-4·lu = " + Inv(1.0 - 0.0002 * lMm, "0.###")
                : "plating: k_R = 1,5 − 3e-4·b = " + Inv(1.5 - 0.0003 * bMm, "0.###") + ", A_D cap 4b²";
            det["P_BMU BASE"] = Math.Round(pBmuBase, 2);
            det["P_DMU BASE"] = Math.Round(pDmuBase, 2);
            det["Z_Qx [m]"] = Math.Round(zQ, 3);
            det["Z_Qx source"] = zQNote ?? (zQDerived
                ? "mid-panel height from geometry"
                : "⚠ z0 − T — a plate's z0 is its LOWEST point, not mid-panel; re-pull the geometry so Z_Qx is derived");
            det["Z_Tx [m]"] = Math.Round(zT, 3);
            det["Z_Tx source"] = zTSource;
            det["Z_SDTMx [m]"] = Math.Round(zSdtm, 3);
            det["Z_SDAMx [m]"] = Math.Round(zSdam, 3);
            det["Z_SDAMx source"] = sdamSource;
            // The ±5 mm band only selects the message shown. Neither height is changed here.
            det["§9.2 side/deck limit"] = !sdamFromProfile
                ? "not assessed — no deck at side profile"
                : zSdam > zSdtm + 0.005
                    ? "Z_SDAMx " + Inv(zSdam, "0.###") + " > Z_SDTMx " + Inv(zSdtm, "0.###") + " m — side pressure applies in the band between; deck pressure NOT increased"
                    : zSdam < zSdtm - 0.005
                        ? "Z_SDAMx " + Inv(zSdam, "0.###") + " < Z_SDTMx " + Inv(zSdtm, "0.###") + " m — low freeboard, so the deck pressure IS increased (via k_ZDMx < 1)"
                        : "Z_SDAMx = Z_SDTMx — deck pressure not increased";

            // In categories A and B a planing multihull takes the greater of both modes on each
            // route below. In C and D only the planing values apply.
            bool bothModes = planingMode && (e.Category == "A" || e.Category == "B");
            if (planingMode)
                det["mode"] = bothModes
                    ? "planing — categories A/B, so the greater of Table 7 (planing) and Table 6 (displacement) governs, per Clause 9.3"
                    : "planing — Table 7";

            // Tank and watertight boundaries return before any sea pressure is built, as a head of
            // 10 or 7 kN/m² per metre of h_B.
            if (area.Contains("tank"))
            {
                // h_B defaults to two thirds of the span: a 1.5 m span gives 1.0 m, so 10 kN/m²
                // for a tank, with a floor of 0.1.
                double hb = el.Ext("hb") ?? el.Ext("hB") ?? (2.0 / 3.0 * (el.Span ?? el.S ?? 1.0));
                det["hB [m]"] = Math.Round(hb, 3);
                return (Math.Max(10.0 * hb, 0.1), "iso_tank", "ISO 12215-5 8.3.2");
            }

            // Any area name containing "wt" also lands here, as do "bulkhead" and "watertight".
            if (area.Contains("bulkhead") || area.Contains("wt") || area.Contains("watertight"))
            {
                double hb = el.Ext("hb") ?? el.Ext("hB") ?? (2.0 / 3.0 * (el.Span ?? el.S ?? 1.0));
                det["hB [m]"] = Math.Round(hb, 3);
                return (Math.Max(7.0 * hb, 0.1), "iso_wt", "ISO 12215-5 8.3.1");
            }

            // Bottom
            double pBMU = pBmuBase * kAR * e.KDC * kLM;
            // P_BMUx = base·k_AR·k_DC·k_LM has just been formed. Its minimum is the largest of the
            // common term, 10·T_C and 7 kN/m².
            double minCommon = MinCommon(e, kLM);
            double bmuMinBase = Math.Max(Math.Max(minCommon, 10.0 * e.TC), 7.0);
            // Stiffeners take 85 % of the plating minimum, but not less than 5 kN/m².
            double bmuMin = stiff ? Math.Max(0.85 * bmuMinBase, 5.0) : bmuMinBase;
            // bmuMin is reused as the floor of the planing bottom. Together with the deck or wet
            // deck minimum, it also forms the floor of the side routes.
            pBMU = Math.Max(pBMU, bmuMin);
            det["P_BMUx"] = Math.Round(pBMU, 2);
            det["P_BMUx MIN"] = Math.Round(bmuMin, 2);

            // These stay at 0 and 1 for non-planing craft, where the planing terms are not read.
            double pBMUP = 0.0;
            double kDR = 1.0;
            if (planingMode)
            {
                kDR = KDR(e, el);
                // The planing bottom has no separate k_DC factor, because BottomPlaningBaseMH
                // already carries √k_DC. It shares the displacement bottom minimum.
                pBMUP = Math.Max(BottomPlaningBaseMH(e) * kAR * kLM * kDR, bmuMin);
                det["P_BMUP BASE"] = Math.Round(BottomPlaningBaseMH(e), 2);
                det["k_DR"] = Math.Round(kDR, 3);
                det["k_DR basis"] = kDR < 1.0
                    ? "β = " + Inv(el.BetaXDeg ?? e.Beta, "0.#") + "° > 30° → (90 − β)/60"
                    : "β ≤ 30°, or not a planing bottom → 1";
                det["B_C [m]"] = Math.Round(e.BC, 3);
                det["P_BMUPx"] = Math.Round(pBMUP, 2);
            }

            // Wet deck
            bool wetDeck = area.Contains("wet") || area.Contains("cross");
            // "Deck-like" means deck or cockpit but not wet deck. A "wetdeck" panel therefore
            // feeds its own slope to k_SWD and not to k_SD.
            bool deckLike = !wetDeck && (area.Contains("deck") || area.Contains("cockpit"));
            // Wet deck pressure is built for every element, because the inner side route
            // interpolates toward it.
            var (zWDA, zWDASource) = ZWDA(e, el, xL);
            double zWDT = ZWDT(e, xL);
            double kLWD = KLWD(xL);
            double kZWD = KZWD(zWDA, zWDT);
            double kBWD = KBWD(e);
            double alphaLwd = SlopeDeg(el, "alpha_lwd_deg", wetDeck);
            double kSWD = KSlope(alphaLwd);
            det["α_LWDx [°]"] = Math.Round(alphaLwd, 1);
            det["k_SWDx"] = Math.Round(kSWD, 3);
            // P_WDx starts from the bottom base, not the deck base. It is then scaled by
            // longitudinal position, clearance, beam and slope.
            double pWD = pBmuBase * kAR * e.KDC * kLWD * kZWD * kBWD * kSWD;
            // The wet deck minimum leaves out the 10·T_C term of the bottom minimum.
            double wdMinBase = Math.Max(minCommon, 7.0);
            double wdMin = stiff ? Math.Max(0.85 * wdMinBase, 5.0) : wdMinBase;
            pWD = Math.Max(pWD, wdMin);
            // Wet deck detail is written only for panels whose pressure can depend on it.
            if (wetDeck || area.Contains("side") || area.Contains("transom"))
            {
                det["Z_WDAx [m]"] = Math.Round(zWDA, 3);
                det["Z_WDAx source"] = zWDASource;
                det["Z_WDTx [m]"] = Math.Round(zWDT, 3);
                det["k_LWDx"] = Math.Round(kLWD, 3);
                det["k_ZWDx"] = Math.Round(kZWD, 3);
                det["k_ZWDx basis"] = zWDA >= zWDT
                    ? "Z_WDAx/Z_WDTx ≥ 1 → (Z_WDTx/Z_WDAx)^0,8, floored 0,5"
                    : "Z_WDAx/Z_WDTx < 1 → (Z_WDTx/Z_WDAx)^1,5, capped 2 — the wet deck is below its theoretical height, so this INCREASES the pressure";
                det["k_BWD"] = Math.Round(kBWD, 3);
                det["k_BWD basis"] = "1,3·B_BH/L_WL + 0,39 with B_BH = " + Inv(e.BBH, "0.###") + " m";
                det["k_SWDx"] = Math.Round(kSWD, 3);
                det["P_WDx"] = Math.Round(pWD, 2);
                det["P_WDx MIN"] = Math.Round(wdMin, 2);
            }

            // Deck
            double kLDM = KLDM(e, xLLong);
            double alphaLd = SlopeDeg(el, "alpha_ld_deg", deckLike);
            double kSD = KSlope(alphaLd);
            det["α_LDx [°]"] = Math.Round(alphaLd, 1);
            det["k_SDx"] = Math.Round(kSD, 3);
            // Below 10° the report says the factor is not applied. From 10° it shows the formula
            // and flags when 1/cos passes the cap.
            det["k_SDx basis"] = alphaLd < 10.0
                ? "≤ 10° — not applied (item 11)"
                : "min[1/cos " + Inv(alphaLd, "0.#") + "° ; 1,5]" +
                  (1.0 / Math.Cos(alphaLd * Math.PI / 180.0) > 1.5 ? " — at the 1,5 cap" : "");
            // The interpolation band runs from the canoe body bottom Z_Tx up to Z_SDTMx. It is
            // kept positive, so a Z_Tx above Z_SDTMx cannot cause a division by zero.
            double span = Math.Max(zSdtm - zT, 1e-6);
            // k_ZDMx is 0 at the bottom and 1 at Z_SDTMx. Z_Tx −0.9, Z_SDTMx 1.1 and Z_Qx 0.1 give
            // 1.0/2.0 = 0.5.
            double kZDM = Math.Min(Math.Max((zQ - zT) / span, 0.0), 1.0);
            // Linear blend from the bottom base at k_LM to the deck base at k_LDM. At k_ZDMx 0.5
            // it is their mean.
            double pDeckInterp = pBmuBase * kLM - (pBmuBase * kLM - pDmuBase * kLDM) * kZDM;
            bool walking = (el.Ext("walking") ?? 1.0) > 0.5;
            // Deck minimum is 5 kN/m² for walking surfaces and 3.5 otherwise.
            double dmuMin = walking ? 5.0 : 3.5;
            double pDMU = Math.Max(pDeckInterp * kAR * e.KDC * kSD, dmuMin);
            if (area.Contains("deck") || area.Contains("cockpit") || area.Contains("side"))
            {
                det[isFloat ? "k_DLMTx (§9.4.1)" : "k_LDMx"] = Math.Round(kLDM, 3);
                det["k_ZDMx"] = Math.Round(kZDM, 3);
                det["k_SDx"] = Math.Round(kSD, 3);
                det["P_DMUx"] = Math.Round(pDMU, 2);
            }

            // An element "float_merge" value wins over the vessel flag. Off a float, merges is
            // always false.
            bool merges = isFloat && (el.Ext("float_merge") ?? (e.FloatMerges ? 1.0 : 0.0)) > 0.5;
            // A float whose inner side does not merge with the wet deck takes the outer side
            // pressure.
            bool innerAsOuter = isFloat && !merges;

            // Outer side pressure P_HMUOx, interpolated from bottom toward deck pressure.
            (double p, string clause) OuterSide()
            {
                // Same band and fraction as k_ZDMx, here blending P_BMUx down toward P_DMUx.
                double kZMO = Math.Min(Math.Max((zQ - zT) / span, 0.0), 1.0);
                double pHmuo = pBMU - (pBMU - pDMU) * kZMO;
                det["k_ZMOx"] = Math.Round(kZMO, 3);
                double pOut = pHmuo;
                string clause = P7 + " Table 6 item 2 (P_HMUOx)";
                if (planingMode)
                {
                    double zC = ZC(e, el);
                    double bandP = Math.Max(zSdtm - zC, 1e-6);
                    // The planing band starts at the chine Z_C and is clamped only at the top. A
                    // panel below the chine gets a negative fraction and a pressure above
                    // 0.4·P_BMUPx.
                    double kZPMO = Math.Min((zQ - zC) / bandP, 1.0);
                    // Planing side pressure is 0.4 of the planing bottom pressure at the chine and
                    // reaches P_DMUx at Z_SDTMx.
                    double pHmuop = 0.4 * pBMUP - (0.4 * pBMUP - pDMU) * kZPMO;
                    det["Z_Cx [m]"] = Math.Round(zC, 3);
                    det["k_ZPMOx"] = Math.Round(kZPMO, 3);
                    det["P_HMUOPx (planing)"] = Math.Round(pHmuop, 2);
                    det["P_HMUOx (displ.)"] = Math.Round(pHmuo, 2);
                    pOut = bothModes ? Math.Max(pHmuo, pHmuop) : pHmuop;
                    clause = bothModes
                        ? P7 + " Tables 6/7 item 2, greater of both modes"
                        : P7 + " Table 7 item 2 (P_HMUOPx)";
                }
                // The outer side floor is the smaller of the bottom and deck minima.
                return (Math.Max(pOut, Math.Min(bmuMin, dmuMin)), clause);
            }

            // A wet deck name that also contains "connection" skips this route and falls to the
            // inner side route below.
            if (wetDeck && !area.Contains("connection"))
                return (pWD, "iso7_wetdeck", P7 + " Table 6 item 1 (P_WDx)");

            // Superstructure and deckhouse are tested before deck, so "superstructure_deck" and
            // "deckhouse" take k_SUP rather than P_DMUx.
            if (area.Contains("superstructure") || area.Contains("deckhouse"))
            {
                var (kSup, kSupBasis) = KSup7(e, el, xL, zQ);
                // Superstructure pressure uses the deck base with k_LDM and k_SUP, and the same 5
                // / 3.5 kN/m² floor as decks.
                double pSup = Math.Max(pDmuBase * kAR * e.KDC * kLDM * kSup, walking ? 5.0 : 3.5);
                det["k_SUPx"] = Math.Round(kSup, 3);
                det["k_SUPx basis"] = kSupBasis;
                return (pSup, "iso7_superstructure", P7 + " Table 6 item 4 (P_SUPMx)");
            }

            if (area.Contains("deck") || area.Contains("cockpit"))
                return (pDMU, "iso7_deck", P7 + " Table 6 item 1 (P_DMUx)");

            if (area.Contains("connection") || area.Contains("inner"))
            {
                if (innerAsOuter)
                {
                    det["Table 4 item 3"] = "the wet deck/crossbeam bottom does NOT merge with this float's inner side, so the inner side takes the OUTER side pressure P_HMUOx (interpolated toward deck pressure), not P_HMUIx";
                    var (pOuter, outerClause) = OuterSide();
                    return (pOuter, "iso7_float_inner_as_outer", P7 + " Table 4 item 3 / " + outerClause);
                }
                if (isFloat)
                    det["Table 4 item 3"] = "the wet deck/crossbeam bottom merges with this float's inner side, so P_HMUIx applies (Table 8 → Table 6 item 3)";

                // The inner side band runs from Z_Tx to the wet deck underside Z_WDAx, so the
                // pressure decays toward P_WDx rather than P_DMUx.
                double innerSpan = Math.Max(zWDA - zT, 1e-6);
                double kZMI = Math.Min(Math.Max((zQ - zT) / innerSpan, 0.0), 1.0);
                double pHmui = pBMU - (pBMU - pWD) * kZMI;
                det["k_ZMIx"] = Math.Round(kZMI, 3);
                double pInner = pHmui;
                string innerClause = P7 + " Table 6 item 3 (P_HMUIx)";
                if (planingMode)
                {
                    double zC = ZC(e, el);
                    // The planing inner band ends at the theoretical Z_WDTx, not at the local
                    // Z_WDAx.
                    double bandP = Math.Max(zWDT - zC, 1e-6);
                    double kZPMI = Math.Min((zQ - zC) / bandP, 1.0);
                    double pHmuip = 0.4 * pBMUP - (0.4 * pBMUP - pDMU) * kZPMI;
                    det["k_ZPMIx"] = Math.Round(kZPMI, 3);
                    det["P_HMUIPx (planing)"] = Math.Round(pHmuip, 2);
                    det["P_HMUIx (displ.)"] = Math.Round(pHmui, 2);
                    pInner = bothModes ? Math.Max(pHmui, pHmuip) : pHmuip;
                    innerClause = bothModes
                        ? P7 + " Tables 6/7 item 3, greater of both modes"
                        : P7 + " Table 7 item 3 (P_HMUIPx)";
                }
                // The inner side floor is the smaller of the bottom and wet deck minima.
                return (Math.Max(pInner, Math.Min(bmuMin, wdMin)), "iso7_inner_wetdeck", innerClause);
            }

            // Plain side names, including "topside" (which also contains "side") and "transom".
            if (area.Contains("side") || area.Contains("topside") || area.Contains("transom"))
            {
                var (pSide, sideClause) = OuterSide();
                return (pSide, "iso7_side", sideClause);
            }

            // Any area not matched above is treated as bottom.
            if (planingMode)
                return (bothModes ? Math.Max(pBMU, pBMUP) : pBMUP, "iso7_bottom",
                        bothModes ? P7 + " Tables 6/7 item 1, greater of both modes" : P7 + " Table 7 item 1 (P_BMUPx)");

            return (pBMU, "iso7_bottom", P7 + " Table 6 item 1 (P_BMUx)");
        }

        // ------------------------------------------------------------------
        // Self tests
        // ------------------------------------------------------------------
        private static Element WithExtra(Element el, string json)
        {
            // Replaces the whole Extra dictionary, so keys set by an earlier call are dropped. The
            // zsdaf test passes "zq" again for this reason.
            el.Extra = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
            return el;
        }

        private static Iso12215p10.Check Chk(string item, double expected, double actual, double tolPct, string source)
        {
            // Pass is relative to the expected value within tolPct percent: expected 1.0 with tol
            // 0.1 accepts 0.999 to 1.001. An expected 0 is checked against an absolute bound of
            // tolPct/100.
            return new Iso12215p10.Check
            {
                Item = item, Expected = expected, Actual = actual, TolPct = tolPct, Source = source,
                Pass = expected == 0.0
                    ? Math.Abs(actual) <= tolPct / 100.0
                    : Math.Abs(actual - expected) / Math.Abs(expected) <= tolPct / 100.0
            };
        }

        /// <summary>
        /// Builds sixteen k_LMx points and ten k_DYNM and k_LDMx points, each as one Check.
        /// </summary>
        public static List<Iso12215p10.Check> SelfTestIso7Figures()
        {
            var r = new List<Iso12215p10.Check>();

            // Local helper that adds one k_LMx comparison at 1 % tolerance, with a label formatted
            // from its inputs.
            void F4(double xL, double kDynm, double expected) =>
                r.Add(Chk(string.Format("Fig 4  k_LMx  x/L {0:0.0#}, k_DYNM {1:0.0#}", xL, kDynm),
                          expected, KLM(xL, kDynm), 1.0, "read off Figure 4, page 22"));

            F4(-0.2, 3.0, 0.2);
            F4(0.0, 3.0, 0.4);
            F4(0.3, 3.0, 0.7);
            F4(0.6, 3.0, 1.0);
            F4(0.9, 3.0, 1.0);
            F4(1.2, 3.0, 1.0);
            // At k_DYNM 4.5 the slope is 0.668 and the intercept 0.5985, so x/L 0.3 gives 0.799.
            F4(-0.2, 4.5, 0.467);
            F4(0.0, 4.5, 0.6);
            F4(0.3, 4.5, 0.8);
            F4(0.6, 4.5, 1.0);
            F4(1.2, 4.5, 1.0);
            // At k_DYNM 6 the slope is 0.335 and the intercept 0.798, so x/L 0.3 gives 0.899.
            F4(-0.2, 6.0, 0.733);
            F4(0.0, 6.0, 0.8);
            F4(0.3, 6.0, 0.9);
            F4(0.6, 6.0, 1.0);
            F4(1.2, 6.0, 1.0);

            // Two sailing trimarans on LWL 16 m whose displacements push k_DYNM past each clamp:
            // about 2.3 for 5 t, clamped to 2, and about 0.71 for 30 t, clamped to 1.
            var light = SailTri(16.0, 5.0);
            var heavy = SailTri(16.0, 30.0);
            var eLight = new IsoEngine.Env(light);
            var eHeavy = new IsoEngine.Env(heavy);
            r.Add(Chk("Fig 5  k_DYNM upper clamp", 2.0, KDynm(eLight), 0.1, "Table 5 item 2, clamped [1;2]"));
            r.Add(Chk("Fig 5  k_DYNM lower clamp", 1.0, KDynm(eHeavy), 0.1, "Table 5 item 2, clamped [1;2]"));
            // Aft of x/L 0.6 the sailing k_LDMx is 0.4 + x/L whatever k_DYNM, so either fixture
            // can test it.
            r.Add(Chk("Fig 5  k_LDMx  x/L −0,2", 0.2, KLDM(eLight, -0.2), 1.0, "read off Figure 5 (all curves coincide below 0,6)"));
            r.Add(Chk("Fig 5  k_LDMx  x/L 0,0", 0.4, KLDM(eHeavy, 0.0), 1.0, "read off Figure 5"));
            r.Add(Chk("Fig 5  k_LDMx  x/L 0,6", 1.0, KLDM(eLight, 0.6), 1.0, "read off Figure 5 (curves split here)"));
            r.Add(Chk("Fig 5  k_LDMx  x/L 0,8, k_DYNM 2", 1.5, KLDM(eLight, 0.8), 1.0, "read off Figure 5, dash-dot curve"));
            r.Add(Chk("Fig 5  k_LDMx  x/L 1,0, k_DYNM 2", 2.0, KLDM(eLight, 1.0), 1.0, "read off Figure 5, dash-dot curve"));
            r.Add(Chk("Fig 5  k_LDMx  x/L 1,2, k_DYNM 2", 2.5, KLDM(eLight, 1.2), 1.0, "read off Figure 5, dash-dot curve"));
            r.Add(Chk("Fig 5  k_LDMx  x/L 1,0, k_DYNM 1", 1.0, KLDM(eHeavy, 1.0), 1.0, "read off Figure 5, solid curve"));
            r.Add(Chk("Fig 5  k_LDMx  x/L 1,2, k_DYNM 1", 1.0, KLDM(eHeavy, 1.2), 1.0, "read off Figure 5, solid curve"));
            return r;
        }

        /// <summary>
        /// Builds a sailing trimaran fixture. The optional arguments set float length, float aft
        /// end, merging, T_C, design category and draught T.
        /// </summary>
        private static Project SailTri(double lwl, double mldcT, double lFloat = 0.0, double floatAftX = 0.0,
                                       bool merges = false, double tC = 0.9, string category = "A", double t = 1.0)
        {
            return new Project
            {
                Ruleset = "ISO 12215",
                ShipType = "sailing",
                IsoDesignCategory = category,
                Vessel = new Vessel
                {
                    Name = "ISO 12215-7 float fixture",
                    HullType = "trimaran",
                    NHulls = 3,
                    L = lwl,
                    B = 8.0,
                    BWL = 4.0,
                    D = 2.5,
                    T = t,
                    CanoeBodyDraughtM = tC,
                    BeamBetweenHullsM = 3.0,
                    DisplacementT = mldcT,
                    FloatLengthM = lFloat,
                    FloatAftXM = floatAftX,
                    FloatWetdeckMerges = merges
                }
            };
        }

        /// <summary>
        /// Plating element at the given station. Its "zq" is written as the absolute height
        /// zqAboveWl + tM, so ZQ, which subtracts T = tM, returns zqAboveWl.
        /// </summary>
        private static Element Plate(string area, double xL, double zqAboveWl, double tM = 1.0)
        {
            return WithExtra(new Element
            {
                Kind = "plate", Area = area, Name = area, XL = xL, Spacing = 0.5, Span = 1.5
            }, "{\"zq\":" + (zqAboveWl + tM).ToString("0.####", CultureInfo.InvariantCulture) + "}");
        }

        /// <summary>
        /// Pressure on a plate of b 500 mm by l 1500 mm through the multihull route, called
        /// directly without RunProject's swap and span cap.
        /// </summary>
        private static double P(Project p, Element el)
        {
            var det = new Dictionary<string, object>();
            return PressureMH(new IsoEngine.Env(p), el, false, 500.0, 1500.0, det).value;
        }

        /// <summary>
        /// Same as P, but also returns the detail dictionary so the tests can read its notes.
        /// </summary>
        private static (double p, Dictionary<string, object> det) PDet(Project p, Element el)
        {
            var det = new Dictionary<string, object>();
            return (PressureMH(new IsoEngine.Env(p), el, false, 500.0, 1500.0, det).value, det);
        }

        /// <summary>
        /// Float, inner side and well floor checks, each built on the SailTri and Plate fixtures.
        /// </summary>
        public static List<Iso12215p10.Check> SelfTestIso7Floats()
        {
            var checks = new List<Iso12215p10.Check>();

            // 16 m trimaran of 12 t, with a 6 m float whose aft end is 2 m forward of the hull's
            // aft datum.
            var tri = SailTri(16.0, 12.0, 6.0, 2.0);
            var hullBottom = Plate("bottom", 0.46875, -0.4);
            var floatBottom = Plate("float_bottom", 0.46875, -0.4);
            // Hull and float bottom at the same station should differ only in k_LM: 0.868 on the
            // hull ratio and 1 on the float ratio of 0.917. The test expects a ratio of about
            // 1.15.
            double pHull = P(tri, hullBottom);
            double pFloat = P(tri, floatBottom);
            checks.Add(Chk("§9.4.1  float/hull pressure ratio", 1.1513, pFloat / pHull, 0.2,
                           "k_LMTx(0,917)=1,000 ÷ k_LMx(0,469)=0,8686, both from Table 5 item 3"));
            checks.Add(Chk("§9.4.1  float panel is the HIGHER", 1.0, pFloat > pHull ? 1.0 : 0.0, 0.1,
                           "a short float reaches k_LM = 1 well before the hull does"));

            // Without L_FLOAT a float element uses the hull station, so its pressure should equal
            // the hull's.
            var noFloatLength = SailTri(16.0, 12.0);
            checks.Add(Chk("§9.4.1  no L_FLOAT → hull ratio", 1.0,
                           P(noFloatLength, Plate("float_bottom", 0.46875, -0.4)) / P(noFloatLength, Plate("bottom", 0.46875, -0.4)),
                           0.01, "documented fallback, warned at runtime"));

            // The key P_BMU BASE is written only by PressureMHCore.
            var routeDet = PDet(tri, hullBottom).det;
            checks.Add(Chk("multihull routing  trimaran → -7", 1.0, routeDet.ContainsKey("P_BMU BASE") ? 1.0 : 0.0, 0.1,
                           "P_BMU BASE only exists on the -7 path (was the -5 monohull path)"));

            var noMerge = SailTri(16.0, 12.0, 6.0, 2.0, false);
            var merge = SailTri(16.0, 12.0, 6.0, 2.0, true);
            // Both panels sit 0.2 m above the waterline. "float_inner" takes the inner route and
            // "float_side" the side route.
            var inner = Plate("float_inner", 0.46875, 0.2);
            var outer = Plate("float_side", 0.46875, 0.2);
            checks.Add(Chk("Table 4 it.3  no merge: inner = outer", 1.0, P(noMerge, inner) / P(noMerge, outer), 0.01,
                           "\"the pressure of the inner side of floats is considered as for the outer sides\""));
            // With merging, the inner side decays toward P_WDx instead of P_DMUx, so the ratio
            // must move more than 1 % away from 1.
            double mergeRatio = P(merge, inner) / P(noMerge, inner);
            checks.Add(Chk("Table 4 it.3  merge changes the target", 1.0, Math.Abs(mergeRatio - 1.0) > 0.01 ? 1.0 : 0.0, 0.1,
                           "merging sends the inner side to P_HMUIx, toward WET DECK pressure"));

            // zq 1.2 absolute on T 1.0 is 0.2 m above the waterline; zsdaf 0.55 is measured from
            // the float bottom.
            var withZsdaf = WithExtra(Plate("float_side", 0.46875, 0.2), "{\"zq\":1.2,\"zsdaf\":0.55}");
            var zsdafDet = PDet(noMerge, withZsdaf).det;
            bool zsdafUsed = zsdafDet.TryGetValue("Z_SDAMx source", out var src)
                             && src is string srcText && srcText.Contains("float bottom");
            checks.Add(Chk("Table 4 it.3  Z_SDAFx is used", 1.0, zsdafUsed ? 1.0 : 0.0, 0.1,
                           "Z_SDAFx measured from the float bottom, converted via Z_Tx"));

            // Small 8 m category D trimaran with T_C 1.2 m and T 1.3 m, so the well floor is 12
            // kN/m². The panels sit 0.1 m below the waterline at x/L 0.1.
            var small = SailTri(8.0, 3.0, 3.0, 1.0, false, 1.2, "D", 1.3);
            double pSide = P(small, Plate("side", 0.1, -0.1, 1.3));
            double pWell = PDet(small, Plate("foil_well_side", 0.1, -0.1, 1.3)).p;
            checks.Add(Chk("Table 9 it.4  side pressure before the floor", 7.99, pSide, 0.5,
                           "hand-calculated from Tables 5 and 6, see the comment above"));
            checks.Add(Chk("Table 9 it.4  well floor = 10·T_C", 12.0, pWell, 0.5,
                           "10 × T_C = 10 × 1,2; the side route's own floor is only 5"));
            checks.Add(Chk("Table 9 it.4  floor raised the pressure", 1.0, pWell > pSide ? 1.0 : 0.0, 0.1,
                           "a well panel cannot be lighter than 10·T_C below the waterline"));
            // The bottom route's minimum already contains 10·T_C, so a bottom reaches 12 kN/m²
            // without the well clause.
            checks.Add(Chk("Table 9 it.4  bottom route already ≥ floor", 1.0,
                           P(small, Plate("bottom", 0.1, -0.1, 1.3)) >= 12.0 ? 1.0 : 0.0, 0.1,
                           "Table 6's P_BMUx MIN PLT already carries the 10·T_C term"));

            // Panel 0.3 m above the waterline: the floor is skipped and the detail note says
            // "above D_WL".
            var aboveDet = PDet(tri, Plate("foil_well_side", 0.1, 0.3)).det;
            bool notApplied = aboveDet.TryGetValue("Table 9 item 4", out var well)
                              && well is string wellText && wellText.Contains("above D_WL");
            checks.Add(Chk("Table 9 it.4  not applied above D_WL", 1.0, notApplied ? 1.0 : 0.0, 0.1,
                           "the clause says \"below D_WL\""));
            return checks;
        }

        // ------------------------------------------------------------------
        // Project run
        // ------------------------------------------------------------------
        public static ProjectResult RunProject(Project project)
        {
            // Env is built once and shared by every element and by the project-wide notes.
            var env = new IsoEngine.Env(project);
            var byName = new Dictionary<string, Material>();
            // Materials are indexed by name, so a later duplicate replaces an earlier one. Unnamed
            // materials are reachable only as the first entry of the list.
            foreach (var m in project.Materials)
                if (!string.IsNullOrEmpty(m.Name)) byName[m.Name] = m;

            // Default material: the named default if found, else the first material listed, else a
            // built-in 5083-H116 aluminium.
            Material defaultMat;
            if (project.DefaultMaterial != null && byName.TryGetValue(project.DefaultMaterial, out var named))
                defaultMat = named;
            else if (project.Materials.Count > 0)
                defaultMat = project.Materials[0];
            else
                defaultMat = new Material { Name = "5083-H116", MaterialClass = "aluminium", Grade = "NV 5083", Temper = "H116" };

            // AcgG and Acg start as the monohull nCG and nCG·9.81; a multihull overwrites both
            // with k_DYNM below.
            var result = new ProjectResult
            {
                Project = project,
                AlloyLabel = Materials.Label(defaultMat),
                AcgG = Math.Round(env.NCG, 3),
                Acg = env.NCG * 9.81,
                MaterialFactor = Math.Round(IsoMetal.PlateSigmaD(defaultMat), 1)
            };

            // Multihull projects take the -7 notes and general entries instead of the -5 ones.
            if (env.Multihull)
            {
                double kDynm = KDynm(env);
                result.AcgG = Math.Round(kDynm, 3);
                result.Acg = kDynm * 9.81;
                result.Notes.Add("EN ISO 12215-7:2020 multihull local loads — design category " +
                                 string.Format("{0} (kDC = {1:0.0#}), k_DYNM = {2:0.000} ", env.Category, env.KDC, kDynm) +
                                 (env.Sail ? "(sailing, 2,5·LWL²/mLDC^0,66 clamped 1–2)" : "(displacement motor, fixed at 1)") +
                                 "; scantling equations per ISO 12215-5.");
                if (!env.Sail && env.Planing)
                {
                    result.Notes.Add("Planing mode — Table 7 applies, with B_C = " + Inv(env.BC, "0.###") +
                                     " m (sum of both hulls' chine beams) driving the planing bottom pressure." +
                                     (env.Category == "A" || env.Category == "B"
                                         ? " Category A/B: Clause 9.3 requires the GREATER of the planing and displacement pressures, so both are computed and compared."
                                         : " Below category B only the planing pressures apply."));
                    // A chine height of exactly 0 is read as not entered, because ZC then places
                    // the chine on the waterline.
                    if (project.Vessel.ChineHeightM == 0.0)
                        result.Notes.Add("Chine height Z_C not entered — assumed at the waterline. Planing side pressure is interpolated upward from the chine, so a chine well below the waterline changes every side pressure.");
                }
                // The negated tests here and below also report NaN as not entered.
                if (!(project.Vessel.CanoeBodyDraughtM > 0.0))
                    result.Notes.Add("Canoe body draught T_C not entered — the moulded draught " + Inv(env.TC, "0.###") +
                                     " m is used instead. T_C sets the bottom pressure floor (10·T_C) and the local canoe body bottom Z_Tx.");
                if (!(project.Vessel.BeamBetweenHullsM > 0.0))
                    result.Notes.Add("B_BH not entered — k_BWD assumed from " + Inv(env.BBH, "0.###") +
                                     " m. B_BH is the wet deck beam at its connection with the hulls, outside any fairing, and it scales every wet deck pressure.");
                if (env.Trimaran)
                {
                    // The float notes depend on whether any element is already classed as a float.
                    bool anyFloat = project.Elements.Any(x => IsFloat(env, x));
                    result.Notes.Add("Trimaran — §9.4 and Table 8 apply to the floats. A float takes the same pressures as a catamaran hull, except that k_LMTx and k_DLMTx are evaluated on x/L_FLOAT rather than the hull's x/L_WL (§9.4.1). Mark a float element with the area name \"float\" or the float flag so it is put on the float ratio." +
                                     (anyFloat ? "" : " No element is currently marked as being on a float."));
                    if (anyFloat && !(project.Vessel.FloatLengthM > 0.05))
                        result.Notes.Add("⚠ L_FLOAT not entered, so float elements fall back to the hull's x/L_WL. A float is short: its own ratio reaches 1,0 well before the hull's does, so the fallback UNDERSTATES the pressure at the float's forward end. Enter the float length and the position of its aft end.");
                    if (anyFloat)
                        result.Notes.Add("Table 4 item 3 — the wet deck/crossbeam bottom is recorded as " +
                                         (project.Vessel.FloatWetdeckMerges ? "MERGING" : "NOT merging") +
                                         " with the floats' inner sides, so a float's inner side takes " +
                                         (project.Vessel.FloatWetdeckMerges
                                             ? "P_HMUIx, interpolated toward wet deck pressure."
                                             : "the OUTER side pressure P_HMUOx, interpolated toward deck pressure. Check this: it changes which pressure the inner side decays toward, and P_WDx carries k_ZWDx."));
                    // A planing trimaran keeps the entered BWL as B_C, which is why this warning
                    // is added.
                    if (env.Planing && !env.Sail)
                        result.Notes.Add("⚠ Planing trimaran — Table 7 footnote a defines B_C for a trimaran as B_CCH + 0,5·B_FL (centre hull chine beam plus half one float's beam), not the catamaran's B_C1 + B_C2. That input does not exist yet, so the entered B_WL is used as B_C and the planing bottom base pressure should be treated as provisional.");
                }
            }
            else
            {
                result.Notes.Add(string.Format("ISO 12215-5:2008 — design category {0} (kDC={1:0.0#}), ", env.Category, env.KDC) +
                                 (env.Sail ? "sailing craft"
                                  : env.Planing ? string.Format("planing motor craft (nCG={0:0.00})", env.NCG)
                                  : "displacement motor craft"));
            }
            // VClamped is set only for motor craft with a positive entered speed below 2.36·√LWL.
            if (env.VClamped)
                result.Notes.Add("⚠ V raised to 2.36·√LWL minimum (ISO 12215-5 §6.1).");

            // General entries are strings formatted with the invariant culture, so decimals always
            // use a point.
            result.General["Design category"] = env.Category;
            if (env.Multihull)
            {
                result.General["Design category factor  k_DC (‑7 Table 5 item 1)"] = Inv(env.KDC, "0.000");
                result.General["Dynamic load factor  k_DYNM (‑7 Table 5 item 2)"] = Inv(KDynm(env), "0.000");
                result.General["Base bottom pressure  P_BMU BASE (‑7 Table 6)"] = Inv(BottomBaseMH(env), "0.00") + " kN/m²";
                result.General["Base deck pressure  P_DMU BASE (‑7 Table 6)"] = Inv(DeckBaseMH(env), "0.00") + " kN/m²";
                result.General["Canoe body draught  T_C"] = Inv(env.TC, "0.000") + " m";
                result.General["Wet deck beam at hulls  B_BH"] = Inv(env.BBH, "0.000") + " m";
                result.General["Transverse wet deck factor  k_BWD"] = Inv(KBWD(env), "0.000");
            }
            else
            {
                result.General["Design category factor  kDC (Table 2)"] = Inv(env.KDC, "0.000");
                result.General["Dynamic load factor  nCG (§7.3)"] = Inv(env.NCG, "0.000") + " g";
            }
            result.General["Loaded displacement  mLDC"] = Inv(env.MLdc, "0") + " kg";

            // The default material is recorded first, so its "(default)" entry blocks a second,
            // plain entry for the same label.
            AddMaterialUsed(result, defaultMat, true);
            foreach (var el in project.Elements)
                if (el.Material != null && byName.TryGetValue(el.Material, out var used))
                    AddMaterialUsed(result, used, false);

            // For each element: size, pressure, then checks. Every check receives a copy of the
            // same detail dictionary.
            foreach (var el in project.Elements)
            {
                string kind = el.Kind ?? "plate";
                string name = string.IsNullOrEmpty(el.Name) ? (el.Area ?? "element") : el.Name;
                // A missing or unknown material name falls back to the default material, with no
                // note.
                Material mat = el.Material != null && byName.TryGetValue(el.Material, out var elMat) ? elMat : defaultMat;
                var er = new ElementResult { Element = el, Material = Materials.Label(mat) };
                // A null kind counts as plate; any other kind is treated as a stiffener.
                bool stiff = kind != "plate";

                // Spacing and span in metres, converted to millimetres; the defaults are 0.35 m
                // and 1.0 m.
                double bMm = (el.Spacing ?? el.B ?? 0.35) * 1000.0;
                double lMm = (el.Span ?? el.S ?? 1.0) * 1000.0;
                // Plates need b to be the shorter side for k2 and k_AR, so a span shorter than the
                // spacing is swapped. Stiffeners keep the order given.
                bool swapped = !stiff && lMm < bMm;
                if (swapped)
                {
                    double tmp = lMm;
                    lMm = bMm;
                    bMm = tmp;
                }
                // The span is capped at 330·LH mm, a third of the hull length: LH 10 m caps it at
                // 3 300 mm.
                lMm = Math.Min(lMm, 330.0 * env.LH);

                var det = new Dictionary<string, object>
                {
                    ["category"] = env.Category,
                    ["kDC"] = Math.Round(env.KDC, 3),
                    ["nCG"] = Math.Round(env.NCG, 3),
                    ["mLDC [kg]"] = Math.Round(env.MLdc, 0),
                    ["LWL [m]"] = env.LWL,
                    ["BC [m]"] = env.BC,
                    ["V [kn]"] = Math.Round(env.VKn, 1),
                    ["b|s [mm]"] = Math.Round(bMm, 0),
                    ["l|lu [mm]"] = Math.Round(lMm, 0)
                };
                if (swapped)
                    det["note b/l"] = "entered span < spacing; swapped so b = shorter side (§9.1.1)";

                // The pressure route fills det, which the checks copy, so this call must come
                // before them.
                var (pressure, pKey, pClause) = env.Multihull
                    ? PressureMH(env, el, stiff, bMm, lMm, det)
                    : Pressure(env, el, stiff, bMm, lMm, det);
                er.Pressures[pKey] = Math.Round(pressure, 2);

                if (!stiff)
                {
                    er.Checks.Add(PlateCheck(env, el, mat, name, pressure, bMm, lMm, pClause, det));
                    // MinThicknessCheck returns null for bulkheads, tanks and watertight
                    // boundaries, which then get no minimum.
                    var minT = MinThicknessCheck(env, el, mat, name);
                    if (minT != null) er.Checks.Add(minT);
                }
                else
                {
                    er.Checks.Add(StiffenerSmCheck(project, env, el, mat, name, pressure, bMm, lMm, pClause, det));
                    var aw = StiffenerAwCheck(project, el, mat, name, pressure, bMm, lMm, pClause, det);
                    er.Checks.Add(aw);
                    // The proportion checks need the required web area from the shear check, so
                    // they come after it.
                    AddProportionChecks(project, el, mat, name, aw.Required, er.Checks);
                }
                result.ElementResults.Add(er);
            }

            // Global loads are computed only for multihulls, from the same k_DC and k_DYNM.
            if (env.Multihull)
                result.GlobalLoads = Iso7Global.Run(project, env.KDC, KDynm(env));

            return result;
        }

        // ==================================================================
        // SHARED HELPERS
        // ==================================================================
        private static string IsoCategory(Project p)
        {
            // A missing category defaults to A, and so does anything other than A–D after trimming
            // and upper-casing.
            string cat = (p.IsoDesignCategory ?? "A").Trim().ToUpperInvariant();
            return cat == "A" || cat == "B" || cat == "C" || cat == "D" ? cat : "A";
        }

        private static double KL(IsoEngine.Env e, double xOverL)
        {
            // x/L is clamped to [0;1], so stations beyond either end of LWL take the end values.
            double x = Math.Min(1.0, Math.Max(0.0, xOverL));
            if (x > 0.6) return 1.0;
            double k = e.NCGForKL;
            // Linear from 0.167·nCG at x/L 0 to 1 at 0.6. nCG 3 gives 0.501 at x/L 0 and 0.75 at
            // x/L 0.3.
            return Math.Min(1.0, (1.0 - 0.167 * k) / 0.6 * x + 0.167 * k);
        }

        private static double KAR(IsoEngine.Env e, bool stiff, bool planingMode,
                                  double bMm, double lMm, bool deckOrSup)
        {
            double kR;
            // In planing mode k_R is fixed at 1, so k_AR depends only on panel area and
            // displacement.
            if (planingMode) kR = 1.0;
            else if (stiff) kR = Math.Max(0.0, 1.0 - 0.0002 * lMm);
            else kR = Math.Max(0.0, 1.5 - 0.0003 * bMm);

            // Plates here cap A_D at 2.5·b², against 4·b² in KAR7.
            double aD = stiff
                ? Math.Max(lMm * bMm, 0.33 * lMm * lMm) * 1e-6
                : Math.Min(lMm * bMm, 2.5 * bMm * bMm) * 1e-6;
            aD = Math.Max(aD, 0.0001);

            double v = kR * 0.1 * Math.Pow(e.MLdc, 0.15) / Math.Pow(aD, 0.3);
            // The floor is 0.4 for decks and superstructures and 0.25 for bottoms and sides.
            double lo = deckOrSup ? 0.4 : 0.25;
            return Math.Min(1.0, Math.Max(lo, v));
        }

        private static double KZ(IsoEngine.Env e, Element el)
        {
            // h is the panel's lowest point z0 above the waterline, never negative. Without z0 it
            // is 0, which gives kZ 1.
            double h = Math.Max(0.0, (el.Z0 ?? e.T) - e.T);
            return KZAtH(e, h);
        }

        private static double KZAtH(IsoEngine.Env e, double h)
        {
            double zDefault = e.ZDefault;
            // kZ falls linearly from 1 at the waterline to 0 at D − T. D − T 1.5 m and h 0.5 m
            // give 0.667.
            return Math.Min(1.0, Math.Max(0.0, (zDefault - h) / Math.Max(zDefault, 0.01)));
        }

        /// <summary>
        /// Z of the top of the panel (m).  NaN when the top is unknown.
        /// </summary>
        private static double PanelTopZ(Element el)
        {
            double? z1 = el.Ext("z1");
            // An explicit top height counts only when it is positive.
            if (z1.HasValue && z1.Value > 0) return z1.Value;

            // zq is the mid-panel height; the panel's span about it gives the top.
            double? zq = el.Ext("zq");
            double z0 = el.Z0 ?? 0.0;
            if (!zq.HasValue) return double.NaN;
            // zq is the mid-panel height, so the top lies as far above zq as z0 lies below it. z0
            // 0.2 and zq 0.7 give a top of 1.2.
            return 2.0 * zq.Value - z0;
        }

        /// <summary>
        /// Share of the panel's area that lies below T, with its own source.
        /// </summary>
        private static (double frac, string source) BottomFraction(IsoEngine.Env e, Element el)
        {
            double? area = el.Ext("f_bottom");
            // A measured share outside [0;1] is ignored, and the share is then derived from
            // heights.
            if (area.HasValue && area.Value >= 0 && area.Value <= 1)
                return (area.Value, "area measured on the shell surface");

            double z0 = el.Z0 ?? 0.0;
            double top = PanelTopZ(el);

            // An unknown top, or a panel with no height, is counted as all bottom.
            if (double.IsNaN(top) || top - z0 < 1e-6)
                return (1.0, "⚠ panel top unknown (no zq or z1) — treated as all bottom");

            double frac = (e.T - z0) / (top - z0);   // share of the vertical height below T
            // Clamped so that panels wholly above or below T give 0 or 1. z0 0.2, top 1.2 and T
            // 1.0 give 0.8.
            frac = Math.Min(1.0, Math.Max(0.0, frac));
            return (frac, "vertical proportion of z " + Inv(z0, "0.###") + "–" + Inv(top, "0.###") +
                          " m below T = " + Inv(e.T, "0.###") + " m, uniform panel width assumed");
        }

        /// <summary>
        /// k_SUP by area name, tested in the order front, aft, top, side. An "aft_side" name
        /// therefore takes 0.5.
        /// </summary>
        private static double KSUP(string area)
        {
            string a = area.ToLowerInvariant();
            if (a.Contains("front")) return 1.0;
            if (a.Contains("aft"))   return 0.5;
            if (a.Contains("top"))   return 0.5;
            if (a.Contains("side"))  return 0.67;
            return 1.0;
        }

        // ------------------------------------------------------------------
        // Pressure
        // ------------------------------------------------------------------
        private static (double value, string clause, string expr) Pressure(
            IsoEngine.Env e, Element el, bool stiff, double bMm, double lMm,
            Dictionary<string, object> det)
        {
            string area = (el.Area ?? "bottom").ToLowerInvariant();
            double xL = el.XL ?? 0.5;
            // kL here feeds only the deck branch and the report. The bottom and side helpers work
            // out their own from the same station.
            double kL = KL(e, xL);
            double mpow = Math.Pow(e.MLdc, 0.33);

            // Motor deck base 0.35·LWL + 14.6 and sailing deck base 0.5·mLDC^0.33 + 12, both in
            // kN/m².
            double p13 = 0.35 * e.LWL + 14.6;
            double baseSm = 0.5 * mpow + 12.0;
            // This k_AR uses the deck floor of 0.4 and serves only the superstructure and deck
            // branches.
            double kAR = KAR(e, stiff, false, bMm, lMm, true);
            double kZ = KZ(e, el);

            det["x/LWL"] = Math.Round(xL, 3);
            det["kL"] = Math.Round(kL, 3);

            if (area.Contains("tank"))
            {
                double hb = el.Ext("hb") ?? el.Ext("hB") ?? (2.0 / 3.0 * (el.Span ?? el.S ?? 1.0));
                det["hB [m]"] = Math.Round(hb, 3);
                return (Math.Max(10.0 * hb, 0.1), "iso_tank", "ISO 12215-5 8.3.2");
            }

            if (area.Contains("bulkhead") || area.Contains("wt") || area.Contains("watertight"))
            {
                double hb = el.Ext("hb") ?? el.Ext("hB") ?? (2.0 / 3.0 * (el.Span ?? el.S ?? 1.0));
                det["hB [m]"] = Math.Round(hb, 3);
                return (Math.Max(7.0 * hb, 0.1), "iso_wt", "ISO 12215-5 8.3.1");
            }

            // Superstructure is tested before deck, so "superstructure_deck" takes k_SUP. The
            // formula has no kL and a flat 5 kN/m² floor.
            if (area.Contains("superstructure") || area.Contains("deckhouse"))
            {
                double basePress = e.Sail ? baseSm : p13;
                det["P_base"] = Math.Round(basePress, 2);
                det["kAR"] = Math.Round(kAR, 3);
                det["kSUP"] = KSUP(area);
                return (Math.Max(basePress * e.KDC * kAR * KSUP(area), 5.0), "iso_sup",
                        "ISO 12215-5 " + (e.Sail ? "8.2.4" : "8.1.7"));
            }

            // Deck pressure is floored at 5 kN/m² and may then be capped for a large panel.
            if (area.Contains("deck"))
            {
                double basePress = e.Sail ? baseSm : p13;
                det["P_base"] = Math.Round(basePress, 2);
                det["kAR"] = Math.Round(kAR, 3);
                double Pd = Math.Max(basePress * kAR * e.KDC * kL, 5.0);
                Pd = CapLargeComponent(e, el, stiff, bMm, lMm, Pd, "deck");
                return (Pd, "iso_deck", "ISO 12215-5 " + (e.Sail ? "8.2.3" : "8.1.6"));
            }

            // Straddling names such as "bottom_side" also contain "side", so this test must come
            // before the side branch.
            if (IsBottomSide(area))
            {
                // A straddling panel takes the pressure of the bottom and side parts it spans,
                // weighted by the share of its area below T.
                var (fBottom, fSource) = BottomFraction(e, el);

                // h_s is measured to the middle of the part above the waterline.
                double zTop = PanelTopZ(el);
                // With a known top, h_s is half the height of the part above T, i.e. its middle.
                // Without one it is z0 above T.
                double hs = double.IsNaN(zTop)
                    ? Math.Max(0.0, (el.Z0 ?? e.T) - e.T)
                    : Math.Max(0.0, 0.5 * (zTop - e.T));
                double kZs = KZAtH(e, hs);

                var (pb, bClause) = BottomPressureAt(e, el, stiff, bMm, lMm, det, "b: ");
                var (pss, sClause) = SidePressureAt(e, el, stiff, bMm, lMm, kZs, det, "s: ");
                // Area-weighted blend: f_bottom 0.8 with P_b 30 and P_s 20 gives 28 kN/m².
                double p = fBottom * pb + (1.0 - fBottom) * pss;
                det["f_bottom"] = Math.Round(fBottom, 3);
                det["f_side"] = Math.Round(1.0 - fBottom, 3);
                det["f_bottom basis"] = fSource;
                det["h_s (mid of part above WL) [m]"] = Math.Round(hs, 3);
                det["kZ (side part)"] = Math.Round(kZs, 3);
                det["P_b [kN/m²]"] = Math.Round(pb, 2);
                det["P_s [kN/m²]"] = Math.Round(pss, 2);
                det["P blended"] = Inv(fBottom, "0.###") + "·" + Inv(pb, "0.##") + " + " +
                                   Inv(1.0 - fBottom, "0.###") + "·" + Inv(pss, "0.##") +
                                   " = " + Inv(p, "0.##") + " kN/m²";
                // The blend is floored at 5 kN/m².
                return (Math.Max(p, 5.0), "iso_bottom_side",
                        "ISO 12215-5 6.2.5 method 2 (" + bClause + " + " + sClause + ")");
            }

            // The side route uses kZ from the panel's lowest point z0.
            if (area.Contains("side") || area.Contains("topside") || area.Contains("transom"))
            {
                det["kZ"] = Math.Round(kZ, 3);
                var (p, cl) = SidePressureAt(e, el, stiff, bMm, lMm, kZ, det, "");
                return (p, "iso_side", cl);
            }

            {
                // Anything not matched above takes the bottom pressure.
                var (p, cl) = BottomPressureAt(e, el, stiff, bMm, lMm, det, "");
                return (p, "iso_bottom", cl);
            }
        }

        /// <summary>True if the area name marks a panel straddling the waterline.</summary>
        private static bool IsBottomSide(string area) =>
            area.Contains("bottom_side") || area.Contains("bottom/side")
            || area.Contains("bottom+side") || area.Contains("straddl");

        /// <summary>Side pressure at interpolation fraction kZ.</summary>
        private static (double p, string clause) SidePressureAt(
            IsoEngine.Env e, Element el, bool stiff, double bMm, double lMm,
            double kZ, Dictionary<string, object> det, string pre)
        {
            double mpow = Math.Pow(e.MLdc, 0.33);
            // Bases for the interpolation: displacement bottom 2.4·mLDC^0.33 + 20, planing bottom
            // from nCG, and the motor deck base.
            double pBtmD = 2.4 * mpow + 20.0;
            double qBtmP = 0.1 * e.MLdc / (e.LWL * e.BC) * (1.0 + Math.Sqrt(e.KDC) * e.NCG);
            double pDeckD = 0.35 * e.LWL + 14.6;
            double baseBtm = 2.0 * mpow + 18.0;
            double baseDck = 0.5 * mpow + 12.0;
            double kL = KL(e, el.XL ?? 0.5);

            // Both side k_AR values use the 0.25 floor; the planing one has k_R fixed at 1.
            double kArD = KAR(e, stiff, false, bMm, lMm, false);
            double kArP = KAR(e, stiff, true, bMm, lMm, false);

            double pUnmod;
            if (e.Sail)
            {
                det[pre + "P_base(btm)"] = Math.Round(baseBtm, 2);
                det[pre + "P_base(deck)"] = Math.Round(baseDck, 2);
                det[pre + "kAR"] = Math.Round(kArD, 3);
                // Sailing side: deck base plus kZ times the gap to the bottom base, floored at
                // max(1.4·LWL·kDC, 5).
                pUnmod = Math.Max(((baseDck + kZ * (baseBtm - baseDck)) * kArD * e.KDC * kL),
                                  Math.Max(1.4 * e.LWL * e.KDC, 5.0));
            }
            else
            {
                // Displacement side interpolates between the motor deck base and the displacement
                // bottom base.
                double spD = (pDeckD + kZ * (pBtmD - pDeckD)) * kArD * e.KDC * kL;
                // Planing side interpolates toward a quarter of the planing bottom base and uses
                // the planing k_AR.
                double spP = (pDeckD + kZ * (0.25 * qBtmP - pDeckD)) * kArP * e.KDC * kL;
                double minSm = 0.9 * e.LWL * e.KDC;
                // Categories A and B take the larger side pressure. C and D follow whichever
                // bottom pressure, planing or displacement, is larger at these k_AR and kL.
                double chosen = (e.Category == "A" || e.Category == "B")
                                  ? Math.Max(spD, spP)
                                  : (BottomPlaning(e, kArP, kL) >= BottomDispl(e, kArD, kL) ? spP : spD);
                // Non-planing motor craft always use the displacement value. Both cases are
                // floored at 0.9·LWL·kDC.
                pUnmod = Math.Max(e.Planing ? chosen : spD, minSm);
                det[pre + "P_SMD (12)"] = Math.Round(spD, 2);
                det[pre + "P_SMP (14)"] = Math.Round(spP, 2);
                det[pre + "P_SM_MIN (13)"] = Math.Round(minSm, 2);
                det[pre + "kAR(displ)"] = Math.Round(kArD, 3);
                det[pre + "kAR(plan)"] = Math.Round(kArP, 3);
                // Reported as planing only when the planing value governs and is strictly above
                // the displacement one.
                det[pre + "mode"] = pUnmod == spP && spP > spD ? "planing" : "displacement";
            }

            // The large-panel cap is applied last, after the minimum.
            pUnmod = CapLargeComponent(e, el, stiff, bMm, lMm, pUnmod, "side");
            return (pUnmod, "ISO 12215-5 " + (e.Sail ? "8.2.2" : "8.1.4/8.1.5"));
        }

        /// <summary>Bottom pressure.</summary>
        private static (double p, string clause) BottomPressureAt(
            IsoEngine.Env e, Element el, bool stiff, double bMm, double lMm,
            Dictionary<string, object> det, string pre)
        {
            double mpow = Math.Pow(e.MLdc, 0.33);
            double pBotD = 2.4 * mpow + 20.0;
            double qMbPdyn = 0.1 * e.MLdc / (e.LWL * e.BC) * (1.0 + Math.Sqrt(e.KDC) * e.NCG);
            double baseBtm = 2.0 * mpow + 18.0;
            double kL = KL(e, el.XL ?? 0.5);

            double kArD = KAR(e, stiff, false, bMm, lMm, false);
            double kArP = KAR(e, stiff, true, bMm, lMm, false);

            double pUnmod;
            if (e.Sail)
            {
                det[pre + "P_base"] = Math.Round(baseBtm, 2);
                det[pre + "kAR"] = Math.Round(kArD, 3);
                // Sailing bottom: base·kAR·kDC·kL, floored at 0.35·mLDC^0.33 + 1.4·LWL·kDC.
                pUnmod = Math.Max(baseBtm * kArD * e.KDC * kL, 0.35 * mpow + 1.4 * e.LWL * e.KDC);
            }
            else
            {
                double pD = BottomDispl(e, kArD, kL);
                // Displacement motor craft have no planing bottom term.
                double pP = e.Planing ? BottomPlaning(e, kArP, kL) : 0.0;
                double minC = 0.45 * mpow + 0.9 * e.LWL * e.KDC;   // (8)
                // Motor bottom takes the largest of the displacement value, the planing value and
                // the minimum of (8).
                pUnmod = Math.Max(Math.Max(pD, pP), minC);

                det[pre + "P_BMD (7)"] = Math.Round(pD, 2);
                det[pre + "P_BMP (10)"] = Math.Round(pP, 2);
                det[pre + "P_BM_MIN (8)"] = Math.Round(minC, 2);
                // The two base values are only reported here; the pressures above come from
                // BottomDispl and BottomPlaning.
                det[pre + "P_BMD_BASE (9)"] = Math.Round(pBotD, 2);
                det[pre + "P_BMP_BASE (11)"] = Math.Round(qMbPdyn, 2);
                det[pre + "kAR(displ)"] = Math.Round(kArD, 3);
                det[pre + "kAR(plan)"] = Math.Round(kArP, 3);
                det[pre + "mode"] = pP > pD ? "planing" : "displacement";
            }

            pUnmod = CapLargeComponent(e, el, stiff, bMm, lMm, pUnmod, "bottom");
            return (pUnmod, "ISO 12215-5 " + (e.Sail ? "8.2.1" : "8.1.2/8.1.3"));
        }

        private static double BottomDispl(IsoEngine.Env e, double kAR, double kL)
        {
            // Displacement bottom: (2.4·mLDC^0.33 + 20)·kAR·kDC·kL.
            double baseD = 2.4 * Math.Pow(e.MLdc, 0.33) + 20.0;
            return baseD * kAR * e.KDC * kL;
        }

        private static double BottomPlaning(IsoEngine.Env e, double kAR, double kL)
        {
            // The planing base carries k_DC under the square root with nCG, so no separate kDC
            // factor follows.
            double baseP = 0.1 * e.MLdc / (e.LWL * e.BC) * (1.0 + Math.Sqrt(e.KDC) * e.NCG);
            return baseP * kAR * kL;
        }

        /// <summary>
        /// If a single plate is more than 30% of the craft's main load area, cap the
        /// pressure to the larger-component-area value.
        /// </summary>
        private static double CapLargeComponent(IsoEngine.Env e, Element el, bool stiff,
                                                double bMm, double lMm, double p, string area)
        {
            // Panel area b·l, in m².
            double areaM2 = (bMm * lMm) * 1e-6;
            // The main load area is LWL·D for sides and LWL·BC for bottoms and decks.
            double main = area == "side" ? e.LWL * e.D : e.LWL * e.BC;
            // Only panels larger than 30 % of that area are capped: LWL 10 m and BC 3 m give a 9
            // m² threshold.
            if (areaM2 <= 0.3 * main) return p;

            double mpow = Math.Pow(e.MLdc, 0.33);
            // The cap is 0.45·mLDC^0.33 on bottoms and 0.3·mLDC^0.33 on sides, each at least 5,
            // and 5 kN/m² on decks.
            double cap = area == "bottom" ? Math.Max(0.45 * mpow, 5.0)
                       : area == "side" ? Math.Max(0.3 * mpow, 5.0)
                       : 5.0;
            // This only lowers the pressure; it never raises it.
            return Math.Min(p, cap);
        }

        private static double K2(double lOverB)
        {
            // An aspect ratio below 1 is treated as a square panel.
            double v = Math.Max(1.0, lOverB);
            double k = (0.271 * v * v + 0.91 * v - 0.554) / (v * v - 0.313 * v + 1.351);
            // Clamped to [0.308;0.5]: l/b 1 gives 0.308, l/b 2 about 0.497, and long panels reach
            // the cap of 0.5.
            return Math.Min(0.5, Math.Max(0.308, k));
        }

        private static double KC(double cOverB)
        {
            // kC by curvature ratio c/b: 1 up to 0.03, then falling linearly to 0.5 at about 0.18.
            // c/b 0.1 gives 0.767.
            if (cOverB <= 0.03) return 1.0;
            if (cOverB <= 0.18) return Math.Min(1.0, Math.Max(0.5, 1.1 - 3.33 * cOverB));
            return 0.5;
        }

        // ------------------------------------------------------------------
        // Checks
        // ------------------------------------------------------------------
        private static CheckResult PlateCheck(IsoEngine.Env e, Element el, Material mat, string name,
                                              double p, double bMm, double lMm, string pClause,
                                              Dictionary<string, object> det)
        {
            double sigD = IsoMetal.PlateSigmaD(mat);
            // Curvature height in metres is converted to millimetres to match b.
            double curv = (el.CurvatureH ?? 0.0) * 1000.0;
            double kc = KC(bMm > 0 ? curv / bMm : 0.0);
            double k2 = K2(lMm / Math.Max(bMm, 1.0));
            // t in mm from b in mm, P in kN/m² and σd in N/mm². b 500, kC 1, P 20, k2 0.5 and σd
            // 100 give 500·√(10/100 000) = 5 mm.
            double t = bMm * kc * Math.Sqrt(p * k2 / (1000.0 * sigD));

            var r = new CheckResult
            {
                Name = name, Quantity = "thickness", Unit = "mm",
                Required = Math.Round(t, 2), Actual = el.ActualT,
                Clause = "ISO 12215-5 10.3.2 (36)",
                Pressure = Math.Round(p, 2), AllowableStress = sigD,
                Expr = $"t = b·kC·√(P·k2/(1000·σd)) = {bMm:0}·{kc:0.###}·√({p:0.##}·{k2:0.###}/(1000·{sigD:0.#}))"
            };
            r.Notes.Add("P: " + pClause);
            // The pressure route's detail entries are copied in before the plate terms, so a plate
            // term with the same key overwrites them.
            foreach (var kv in det) r.Detail[kv.Key] = kv.Value;
            r.Detail["l/b"] = Math.Round(lMm / Math.Max(bMm, 1.0), 3);
            r.Detail["k2"] = Math.Round(k2, 3);
            r.Detail["kC"] = Math.Round(kc, 3);
            r.Detail["σd [N/mm²]"] = Math.Round(sigD, 1);
            r.Detail["σd basis"] = Materials.IsSteel(mat)
                ? "steel: min(0.6·σu, 0.9·σy) — Table 8"
                : "aluminium (welded): min(0.6·σuw, 0.9·σyw) — Table 8";
            return r;
        }

        private static CheckResult MinThicknessCheck(IsoEngine.Env e, Element el, Material mat, string name)
        {
            string area = (el.Area ?? "bottom").ToLowerInvariant();
            bool steel = Materials.IsSteel(mat);
            double Y = IsoMetal.UnweldedYield(mat);
            double req; string clause;
            // Decks and superstructures take a minimum linear in LWL. Aluminium at LWL 10 m gives
            // 1.95 mm and steel 2.2 mm.
            if (area.Contains("deck") || area.Contains("superstructure"))
            {
                req = steel ? 1.5 + 0.07 * e.LWL : 1.35 + 0.06 * e.LWL;
                clause = "ISO 12215-5 10.6.3 (Table 15)";
            }
            else if (area.Contains("bulkhead") || area.Contains("tank") || area.Contains("wt"))
            {
                // Bulkheads, tanks and watertight boundaries get no minimum thickness.
                return null;
            }
            else
            {
                bool bottom = area.Contains("bottom");
                // Material factor √(240 or 125 over the unwelded yield), with the yield floored at
                // 1.
                double b1 = Math.Sqrt((steel ? 240.0 : 125.0) / Math.Max(Y, 1.0));
                // The speed term applies only to bottoms.
                double g = bottom ? (steel ? 0.015 : 0.02) : 0.0;
                double a = steel ? 0.08 : 0.1;
                // Example aluminium side with yield 125 and mLDC 10 000 kg: b1 is 1, and 1 +
                // 0.1·20.9 gives about 3.09 mm.
                req = b1 * (1.0 + g * e.VKn + a * Math.Pow(e.MLdc, 0.33));
                clause = "ISO 12215-5 10.6.2 (46)";
            }
            return new CheckResult
            {
                Name = name + " (min t)", Quantity = "thickness", Unit = "mm",
                Required = Math.Round(req, 2), Actual = el.ActualT, Clause = clause
            };
        }

        private static CheckResult StiffenerSmCheck(Project proj, IsoEngine.Env e, Element el, Material mat, string name,
                                                    double p, double sMm, double luMm, string pClause,
                                                    Dictionary<string, object> det)
        {
            // Stiffeners use their own allowable stress, separate from the plating value.
            double sigD = IsoMetal.StiffSigmaD(mat);
            double curv = (el.CurvatureH ?? 0.0) * 1000.0;
            // For stiffeners the curvature ratio is taken against the span lu, not the spacing.
            double kc = KC(curv / Math.Max(luMm, 1.0));

            // SM in cm³: P 20, s 500, lu 1000 mm, σd 100 and kCS 1 give 83.33·20·500·10⁶·10⁻⁹/100
            // ≈ 8.33.
            double sm = 83.33 * kc * p * sMm * luMm * luMm * 1e-9 / sigD;
            // The actual value comes from the section calculation when it returns one, else from
            // the element's entered ActualZ.
            var r = new CheckResult
            {
                Name = name, Quantity = "section_modulus", Unit = "cm³",
                Required = Math.Round(sm, 2), Actual = SectionCalc.AsBuiltZ(proj, el) ?? el.ActualZ, Clause = "ISO 12215-5 11.4.1 (49)",
                Pressure = Math.Round(p, 2), AllowableStress = sigD,
                Expr = $"SM = 83.33·kCS·P·s·lu²·10⁻⁹/σd = 83.33·{kc:0.###}·{p:0.##}·{sMm:0}·{luMm:0}²·1e-9/{sigD:0.#}"
            };
            r.Notes.Add("P: " + pClause);
            r.Notes.Add("Includes effective plating (Table 19: alu 60·t, steel 80·t).");
            foreach (var kv in det) r.Detail[kv.Key] = kv.Value;
            r.Detail["kCS"] = Math.Round(kc, 3);
            r.Detail["σd [N/mm²]"] = Math.Round(sigD, 1);
            r.Detail["σd basis"] = Materials.IsSteel(mat) ? "steel: 0.8·σy — Table 18" : "aluminium (welded): 0.7·σyw — Table 18";
            return r;
        }

        private static string Inv(double x, string fmt) =>
            x.ToString(fmt, CultureInfo.InvariantCulture);

        private static void AddMaterialUsed(ProjectResult result, Material m, bool isDefault)
        {
            // The default material is keyed with a "(default)" suffix.
            string key = Materials.Label(m) + (isDefault ? "  (default)" : "");
            string label = Materials.Label(m);
            // Skipped when the material is already listed under either form of its label, so each
            // label appears once.
            if (result.MaterialsUsed.ContainsKey(key) || result.MaterialsUsed.ContainsKey(label)
                || result.MaterialsUsed.ContainsKey(label + "  (default)"))
                return;
            result.MaterialsUsed[key] = IsoMetal.Describe(m);
        }

        /// <summary>Web and flange slenderness of a stiffener (11.7.2, Tables 20/21).</summary>
        private static void AddProportionChecks(Project proj, Element el, Material mat, string name,
                                                double awReqCm2, List<CheckResult> checks)
        {
            // Dimensions entered on the element are replaced as a set by a library profile of the
            // same name, when one exists.
            double? hw = el.WebHwMm, tw = el.WebTwMm, bf = el.FaceBfMm, tf = el.FaceTfMm;
            string type = "";
            if (!string.IsNullOrEmpty(el.Profile))
            {
                var prof = proj.Profiles.FirstOrDefault(x => x.Name == el.Profile);
                if (prof != null)
                {
                    hw = prof.Hw;
                    tw = prof.Tw;
                    bf = prof.Bf;
                    tf = prof.Tf;
                    type = prof.Type ?? "";
                }
            }
            // Without a positive web height and thickness there is nothing to check. Null values
            // compare as false.
            if (!(hw > 0 && tw > 0)) return;

            bool steel = Materials.IsSteel(mat);
            // A bulb counts as flanged even without face dimensions.
            bool flanged = (bf > 0 && tf > 0) || type == "bulb";
            // An unnamed type is inferred: tee when flanged, flat bar otherwise.
            if (type == "") type = flanged ? "tee" : "flatbar";

            // Web h/tw limit: 40 aluminium and 50 steel when flanged, 12 and 15 for a flat bar.
            double ratio = flanged ? (steel ? 50.0 : 40.0) : (steel ? 15.0 : 12.0);
            // kAS is the actual web area h·tw/100 in cm² over the required area, or 1 when nothing
            // is required.
            double kAS = awReqCm2 > 0 ? hw.Value * tw.Value / 100.0 / awReqCm2 : 1.0;
            // Table 21 applies only to flanged sections with more than 25 % spare web area, and it
            // raises the limit by kAS.
            bool table21 = flanged && kAS > 1.25;
            double limit = table21 ? ratio * kAS : ratio;
            double hOverTw = hw.Value / tw.Value;
            double twReq = hw.Value / ratio;
            string basis = string.Format("Table 20: tw ≥ h/{0:0} = {1:0.00}", ratio, twReq);
            if (flanged && awReqCm2 > 0)
            {
                // Solving h/tw ≤ ratio·h·tw/(100·Aw) for tw gives tw² ≥ 100·Aw/ratio, with no
                // dependence on h. Aw 4 cm² and ratio 40 give 3.16 mm.
                double twSelf = Math.Sqrt(100.0 * awReqCm2 / ratio);
                // That thickness is used only if a web of that thickness would itself have kAS >
                // 1.25 and it is thinner than the Table 20 value. For h 200 mm, kAS is 1.58 and
                // 3.16 < 5 mm.
                if (hw.Value * twSelf > 125.0 * awReqCm2 && twSelf < twReq)
                {
                    twReq = twSelf;
                    basis = string.Format("Table 21: tw ≥ √(100·Aw,req/{0:0}) = {1:0.00} — the ", ratio, twSelf) +
                            "self-consistent solution of h/tw ≤ " + string.Format("{0:0}·kAS", ratio);
                }
            }

            var web = new CheckResult
            {
                Name = name + " (web slenderness)", Quantity = "thickness", Unit = "mm",
                Required = Math.Round(twReq, 2), Actual = tw,
                Clause = "ISO 12215-5 11.7.2 " + (table21 ? "Table 21" : "Table 20"),
                Expr = string.Format("h/tw = {0:0.0} ≤ {1:0.0}  →  tw ≥ {2:0.00} mm", hOverTw, limit, twReq)
            };
            web.Detail["h/tw"] = Math.Round(hOverTw, 1);
            web.Detail["h/tw max"] = Math.Round(limit, 1);
            web.Detail["kAS"] = Math.Round(kAS, 2);
            web.Detail["tw required basis"] = basis;
            if (table21)
            {
                web.Detail["tw if Table 20 applied [mm]"] = Math.Round(hw.Value / ratio, 2);
                web.Detail["why Table 21"] =
                    string.Format("Aw actual {0:0.00} cm² vs required ", hw.Value * tw.Value / 100.0) +
                    string.Format("{0:0.00} cm² → kAS = {1:0.00} > 1,25, i.e. τact < 0,8·τd, ", awReqCm2, kAS) +
                    "so §11.7.2 directs Table 21 rather than Table 20.";
                web.Notes.Add(string.Format("Web limit relaxed ×kAS = {0:0.00} (τact < 0.8·τd, Table 21): ", kAS) +
                              string.Format("h/tw max {0:0} → {1:0.0}.", ratio, limit));
                web.Notes.Add("Note the consequence: kAS is proportional to h·tw, so deepening the web raises h/tw and the limit at the same rate. Under Table 21 the check therefore reduces to a minimum THICKNESS independent of web depth. That is what the standard gives; a very deep web is worth a second opinion against another rule set.");
            }
            if (type == "bulb")
                web.Notes.Add("Bulb profile treated as flanged (bulb acts as face bar).");
            checks.Add(web);

            if (bf > 0 && tf > 0 && type != "bulb")
            {
                // Flange outstand from the web face: half of bf − tw on each side for a tee, the
                // whole of it for an angle.
                double outstand = type == "tee"
                    ? Math.Max(0.0, (bf.Value - tw.Value) / 2.0)
                    : Math.Max(0.0, bf.Value - tw.Value);
                // The outstand limit is 12 for aluminium and 15 for steel. A tee of bf 80 and tw 6
                // mm has a 37 mm outstand, so aluminium needs tf ≥ 3.08 mm.
                double flangeLimit = steel ? 15.0 : 12.0;
                double dOverTf = outstand / tf.Value;
                var flange = new CheckResult
                {
                    Name = name + " (flange slenderness)", Quantity = "thickness", Unit = "mm",
                    Required = Math.Round(outstand / flangeLimit, 2), Actual = tf,
                    Clause = "ISO 12215-5 11.7.2 Table 20",
                    Expr = string.Format("d/tf = {0:0.0} ≤ {1:0}  →  tf ≥ {2:0.0}/{3:0}", dOverTf, flangeLimit, outstand, flangeLimit)
                };
                flange.Detail["d [mm]"] = Math.Round(outstand, 1);
                flange.Detail["d/tf"] = Math.Round(dOverTf, 1);
                flange.Detail["d/tf max"] = flangeLimit;
                flange.Detail["outstand basis"] = type == "tee" ? "T: (bf−tw)/2 each side" : "L: bf−tw";
                flange.Detail["Table 21 relaxation"] = "none. Table 21 leaves d/tf for T and L stiffeners 'as in Table 20', so the flange limit does NOT rise with kAS the way the web limit does. Only a TOP-HAT flange is relaxed, and by kSM (section modulus) rather than kAS — a web buckles in shear, a flange in bending compression.";
                checks.Add(flange);
            }
        }

        private static CheckResult StiffenerAwCheck(Project proj, Element el, Material mat, string name,
                                                    double p, double sMm, double luMm, string pClause,
                                                    Dictionary<string, object> det)
        {
            double tau = IsoMetal.StiffTauD(mat);
            // Web area in cm²: P 20, s 500, lu 1000 mm and τd 50 give 5·20·500·1000·10⁻⁶/50 = 1
            // cm².
            double aw = 5.0 * p * sMm * luMm * 1e-6 / tau;

            // The actual web area comes from the section calculation, else from h·tw/100 of the
            // entered web, else it is left unknown.
            double? awAct = SectionCalc.AsBuiltAw(proj, el)
                ?? (el.WebHwMm.HasValue && el.WebTwMm.HasValue ? el.WebHwMm.Value * el.WebTwMm.Value / 100.0 : (double?)null);
            var r = new CheckResult
            {
                Name = name + " (shear web)", Quantity = "area", Unit = "cm²",
                Required = Math.Round(aw, 2), Actual = awAct,
                Clause = "ISO 12215-5 11.4.1 (48)",
                Pressure = Math.Round(p, 2), AllowableStress = tau,
                Expr = $"AW = kSA·P·s·lu·10⁻⁶/τd = 5·{p:0.##}·{sMm:0}·{luMm:0}·1e-6/{tau:0.#}"
            };
            r.Notes.Add("P: " + pClause);
            r.Detail["kSA"] = 5.0;
            r.Detail["τd [N/mm²]"] = Math.Round(tau, 1);
            r.Detail["τd basis"] = Materials.IsSteel(mat)
                ? "steel: 0.45·σy — Table 18"
                : "aluminium (welded): 0.4·σyw — Table 18";
            // End shear force in N from the same terms; the example above gives 5 000 N.
            double fd = 5.0 * p * sMm * luMm * 0.0001;
            r.Detail["F_d [N]"] = Math.Round(fd, 0);
            r.Detail["F_d = 5·P·s·lu·10⁻⁴"] = "design shear load at each end — the end connection and the stiffener-to-plating joint must both transmit it (11.7.3). ISO 12215-6 6.3 / 8.2 give the detailing; no numeric check exists.";
            return r;
        }

        // ------------------------------------------------------------------
        // Composite checks
        // ------------------------------------------------------------------

        /// <summary>k3 — the isotropic counterpart of k2.</summary>
        internal static double K3(double lOverB)
        {
            // An aspect ratio below 1 is treated as square. The result is clamped to
            // [0.014;0.028], so l/b 1 gives 0.014.
            double v = Math.Max(1.0, lOverB);
            double k = (0.027 * v * v - 0.029 * v + 0.011) / (v * v - 1.463 * v + 1.108);
            return Math.Min(0.028, Math.Max(0.014, k));
        }

        /// <summary>
        /// kSHC — sandwich core shear factor; floored at 0,465 where the two skins are dissimilar.
        /// </summary>
        internal static double KSHC(double lOverB, bool skinsDissimilar = false)
        {
            double v = Math.Max(1.0, lOverB), k;
            // Piecewise in l/b and continuous at the joins: 0.339 at 1, 0.463 at 2, 0.493 at 3 and
            // 0.5 from 4 upward.
            if (v <= 2.0) k = 0.035 + 0.394 * v - 0.09 * v * v;
            else if (v <= 3.0) k = 0.463 + (v - 2.0) * 0.030;
            else if (v <= 4.0) k = 0.493 + (v - 3.0) * 0.007;
            else k = 0.5;
            // Dissimilar skins lift short panels to at least 0.465.
            if (skinsDissimilar) k = Math.Max(k, 0.465);
            return k;
        }

        /// <summary>kSA: 7,5 for floating members, else 5,0.</summary>
        internal static double KSA(Element el) =>
            (el.Ext("floating") ?? 0) > 0.5 || (el.Notes ?? "").IndexOf("floating", StringComparison.OrdinalIgnoreCase) >= 0
                ? 7.5 : 5.0;

        /// <summary>
        /// FRP plate: required thickness converted to a dry fibre mass (10.2.2, Annex C).
        /// </summary>
        private static List<CheckResult> FrpPlateChecks(IsoEngine.Env e, Element el, LaminateSpec lam,
                                                        string name, double p, double bMm, double lMm,
                                                        string pClause, Dictionary<string, object> det)
        {
            var checks = new List<CheckResult>();
            var skin = lam.Skin;
            // Without a positive flexural strength, only one unresolvable entry is returned.
            if (skin == null || skin.SigmaUf <= 0)
            {
                checks.Add(Unresolvable(name, "no flexural strength could be derived for laminate '" + lam.Name + "'"));
                return checks;
            }

            double sigD = 0.5 * skin.SigmaUf;                // σd = 0,5 σuf
            double curv = (el.CurvatureH ?? 0.0) * 1000.0;
            double kc = KC(bMm > 0 ? curv / bMm : 0.0);
            double k2 = K2(lMm / Math.Max(bMm, 1.0));
            // Same thickness formula as metal plating, with σd from the laminate: σuf 200 gives σd
            // 100.
            double t = bMm * kc * Math.Sqrt(p * k2 / (1000.0 * sigD));

            // The required thickness is converted to a dry fibre mass at the laminate's fibre
            // content and family. The main check compares this mass.
            double wReq = IsoAnnexC.FibreMassForThickness(t, lam.Psi, lam.Family);

            var r = new CheckResult
            {
                Name = name, Quantity = "fibre_mass", Unit = "kg/m²",
                Required = Math.Round(wReq, 3),
                Actual = lam.FibreMass,
                Clause = "ISO 12215-5 10.2.2 (35) + Annex C",
                Pressure = Math.Round(p, 2), AllowableStress = Math.Round(sigD, 1),
                Expr = "t = b·kC·√(P·k2/(1000·σd)) = " + bMm.ToString("0") +
                       "·" + kc.ToString("0.###") + "·√(" + p.ToString("0.##") + "·" + k2.ToString("0.###") +
                       "/(1000·" + sigD.ToString("0.#") + ")) = " + t.ToString("0.00") + " mm  →  w = t/(t/w) = " +
                       t.ToString("0.00") + "/" + IsoAnnexC.ThicknessPerFibreMass(lam.Psi, lam.Family).ToString("0.###"),
            };
            r.Notes.Add("P: " + pClause);
            r.Notes.Add("§10.2.2: for FRP the required thickness is not measured but converted to a dry fibre reinforcement mass at the laminate's fibre content, and compared against the actual reinforcement. That comparison is what this check reports.");
            r.Notes.Add("σd = 0,5 σuf (Table 7). σuf: " + skin.Source);
            foreach (var kv in det) r.Detail[kv.Key] = kv.Value;
            r.Detail["l/b"] = Math.Round(lMm / Math.Max(bMm, 1.0), 3);
            r.Detail["k2"] = Math.Round(k2, 3);
            r.Detail["kC"] = Math.Round(kc, 3);
            r.Detail["ψ"] = Math.Round(lam.Psi, 3);
            r.Detail["t/w [mm/(kg/m²)]"] = Math.Round(IsoAnnexC.ThicknessPerFibreMass(lam.Psi, lam.Family), 3);
            r.Detail["σuf [N/mm²]"] = Math.Round(skin.SigmaUf, 1);
            r.Detail["σd [N/mm²]"] = Math.Round(sigD, 1);
            r.Detail["t required [mm]"] = Math.Round(t, 2);
            r.Detail["t actual [mm]"] = Math.Round(lam.Thickness, 2);
            r.Detail["EL"] = IsoAnnexC.ELabel(skin.EL) + (skin.ELFactor < 1.0 ? " (×0,8)" : "");
            foreach (var n in skin.Notes) r.Notes.Add(n);
            foreach (var n in lam.Notes) r.Notes.Add(n);

            if (lam.DirectionallyDissimilar)
                r.Notes.Add("⚠ The laminate's mechanical properties differ by more than 25 % " +
                            "between the two principal directions, so Equation (35) does not " +
                            "apply (10.2.2). This panel requires an Annex H analysis using the " +
                            "shear force and bending moment of Equations (33) and (34). Treat " +
                            "this result as indicative only.");
            if (lam.IsHybrid)
                r.Notes.Add("⚠ Hybrid stack: Tables C.2 to C.7 are not suitable for hybrid plies. An Annex H ply-by-ply analysis is required.");

            // Tells the reader which direction's properties govern, split at l/b 2.
            r.Detail["property direction"] = lMm / Math.Max(bMm, 1.0) >= 2.0
                ? "parallel to b (l/b ≥ 2,0)"
                : "lesser of parallel to b or l (l/b < 2,0)";
            checks.Add(r);

            // Thickness is shown as an informative line, not a requirement to satisfy.
            var info = new CheckResult
            {
                Name = name + " (thickness, informative)", Quantity = "thickness", Unit = "mm",
                Required = Math.Round(t, 2),
                Actual = lam.Thickness > 0 ? lam.Thickness : el.ActualT,
                Clause = "ISO 12215-5 10.2.2 (35)",
            };
            info.Notes.Add("Informative: §10.2.2 requires compliance to be assessed on dry fibre mass, not thickness. Shown so the two can be compared.");
            checks.Add(info);

            // The minimum reinforcement check is left out when it returns null, i.e. for
            // bulkheads, tanks and watertight boundaries.
            var minCheck = FrpMinReinforcementCheck(e, el, lam, name);
            if (minCheck != null) checks.Add(minCheck);

            return checks;
        }

        /// <summary>
        /// Minimum fibre reinforcement: Table 15 thickness for decks and
        /// superstructures, else 0,43·k5·(1,5 + k7·V + 0,15·mLDC^0,33).
        /// </summary>
        private static CheckResult FrpMinReinforcementCheck(IsoEngine.Env e, Element el, LaminateSpec lam, string name)
        {
            string area = (el.Area ?? "bottom").ToLowerInvariant();
            double k5 = lam.K5;
            // Bulkheads, tanks and watertight boundaries have no minimum reinforcement.
            if (area.Contains("bulkhead") || area.Contains("tank") || area.Contains("wt")) return null;

            double w; string clause; string expr;
            if (area.Contains("deck") || area.Contains("superstructure"))
            {
                // Deck example: k5 1 and LWL 10 m give 2.85 mm, which is then converted to fibre
                // mass.
                double t = k5 * (1.45 + 0.14 * e.LWL);
                w = IsoAnnexC.FibreMassForThickness(t, lam.Psi, lam.Family);
                clause = "ISO 12215-5 10.6.3 (Table 15)";
                expr = "tMIN = k5·(1,45 + 0,14·LWL) = " + k5.ToString("0.##") + "·(1,45 + 0,14·" + e.LWL.ToString("0.##") + ") = " +
                       t.ToString("0.00") + " mm  →  w = " + w.ToString("0.###") + " kg/m²";
            }
            else
            {
                double kBottom = area.Contains("bottom") ? 0.03 : 0.0;
                // Sailing craft use the speed 2.36·√LWL; motor craft use the design speed.
                double v = e.Sail ? 2.36 * Math.Sqrt(e.LWL) : e.VKn;
                // The speed term (0.03) applies only on bottoms. Example for a side with k5 1 and
                // mLDC 10 000 kg: 0.43·(1.5 + 3.13) ≈ 1.99 kg/m².
                w = 0.43 * k5 * (1.5 + kBottom * v + 0.15 * Math.Pow(e.MLdc, 0.33));
                clause = "ISO 12215-5 10.6.2 (47) + Table 14";
                expr = string.Format("wMIN = 0,43·k5·(A + k7·V + k8·mLDC^0,33) = 0,43·{0:0.##}", k5) +
                       string.Format("·({0:0.#} + {1:0.###}·{2:0.#} + {3:0.##}·{4:0}^0,33) = {5:0.###}",
                                     1.5, kBottom, v, 0.15, e.MLdc, w);
            }

            // A sandwich is judged on its outer skin fibre mass, a single skin on its whole fibre
            // mass.
            var check = new CheckResult
            {
                Name = name + " (min reinforcement)", Quantity = "fibre_mass", Unit = "kg/m²",
                Required = Math.Round(w, 3),
                Actual = lam.IsSandwich ? lam.OuterSkinFibreMass : lam.FibreMass,
                Clause = clause,
                Expr = expr,
            };
            check.Detail["k5"] = Math.Round(k5, 2);
            check.Detail["k5 basis"] = lam.K5Basis;

            if (e.Sail) check.Detail["V basis"] = "sailing craft: V = 2,36·√LWL (10.6.2)";
            return check;
        }

        /// <summary>
        /// Sandwich panel checks: skin section moduli, second moment, flexural
        /// rigidity, core shear, bottom core minimum and the skin minimums.
        /// </summary>
        private static List<CheckResult> SandwichChecks(IsoEngine.Env e, Element el, LaminateSpec lam,
                                                        string name, double p, double bMm, double lMm,
                                                        string pClause, Dictionary<string, object> det)
        {
            var checks = new List<CheckResult>();
            var section = lam.Section;
            // All four parts must be present; otherwise one unresolvable entry is returned.
            if (section == null || lam.OuterSkin == null || lam.InnerSkin == null || lam.Core == null)
            {
                checks.Add(Unresolvable(name, "laminate '" + lam.Name + "' is incomplete as a sandwich (needs two skins and a core)"));
                return checks;
            }

            var s = section.Value;
            var outer = lam.OuterSkin;
            var inner = lam.InnerSkin;
            var core = lam.Core;

            double curv = (el.CurvatureH ?? 0.0) * 1000.0;
            double kc = KC(bMm > 0 ? curv / bMm : 0.0);
            double lOverB = lMm / Math.Max(bMm, 1.0);
            double k2 = K2(lOverB);
            double k3 = K3(lOverB);
            bool dissimilar = !lam.SkinsSimilar;
            double kShc = KSHC(lOverB, dissimilar);

            // The outer skin is in tension, so its design stress is half its tensile strength.
            double sigOut = 0.5 * outer.SigmaUt;
            // Inner skin compression design stress from Annex D: the governing value, both
            // candidates, and a flag set when wrinkling governs.
            var (sigIn, sigIn1, sigWrin, wrinkling) = IsoAnnexD.InnerSkinDesignStress(inner.SigmaUc, inner.E, core.Eco, core.G);

            // det2 copies det, so the sandwich terms do not leak into the caller's dictionary.
            var det2 = new Dictionary<string, object>(det)
            {
                ["l/b"] = Math.Round(lOverB, 3),
                ["k2"] = Math.Round(k2, 3),
                ["k3"] = Math.Round(k3, 4),
                ["kC"] = Math.Round(kc, 3),
                ["kSHC"] = Math.Round(kShc, 3),
                ["to [mm]"] = Math.Round(lam.OuterSkinThickness, 2),
                ["tc [mm]"] = Math.Round(lam.CoreThickness, 1),
                ["ti [mm]"] = Math.Round(lam.InnerSkinThickness, 2),
                ["ts [mm]"] = Math.Round(s.Ts, 2),
                ["σut outer [N/mm²]"] = Math.Round(outer.SigmaUt, 1),
                ["σuc inner [N/mm²]"] = Math.Round(inner.SigmaUc, 1),
                ["σdto [N/mm²]"] = Math.Round(sigOut, 1),
                ["σdci [N/mm²]"] = Math.Round(sigIn, 1),
                ["σdci: 0,5·σuc"] = Math.Round(sigIn1, 1),
                ["σdci: wrinkling 0,33·(Ec·Eco·Gc)^⅓"] = Math.Round(sigWrin, 1),
                ["σdci governed by"] = wrinkling ? "skin wrinkling (41)" : "0,5·σuc",
                ["core"] = IsoAnnexD.Label(core.Family) + " " + core.Density.ToString("0.#") + " kg/m³",
                ["core τu [N/mm²]"] = Math.Round(core.TauU, 3),
                ["core τd [N/mm²]"] = Math.Round(core.TauD, 3),
                ["core Gc [N/mm²]"] = Math.Round(core.G, 1),
                ["core Eco [N/mm²]"] = Math.Round(core.Eco, 1),
                ["Eio [N/mm²]"] = Math.Round(lam.Eio, 0),
            };

            // One notes list is built and passed to each Build call, which copies its entries into
            // that check.
            var notes = new List<string> { "P: " + pClause };
            if (wrinkling)
                notes.Add("Inner skin governed by skin wrinkling, Equation (41): " +
                          "0,33·(Ec·Eco·Gc)^⅓ = " + sigWrin.ToString("0.#") + " N/mm² is less than 0,5 σuc = " +
                          sigIn1.ToString("0.#") + ". A stiffer or denser core raises this limit.");
            if (dissimilar)
                notes.Add("⚠ The two skins differ by " + (lam.SkinDissimilarity * 100).ToString("0.#") +
                          " % (more than 25 %), so 10.5.1 requires the panel to be analysed " +
                          "per Annex H using Equations (33)/(34) and the flexural rigidity of Equation (42). " +
                          "The section modulus results below are indicative; the shear check of 10.5.4 applies " +
                          "in any case, with kSHC floored at 0,465.");
            if (lam.IsHybrid)
                notes.Add("⚠ Hybrid stack: Tables C.2 to C.7 are not suitable for hybrid plies.");
            if (!core.EcoUsableForBending)
                notes.Add("Balsa: per the footnote to Table D.1 the through-thickness compressive " +
                          "modulus Eco may not be used when calculating bending stiffness (H.2.1). " +
                          "It is used here only in the Equation (41) wrinkling term.");
            foreach (var n in lam.Notes) notes.Add(n);

            // Outer skin section modulus.
            double wosSm = bMm * bMm * kc * kc * p * k2 / (6.0e5 * sigOut);
            // Required outer skin section modulus per cm of width, b²·kC²·P·k2/(6·10⁵·σdto),
            // compared with the section's SMo.
            checks.Add(Build(name + " (outer skin SM)", "section_modulus", "cm³/cm",
                wosSm, s.SMo, "ISO 12215-5 10.5.3 (38)",
                p, sigOut, det2, notes,
                "SMo = b²·kC²·P·k2/(6e5·σdto) = " + bMm.ToString("0") + "²·" + kc.ToString("0.###") + "²·" +
                p.ToString("0.##") + "·" + k2.ToString("0.###") + "/(6e5·" + sigOut.ToString("0.#") + ")",
                "The outer skin is in tension at the panel supports, where the bending moment of a fixed-ended panel is greatest (NOTE 1 to 10.5.3)."));

            // Inner skin section modulus.
            double wisSm = bMm * bMm * kc * kc * p * k2 / (6.0e5 * sigIn);
            checks.Add(Build(name + " (inner skin SM)", "section_modulus", "cm³/cm",
                wisSm, s.SMi, "ISO 12215-5 10.5.3 (39)",
                p, sigIn, det2, notes,
                "SMi = b²·kC²·P·k2/(6e5·σdci) = " + bMm.ToString("0") + "²·" + kc.ToString("0.###") + "²·" +
                p.ToString("0.##") + "·" + k2.ToString("0.###") + "/(6e5·" + sigIn.ToString("0.#") + ")",
                null));

            // Second moment.
            double wsmI = bMm * bMm * bMm * kc * kc * kc * p * k3 / (12e6 * 0.017 * Math.Max(lam.Eio, 1.0));
            // The second moment uses k1 0.017 and the panel modulus Eio, floored at 1 to keep the
            // division finite.
            checks.Add(Build(name + " (second moment)", "inertia", "cm⁴/cm",
                wsmI, s.I, "ISO 12215-5 10.5.3 (40)",
                p, null, det2, notes,
                "I = b³·kC³·P·k3/(12e6·k1·Eio) = " + bMm.ToString("0") + "³·" + kc.ToString("0.###") + "³·" +
                p.ToString("0.##") + "·" + k3.ToString("0.####") + "/(12e6·" + 0.017 + "·" + lam.Eio.ToString("0") + ")",
                "Equation (40) assumes the faces differ by no more than 25 %. Where they differ, Equation (42) is the better form — reported alongside."));

            // Flexural rigidity EI — preferred where the faces differ.
            double wsmEI = bMm * bMm * bMm * kc * kc * kc * p * k3 / (12e3 * 0.017);
            double eiEq = lam.Eio * s.I * 1000.0;
            checks.Add(Build(name + " (flexural rigidity EI)", "inertia", "N·mm²/mm",
                wsmEI, eiEq, "ISO 12215-5 10.5.3 (42)",
                p, null, det2, notes,
                "EI = b³·kC³·P·k3/(12e3·k1) = " + bMm.ToString("0") + "³·" + kc.ToString("0.###") + "³·" +
                p.ToString("0.##") + "·" + k3.ToString("0.####") + "/(12e3·" + 0.017 + ")",
                "Equation (42) is preferred where the inner and outer faces are very different (e.g. carbon inner, carbon/aramid outer)."));

            // Core shear.
            double wtsR = kc * kShc * p * bMm / (1000.0 * Math.Max(core.TauD, 1e-9));
            // The required ts is compared with the distance between skin mid-thicknesses. τd is
            // floored at 10⁻⁹ to avoid a division by zero.
            checks.Add(Build(name + " (core shear, ts)", "thickness", "mm",
                wtsR, s.Ts, "ISO 12215-5 10.5.4 (43)",
                p, core.TauD, det2, notes,
                "ts ≥ kC·kSHC·P·b/(1000·τd) = " + kc.ToString("0.###") + "·" + kShc.ToString("0.###") + "·" +
                p.ToString("0.##") + "·" + bMm.ToString("0") + "/(1000·" + core.TauD.ToString("0.###") + ")",
                "ts = tc + (to + ti)/2, the distance between skin mid-thicknesses (D.2). τd: " + core.TauDBasis));

            // Minimum core shear strength on a bottom.
            if ((el.Area ?? "bottom").ToLowerInvariant().Contains("bottom"))
            {
                // Bottom-only minimum core shear strength by hull length LH. The expression text
                // shows the bands: 0.25 below 10 m, linear up to 15 m, 0.40 above.
                double taudMin = IsoAnnexD.MinBottomCoreTauD(e.LH);
                var taudCheck = new CheckResult
                {
                    Name = name + " (min core τd)", Quantity = "stress", Unit = "N/mm²",
                    Required = Math.Round(taudMin, 3),
                    Actual = Math.Round(core.TauD, 3), Clause = "ISO 12215-5 10.5.5 (Table 13)",
                    Expr = e.LH < 10.0
                        ? "τd min = 0,25 (LH < 10 m)"
                        : e.LH < 15.0
                            ? string.Format("τd min = 0,25 + 0,03·(LH − 10) = 0,25 + 0,03·({0:0.##} − 10)", e.LH)
                            : "τd min = 0,40 (LH ≥ 15 m)",
                };
                taudCheck.Notes.Add("A minimum on the core itself for bottom laminates, independent of pressure. τd: " + core.TauDBasis);
                taudCheck.Detail["LH [m]"] = Math.Round(e.LH, 2);
                checks.Add(taudCheck);
            }

            // The skin minimums are added for every complete sandwich, whatever the pressure.
            checks.AddRange(SandwichMinSkinChecks(e, el, lam, name));

            return checks;
        }

        /// <summary>
        /// Minimum outer and inner skin fibre mass, and the bulkhead/tank core thickness.
        /// </summary>
        private static List<CheckResult> SandwichMinSkinChecks(IsoEngine.Env e, Element el, LaminateSpec lam, string name)
        {
            var checks = new List<CheckResult>();
            string areaCls = (el.Area ?? "bottom").ToLowerInvariant();

            double k4; string k4Basis;
            // k4 by area: bottom 1.0, deck or superstructure 0.7, everything else 0.9. Bottom is
            // tested first.
            if (areaCls.Contains("bottom"))      { k4 = 1.0; k4Basis = "1,0 — hull bottom"; }
            else if (areaCls.Contains("deck") || areaCls.Contains("superstructure")) { k4 = 0.7; k4Basis = "0,7 — deck"; }
            else                                 { k4 = 0.9; k4Basis = "0,9 — side shell"; }

            double k5 = lam.K5;
            bool outerExpectsPuncture = (el.Ext("iso_puncture_expected") ?? 0) > 0.5;
            // k6 is 0.9 only when the element flags that puncture of the outer skin is accepted.
            double k6 = outerExpectsPuncture ? 0.9 : 1.0;

            // Example for category A, a bottom, k5 1, k6 1 and LWL 10 m: 1.15 kg/m² outer and
            // 0.805 kg/m² inner.
            double qmosVal = e.KDC * k4 * k5 * k6 * (0.1 * e.LWL + 0.15);
            double qmisVal = 0.7 * qmosVal;
            var qmos = new CheckResult
            {
                Name = name + " (min outer skin fibre)", Quantity = "fibre_mass", Unit = "kg/m²",
                Required = Math.Round(qmosVal, 3),
                Actual = lam.OuterSkinFibreMass, Clause = "ISO 12215-5 10.5.6 (44)",
                Expr = string.Format("wos = kDC·k4·k5·k6·(0,1·LWL + 0,15) = {0:0.##}·{1:0.#}·{2:0.##}", e.KDC, k4, k5) +
                       string.Format("·{0:0.#}·(0,1·{1:0.##} + 0,15)", k6, e.LWL),
            };
            qmos.Notes.Add("Guards against skin puncture and local damage, not sea pressure.");
            qmos.Detail["k4"] = k4;
            qmos.Detail["k4 basis"] = k4Basis;
            qmos.Detail["k5"] = Math.Round(k5, 2);
            qmos.Detail["k5 basis"] = lam.K5Basis;
            qmos.Detail["k6"] = k6;
            qmos.Detail["k6 basis"] = outerExpectsPuncture ? "0,9 — outer skin expected to be punctured after hitting a sharp object" : "1,0 — normal craft";
            if (outerExpectsPuncture)
                qmos.Notes.Add("Because k6 = 0,9, §12.3 requires the owner's manual to state that the outer skin is not designed to resist local damage from hard or sharp objects and that such damage must be repaired immediately.");
            checks.Add(qmos);

            checks.Add(new CheckResult
            {
                Name = name + " (min inner skin fibre)", Quantity = "fibre_mass", Unit = "kg/m²",
                Required = Math.Round(qmisVal, 3),
                Actual = lam.InnerSkinFibreMass, Clause = "ISO 12215-5 10.5.6 (45)",
                Expr = string.Format("wis = 0,7·wos = 0,7·{0:0.###}", qmosVal),
            });

            // Bulkheads and tank walls: tc ≥ 5·min(to, ti).
            double t = Math.Min(lam.OuterSkinThickness, lam.InnerSkinThickness);
            // The core thickness check applies only to bulkheads and tanks with a positive thinner
            // skin. Skins of 2 and 3 mm need tc ≥ 10 mm.
            if (t > 0 && (areaCls.Contains("bulkhead") || areaCls.Contains("tank")))
            {
                checks.Add(new CheckResult
                {
                    Name = name + " (core thickness)", Quantity = "thickness", Unit = "mm",
                    Required = Math.Round(5.0 * t, 2), Actual = lam.CoreThickness,
                    Clause = "ISO 12215-5 11.8.2.1", Expr = string.Format("tc ≥ 5·min(to, ti) = 5·{0:0.##}", t),
                });
            }

            return checks;
        }

        private static CheckResult Build(string name, string quantity, string unit, double required, double? actual,
                                         string clause, double? pressure, double? allowable,
                                         Dictionary<string, object> detail, List<string> notes,
                                         string expr, string extraNote)
        {
            // Required and actual pass through Round, so very small inertias keep their
            // significant figures.
            var r = new CheckResult
            {
                Name = name, Quantity = quantity, Unit = unit,
                Required = Round(required), Actual = actual.HasValue ? Round(actual.Value) : (double?)null,
                Clause = clause, Expr = expr
            };
            if (pressure.HasValue) r.Pressure = Math.Round(pressure.Value, 2);
            if (allowable.HasValue) r.AllowableStress = Math.Round(allowable.Value, 3);
            foreach (var kv in detail) r.Detail[kv.Key] = kv.Value;
            // Notes are copied entry by entry, so checks built from the same list do not share
            // later additions.
            if (notes != null) foreach (var n in notes) r.Notes.Add(n);
            if (extraNote != null && extraNote.Length > 0) r.Notes.Add(extraNote);
            return r;
        }

        private static double Round(double v)
        {
            // Rounding by size: 12 345.6 becomes 12 346, 8.3333 becomes 8.33, and 0.0139 keeps
            // five decimals.
            double a = Math.Abs(v);
            if (a >= 10000) return Math.Round(v, 0);
            if (a >= 1) return Math.Round(v, 2);
            return Math.Round(v, 5);
        }

        private static CheckResult Unresolvable(string name, string why)
        {
            // Required 0 with no actual marks a check that could not be evaluated; the reason goes
            // into the notes.
            var r = new CheckResult { Name = name, Quantity = "thickness", Unit = "mm", Required = 0, Actual = null, Clause = "ISO 12215-5 Clause 10" };
            r.Notes.Add("⚠ Could not be checked: " + why + ".");
            return r;
        }

        /// <summary>The design particulars read once per project run.</summary>
        private sealed class Env
        {
            /// <summary>
            /// LH and LWL both come from the vessel length L, BC is the chine beam, MLdc is in kg,
            /// VKn in knots, and T and D in metres.
            /// </summary>
            public readonly double LH, LWL, BC, Beta, MLdc, VKn, T, D;
            /// <summary>
            /// Default height for kZ: D − T, at least 0.1 m.
            /// </summary>
            public readonly double ZDefault;
            public readonly string Category;
            /// <summary>k_DC design category factor.</summary>
            public readonly double KDC;
            /// <summary>
            /// Sail and Planing are exclusive. VClamped records that the motor design speed was
            /// raised to the floor.
            /// </summary>
            public readonly bool Sail, Planing, VClamped;
            /// <summary>
            /// NCG comes from the planing formula or is fixed at 3; NCGForKL is that value held in
            /// [3;6] for kL.
            /// </summary>
            public readonly double NCG, NCGForKL;
            public readonly bool Multihull;
            /// <summary>kFW: 1, 0,9, 0,75, 0,5 by design category.</summary>
            public readonly double FW;
            /// <summary>
            /// Multihull impact factor, held between 1.2 and a cap set by craft type.
            /// </summary>
            public readonly double NcgMH;

            private readonly Dictionary<string, Profile2D> _profiles;

            /// <summary>
            /// Project-level wet deck clearance, used by ZWDA after element overrides and profiles.
            /// </summary>
            public readonly double WetdeckClearance;
            public readonly double TC, BBH, ChineHeight;
            public readonly bool Trimaran;
            public readonly double LFloat, FloatAftX;
            public readonly bool FloatMerges;

            public Profile2D Profile(string name)
            {
                // Returns null for a missing dictionary, name or entry, or for a profile that
                // reports itself unusable, so callers need only one null check.
                if (_profiles == null || name == null) return null;
                return _profiles.TryGetValue(name, out var p) && p != null && p.IsUsable ? p : null;
            }

            public Env(Project p)
            {
                _profiles = p.Profiles2D;
                WetdeckClearance = p.WetdeckClearanceM;
                var v = p.Vessel;
                // T_C falls back to T, then to 0.5 m.
                TC = v.CanoeBodyDraughtM > 0 ? v.CanoeBodyDraughtM : (v.T > 0 ? v.T : 0.5);
                // B_BH falls back to the wet deck beam, then to a tenth of L, or 1 m when L is not
                // set.
                BBH = v.BeamBetweenHullsM > 0 ? v.BeamBetweenHullsM : (v.WetdeckBeamM > 0 ? v.WetdeckBeamM : 0.1 * (v.L > 0 ? v.L : 10));
                ChineHeight = v.ChineHeightM;
                LH = v.L > 0 ? v.L : 10;
                LWL = v.L > 0 ? v.L : 10;
                // BC comes from BWL, else B, else 3 m.
                BC = v.BWL > 0 ? v.BWL : (v.B > 0 ? v.B : 3);
                // Deadrise is clamped to 10°–30°.
                Beta = Math.Min(30, Math.Max(10, v.DeadriseCgDeg));
                // Displacement is converted from tonnes to kg and held at least at 1 kg, so the
                // powers and divisions stay finite.
                MLdc = Math.Max(1.0, v.DisplacementT * 1000.0);
                T = v.T;
                // D defaults to 1.5 m above T.
                D = v.D > 0 ? v.D : T + 1.5;
                ZDefault = Math.Max(0.1, D - T);

                // Any ship type containing "sail" makes a sailing craft, and a sailing craft is
                // never planing.
                Sail = (p.ShipType ?? "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
                Planing = !Sail && p.Planing;

                Category = IsoCategory(p);
                // k_DC: A 1.0, B 0.8, C 0.6, D 0.4.
                KDC = Category switch { "A" => 1.0, "B" => 0.8, "C" => 0.6, _ => 0.4 };

                // Design speed floor 2,36·√LWL.
                double vmin = 2.36 * Math.Sqrt(LWL);
                // Sailing craft always use the floor speed; motor craft take the greater of the
                // entered speed and the floor. LWL 16 m gives 9.44 kn.
                double vDesign = Sail ? vmin : Math.Max(v.VMaxKn, vmin);
                VClamped = !Sail && v.VMaxKn > 0 && v.VMaxKn < vmin;
                VKn = vDesign;

                if (Planing)
                {
                    // Same quasi-static expression as KDynm, but with BC unfloored and Beta
                    // already clamped.
                    double quasi = 0.32 * (LWL / (10.0 * BC) + 0.084) * (50.0 - Beta) * (VKn * VKn * BC * BC / MLdc);
                    if (quasi <= 3.0)
                        NCG = Math.Min(7.0, Math.Max(0.0, quasi));
                    else
                    {
                        double alt = 0.5 * VKn / Math.Pow(MLdc, 0.17);
                        // Above 3 the lower of the quasi-static and speed forms is used, held in
                        // [0;7].
                        NCG = Math.Min(7.0, Math.Max(0.0, Math.Min(quasi, alt)));
                    }
                }
                else NCG = 3.0;

                NCGForKL = Math.Min(6.0, Math.Max(3.0, NCG));

                string ht = (v.HullType ?? "").ToLowerInvariant();
                // Multihull is detected by substring of the hull type; a trimaran is a multihull
                // too.
                Multihull = ht.Contains("catamaran") || ht.Contains("multihull") || ht.Contains("twin") ||
                            ht.Contains("wave_piercer") || ht.Contains("trimaran") || ht.Contains("swath");
                Trimaran = ht.Contains("trimaran");
                LFloat = v.FloatLengthM;
                FloatAftX = v.FloatAftXM;
                FloatMerges = v.FloatWetdeckMerges;

                FW = Category switch { "A" => 1.0, "B" => 0.9, "C" => 0.75, _ => 0.5 };
                // Impact speed is at least 4·√LWL.
                double vImp = Math.Max(VKn, 4.0 * Math.Sqrt(LWL));
                double ncgRaw = 1.25 * LWL * BC * vImp * vImp / MLdc;
                double g = Sail ? 1.2 : (Planing ? 3.0 : 2.0);
                // Sailing craft have g 1.2, so their NcgMH is 1.2 whatever ncgRaw is.
                NcgMH = Math.Min(g, Math.Max(1.2, ncgRaw));
            }
        }
    }
}
