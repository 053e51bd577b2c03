/*
 * Shows a hull global-strength page that branches on the project's rule set and hull type. Bind
 * loads a Project, mirrors its crossbeams into the grid and runs Calculate. Calculate first writes
 * the text boxes and load-case card edits back through Commit, then shows one of three outputs:
 * the RinaEngine check table, the ISO multihull load-case cards with per-beam results, or the ISO
 * single-hull screening summary. The grid edits the project's own Crossbeam objects, so changes
 * reach the project without a separate copy step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Wpf;

/// <summary>
/// Hull global strength. Shows the RINA longitudinal-strength check, the ISO 12215-6 §6.2
/// screening tests for a single hull, or, for an ISO multihull, the ISO 12215-7 global load
/// cases together with the crossbeam table they are checked against.
/// </summary>
public partial class LongitudinalView : UserControl, IProjectView
{
    /// <summary>
    /// Hull-type values treated as multihulls; Contains matches whole strings with case-sensitive
    /// equality, so any other spelling takes the single-hull path.
    /// </summary>
    private static readonly string[] MultiHulls = { "twin_hull", "catamaran", "wave_piercer", "swath", "trimaran" };

    /// <summary>
    /// Null until Bind runs; every handler and Calculate return early while it is null.
    /// </summary>
    private Project? _project;
    /// <summary>
    /// The load-case cards currently on screen, held so their edits can be pushed back into the
    /// project before anything rebuilds or replaces them.
    /// </summary>
    private List<GlcCase>? _glcCases;
    /// <summary>
    /// Set while SyncCrossStructureBox changes the combo box from code, so CrossStructure_Changed
    /// does not commit and recalculate on a change the user did not make.
    /// </summary>
    private bool _suspendCs;
    /// <summary>
    /// Holds the same Crossbeam instances as _project.Crossbeams; add and delete update both lists
    /// so the grid and the project keep the same beams.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<Crossbeam> _cbRows = new();

    public LongitudinalView()
    {
        InitializeComponent();
        BuildCrossbeamColumns();
        CbGrid.ItemsSource = _cbRows;
    }

    private void BuildCrossbeamColumns()
    {
        // Added first so it sits at index 0, which is what lets the material column below be
        // inserted at index 1.
        AddColumn("Name", "Name", "Your label for the beam. It is also how the check results are matched back to this row, so two beams sharing a name will report the same result.", false, 150);
        CbGrid.Columns.Insert(1, new DataGridComboBoxColumn
        {
            Header = new TextBlock
            {
                Text = "Material",
                ToolTip = "Sets the Table 12 design stresses for this beam. Blank uses the project default. Aluminium is taken at WELDED properties (0,7·σyw), a welded crossbeam being the normal case.",
            },
            SelectedItemBinding = new Binding("Material"),
            ItemsSource = System.Array.Empty<string>(),   // refilled in Bind — the materials list lives on the project
            Width = DataGridLength.Auto, MinWidth = 120,
        });
        // Columns appear in the order they are added, after Name and Material.
        AddColumn("L_Ci [m]", "LengthM", "L_Ci — the lengthwise DIMENSION of crossbeam i: how wide it is fore-and-aft. Not where it sits along the boat, and not its span between the hulls (that is B_BHi).\n\nNOT CURRENTLY READ BY ANY CHECK. Table 11 exempts GLC 5 when Σ L_Ci > 0,4·L_H for arrangements b) and c), but only arrangement a) is implemented, and that one tests the vessel's own L_WD instead. Recorded for the report; entering it changes no result yet.", false, 74);
        AddColumn("B_BHi [m]", "BbhiM", "B_BHi — beam between the hulls AT THIS CROSSBEAM, i.e. its clear span. Drives the GLC 5 stiffness distribution and the moment M_Li = F_Li · B_Bi, so a beam with this left at 0 takes no share of the GLC 5 force.", false, 74);
        AddColumn("SM horiz [cm³]", "SmCm3", "Section modulus about the HORIZONTAL axis — resists the GLC 6 transverse bending, and the GLC 2 rig bending, which is normally the governing case on a sailing multihull. This is the one to get right first.", false, 100);
        AddColumn("A_w [cm²]", "AwCm2", "Web / shear area — GLC 6 shear. Checked against a different design stress from bending, so the governing case is not always the biggest number.", false, 82);
        AddColumn("SM vert [cm³]", "SmVertCm3", "Section modulus about the VERTICAL axis — resists GLC 5, which is an IN-PLANE (fore-and-aft) load on the cross structure. A different axis from SM horiz, and mixing the two is the easiest mistake to make here.", false, 100);
        AddColumn("EI vert", "EiVert", "EI about the VERTICAL axis. Only sets this beam's SHARE of the GLC 5 force relative to the others, so any consistent unit across the beams will do — the relative values are what matter, not the absolute.", false, 82);
        AddColumn("x* [m]", "XStarM", "x* — where the beam sits along the boat, from any datum you choose as long as every beam (and the wet deck edges) uses the same one. Annex D takes each beam's lever from the centre of twist, and GLC 4 uses the beams as the supports the buoyancy force reacts against.", false, 74);
        AddColumn("EI horiz [kN·m²]", "EiHoriz", "EI about the HORIZONTAL axis. Annex D shares the GLC 1 twist between the beams by this stiffness; a beam left at 0 is dropped from that analysis.", false, 82);
        AddColumn("GJ [kN·m²]", "Gj", "Torsional rigidity G·J. Optional: Annex D neglects it where no beam has it, which is conservative.", false, 74);
        // The three read-only result columns are written by FillCrossbeamResults, not typed by the
        // user.
        AddColumn("Stress", "ResStress", "Computed stress [N/mm²] for the governing case, filled by Calculate. Blank means no case loads this beam, or the section property that case needs is 0.", true, 78);
        AddColumn("Util", "ResUtil", "Computed stress over the Table 12 design stress. Over 100% means the section is too light for the load. The governing case is chosen by this ratio, not by the raw stress, since bending and shear have different allowables.", true, 62);
        AddColumn("Status", "ResStatus", "Pass or fail for the governing case, which is named in brackets — normally GLC 2 on a sailing multihull and GLC 6 on a motor one. If the case named is not the one you expect, the inputs that case reads are worth a look. Buckling is NOT included.", true, 150);
    }

    /// <summary>
    /// Builds a bound text column whose header and cells both carry the tooltip; min sets MinWidth
    /// while the width stays Auto.
    /// </summary>
    private void AddColumn(string head, string path, string tip, bool ro = false, double min = 74)
    {
        // Every column added here is right-aligned as a number except the two text columns; the
        // material combo column does not go through this method.
        bool numeric = path != "Name" && path != "ResStatus";
        var col = new DataGridTextColumn
        {
            Header = new TextBlock { Text = head, ToolTip = tip },
            Binding = new Binding(path),
            IsReadOnly = ro,
            Width = DataGridLength.Auto,
            MinWidth = min,
            ElementStyle = CellStyle(numeric, tip),
        };
        CbGrid.Columns.Add(col);
    }

    /// <summary>
    /// Builds a per-column TextBlock style; the tooltip setter repeats the header tooltip on each
    /// cell, and an empty tip adds no tooltip.
    /// </summary>
    private static Style CellStyle(bool numeric, string tip)
    {
        var style = new Style(typeof(TextBlock));
        if (numeric)
        {
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)));
        }
        if (!string.IsNullOrEmpty(tip))
        {
            style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, tip));
        }
        return style;
    }

    /// <summary>
    /// Fills the page from a project, replacing any earlier one.
    /// </summary>
    public void Bind(Project p)
    {
        _project = p;
        // Drops the previous project's cards so Commit cannot write them into this project before
        // Calculate builds new ones.
        _glcCases = null;
        Enable.IsChecked = p.RinaLsCheck;
        Wf.Text = S(p.RinaLsWfCm3);
        Wp.Text = S(p.RinaLsWpCm3);
        Jm4.Text = S(p.RinaLsJM4);
        At.Text = S(p.RinaLsAtM2);

        _cbRows.Clear();
        // Adds references, not copies, so grid edits change the project's beams directly.
        foreach (var c in p.Crossbeams) { _cbRows.Add(c); }
        CbCount.Text = $"{_cbRows.Count} beam(s)";
        foreach (var col in CbGrid.Columns)
        {
            if (col is DataGridComboBoxColumn combo)
            {
                // Blank material names are left out of the choices; a beam with no material uses
                // the project default.
                combo.ItemsSource = p.Materials.Select(m => m.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            }
        }

        // Calculate starts with Commit, so the values just loaded into the text boxes are parsed
        // and written straight back to the project.
        Calculate();
    }

    private void CbNew_Click(object s, RoutedEventArgs e)
    {
        if (_project is null) { return; }
        // The default name numbers by the current row count, e.g. the third beam is "Crossbeam 3".
        var c = new Crossbeam { Name = $"Crossbeam {_cbRows.Count + 1}" };
        _cbRows.Add(c);
        _project.Crossbeams.Add(c);
        CbCount.Text = $"{_cbRows.Count} beam(s)";
    }

    private void CbDelete_Click(object s, RoutedEventArgs e)
    {
        // Does nothing unless a Crossbeam row is selected; the delete needs a Yes on the dialog,
        // whose default button is No.
        if (CbGrid.SelectedItem is not Crossbeam c) { return; }
        var label = string.IsNullOrWhiteSpace(c.Name) ? "this beam" : c.Name;
        if (MessageBox.Show($"Delete \"{label}\"?\n\nIts section properties go with it. This cannot be undone.",
                            "Delete crossbeam", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        { return; }
        _cbRows.Remove(c);
        _project?.Crossbeams.Remove(c);
        CbCount.Text = $"{_cbRows.Count} beam(s)";
    }

    /// <summary>
    /// Writes the card edits, the enable tick and the four section values back to the project; a
    /// box that does not parse as a number stores 0.
    /// </summary>
    public void Commit(Project p)
    {
        GlcCards.CommitAll(_glcCases, p);
        p.RinaLsCheck = Enable.IsChecked == true;
        p.RinaLsWfCm3 = D(Wf);
        p.RinaLsWpCm3 = D(Wp);
        p.RinaLsJM4 = D(Jm4);
        p.RinaLsAtM2 = D(At);
    }

    private void SyncCrossStructureBox()
    {
        if (_project is null) { return; }
        _suspendCs = true;
        // Index 1 when Iso7Glc4.IsWetDeck says the vessel has a wet deck, else index 0, so the box
        // follows the vessel's current setting.
        CrossStructureBox.SelectedIndex = Iso7Glc4.IsWetDeck(_project.Vessel) ? 1 : 0;
        _suspendCs = false;
    }

    private void CrossStructure_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendCs || _project is null) { return; }
        // Ignores items with no string Tag or an empty one; the Tag is the value stored in
        // Vessel.CrossStructure.
        if ((CrossStructureBox.SelectedItem as ComboBoxItem)?.Tag is not string tag || string.IsNullOrEmpty(tag)) { return; }
        // Card edits are committed before the vessel changes, because Calculate rebuilds the cards
        // from the project.
        GlcCards.CommitAll(_glcCases, _project);
        _project.Vessel.CrossStructure = tag;
        Calculate();
    }

    private void Calculate_Click(object sender, RoutedEventArgs e)
    {
        if (_project is not null) { GlcCards.CommitAll(_glcCases, _project); }
        Calculate();
    }

    /// <summary>
    /// Recomputes and redraws the page; every path that changes inputs ends here.
    /// </summary>
    private void Calculate()
    {
        if (_project is null) { return; }
        Commit(_project);
        bool iso = _project.IsIso;
        bool multi = MultiHulls.Contains(_project.Vessel.HullType);
        SetTitle(iso, multi);
        // The crossbeam panel and load-case cards show only for an ISO multihull; the check table
        // and its box show only on the IsRina path, and ShowIso re-shows the result box for a
        // single hull.
        CrossbeamBox.Visibility = iso && multi ? Visibility.Visible : Visibility.Collapsed;
        CbGrid.Items.Refresh();
        RinaBox.Visibility = _project.IsRina ? Visibility.Visible : Visibility.Collapsed;
        IsoGlobalBox.Visibility = iso && multi ? Visibility.Visible : Visibility.Collapsed;
        ResultBox.Visibility = _project.IsRina ? Visibility.Visible : Visibility.Collapsed;

        if (iso)
        {
            ShowIso(multi);
            return;
        }
        // Neither ISO nor IsRina: shows the message in place of results and clears the table.
        if (!_project.IsRina)
        {
            ResultBox.Visibility = Visibility.Visible;
            Summary.Text = "MELVENIX hull-girder (Ch.1 Sec.4) is not yet ported to the C# engine.";
            Footnote.Text = "";
            Grid.ItemsSource = null;
            return;
        }

        Footnote.Text = "RINA Pt B Ch.2/3 Sec.4 longitudinal-strength check.";
        // Fixed yield value passed to the engine; no input on this page changes it.
        double steelYield = 235;
        var result = RinaEngine.LongitudinalStrength(_project, steelYield);
        var rows = new List<object>();
        foreach (var k in result.Checks)
        {
            // Each check becomes an anonymous row for the grid; a utilisation of 0.87 shows as
            // "87%", a missing value as "n/a", and a Passes of null as "-".
            double? u = k.Utilisation;
            rows.Add(new
            {
                Check = k.Name,
                Required = k.Required.ToString("0.###", CultureInfo.InvariantCulture) + " " + k.Unit,
                Actual = k.Actual?.ToString("0.###", CultureInfo.InvariantCulture) ?? "—",
                Utilisation = u.HasValue ? (u.Value * 100).ToString("0") + "%" : "n/a",
                Status = !k.Passes.HasValue ? "-" : k.Passes.Value ? "OK" : "EXCEEDED",
            });
        }
        Grid.ItemsSource = rows;
        Summary.Text = $"MT = {result.MT:0} kNm    Tt = {result.Tt:0} kN    σ_allow = {result.SigmaAllow:0.0} N/mm²    Jmin = {result.Jmin:0.0000} m⁴";
    }

    private void SetTitle(bool iso, bool multi)
    {
        if (iso && multi)
        {
            PageTitleText.Text = "Hull global strength — multihull global loads";
            PageSubtitle.Text = "EN ISO 12215-7 Clause 12. The governing case for a catamaran is normally GLC 1, a torsional moment about the transverse axis — not longitudinal bending.";
            return;
        }
        if (iso)
        {
            PageTitleText.Text = "Hull global strength";
            PageSubtitle.Text = "ISO 12215-5 has no hull-girder requirement; it assumes local loads govern. ISO 12215-6 §6.2 recommends an explicit assessment only for certain craft — the screening tests are evaluated below.";
            return;
        }
        PageTitleText.Text = "Hull global (longitudinal) strength";
        PageSubtitle.Text = _project!.IsRina ? "RINA Pt B Ch.2/3 Sec.4 — midship section in hull-girder bending." : "MELVENIX-RU-HSLC Pt.3 Ch.1 Sec.4 — hull girder.";
    }

    /// <summary>
    /// Clears every beam's result cells, then fills them from the highest-utilisation stress check
    /// whose name starts with the beam's name; a null result leaves all cells blank.
    /// </summary>
    private void FillCrossbeamResults(GlobalLoadResult? g)
    {
        var beams = _project?.Crossbeams;
        if (beams is null) { return; }
        foreach (var beam in beams)
        {
            beam.ResStress = null;
            beam.ResUtil = null;
            beam.ResStatus = null;
            if (g is null) { continue; }

            // A blank name is matched as "Crossbeam", so every unnamed beam matches the same
            // checks.
            string prefix = (string.IsNullOrWhiteSpace(beam.Name) ? "Crossbeam" : beam.Name) + " — ";
            CheckResult? governing = null;
            foreach (var check in g.Checks)
            {
                if (check.Quantity != "stress" || !check.Name.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
                if (!check.Utilisation.HasValue) { continue; }
                // Keeps the first check with the highest ratio: checks at 0.6 (GLC 2) then 0.9
                // (GLC 6) leave GLC 6 governing, and a later equal ratio does not replace it.
                if (governing is not null && !(check.Utilisation > governing.Utilisation)) { continue; }
                governing = check;
            }
            if (governing is null) { continue; }

            // The stress shown is the check's Required value, to one decimal place.
            beam.ResStress = governing.Required.ToString("0.#", CultureInfo.InvariantCulture);
            beam.ResUtil = (governing.Utilisation!.Value * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
            string glc = Glc(governing.Name);
            // A Passes value of null shows as EXCEEDED, because GetValueOrDefault gives false.
            beam.ResStatus = (governing.Passes.GetValueOrDefault() ? "OK" : "EXCEEDED") + (glc.Length > 0 ? " (" + glc + ")" : "");
        }
        CbGrid.Items.Refresh();
    }

    /// <summary>The "GLC n" or "GLC n+m" label inside a check name, or empty if there is none.</summary>
    private static string Glc(string name)
    {
        // Traces "Beam A — GLC 2+6 shear": the digits after "GLC " give "GLC 2", then "+6" is
        // taken because a digit follows the plus, returning "GLC 2+6". A trailing "+" with no
        // digit after it stops the label, and no digit at all returns "GLC " alone.
        int start = name.IndexOf("GLC ", StringComparison.Ordinal);
        if (start < 0) { return ""; }
        int i = start + 4;
        while (i < name.Length && char.IsDigit(name[i])) { i++; }
        while (i + 1 < name.Length && name[i] == '+' && char.IsDigit(name[i + 1]))
        {
            i++;
            while (i < name.Length && char.IsDigit(name[i])) { i++; }
        }
        return name.Substring(start, i - start);
    }

    private void ShowIso(bool multi)
    {
        if (multi)
        {
            // May be null when the engine throws; Build and the notes below both receive that
            // null.
            var loads = IsoGlobalLoadsFor(_project!);
            try
            {
                _glcCases = GlcCards.Build(_project, loads);
                // Clearing first forces the control to drop the old cards before binding the new
                // list.
                IsoCases.ItemsSource = null;
                IsoCases.ItemsSource = _glcCases;
            }
            catch (Exception ex)
            {
                App.Log("GlcCards.Build", ex);
                _glcCases = null;
                IsoCases.ItemsSource = null;
                IsoNotes.ItemsSource = new[]
                {
                    "⚠ The load-case sections could not be built: " + ex.GetType().Name + " — " + ex.Message + "  Details are in " + App.LogPath + ". The loads themselves were computed; only the display failed.",
                };
                // Returns before the beam results and cross-structure box are updated, so those
                // keep their last state.
                return;
            }
            // A null result replaces the engine's notes with a warning that points to the log.
            IsoNotes.ItemsSource = loads?.CaseNotes ?? new List<string>
            {
                "⚠ The global loads could not be computed, so the load cases and crossbeams below carry no results. Details are in " + App.LogPath + ".",
            };
            FillCrossbeamResults(loads);
            SyncCrossStructureBox();
            IsoGlobalLead.Text = "Simplified method (12.3.2), one section per load case. Table 11 decides which cases a given craft has to be assessed for, so a case may legitimately be EXEMPT — the test that exempted it is shown. A case marked NOT EVALUATED is one the craft does need and an input is missing: it is not a pass. Where the cross structure carries the section properties, the load is turned into a stress and checked against Table 12; buckling is not part of that check.";
            return;
        }

        ResultBox.Visibility = Visibility.Visible;
        Grid.ItemsSource = null;
        var v = _project!.Vessel;
        // Zero or negative length or depth turns off the test that divides by it.
        double l = v.L > 0 ? v.L : 0;
        double depth = v.D > 0 ? v.D : 0;
        double vmax = v.VMaxKn;
        var triggers = new List<string>();
        // Speed over √L above 6 triggers the first test; e.g. L 9 m at 20 kn gives 20/3 = 6.7.
        if (l > 0 && vmax / Math.Sqrt(l) > 6)
        {
            triggers.Add($"V/√L_WL = {vmax / Math.Sqrt(l):0.0} > 6 (transversely framed motor craft)");
        }
        // Length over depth above 12 triggers the second; e.g. L 12 m, D 0.9 m gives 13.3.
        if (depth > 0 && v.L / depth > 12)
        {
            triggers.Add($"L_H/D_max = {v.L / depth:0.0} > 12");
        }
        Summary.Text = triggers.Count == 0
            ? "ISO 12215-5 assumes hull and deck scantlings are governed by local loads, which is the normal case. On this craft none of the ISO 12215-6 §6.2 screening tests is met, so no explicit longitudinal strength assessment is recommended."
            : "ISO 12215-6 §6.2 RECOMMENDS an explicit longitudinal strength and buckling assessment for this craft: " + string.Join("; ", triggers) + ". Also applies to transversely framed sailboats with large rig loads, and craft with large deck openings.";
        Footnote.Text = "The Annex D method (M_VHULL = k_GLOB·mLDC·L_H, deck compressive stress and panel buckling) is informative and is not implemented — it would need the midship section properties. Nothing on this page is a requirement of ISO 12215-5 itself.";
    }

    /// <summary>
    /// Runs the full ISO engine only to take its global loads; any exception is logged and becomes
    /// null instead of reaching the page.
    /// </summary>
    private static GlobalLoadResult? IsoGlobalLoadsFor(Project p)
    {
        try
        {
            return IsoEngine.RunProject(p).GlobalLoads;
        }
        catch (Exception ex)
        {
            App.Log("IsoEngine.RunProject", ex);
            return null;
        }
    }

    /// <summary>
    /// Formats with an invariant decimal point and at most three decimals, e.g. 12.5 shows as
    /// "12.5".
    /// </summary>
    private static string S(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Tries the invariant culture first, then the current culture, so a point decimal always
    /// parses and a comma decimal parses where the culture uses one; text neither parse accepts
    /// returns 0.
    /// </summary>
    private static double D(TextBox t) =>
        double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || double.TryParse(t.Text, out v) ? v : 0;
}
