/*
 * Edits the project's rig data and shows the EN ISO 12215-10 rig loads that Iso12215p10.Compute
 * derives from it. Bind copies the project's Rig into the text boxes, with _loading set so the
 * per-box TextChanged handlers stay quiet. After that, edits refresh the live stay-angle and
 * mainsail-planform lines. Recompute writes every box back through Commit before calling the
 * engine, then renders only the page chosen by _mode, which the host sets through SetMode. The
 * three pages share the RigResultBox/RigNotes area, so each renderer decides whether that box
 * stays visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;
using static EvvoVo.Core.Engine.Iso12215p10;

namespace EvvoVo.Wpf
{
    /// <summary>
    /// Rigging pages — rig and design moment, standing rigging, mast step and
    /// chainplates, EN ISO 12215-10.
    /// </summary>
    public partial class RiggingView : UserControl, IProjectView
    {
        /// <summary>
        /// Page selector. Recompute and SetMode recognise only "rig_standing" and "rig_maststep";
        /// any other tag, including the default, gets the rig &amp; design moment page.
        /// </summary>
        private string _mode = "rig_moment";
        /// <summary>
        /// Hull-type strings matched exactly (case-sensitive array Contains) to choose the
        /// multihull rows and hints; a missing hull type matches none and gets the monohull layout.
        /// </summary>
        private static readonly string[] MultiHulls =
            { "twin_hull", "catamaran", "wave_piercer", "swath" };

        public RiggingView()
        {
            // Must run before the handler wiring below, because the named boxes do not exist until
            // the XAML is loaded.
            InitializeComponent();
            // Any rig-position or mast-height change immediately re-resolves the
            // stay angles (they are derived, not entered).
            foreach (var box in new[] { RigI, RigJ, RigP, RigBas, RigHbi, RigLbs, RigLrbs })
                box.TextChanged += (s, e) => { if (!_loading) ShowRigAngles(); };
            // RigP is in both lists, so changing P refreshes the stay angles and the mainsail
            // planform line.
            foreach (var box in new[] { RigP, RigE, RigEhb, RigRoach, RigAm1 })
                box.TextChanged += (s, e) => { if (!_loading) ShowMainPlanform(); };
            // The wing-mast toggle goes through ApplyVisibility, which shows or hides the
            // wing-mast width row and also refreshes both derived lines.
            RigWingMast.Checked += (s, e) => { if (!_loading) ApplyVisibility(); };
            RigWingMast.Unchecked += (s, e) => { if (!_loading) ApplyVisibility(); };
            // Resolve bare arithmetic on leaving each field — same convention as
            // everywhere else, records the raw formula against the value.
            foreach (var t in AllBoxes())
                t.LostFocus += (s, e) => ResolveExpression(s as TextBox);
        }
        /// <summary>
        /// Numeric boxes that get expression resolution on LostFocus. A new numeric field also
        /// needs its own line in Bind and Commit; the RigType combo and the wing-mast checkbox are
        /// handled separately.
        /// </summary>
        private TextBox[] AllBoxes() => new[]
        {
            RigI, RigJ, RigP, RigE, RigLp, RigEhb, RigRoach, RigBas, RigHbi,
            RigEs, RigLbs, RigLrbs, RigLash, RigBcp, RigWwm, RigGz30, RigVcg,
            RigNph, RigAf1, RigAm1, RigHclr, RigKsagf, RigBeta1, RigBeta2,
            RigBetaM, RigViewX, RigViewY, RigViewZ,
        };

        // Set by main window nav buttons
        public void SetMode(string tag)
        {
            // A null tag falls back to the moment page rather than leaving no page visible.
            _mode = tag ?? "rig_moment";
            PageMoment.Visibility = _mode == "rig_moment" ? Visibility.Visible : Visibility.Collapsed;
            PageStanding.Visibility = _mode == "rig_standing" ? Visibility.Visible : Visibility.Collapsed;
            PageMastStep.Visibility = _mode == "rig_maststep" ? Visibility.Visible : Visibility.Collapsed;
            TitleText.Text = _mode == "rig_standing" ? "Rigging — standing rigging"
                : _mode == "rig_maststep" ? "Rigging — mast step & chainplates"
                : "Rigging — rig & design moment";
            // All three result areas are hidden on every switch, so output from another page never
            // shows under the new title; Recompute then reopens the one that applies.
            RigResultBox.Visibility = Visibility.Collapsed;
            StandingBox.Visibility = Visibility.Collapsed;
            MastStepBox.Visibility = Visibility.Collapsed;
            // Before Bind has run there is no project, so switching pages then only changes
            // visibility.
            if (_project != null) Recompute();
        }

        // Host contract -------------------------------------------------------
        private Project _project;
        private bool _loading;

        /// <summary>
        /// Fills every box while _loading is true, then runs ApplyVisibility and Recompute once.
        /// Recompute commits the freshly loaded boxes straight back, so values pass through DX
        /// before the engine sees them.
        /// </summary>
        public void Bind(Project p)
        {
            _project = p;
            _loading = true;
            // Creates a Rig on the project when it has none, so Commit and the engine always find
            // one.
            var r = p.Rig ?? (p.Rig = new Rig());
            SetCombo(RigType, r.RigType);
            // SB shows a stored 0 as an empty box, so fields never set appear blank rather than
            // "0".
            RigI.Text = SB(r.IM);
            RigJ.Text = SB(r.JM);
            RigP.Text = SB(r.PM);
            RigE.Text = SB(r.EM);
            RigBas.Text = SB(r.BAsM);
            RigHbi.Text = SB(r.HBiM);
            RigEs.Text = SB(r.EsM);
            RigLp.Text = SB(r.KLp);
            RigRoach.Text = SB(r.KRoach);
            RigEhb.Text = SB(r.EHbM);
            RigLbs.Text = SB(r.LBsM);
            RigLrbs.Text = SB(r.LRbsM);
            RigLash.Text = SB(r.LAshM);
            RigBcp.Text = SB(r.BCpM);
            // Set while _loading is true, so the Checked/Unchecked handlers skip ApplyVisibility
            // here; it runs explicitly after loading ends.
            RigWingMast.IsChecked = r.WingMast;
            RigWwm.Text = SB(r.WWmM);
            RigGz30.Text = SB(r.Gz30M);
            RigVcg.Text = SB(r.VCgM);
            RigNph.Text = SB(r.NPh);
            RigAf1.Text = SB(r.AF1M2);
            RigAm1.Text = SB(r.AM1M2);
            RigHclr.Text = SB(r.HClrM);
            RigKsagf.Text = SB(r.KSagF);
            RigBeta1.Text = SB(r.Beta1Deg);
            RigBeta2.Text = SB(r.Beta2Deg);
            RigBetaM.Text = SB(r.MastRakeDeg);
            RigViewX.Text = SB(r.ViewMastXM);
            RigViewY.Text = SB(r.ViewMastYM);
            RigViewZ.Text = SB(r.ViewMastZM);
            // Cleared before the final refresh so that later user edits fire the live handlers
            // again.
            _loading = false;
            ApplyVisibility();
            Recompute();
        }

        /// <summary>
        /// Overwrites every rig field from its box, whether or not the box was edited; called by
        /// Recompute on each recompute.
        /// </summary>
        public void Commit(Project p)
        {
            if (p == null) return;
            var r = p.Rig ?? (p.Rig = new Rig());
            // Combo returns null when nothing is selected and no text is typed, and then the
            // stored rig type is kept.
            r.RigType = Combo(RigType, null) ?? r.RigType;
            r.IM = DX(RigI);
            r.JM = DX(RigJ);
            r.PM = DX(RigP);
            r.EM = DX(RigE);
            r.BAsM = DX(RigBas);
            r.HBiM = DX(RigHbi);
            r.EsM = DX(RigEs);
            r.KLp = DX(RigLp);
            r.EHbM = DX(RigEhb);
            // A roach factor of 0 or below (for example an empty box read as 0, or -2) is stored
            // as 1, the same fallback ShowMainPlanform uses.
            var kRoach = DX(RigRoach);
            r.KRoach = kRoach > 0 ? kRoach : 1;
            r.LBsM = DX(RigLbs);
            r.LRbsM = DX(RigLrbs);
            r.LAshM = DX(RigLash);
            r.BCpM = DX(RigBcp);
            // IsChecked is a nullable bool; the indeterminate state counts as no wing mast.
            r.WingMast = RigWingMast.IsChecked == true;
            r.WWmM = DX(RigWwm);
            r.Gz30M = DX(RigGz30);
            r.VCgM = DX(RigVcg);
            r.NPh = DX(RigNph);
            r.AF1M2 = DX(RigAf1);
            r.AM1M2 = DX(RigAm1);
            r.HClrM = DX(RigHclr);
            r.KSagF = DX(RigKsagf);
            r.Beta1Deg = DX(RigBeta1);
            r.Beta2Deg = DX(RigBeta2);
            r.MastRakeDeg = DX(RigBetaM);
            r.ViewMastXM = DX(RigViewX);
            r.ViewMastYM = DX(RigViewY);
            r.ViewMastZM = DX(RigViewZ);
        }

        // ---------------------------------------------------------------- mode
        private void ApplyVisibility()
        {
            var vis = Visibility.Visible;
            var hid = Visibility.Collapsed;
            // With no project or vessel the hull type is "", which is not in MultiHulls, so the
            // monohull rows are shown.
            string hull = _project?.Vessel?.HullType ?? "";
            bool multiHull = MultiHulls.Contains(hull);
            // Substring match, ignoring case, so any ruleset name containing "ISO" enables the
            // page; ship type likewise only needs to contain "sail".
            bool iso = (_project?.Ruleset ?? "").IndexOf("ISO", StringComparison.OrdinalIgnoreCase) >= 0;
            bool sail = (_project?.ShipType ?? "").IndexOf("sail",
                StringComparison.OrdinalIgnoreCase) >= 0;
            // The hint is hidden only when both conditions hold; when both fail, the non-ISO
            // message wins because it is tested first.
            NotSailingHint.Visibility = iso && sail ? Visibility.Collapsed : Visibility.Visible;
            NotSailingHint.Text =
                !iso ? "The ruleset is not ISO 12215. This page implements EN ISO 12215-10, so nothing here feeds the current ruleset — the values are still stored."
                : !sail ? "Type of service is not sailing, so EN ISO 12215-10 does not apply. Anything entered here is kept, so switching to sailing and back does not lose the rig."
                : "";

            // Exactly one of the GZ_30 and V_CG rows is visible: GZ_30 for monohulls, V_CG (with
            // its hint) for multihulls.
            RigGz30Row.Visibility = multiHull ? hid : vis;
            RigVcgRow.Visibility = multiHull ? vis : hid;
            RigMultiHint.Visibility = multiHull ? vis : hid;
            RigWwmRow.Visibility = RigWingMast.IsChecked == true ? vis : hid;
            // The hull type may have changed since the last refresh, and the aft-stay hint depends
            // on it, so both derived lines are redrawn.
            ShowRigAngles();
            ShowMainPlanform();
        }

        // ---------------------------------------- stay angles (derived)
        // Geometry entered on this page, not derived from anything drawn, so
        // the rig is shown here rather than only buried in a results block:
        // each stay's ratio and its arctangent.
        private void ShowRigAngles()
        {
            // Returns quietly when the RigAngles text block is absent, leaving the display
            // untouched.
            if (RigAngles == null) return;
            double iM = DX(RigI), jM = DX(RigJ), pM = DX(RigP);
            double bas = DX(RigBas), hbi = DX(RigHbi), lbs = DX(RigLbs), lrbs = DX(RigLrbs);
            var bits = new List<string>();
            void Angle(string name, double num, double den)
            {
                // A zero or negative side skips that stay rather than dividing by zero or showing
                // a meaningless angle; stays with no entry simply drop out of the line.
                if (den <= 0 || num <= 0) return;
                double r = num / den;
                // Example: J 4, I 11, HBi 1 gives 4/12 = 0.333 and atan → 18.4°, shown as "α_FS
                // 0.333 (18.4°)".
                bits.Add($"{name} {r:0.###} ({Math.Atan(r) * 180 / Math.PI:0.#}°)");
            }
            // Forestay uses the whole mast (I + HBi); backstays the whole rig.
            Angle("α_FS", jM, iM + hbi);
            // Both backstays use the same height, P + BAS, so only their feet differ.
            Angle("α_BS", lbs, pM + bas);
            Angle("α_RBS", lrbs, pM + bas);
            // Shows an empty line when no stay had valid inputs, rather than a bare arrow.
            RigAngles.Text = bits.Count == 0 ? "" : "→ " + string.Join("   ", bits);

            if (RigAftStayHint == null) return;
            bool multi = MultiHulls.Contains(_project?.Vessel?.HullType ?? "");
            // Four cases: no aft stay, both stays, a fixed backstay on a multihull, or a single
            // stay needing no remark, which clears the hint.
            if (lbs <= 0 && lrbs <= 0)
                RigAftStayHint.Text =
                    "No aft stay entered. Clause 8.3.3 covers rigs with neither fixed nor running backstay"
                    + (multi
                        ? " — normal for a square-top multihull rig, where the roach leaves no room for one and the swept shrouds and L_ASH do the work."
                        : ".");
            else if (lbs > 0 && lrbs > 0)
                RigAftStayHint.Text =
                    "Both aft stays entered. Annex E row 27 uses the SHORTER foot of the two, being the steeper angle and so the higher " +
                    $"stay tension for a given moment — here {Math.Min(lbs, lrbs):0.##} m.";
            else if (multi && lbs > 0)
                RigAftStayHint.Text =
                    "Fixed backstay on a multihull: possible with a pinhead mainsail, but Figure 2 does not mark L_BS for multihulls. " +
                    "Check the roach clears it.";
            else RigAftStayHint.Text = "";
        }

        // ------------------------- mainsail planform basis (derived, live)
        // Which measurement basis is in force and what A_M1 and k_ROACH work
        // out to.
        private void ShowMainPlanform()
        {
            // Returns when the RigMainBasis text block is absent.
            if (RigMainBasis == null) return;
            double span = DX(RigP), foot = DX(RigE);
            // Written as !(x > 0) so a NaN from the expression parser is rejected as well as zero
            // and negatives.
            if (!(span > 0) || !(foot > 0))
            {
                // Without both P and E there is no planform, so any earlier line is cleared.
                RigMainBasis.Text = "";
                return;
            }
            double roach = DX(RigRoach);
            // A throwaway Rig carrying only the planform fields lets Mainsail.Resolve run on the
            // unsaved box values without writing to the project's Rig.
            var pf = Mainsail.Resolve(new Rig
            {
                PM = span,
                EM = foot,
                EHbM = DX(RigEhb),
                AM1M2 = DX(RigAm1),
                KRoach = roach > 0 ? roach : 1.0,
            });
            // Labelled square top only when the head width was entered and is positive; a derived
            // head or no head reads as pinhead.
            string basis = pf.HeadBasis == "entered" && pf.EHbM > 0 ? "Square top" : "Pinhead";
            string line = $"{basis}:  A_M1 {pf.AreaM2:0.0} m²   k_ROACH {pf.KRoachEff:0.000}   " +
                          $"k_HM {pf.KHmIso:0.000}";
            if (pf.KHmGeom > 0)
                line += $"  (exact trapezoid centroid {pf.KHmGeom:0.000}, {(pf.KHmIso / pf.KHmGeom - 1) * 100:+0.0;-0.0} %)";
            line += $"  —  {pf.AreaBasis}.";
            // Each "⚠" note is put in front of the line, so the last warning in the list ends up
            // topmost.
            foreach (string n in pf.Notes)
                if (n.StartsWith("⚠")) line = n + "\n" + line;
            RigMainBasis.Text = line;
        }

        private void ComputeRig_Click(object sender, RoutedEventArgs e) => Recompute();

        /// <summary>
        /// Needs a bound project. Committing first makes the engine read exactly what the boxes
        /// hold.
        /// </summary>
        private void Recompute()
        {
            if (_project == null) return;
            try
            {
                Commit(_project);
                var r = Iso12215p10.Compute(_project);
                // When the engine rejects the inputs, its reason is shown in the shared box and
                // the standing and mast-step boxes are hidden, on whichever page is active.
                if (!r.Valid)
                {
                    RigResultBox.Visibility = Visibility.Visible;
                    RigResult.Text = "Cannot compute yet — " + r.Why;
                    RigNotes.Text = "";
                    StandingBox.Visibility = Visibility.Collapsed;
                    MastStepBox.Visibility = Visibility.Collapsed;
                    return;
                }
                // Only the active page is rendered; the other pages' boxes keep whatever they last
                // held.
                if (_mode == "rig_standing") RenderStanding(r);
                else if (_mode == "rig_maststep") RenderMastStep(r);
                else RenderMoment(r);
            }
            catch (Exception ex)
            {
                // Exceptions from Commit or the engine appear as a message instead of escaping the
                // click or mode-change handler; the page boxes are left as they were.
                RigResultBox.Visibility = Visibility.Visible;
                RigResult.Text = "Rig calculation failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Invariant culture keeps a decimal point whatever the system locale; two decimals by
        /// default.
        /// </summary>
        private static string F(double x, string fmt = "0.00") =>
            x.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);

        private void RenderMoment(RigLoads r)
        {
            // ---- the whole chain, in the order the standard is read in --------
            var txt = new StringBuilder();
            // Areas — the wing mast only where there is one.
            txt.AppendLine("Sail areas      A_M1 " + F(r.AM1, "0.0")
                + "   A_F1 " + F(r.AF1, "0.0")
                + (r.AWM > 0 ? "   A_WM " + F(r.AWM, "0.0") : "")
                + "   A_T1 " + F(r.AT1, "0.0") + " m²");
            // Mainsail derivation, where resolved.
            if (r.Main != null)
            {
                var mp = r.Main;
                // Three head descriptions: an entered square-top head, a head width the resolver
                // implied, or a triangular head when E_HB is zero.
                txt.AppendLine("Mainsail        "
                    + (mp.EHbM > 0 && !mp.EHbDerived
                        ? $"square top, head E_HB {F(mp.EHbM, "0.###")} m"
                        : mp.EHbDerived && mp.EHbM > 0
                            ? $"head E_HB {F(mp.EHbM, "0.###")} m implied"
                            : "triangular head")
                    + "   k_ROACH " + F(mp.KRoachEff, "0.000")
                    + $"   ({mp.AreaBasis}; head {mp.HeadBasis})");
                // The percentage compares Table 9's k_HM with the exact centroid, as in
                // ShowMainPlanform, and the Table 9 value is the one used.
                if (mp.KHmGeom > 0)
                {
                    txt.AppendLine($"                k_HM {F(mp.KHmIso, "0.000")} from Table 9 " +
                        $"item 3; exact trapezoid centroid {F(mp.KHmGeom, "0.000")} " +
                        $"({(mp.KHmIso / mp.KHmGeom - 1) * 100:+0.0;-0.0} %) — " +
                        "Table 9 governs");
                }
            }
            txt.AppendLine($"Centres         h_CEM1 {F(r.HCem1)}   h_CEF1 {F(r.HCef1)}   h_CET1 {F(r.HCet1)}   h_CLR {F(r.HClr)} m");
            txt.AppendLine($"Factors         k_HF {F(r.KHf)}   k_HM {F(r.KHm)}   k_DSR {F(r.KDsrRaw)} → {F(r.KDsrCorr)}   k_DCR {F(r.KDcr)}");
            txt.AppendLine($"Lever           h_CET1 + h_CLR = {F(r.Lever)} m");
            txt.AppendLine();
            // Heel angle and stability — derived, or GZ_30 as entered.
            if (r.GzDerived)
            {
                txt.AppendLine($"Heel φ_LIM      {F(r.PhiUpDeg, "0.#")}°  DERIVED"
                    + $"   = atan(k_φ·T_C/B_CB), k_φ {F(r.KPhi, "0.#")}, T_C {F(r.TC)} m, B_CB {F(r.BCb)} m");
                txt.AppendLine($"     G_ZφLIM    {F(r.Gz)} m  DERIVED"
                    + $"   = 0,5·B_CB·cos φ − V_CG·sin φ, V_CG {F(r.VCgUsed)} m"
                    + (r.VCgDefaulted ? " (defaulted)" : ""));
            }
            else
            {
                txt.AppendLine($"Heel φ_UP       {F(r.PhiUpDeg, "0.#")}°   (monohull, fixed by Table 5)");
                txt.AppendLine($"     GZ_30      {F(r.Gz)} m   as entered");
            }
            // The case split is the standard's finding, so the standard's numbers.
            txt.AppendLine($"Case a          M_RUP1 {F(r.MRUp1, "0")} Nm"
                + $"   (crew {F(r.MRCrew, "0")} Nm, B_H {F(r.BH)} m)");
            txt.AppendLine($"                V_ACEK1 {F(r.VAcek1a, "0.0")} kn = {F(r.VAcem1a, "0.0")} m/s"
                + $"   F_A30T1 {F(r.FA30T1, "0")} N");
            txt.AppendLine($"Case b          M_HUP1 {F(r.MHUp1, "0")} Nm"
                + $"   at V {F(r.VAcek1b, "0.0")} kn   F_AT1b {F(r.FAT1b, "0")} N");
            txt.AppendLine();
            // The governing case and M_D are the figures every later page builds on.
            txt.AppendLine($"→  Case {r.Case} governs.   M_D = {F(r.MD, "0")} Nm"
                + $"   F_AT1 = {F(r.FAT1, "0")} N");

            // TrimEnd drops the trailing newline AppendLine leaves.
            RigResult.Text = txt.ToString().TrimEnd();
            // Engine notes are shown as bullets, one per line.
            RigNotes.Text = r.Notes.Count > 0 ? "• " + string.Join("\n• ", r.Notes) : "";
            RigResultBox.Visibility = Visibility.Visible;
        }

        private void RenderStanding(RigLoads r)
        {
            var el = r.Elements;
            var sb = new StringBuilder();
            sb.AppendLine($"From the design moment   M_D {F(r.MD, "0")} Nm, case {r.Case},  F_T1 {F(r.FAT1, "0")} N");
            sb.AppendLine();
            // No element loads means only the design-moment header appears on this page.
            if (el == null)
            {
                sb.AppendLine("No element loads: the design moment has not resolved yet.");
            }
            else
            {
                sb.AppendLine("FORESTAY");
                sb.AppendLine($"  α_FS = atan(J/I)                     {F(el.AlphaFsDeg, "0.0")}°");
                sb.AppendLine($"  F_F1 = F_T1·A_F1/A_T1                {F(el.FF1, "0")} N");
                // The forestay chain divides by k_SAGF, so it is shown only when a positive value
                // was entered.
                if (el.KSagF > 0)
                {
                    sb.AppendLine($"  static = F_F1/(8·k_SAGF)             {F(el.FForestayStatic, "0")} N   (k_SAGF {F(el.KSagF, "0.###")})");
                    sb.AppendLine($"  design = static·k_DSR CORR           {F(el.FForestayDesign, "0")} N");
                    sb.AppendLine($"  mast comp = F_FS·cos α_FS            {F(el.MastCompForestay, "0")} N");
                    sb.AppendLine($"  jib halyard = 0,5·static             {F(el.FJibHalyard, "0")} N");
                    sb.AppendLine($"  mast comp jib haly                   {F(el.MastCompJibHalyard, "0")} N");
                }
                else
                {
                    sb.AppendLine("  (k_SAGF not entered — no forestay chain)");
                }

                sb.AppendLine();
                sb.AppendLine("MAINSAIL LEECH AND SHEET");
                sb.AppendLine($"  F_M1 = F_T1·A_M1/A_T1                {F(el.FM1, "0")} N");
                sb.AppendLine($"  k_SAGM = 0,0125·k_ROACH + 0,0625     {F(el.KSagM, "0.###")}");
                sb.AppendLine($"  static leech = F_M1/(8·k_SAGM)        {F(el.FLeechStatic, "0")} N");
                sb.AppendLine($"  design leech = static·k_DSR CORR      {F(el.FLeechDesign, "0")} N");
                sb.AppendLine($"  mainsheet = leech ÷ (E_S/E)           {F(el.FMainsheet, "0")} N");
                sb.AppendLine($"  main halyard = leech                  {F(el.FMainHalyard, "0")} N");
                sb.AppendLine($"  mast comp main halyard = 2·F          {F(el.MastCompMainHalyard, "0")} N");

                sb.AppendLine();
                sb.AppendLine("TOP SHROUD");
                sb.AppendLine($"  share above deck                     {F(el.HeelMomentShare, "0.000")}");
                sb.AppendLine($"  M_H sails = M_D·share                {F(el.MHeelSails, "0")} Nm");
                sb.AppendLine($"  F_VSHT = 2·M_H sails/B_CP            {F(el.FShroudVertical, "0")} N");
                sb.AppendLine($"  F_SH1 = F_VSHT/cos β1                {F(el.FShroudTotal, "0")} N");
            }

            StandingResult.Text = sb.ToString().TrimEnd();
            StandingBox.Visibility = Visibility.Visible;
            // Notes live in the results box shared by all three pages.
            var notes = new List<string>(r.Notes);
            if (el != null) notes.AddRange(el.Notes);
            RigNotes.Text = notes.Count > 0 ? "• " + string.Join("\n• ", notes) : "";
            // On this page the shared box exists only to carry notes; its main text is cleared so
            // moment output cannot linger beneath the standing results.
            RigResultBox.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RigResult.Text = "";
        }

        private void RenderMastStep(RigLoads r)
        {
            var el = r.Elements;
            var sb = new StringBuilder();
            // Chainplate pull is reported only when F_CHS is positive; mast compression below is
            // reported independently whenever element loads exist.
            if (r.FChs <= 0)
            {
                sb.AppendLine("No chainplate force: B_CP is not entered on the Rig & design moment page.");
            }
            else
            {
                sb.AppendLine("CHAINPLATE PULL");
                sb.AppendLine($"  share of M_D above deck              {F(r.KAbove, "0.000")}");
                sb.AppendLine($"  M_D sails                            {F(r.MDSails, "0")} Nm");
                sb.AppendLine($"  F_CHS = M_D sails/(B_CP/2)           {F(r.FChs, "0")} N");
                sb.AppendLine($"  F_CHD = F_CHS·k_DSR CORR             {F(r.FChd, "0")} N");
                sb.AppendLine($"  Ru = F_CHD × 2,88                    {F(r.RuChainplate, "0")} N");
                sb.AppendLine();
                sb.AppendLine("  This F_CHS is also the rig point load the ISO 12215-7");
                sb.AppendLine("  cross-structure check (GLC 2) reads.");
            }

            if (el != null)
            {
                sb.AppendLine();
                sb.AppendLine("MAST COMPRESSION");
                sb.AppendLine($"  from heel (F_VSHT)                   {F(el.FShroudVertical, "0")} N");
                sb.AppendLine($"  from forestay                        {F(el.MastCompForestay, "0")} N");
                sb.AppendLine($"  from mainsail leech                  {F(el.FLeechDesign, "0")} N");
                sb.AppendLine($"  forestay + leech                     {F(el.MastCompForestayPlusLeech, "0")} N");
                sb.AppendLine($"  TOTAL, no halyards                   {F(el.MastCompTotal, "0")} N");
                sb.AppendLine($"  total / compression from heel        {F(el.MastCompOverHeel, "0.00")}");
                sb.AppendLine($"  total / (9,81 m_LDC)                 {F(el.MastCompOverWeight, "0.000")}");
            }

            MastStepResult.Text = sb.ToString().TrimEnd();
            MastStepBox.Visibility = Visibility.Visible;
            // No notes appear on this page: the shared box is hidden outright.
            RigResultBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the engine's two annex self-tests and lists each check with its expected and actual
        /// values, counting failures across both tables.
        /// </summary>
        private void VerifyRig_Click(object sender, RoutedEventArgs e)
        {
            RigResultBox.Visibility = Visibility.Visible;
            RigNotes.Text = "";
            try
            {
                var sb = new StringBuilder();
                int bad = 0, total = 0;
                // The local function updates the bad and total counters for both sections, so the
                // summary covers every line checked.
                void Section(string heading, List<Check> checks)
                {
                    sb.AppendLine(heading);
                    sb.AppendLine(new string('-', 78));
                    sb.AppendLine("                                expected       actual      source");
                    foreach (var c in checks)
                    {
                        if (!c.Pass) bad++;
                        total++;
                        // Fixed columns: a five-character pass mark, the item padded to 26,
                        // expected and actual right-aligned in 11 and 13, three decimals at most,
                        // invariant culture.
                        sb.AppendLine((c.Pass ? "  ok  " : "  XX  ")
                            + c.Item.PadRight(26)
                            + c.Expected.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).PadLeft(11)
                            + c.Actual.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).PadLeft(13)
                            + "   " + c.Source);
                    }
                    sb.AppendLine();
                }
                Section("EN ISO 12215-10 Annex E Table E.1 — worked MONOHULL, case a",
                    Iso12215p10.SelfTestAnnexE());
                Section("EN ISO 12215-10 Annex E Table E.2 — worked CATAMARAN, case b",
                    Iso12215p10.SelfTestAnnexE2());

                sb.AppendLine(new string('-', 78));
                // The summary reports either a full pass or the failure count out of the total,
                // e.g. "2 of 40 lines do NOT reproduce."
                sb.AppendLine(bad == 0
                    ? $"All {total} lines reproduce the standard."
                    : $"{bad} of {total} lines do NOT reproduce.");
                RigResult.Text = sb.ToString().TrimEnd();
                RigNotes.Text =
                    "Deliberately not asserted against the printed cells, because the examples contradict the normative body there " +
                    "and asserting them would code the contradiction in:\n" +
                    "• E.1 row 61, the case-a force — does not reproduce from its own inputs to better than 3 %. Now moot: E.2 rows 70–72 show the " +
                    "case-a force is the case-b one scaled by M_D/M_HUP, which is what the engine does, so Table 5's coefficients are not used at all.\n" +
                    "• E.2 rows 55–57, M_RUP — neither value reproduces from E.2's own φ_LIM of 12,89°; rows 55 and 56 are mutually consistent with " +
                    "about 26,45°, so E.2 looks to have used a stale heel angle. M_D is unaffected: case b governs at either value.\n" +
                    "• E.2 rows 51–52 and 64, the lever and M_HUP — they follow row 47's printed 7,69 m against its own formula's 8,22 m, and a " +
                    "k_HM constant (0,169k + 0,16) that neither Table 9 nor E.1 uses. Together that is a 5 % shorter lever. The engine is the " +
                    "conservative side: M_HUP 176 212 Nm against E.2's 168 027, checked as a direction.";
            }
            catch (Exception ex)
            {
                // A throwing self-test replaces the whole report with the message; the notes stay
                // cleared.
                RigResult.Text = "Self-test failed: " + ex.Message;
            }
        }

        // --------------------------------------------------------- utilities
        private static string S(double x) =>
            x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Zero renders as blank; the inverse of how Bind wants unset fields to look.
        /// </summary>
        private static string SB(double x) => x == 0 ? "" : S(x);
        /// <summary>
        /// The parser's success flag is discarded, so whatever Expr returns for text it cannot read
        /// is used as the value.
        /// </summary>
        private static double DX(TextBox t) => ShipDataView.Expr(t.Text, out _);
        /// <summary>
        /// Does nothing while loading or when the text does not parse; otherwise it replaces the
        /// text with the number and keeps the typed formula in the tooltip.
        /// </summary>
        private void ResolveExpression(TextBox t)
        {
            if (t == null || _loading) return;
            var v = ShipDataView.Expr(t.Text, out var ok);
            if (!ok) return;
            t.ToolTip = "was: " + t.Text;
            // Setting Text fires TextChanged, so any live angle or planform line tied to this box
            // refreshes too.
            t.Text = S(v);
        }

        /// <summary>
        /// Selects the item whose content equals the value, with null treated as "". With no match
        /// the selection is cleared and, for an editable combo, the value is typed in so Combo
        /// reads it back.
        /// </summary>
        private static void SetCombo(ComboBox c, string value)
        {
            foreach (ComboBoxItem i in c.Items.OfType<ComboBoxItem>())
                if ((i.Content?.ToString() ?? "") == (value ?? ""))
                { c.SelectedItem = i; return; }
            c.SelectedItem = null;
            if (c.IsEditable) c.Text = value ?? "";
        }
        /// <summary>
        /// Returns the selected item's content, else the typed text, else the fallback when the
        /// text is blank or whitespace.
        /// </summary>
        private static string Combo(ComboBox c, string fallback) =>
            (c.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? (string.IsNullOrWhiteSpace(c.Text) ? fallback : c.Text);
    }
}
