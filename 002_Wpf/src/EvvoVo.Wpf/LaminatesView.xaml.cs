/*
 * Shows the laminates of a composite library in a grid and reports problems in a notes panel. Bind
 * and the Browse, Reload and Auto-detect buttons all go through LoadLibrary, which loads the
 * library, resolves each laminate into a spec and flattens it into a Row. LoadLibrary also
 * collects load notes, resolution failures and per-laminate notes into _libraryNotes. The buttons
 * write the chosen path back to the bound project, and Commit copies the loaded library's path
 * into it. Selecting a row switches the panel to that row's own notes, and clearing the selection
 * restores the library-wide list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using EvvoVo.Core.Composites;
using EvvoVo.Core.Domain;

namespace EvvoVo.Wpf;

public partial class LaminatesView : UserControl, IProjectView
{
    public LaminatesView()
    {
        // Grid is created by InitializeComponent, so the columns can only be added after it.
        InitializeComponent();
        BuildColumns();
        // The source is set once; LoadLibrary clears and refills the same ObservableCollection, so
        // the grid follows through change notifications without rebinding.
        Grid.ItemsSource = _rows;
    }

    readonly ObservableCollection<Row> _rows = new();
    Project? _project;
    CompositeLibrary? _library;
    /// <summary>
    /// Replaced on every load and read back by Grid_SelectionChanged when the selection is cleared.
    /// </summary>
    List<string> _libraryNotes = new();   // the library-wide notes, shown when no row is selected

    void BuildColumns()
    {
        AddColumn("Laminate", nameof(Row.Name), 150);
        AddColumn("Type", nameof(Row.Type), 80);
        AddColumn("Layup", nameof(Row.Layup), 190);
        AddColumn("t [mm]", nameof(Row.Thickness), 68, "0.00");
        AddColumn("Fibre [kg/m²]", nameof(Row.FibreMass), 88, "0.000");
        AddColumn("ψ", nameof(Row.Psi), 54, "0.000");
        AddColumn("Fibre type", nameof(Row.Fibre), 100);
        AddColumn("EL", nameof(Row.EL), 48);
        AddColumn("σuf", nameof(Row.SigmaUf), 60, "0");
        AddColumn("σut out", nameof(Row.SigmaUtOuter), 66, "0");
        AddColumn("σuc in", nameof(Row.SigmaUcInner), 62, "0");
        AddColumn("E", nameof(Row.E), 66, "0");
        AddColumn("Core", nameof(Row.Core), 150);
        AddColumn("τd core", nameof(Row.CoreTauD), 62, "0.000");
        AddColumn("SMo", nameof(Row.SMo), 62, "0.0000");
        AddColumn("SMi", nameof(Row.SMi), 62, "0.0000");
        AddColumn("I", nameof(Row.I), 62, "0.0000");
        AddColumn("", nameof(Row.Flags), 60);
    }

    /// <summary>
    /// The path is a Row property name; the optional format goes into the binding's StringFormat,
    /// so only numeric columns pass one.
    /// </summary>
    void AddColumn(string header, string path, double width, string? format = null)
    {
        var b = new System.Windows.Data.Binding(path);
        if (format != null) b.StringFormat = format;
        Grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = b, Width = width });
    }


    public void Bind(Project p) { _project = p; LoadLibrary(p.CompositeLibraryPath); }
    /// <summary>
    /// If no library has been loaded yet, the project's path is left unchanged.
    /// </summary>
    public void Commit(Project p) { if (_library != null) p.CompositeLibraryPath = _library.Path; }

    void LoadLibrary(string? path)
    {
        // A null or blank path falls back to discovery; if discovery also finds nothing, Load
        // receives an empty string.
        var chosen = path ?? "";
        if (string.IsNullOrWhiteSpace(chosen))
            chosen = CompositeLibrary.Discover() ?? "";         // search the usual locations
        _library = CompositeLibrary.Load(chosen);

        _rows.Clear();
        // A new list copy, so the notes appended below do not change the library's own LoadNotes.
        var notes = new List<string>(_library.LoadNotes);
        foreach (var lam in _library.Laminates)
        {
            LaminateSpec spec;
            // A laminate that fails to resolve becomes a note and is skipped, so the remaining
            // laminates still appear.
            try { spec = _library.Resolve(lam); }
            catch (Exception ex) { notes.Add($"Laminate '{lam.Name}' could not be resolved: {ex.Message}"); continue; }

            _rows.Add(ToRow(spec, lam));
        }

        // A schema version of zero or less is labelled as the legacy schema.
        PathText.Text = string.IsNullOrWhiteSpace(_library.Path)
            ? "No library located. Use Browse or Auto-detect."
            : _library.Path + (_library.SchemaVersion > 0 ? $"   (schema v{_library.SchemaVersion})" : "   (legacy schema)");

        // Notes for every resolved laminate, de-duplicated per laminate.
        foreach (var r in _rows)
            if (r.Spec != null)
                foreach (var n in r.Spec.Notes.Distinct())
                    notes.Add($"{r.Name}: {n}");
        // The same list is stored and shown; ShowNotes filters without altering it, so clearing
        // the selection later shows exactly this set again.
        ShowNotes(_libraryNotes = notes);
    }

    /// <summary>
    /// Sandwich rows fill the outer-skin tensile, inner-skin compressive, Eio, core and section
    /// cells; single-skin rows fill flexural strength and E. Cells for the other kind stay null or
    /// empty.
    /// </summary>
    static Row ToRow(LaminateSpec s, CompLaminate lam)
    {
        var flags = new List<string>();
        if (s.IsHybrid) flags.Add("hybrid");
        if (s.IsSandwich && !s.SkinsSimilar) flags.Add("skins >25%");

        var r = new Row
        {
            Name = s.Name,
            Type = s.IsSandwich ? "sandwich" : "single skin",
            Layup = DescribeLayup(lam),
            Thickness = s.Thickness,
            FibreMass = s.FibreMass,
            Psi = s.Psi,
            Fibre = IsoAnnexC.FamilyLabel(s.Family),
            Flags = string.Join(", ", flags),
            Spec = s,
        };
        if (s.IsSandwich)
        {
            r.EL = s.OuterSkin != null ? IsoAnnexC.ELabel(s.OuterSkin.EL) : "";
            r.SigmaUtOuter = s.OuterSkin?.SigmaUt;
            r.SigmaUcInner = s.InnerSkin?.SigmaUc;
            // An Eio of zero or less leaves the E cell empty instead of showing 0.
            r.E = s.Eio > 0 ? s.Eio : null;
            if (s.Core != null)
            {
                r.Core = $"{IsoAnnexD.Label(s.Core.Family)} {s.Core.Density:0.#} kg/m³";
                r.CoreTauD = s.Core.TauD;
            }
            if (s.Section is { } sec)
            {
                r.SMo = sec.SMo; r.SMi = sec.SMi; r.I = sec.I;
            }
        }
        else
        {
            r.EL = s.Skin != null ? IsoAnnexC.ELabel(s.Skin.EL) : "";
            r.SigmaUf = s.Skin?.SigmaUf;
            r.E = s.Skin?.E;
        }
        return r;
    }

    /// <summary>Collapse a layup to a readable run-length summary, e.g. "3xCSM / 2xWR / CORE".</summary>
    static string DescribeLayup(CompLaminate lam)
    {
        // Adjacent layers with the same tag merge into one part with a count; for example CSM,
        // CSM, CSM, WR, WR, core gives "3xCSM / 2xWR / CORE".
        var parts = new List<string>();
        string? last = null;
        int run = 0;
        void Flush() { if (last != null) parts.Add(run > 1 ? $"{run}x{last}" : last); }

        foreach (var l in lam.Layers.OrderBy(x => x.LayerOrder))
        {
            var tag = l.IsCore ? "CORE" : ShortPly(l);
            // Only neighbouring equal tags merge, so CSM, WR, CSM gives three separate parts.
            if (tag == last) { run++; continue; }
            Flush(); last = tag; run = 1;
        }
        // Emits the final run; with no layers last stays null and the result is an empty string.
        Flush();
        return string.Join(" / ", parts);
    }

    /// <summary>Shorthand for a ply, e.g. CSM, WR or DB45.</summary>
    static string ShortPly(CompLayer l)
    {
        // Form takes precedence over MaterialTypeName. The checks below run in order and the first
        // match wins, so a name containing both "Quad" and "Uni" becomes QUAD. An unmatched name
        // is returned unchanged.
        var name = l.Form ?? l.MaterialTypeName ?? "ply";
        if (name.IndexOf("Csm", StringComparison.OrdinalIgnoreCase) >= 0) return "CSM";
        if (name.IndexOf("Woven", StringComparison.OrdinalIgnoreCase) >= 0) return "WR";
        if (name.IndexOf("DoubleBias", StringComparison.OrdinalIgnoreCase) >= 0) return "DB45";
        if (name.IndexOf("Quad", StringComparison.OrdinalIgnoreCase) >= 0) return "QUAD";
        if (name.IndexOf("Tri", StringComparison.OrdinalIgnoreCase) >= 0) return "TRI";
        if (name.IndexOf("Uni", StringComparison.OrdinalIgnoreCase) >= 0) return "UD";
        if (name.IndexOf("Biax", StringComparison.OrdinalIgnoreCase) >= 0) return "BIAX";
        return name;
    }

    void ShowNotes(List<string> notes)
    {
        // Blank entries and exact duplicates are dropped before display.
        var nonEmpty = notes.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        // With nothing left to show, the panel is hidden and its text cleared.
        if (nonEmpty.Count == 0) { NotesBox.Visibility = Visibility.Collapsed; NotesText.Text = ""; return; }
        NotesText.Text = string.Join(Environment.NewLine, nonEmpty.Select(n => "• " + n));
        NotesBox.Visibility = Visibility.Visible;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select the Valvivel Composite library",
            Filter = "Valvivel Composite library (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (!string.IsNullOrWhiteSpace(_library?.Path))
            try { dlg.InitialDirectory = Path.GetDirectoryName(_library.Path); } catch { }
        if (dlg.ShowDialog() != true) return;
        LoadLibrary(dlg.FileName);
        // The project records the new path immediately rather than waiting for Commit.
        if (_project != null) _project.CompositeLibraryPath = dlg.FileName;
    }

    /// <summary>
    /// Prefers the loaded library's path, then the project's; if both are null, LoadLibrary falls
    /// back to discovery.
    /// </summary>
    void Reload_Click(object sender, RoutedEventArgs e)
        => LoadLibrary(_library?.Path ?? _project?.CompositeLibraryPath);

    void Detect_Click(object sender, RoutedEventArgs e)
    {
        var found = CompositeLibrary.Discover();
        // When nothing is found, the current library stays loaded and the searched candidate paths
        // are listed.
        if (found == null)
        {
            MessageBox.Show("No Valvivel Composite library found in the usual locations:\n\n" +
                            string.Join(Environment.NewLine, CompositeLibrary.CandidatePaths().Select(p => "  " + p)) +
                            "\n\nUse Browse to point at it directly.", "Auto-detect", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        LoadLibrary(found);
        if (_project != null) _project.CompositeLibraryPath = found;
    }

    void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clicking a row with notes surfaces that row's notes; clearing the
        // selection restores the library-wide notes.
        if (Grid.SelectedItem is Row r && r.Spec != null && r.Spec.Notes.Count > 0)
            ShowNotes(r.Spec.Notes.Distinct().Select(n => r.Name + ": " + n).ToList());
        else if (Grid.SelectedItem == null && _library != null)
            ShowNotes(_libraryNotes);
    }

    /// <summary>
    /// One row per laminate. The plain-number properties feed the grid's numeric
    /// formatting; the strings are the classification carried from Annex C/D.
    /// </summary>
    public class Row
    {
        /// <summary>
        /// A field rather than a property, so it gets no column; it keeps the resolved spec for the
        /// per-row notes lookup.
        /// </summary>
        internal LaminateSpec? Spec;

        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string Layup { get; set; } = "";
        public double Thickness { get; set; }
        public double FibreMass { get; set; }
        public double Psi { get; set; }
        public string Fibre { get; set; } = "";
        public string EL { get; set; } = "";
        public double? SigmaUf { get; set; }
        public double? SigmaUtOuter { get; set; }
        public double? SigmaUcInner { get; set; }
        public double? E { get; set; }
        public string Core { get; set; } = "";
        public double? CoreTauD { get; set; }
        public double? SMo { get; set; }
        public double? SMi { get; set; }
        public double? I { get; set; }
        public string Flags { get; set; } = "";
    }
}
