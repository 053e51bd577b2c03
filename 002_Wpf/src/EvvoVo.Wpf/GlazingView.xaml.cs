/*
 * Edits the windows of one group inside a Project. Bind copies references to the group's Glazing
 * objects into an observable list that the grid shows, so edits in the grid change the project's
 * own objects. Commit writes that list back in grid order. New, Delete and Move keep both lists in
 * step. Calc_Click commits, checks every row with IsoGlazing and writes formatted results into the
 * read-only columns, and ShowDetail shows the working for the selected row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;

namespace EvvoVo.Wpf;

/// <summary>
/// The windows of one structure group: one editable grid plus the check
/// results for each row, with the selected row's working shown below.
/// </summary>
public partial class GlazingView : UserControl, IProjectView
{
    /// <summary>
    /// Fixed choice lists for the combo columns; the chosen string is written into the bound
    /// Glazing property unchanged.
    /// </summary>
    public static readonly string[] Areas = { "area_1", "area_2a", "area_2b", "area_3", "area_4" };
    public static readonly string[] Shapes = { "rectangular", "circular" };
    public static readonly string[] Edges = { "simply_supported", "semi_fixed" };

    /// <summary>
    /// The filter key for this view: rows whose Group equals it are loaded by Bind, and Commit
    /// stamps it on every row it writes back.
    /// </summary>
    private readonly string _group;
    private readonly ObservableCollection<Glazing> _rows = new();
    private Project? _project;
    /// <summary>
    /// Kept so ApplyFrontVisibility can hide or show the column later; it stays null until
    /// BuildColumns has run.
    /// </summary>
    private DataGridCheckBoxColumn? _frontCol;

    public GlazingView(string title, string group)
    {
        InitializeComponent();
        _group = group;
        TitleText.Text = title;
        BuildColumns();
        // The columns are built before the grid gets its items.
        Grid.ItemsSource = _rows;
    }

    /// <summary>
    /// The Front column does not apply to a sailing yacht, so it is collapsed
    /// whenever the ship type names one.
    /// </summary>
    private void ApplyFrontVisibility(Project? p)
    {
        if (_frontCol is null) return;
        // A case-insensitive substring test, so "Sailing yacht" hides the column; a null ShipType
        // becomes "" and leaves it visible.
        var sailing = (p?.ShipType ?? "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
        _frontCol.Visibility = sailing ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BuildColumns()
    {
        void Combo(string head, string path, string[] items)
        {
            Grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = head,
                ItemsSource = items,
                SelectedItemBinding = new System.Windows.Data.Binding(path),
            });
        }

        Text("Name", "Name", width: "*");
        Combo("Area", nameof(Glazing.Area), Areas);
        _frontCol = new DataGridCheckBoxColumn { Header = "Front", Binding = new System.Windows.Data.Binding(nameof(Glazing.Front)) };
        Grid.Columns.Add(_frontCol);
        // The combo list comes off the same table the calc does, so adding a
        // row there puts it here too.
        Combo("Material", nameof(Glazing.Material), IsoGlazing.MaterialNames().ToArray());
        Combo("Shape", nameof(Glazing.Shape), Shapes);
        Combo("Edge", nameof(Glazing.Edge), Edges);
        Text("b [mm]", nameof(Glazing.BMm));
        Text("a [mm]", nameof(Glazing.AMm));
        Text("Crown c [mm]", nameof(Glazing.CrownMm));
        Text("Sides held", nameof(Glazing.HeldSides));
        Text("t built [mm]", nameof(Glazing.ActualTMm));
        // These columns are read-only and empty until Calc_Click fills the Res* strings.
        foreach (var (head, path) in new[]
        {
            ("p [kPa]", nameof(Glazing.ResP)),
            ("t req [mm]", nameof(Glazing.ResT)),
            ("Util", nameof(Glazing.ResUtil)),
            ("Status", nameof(Glazing.ResStatus)),
            ("Governed by", nameof(Glazing.ResGov)),
        })
        {
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = head,
                IsReadOnly = true,
                Binding = new System.Windows.Data.Binding(path),
            });
        }

        // A width of "*" takes the remaining space, and any other string gives Auto.
        void Text(string head, string path, string width = "Auto")
        {
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = head,
                Binding = new System.Windows.Data.Binding(path),
                Width = width == "*" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
            });
        }
    }

    public void Bind(Project p)
    {
        _project = p;
        _rows.Clear();
        // Only this group's rows are taken; the other groups' glazings stay in the project
        // untouched.
        foreach (var g in p.Glazings.Where(g => g.Group == _group)) _rows.Add(g);
        CountText.Text = $"{_rows.Count} item(s)";
        ApplyFrontVisibility(p);
        UpdateMoveButtons();
    }

    public void Commit(Project p)
    {
        // The group's rows are dropped and re-added, so they end up after every other group's
        // entries, in grid order.
        p.Glazings.RemoveAll(g => g.Group == _group);
        foreach (var g in _rows)
        {
            g.Group = _group;
            p.Glazings.Add(g);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Numbered from the current count, so with three rows the new one is "Window 4"; after a
        // delete, names can repeat. Hull windows start in area_2b, and every other group starts in
        // area_3.
        var g = new Glazing
        {
            Name = $"Window {_rows.Count + 1}",
            Group = _group,
            Area = _group == "hull" ? "area_2b" : "area_3",
            Material = "PMMA",
            BMm = 400,
            AMm = 700,
            ActualTMm = 8,
        };
        _rows.Add(g);
        // Added to the project at once so a check sees it before any Commit; a later Commit
        // removes it and adds it back, so it is not duplicated.
        _project?.Glazings.Add(g);
        CountText.Text = $"{_rows.Count} item(s)";
        UpdateMoveButtons();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Glazing g) return;
        var name = string.IsNullOrWhiteSpace(g.Name) ? "this window" : g.Name;
        // No is the default button, and any answer but Yes leaves the row in place.
        if (System.Windows.MessageBox.Show(
                $"Delete \"{name}\"?\n\nIts dimensions, material, build-up and notes go with it. This cannot be undone.",
                "Delete glazing", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes) return;
        _rows.Remove(g);
        _project?.Glazings.Remove(g);
        CountText.Text = $"{_rows.Count} item(s)";
        // The detail panel reads the object the removed row was bound to;
        // without this it keeps describing a window that is gone.
        ShowDetail();
        UpdateMoveButtons();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowDetail();
        UpdateMoveButtons();
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    /// <summary>
    /// Reorders the row within this group only.
    /// </summary>
    private void Move(int delta)
    {
        if (Grid.SelectedItem is not Glazing g) return;
        int i = _rows.IndexOf(g);
        int j = i + delta;
        // Stops moves past either end, for example Up on row 0 gives j = -1.
        if (i < 0 || j < 0 || j >= _rows.Count) return;
        _rows.Move(i, j);
        // Reorder the project list too; Commit re-adds this group's rows in
        // grid order.
        if (_project is not null) Commit(_project);
        Grid.SelectedItem = g;
        Grid.ScrollIntoView(g);
        UpdateMoveButtons();
    }

    private void UpdateMoveButtons()
    {
        // Returns early if either named button is still null.
        if (UpBtn is null || DownBtn is null) return;
        int i = Grid.SelectedItem is Glazing g ? _rows.IndexOf(g) : -1;
        // With three rows and row 2 selected, Up is enabled and Down is not; with no selection
        // both are disabled.
        UpBtn.IsEnabled = i > 0;
        DownBtn.IsEnabled = i >= 0 && i < _rows.Count - 1;
    }

    private void ShowDetail()
    {
        if (_project is null || Grid.SelectedItem is not Glazing g)
        {
            DetailBox.Visibility = Visibility.Collapsed;
            return;
        }
        // Only the first result of the check is shown; if there is none, the panel is hidden.
        var r = IsoGlazing.Check(_project, g).FirstOrDefault();
        if (r is null)
        {
            DetailBox.Visibility = Visibility.Collapsed;
            return;
        }
        DetailBox.Visibility = Visibility.Visible;
        DetailTitle.Text = r.Name + "   —   " + r.Clause;
        DetailFormula.Text = r.Formula;
        DetailExpr.Text = r.Expr;
        DetailRows.ItemsSource = r.Detail.Select(kv =>
            new { K = kv.Key, V = kv.Value?.ToString() ?? "" }).ToList();
        DetailNotes.ItemsSource = r.Notes;
    }

    private void Calc_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        // Committed first so the project holds this group's current rows and order when each row
        // is checked against it.
        Commit(_project);
        int failed = 0;
        foreach (var g in _rows)
        {
            var r = IsoGlazing.Check(_project, g).FirstOrDefault();
            if (r is null) continue;
            // Invariant formatting, for example a pressure of 12.34 gives "12.3" and a utilisation
            // of 0.873 gives "87%".
            g.ResP = r.Pressure?.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            g.ResT = r.Required.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            g.ResUtil = r.Utilisation is { } u ? $"{u * 100:0}%" : "n/a";
            // An unknown pass state gives an empty status and is not counted as exceeded.
            g.ResStatus = r.Passes is { } ok ? (ok ? "OK" : "EXCEEDED") : "";
            g.ResGov = r.Detail.TryGetValue("governed by", out var gov) ? gov.ToString() ?? "" : "";
            if (r.Passes == false) failed++;
        }
        // Redraws the rows so the new result strings appear.
        Grid.Items.Refresh();
        ShowDetail();
        CountText.Text = failed == 0
            ? $"{_rows.Count} item(s) — all pass"
            : $"{_rows.Count} item(s) — {failed} exceed";
    }
}
