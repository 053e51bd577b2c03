/*
 * Edits a project's rudders through a grid and a detail panel, and shows the ISO 12215-8 working
 * for the selected rudder. Bind copies the project's rudders into the grid's collection and loads
 * the first one; Commit writes the panel back and replaces the project's list. On each selection
 * change the panel is saved into the previous rudder before the next one is loaded and calculated.
 * The _suspend flag marks changes that code makes to the controls, so the selection and type
 * handlers ignore them. Calculate fills the summary, the parameter lines, the section table and
 * the notes, or shows a message when the engine throws or returns an invalid result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Wpf
{
    // ISO 12215-8 rudders. This view carries the geometry, the catalogued stock,
    // the relief factors and the skeg data, and reports utilisation against
    // the entered stock diameter where one is given.
    public partial class RudderView : UserControl, IProjectView
    {
        /// <summary>
        /// Holds the same Rudder instances as the project's list, so SaveDetail changes the
        /// project's objects even before Commit; only additions and removals wait for Commit.
        /// </summary>
        private readonly ObservableCollection<Rudder> _rows = new ObservableCollection<Rudder>();
        private Project _project;
        /// <summary>
        /// The rudder shown in the detail panel; null when the list is empty, which collapses the
        /// panel.
        /// </summary>
        private Rudder _current;
        /// <summary>
        /// True while code sets grid or panel controls itself, so Grid_SelectionChanged and
        /// Type_Changed return early instead of saving half-loaded values.
        /// </summary>
        private bool _suspend;

        public RudderView()
        {
            InitializeComponent();
            Grid.ItemsSource = _rows;
            // The combo holds material names only; LoadDetail selects by the name that FindMetal
            // returns, and SaveDetail stores the selected name string.
            foreach (var m in Iso12215p8.TableA1) StockMat.Items.Add(m.Name);
        }

        public void Bind(Project p)
        {
            _project = p;
            _rows.Clear();
            foreach (var r in p.Rudders) _rows.Add(r);
            CountText.Text = _rows.Count + " rudder(s)";
            _current = _rows.Count > 0 ? _rows[0] : null;
            // _current already points at the new first row, so an unsuppressed SelectionChanged
            // would SaveDetail the panel's old contents into it; LoadDetail then runs once
            // explicitly.
            if (_current != null) { _suspend = true; Grid.SelectedItem = _current; _suspend = false; }
            LoadDetail();
        }

        public void Commit(Project p)
        {
            // Flushes the panel first so the last edits on the selected rudder reach the project.
            SaveDetail();
            // The project's list is rebuilt in grid order, which is how additions and deletions
            // made here take effect.
            p.Rudders.Clear();
            foreach (var r in _rows) p.Rudders.Add(r);
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // Saves the rudder being edited; selecting the new row below is not suppressed, so
            // Grid_SelectionChanged then loads it. With two rows the new one is named "Rudder 3".
            SaveDetail();
            var r = new Rudder { Name = "Rudder " + (_rows.Count + 1), Type = 1, StockMaterial = "AISI 316" };
            _rows.Add(r);
            CountText.Text = _rows.Count + " rudder(s)";
            Grid.SelectedItem = r;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var r = Grid.SelectedItem as Rudder;
            if (r == null) return;
            _rows.Remove(r);
            CountText.Text = _rows.Count + " rudder(s)";
            // After a delete the first remaining row becomes current, or the panel hides when none
            // are left.
            _current = _rows.Count > 0 ? _rows[0] : null;
            if (_current != null) { _suspend = true; Grid.SelectedItem = _current; _suspend = false; }
            LoadDetail();
        }

        private void Grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suspend) return;
            SaveDetail();
            _current = Grid.SelectedItem as Rudder;
            LoadDetail();
        }

        // The type decides which geometry fields exist.
        private void Type_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suspend || _current == null) return;
            // The type is written straight into the rudder so the grid's type column updates
            // without waiting for SaveDetail.
            _current.Type = SelectedType();
            ShowRowsForType(_current.Type);
            Grid.Items.Refresh();
        }

        private int SelectedType()
        {
            int t;
            // Reads the numeric Tag of the selected item; no selection, no tag or a non-numeric
            // tag gives type 1.
            return int.TryParse((TypeBox.SelectedItem as ComboBoxItem)?.Tag as string, out t) ? t : 1;
        }

        // One visibility rule per type, kept in one place rather than scattered in the XAML.
        private void ShowRowsForType(int type)
        {
            // Type 1 shows the C and Co rows and hides the skeg box; type 2 shows the skeg box but
            // no A rows; type 3 shows A1 and A3; type 4 shows A1 only; type 5 shows A1, A2 and A3.
            bool rudder = type == 1;
            bool skeg = !rudder;
            Vis(RowC1, rudder); Vis(RowC2, rudder);
            Vis(RowCo1, rudder); Vis(RowCo2, rudder);
            Vis(RowA1, type >= 3);
            Vis(RowA2, type == 5);
            Vis(RowA3, type == 3 || type == 5);
            SkegBox.Visibility = skeg ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void Vis(UIElement el, bool show)
        {
            el.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------------- detail panel <-> selected row ----------------

        private void LoadDetail()
        {
            DetailPanel.Visibility = (_current == null) ? Visibility.Collapsed : Visibility.Visible;
            if (_current == null) return;
            // Suspended so that selecting the type item below does not run Type_Changed against
            // this rudder mid-load.
            var r = _current; _suspend = true;

            // Tags are compared with the type printed in invariant culture; the first item is
            // chosen only when nothing is selected afterwards.
            foreach (ComboBoxItem item in TypeBox.Items)
                if ((item.Tag as string) == r.Type.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    TypeBox.SelectedItem = item;
            if (TypeBox.SelectedItem == null) TypeBox.SelectedIndex = 0;

            RName.Text = r.Name;
            // S shows zero as an empty box and D reads an empty box back as zero, so unset values
            // stay blank through a save.
            RA.Text = S(r.AM2); RA1.Text = S(r.A1M2); RA2.Text = S(r.A2M2); RA3.Text = S(r.A3M2);
            RHr.Text = S(r.HrM); RHb.Text = S(r.HbM); RHu.Text = S(r.HuM);
            // Co2 and U go through SSigned, which prints zero as "0" instead of leaving the box
            // blank.
            RC1.Text = S(r.C1M); RC2.Text = S(r.C2M); RCo1.Text = S(r.Co1M); RCo2.Text = SSigned(r.Co2M);
            RU.Text = SSigned(r.UM);
            RHd.Text = S(r.HdM); RHe.Text = S(r.HeM); RHs.Text = S(r.HsM); RLs.Text = S(r.LsM); RRs.Text = S(r.RsM);
            REiU.Text = S(r.EiUpper); REiR.Text = S(r.EiRudder); REiS.Text = S(r.EiSkeg); RGjS.Text = S(r.GjSkeg);
            RGap.IsChecked = r.SurfacePiercing;
            RUse.IsChecked = r.KUseRelief; RServ.IsChecked = r.KServRelief;
            RWelded.IsChecked = r.StockWelded;
            RDact.Text = S(r.StockDMm);
            // An unknown material name gives null here, leaving the combo unselected, and
            // SaveDetail then stores null as the material.
            StockMat.SelectedItem = Iso12215p8.FindMetal(r.StockMaterial)?.Name;

            ShowRowsForType(r.Type);
            _suspend = false;
            // Runs after _suspend is cleared, so the results always belong to the rudder just
            // shown.
            Calculate();
        }

        private void SaveDetail()
        {
            if (_current == null) return;
            var r = _current;
            r.Name = RName.Text != null ? RName.Text.Trim() : "";
            r.Type = SelectedType();
            // Text that does not parse is stored as zero rather than raising.
            r.AM2 = D(RA); r.A1M2 = D(RA1); r.A2M2 = D(RA2); r.A3M2 = D(RA3);
            r.HrM = D(RHr); r.HbM = D(RHb); r.HuM = D(RHu);
            r.C1M = D(RC1); r.C2M = D(RC2); r.Co1M = D(RCo1); r.Co2M = D(RCo2);
            r.UM = D(RU);
            r.HdM = D(RHd); r.HeM = D(RHe); r.HsM = D(RHs); r.LsM = D(RLs); r.RsM = D(RRs);
            r.EiUpper = D(REiU); r.EiRudder = D(REiR); r.EiSkeg = D(REiS); r.GjSkeg = D(RGjS);
            r.SurfacePiercing = RGap.IsChecked == true;
            r.KUseRelief = RUse.IsChecked == true;
            r.KServRelief = RServ.IsChecked == true;
            r.StockWelded = RWelded.IsChecked == true;
            r.StockDMm = D(RDact);
            r.StockMaterial = StockMat.SelectedItem as string;
            // Redraws the grid so its columns show the values just saved.
            Grid.Items.Refresh();
        }

        private void Calc_Click(object sender, RoutedEventArgs e) { SaveDetail(); Calculate(); }

        private void Calculate()
        {
            // Nothing is shown before Bind or when no rudder is selected.
            if (_project == null || _current == null) return;
            Iso12215p8.RudderResult r;
            // A thrown exception is logged, reported in the summary with its type and message, and
            // the result panels are cleared so stale figures are not left showing.
            try { r = Iso12215p8.Compute(_project, _current); }
            catch (Exception ex)
            {
                App.Log("Iso12215p8.Compute", ex);
                Summary.Text = "The rudder calculation failed: " + ex.GetType().Name + " — " + ex.Message
                               + ". Details in " + App.LogPath + ".";
                Params.ItemsSource = null;
                SectionGrid.ItemsSource = null;
                Notes.ItemsSource = null;
                return;
            }

            var lines = new List<GlcLine>();
            // An invalid result shows only its reason and notes.
            if (!r.Valid)
            {
                Summary.Text = "Not evaluated — " + r.Why;
                Params.ItemsSource = null;
                SectionGrid.ItemsSource = null;
                Notes.ItemsSource = r.Notes;
                return;
            }

            // Utilisation is a fraction printed as a whole percentage, so 0.874 appears as "87%".
            Summary.Text = "Design force F = " + N(r.Fdesign) + " N  ·  torque T = " + N(r.Torque)
                           + " N·m  " + "·  required stock d = " + N(r.DReq) + " mm"
                           + (r.Utilisation.HasValue
                               ? "  ·  utilisation " + (r.Utilisation.Value * 100).ToString("0") + "% against the "
                                 + N(r.DActual) + " mm entered"
                               : "  ·  no actual diameter entered, so the requirement is reported alone");

            // ---- the working, row by row ----
            L(lines, "Force basis (7.1)", r.ForceBasis);
            L(lines, "F_1 [N]", N(r.F1));
            // Optional rows appear only when positive; k_USE appears only below 1, where it
            // actually reduces the force.
            if (r.F2 > 0) L(lines, "F_2 [N]", N(r.F2));
            L(lines, "k_SEA", N(r.KSea));
            // The 1e-6 tolerance marks a k_LD that sits at the floor value 6.15, so 6.15 is
            // annotated while 6.2 is not.
            L(lines, "k_LD", N(r.KLd) + (Math.Abs(r.KLd - 6.15) < 1e-6 ? "  (at the 6,15 floor of Equation (9))" : ""));
            L(lines, "k_GAP", N(r.KGap));
            if (r.KUse < 1) L(lines, "k_USE", N(r.KUse));
            if (r.KServ > 0) L(lines, "k_SERV", N(r.KServ));
            if (r.KFlat > 0) L(lines, "k_FLAT", N(r.KFlat));
            if (r.KSig > 0) L(lines, "k_SIG", N(r.KSig));
            L(lines, "Effective area A_0 [m²]", N(r.A0) + " — " + r.A0Basis);
            L(lines, "Aspect ratio Λ", N(r.Lambda));
            L(lines, "Chord c [m]", N(r.Chord) + " — " + r.ChordBasis);
            L(lines, "Torque arm r [m]", N(r.Rarm) + " (r_min = " + N(r.Rmin) + ") — " + r.ArmBasis);
            // Type 1 reports the bending lever; every other type reports the skeg working instead.
            if (_current.Type == 1)
            {
                L(lines, "k_b (Eq 3)", N(r.Kb));
                L(lines, "Bending lever z_b [m]", N(r.Zb) + " = k_b·h_r + h_b (Eq 13)");
            }
            else
            {
                L(lines, "Skeg method", r.SkegMethod);
                if (r.W > 0) L(lines, "Skeg flexibility ratio w", N(r.W));
                if (r.Chi > 0) L(lines, "χ = R_S/F", N(r.Chi));
                if (r.MSkegRoot > 0) L(lines, "Skeg root moment [N·m]", N(r.MSkegRoot) + " — for the Clause 14 skeg check, which is not implemented");
            }
            if (r.RU > 0) L(lines, "R_U upper bearing [N]", N(r.RU));
            if (r.RH > 0) L(lines, "R_H hull bearing [N]", N(r.RH));
            if (r.RS > 0) L(lines, "R_S skeg bearing [N]", N(r.RS));
            L(lines, "Design stress σ_d [N/mm²]", N(r.SigmaD) + " — " + r.MaterialBasis);
            Params.ItemsSource = lines;

            // Each section is projected to an anonymous row of preformatted strings for the table.
            SectionGrid.ItemsSource = r.Sections.Select(s => new
            {
                s.Name,
                M = N(s.M),
                T = N(s.T),
                Meq = N(s.Meq),
                DReq = N(s.DReq),
            }).ToList();

            Notes.ItemsSource = r.Notes;
        }

        private static void L(List<GlcLine> lines, string k, string v)
        {
            lines.Add(new GlcLine(k, v));
        }

        // ---------------- formatting ----------------

        private static string N(double x) { return x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// For edit boxes: zero becomes an empty string, and other values keep up to four decimals,
        /// so 2.5 shows as "2.5".
        /// </summary>
        private static string S(double x) { return x == 0 ? "" : x.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); }
        // Signed values must round-trip the negative sign.
        private static string SSigned(double x) { return x.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// A comma is turned into a dot before the invariant parse, so "1,25" reads as 1.25; blank
        /// or unparsable text gives 0.
        /// </summary>
        private static double D(TextBox t)
        {
            string txt = (t.Text ?? "").Trim().Replace(',', '.');
            if (txt.Length == 0) return 0;
            double d;
            return double.TryParse(txt, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
