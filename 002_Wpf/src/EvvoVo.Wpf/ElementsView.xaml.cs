/*
 * Grid editor for one kind of element (beam, stiffener or plate), limited to either superstructure
 * or non-superstructure elements by whether Area starts with "superstructure". SetSource supplies
 * the shared element collection, wrapped in a filtered view. Bind supplies the project, fills the
 * area, material and profile drop-downs, and picks the default material. Both recompute the
 * as-built Z of matching non-plate elements through SectionCalc, and committed profile or spacing
 * edits trigger that again. New and Delete change the shared collection directly, then refresh the
 * view and the item count; Commit does nothing because edits reach the elements through the
 * bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EvvoVo.Core.Domain;
using SectionCalc = EvvoVo.Core.Geometry.SectionCalc;

namespace EvvoVo.Wpf;

/// Beams, Stiffeners and Plates as their own tabs. One component, parameterised.
public partial class ElementsView : UserControl, IProjectView
{
    public static readonly string[] Areas =
    {
        "bottom","bottom_side","bottom_aft","inner_bottom","side",
        "strength_deck_fwd","strength_deck_aft","accommodation_deck","car_deck",
        "cargo_deck","crossdeck","tank_bulkhead","watertight_bulkhead",
        "collision_bulkhead","superstructure_front","superstructure_side","superstructure_deck"
    };

    private readonly string _kind;     // beam / stiffener / plate
    private readonly bool _super;
    private readonly string _defaultArea;
    private DataGridComboBoxColumn? _areaCol;
    public event Action<Element>? Activated;
    private ObservableCollection<Element>? _all;
    private ICollectionView? _view;
    private DataGridComboBoxColumn? _matCol;
    private DataGridComboBoxColumn? _profCol;
    private DataGridTextColumn? _zCol;
    private DataGridTextColumn? _spacingCol;
    private Project? _proj;
    /// <summary>
    /// Must match the Manual text in ProfileNameConverter, so picking this entry converts back to a
    /// null Profile.
    /// </summary>
    private const string ManualProfile = "(manual)";
    private string _defaultMaterial = "";

    public ElementsView(string title, string kind, bool super)
    {
        InitializeComponent();
        _kind = kind; _super = super;
        // A superstructure view always starts new rows in superstructure_side, so they pass its
        // own filter; otherwise plates start in "bottom" and the rest in "side".
        _defaultArea = super ? "superstructure_side"
                     : kind == "plate" ? "bottom" : "side";
        TitleText.Text = title;
        BuildColumns();
        // Only in test mode, double-clicking a row raises Activated with the selected element.
        if (App.TestMode)
            Grid.MouseDoubleClick += (s, e) =>
            {
                if (Grid.SelectedItem is Element el) Activated?.Invoke(el);
            };
        // Z comes from the profile - it is meaningless (and misleading) on
        // a plate, and cannot be typed on a profiled element, so lock it
        // rather than let the user type a figure that will not be used.
        Grid.BeginningEdit += (s, e) =>
        {
            // Only elements that have a computed ResAsBuiltZ are locked; while it is null, Z can
            // still be typed.
            if (_zCol != null && e.Column == _zCol
                && e.Row?.Item is Element el && el.ResAsBuiltZ.HasValue)
                e.Cancel = true;
        };
        // Picking a wider profile (or changing an element's spacing) changes
        // the as-built modulus.
        Grid.CellEditEnding += (s, e) =>
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (e.Column != _profCol && e.Column != _spacingCol) return;
            // Deferred with BeginInvoke because CellEditEnding fires before the binding writes the
            // new value to the element; a direct call would recompute from the old profile or
            // spacing.
            Dispatcher.BeginInvoke(new Action(() => { RefreshAsBuiltZ(); RefreshRows(); }));
        };
    }

    private void BuildColumns()
    {
        // identity
        DataGridTextColumn Text(string k, string path, double w)
        {
            var c = new DataGridTextColumn { Header = k,
                Binding = new Binding(path), Width = w };
            Grid.Columns.Add(c);
            return c;
        }
        Text("Name", "Name", 170);
        Grid.Columns.Add(_areaCol = new DataGridComboBoxColumn
        { Header = "Area", ItemsSource = Areas,
          SelectedItemBinding = new Binding("Area"), Width = 160 });
        // Empty until Bind supplies the project's material names.
        Grid.Columns.Add(_matCol = new DataGridComboBoxColumn
        { Header = "Material",
          SelectedItemBinding = new Binding("Material"), Width = 130 });
        Text("x/L", "XL", 70);
        Text("z0", "Z0", 70);
        // Plates reuse Spacing and Span as their short and long sides, and _spacingCol stays null
        // for them, so spacing edits on a plate trigger no recompute.
        if (_kind == "plate")
        {
            Text("short b [m]", "Spacing", 85);
            Text("long l [m]", "Span", 85);
        }
        else
        {
            _spacingCol = Text("s [m]", "Spacing", 70);
            Text("span [m]", "Span", 80);
        }
        if (_kind == "plate")
        {
            // Plate uses ACTUAL thickness; there is no profile on a plate.
            Text("t [mm]", "ActualT", 70);
        }
        else
        {
            Grid.Columns.Add(_profCol = new DataGridComboBoxColumn
            { Header = "Profile", Width = 210,
              SelectedItemBinding = new Binding("Profile")
              { Converter = new ProfileNameConverter() } });
            _zCol = Text("Z [cm³]", "ZEffective", 80);
            // "0.##" drops trailing zeros, e.g. 123.456 shows as "123.46" and 80 as "80".
            _zCol.Binding.StringFormat = "0.##";
        }
        // results
        RO("p [kN/m²]", "ResP", 80);
        RO("Required", "ResRequired", 90);
        RO("Util", "ResUtil", 60);
        RO("Status", "ResStatus", 90);
    }

    private void RO(string h, string path, double w)
    {
        Grid.Columns.Add(new DataGridTextColumn { Header = h,
            Binding = new Binding(path), Width = w, IsReadOnly = true });
    }

    /// Rebind after a calculation, preserving the column widths the user sized.
    public void RefreshRows()
    {
        // Any pending cell edit is committed before the source is detached, and failures are
        // ignored.
        try { Grid.CommitEdit(); } catch { }
        // Setting the source to null and back makes every row read the result properties again.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _view;
        UpdateCount();
    }

    public void SetSource(ObservableCollection<Element> all)
    {
        _all = all;
        _view = new ListCollectionView(all) { Filter = o =>
            Match(o as Element) };
        Grid.ItemsSource = _view;
        RefreshAsBuiltZ();
        UpdateCount();
    }

    private bool Match(Element? e) =>
        e != null && e.Kind == _kind &&
        (_super ? ElementIsSuper(e) : !ElementIsSuper(e));

    /// <summary>
    /// A null Area counts as not superstructure.
    /// </summary>
    private static bool ElementIsSuper(Element e) =>
        (e.Area ?? "").StartsWith("superstructure");

    private void RefreshAsBuiltZ()
    {
        // Needs both SetSource and Bind; whichever of them runs second fills in the values.
        if (_all == null || _proj == null) return;
        foreach (var e in _all)
            if (Match(e) && e.Kind != "plate")
                e.ResAsBuiltZ = SectionCalc.AsBuiltZ(_proj, e);
    }

    public void Bind(Project p)
    {
        _proj = p;
        // t is true only for these four hull types.
        bool t = p.Vessel.HullType == "twin_hull" || p.Vessel.HullType == "catamaran"
              || p.Vessel.HullType == "wave_piercer" || p.Vessel.HullType == "swath";
        if (_areaCol != null)
        {
            var areas = Areas.ToList();
            if (t)
            {
                // crossdeck is at index 10, so wetdeck goes to 11 and wetdeck_connection to 12,
                // just before tank_bulkhead.
                int i = areas.IndexOf("crossdeck") + 1;
                areas.Insert(i, "wetdeck"); areas.Insert(i + 1, "wetdeck_connection");
            }
            _areaCol.ItemsSource = areas;
        }
        var mats = p.Materials.Select(m => m.Name)
                              .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (_matCol != null) _matCol.ItemsSource = mats;
        // Uses the project's default when it is not blank, else the first named material, else "".
        _defaultMaterial = !string.IsNullOrWhiteSpace(p.DefaultMaterial) ? p.DefaultMaterial
            : mats.Count > 0 ? mats[0] : "";
        if (_profCol != null)
        {
            // "(manual)" always comes first, followed by the non-blank profile names.
            var names = new System.Collections.Generic.List<string>{ ManualProfile };
            names.AddRange(p.Profiles.Select(pr => pr.Name)
                                     .Where(n => !string.IsNullOrWhiteSpace(n)));
            _profCol.ItemsSource = names;
        }
        RefreshAsBuiltZ();
        _view?.Refresh();
        UpdateCount();
    }

    public void Commit(Project p) { }

    private void New_Click(object s, RoutedEventArgs e)
    {
        if (_all == null) return;
        _all.Add(new Element
        {
            Kind = _kind,
            Area = _defaultArea,
            Name = "New " + _kind,
            Material = _defaultMaterial,
            Spacing = 0.5,
            Span = 1.0,
        });
        _view?.Refresh(); UpdateCount();
    }

    private void Delete_Click(object s, RoutedEventArgs e)
    {
        if (_all == null || Grid.SelectedItem is not Element sel) return;
        // No is the default button, so pressing Enter does not delete.
        if (MessageBox.Show(
                $"Delete \"{(string.IsNullOrWhiteSpace(sel.Name) ? "this element" : sel.Name)}\"?" +
                "\n\nIts geometry, profile and material go with it. This cannot be undone.",
                "Delete element",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes)
            return;
        _all.Remove(sel);
        _view?.Refresh(); UpdateCount();
    }

    private void UpdateCount()
    {
        // Counts matching elements in the whole shared collection, not the grid rows.
        var n = _all == null ? 0 : _all.Count(Match);
        CountText.Text = $"{n} item(s)";
    }
}
