/*
 * Edits a project's stiffener profiles in a DataGrid and keeps each profile's Name in step with
 * its type and dimensions. Bind copies the project's profiles into a local observable collection
 * and subscribes to that collection and to every profile's PropertyChanged. The collection handler
 * extends that subscription to rows added or removed later, and the property handler rebuilds the
 * Name whenever a naming dimension changes. Commit writes the collection and the effective-flange
 * check box back to the project, and does nothing before the first Bind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using EvvoVo.Core;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Geometry;

namespace EvvoVo.Wpf;

/// <summary>Editable grid of T/L stiffeners with live calculated section
/// columns. The calculated outputs (Ash, Zmin, I, NA) are read-only. The Name
/// column is auto-generated from Type + dimensions.</summary>
public partial class ProfilesView : UserControl, IProjectView
{
    private bool _bound;
    private ObservableCollection<Profile> _items = new();

    public ProfilesView()
    {
        InitializeComponent();
        BuildColumns();
    }

    private void BuildColumns()
    {
        void Text(string h, string path, double w) => Grid.Columns.Add(new DataGridTextColumn
        {
            Header = h,
            Binding = new Binding(path) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = w,
        });
        void RO(string h, string path, double w, string? fmt = null)
        {
            var col = new DataGridTextColumn
            {
                Header = h,
                Width = w,
                IsReadOnly = true,
                Binding = new Binding(path) { StringFormat = fmt },
            };
            Grid.Columns.Add(col);
        }

        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Name (auto)",
            Binding = new Binding(nameof(Profile.Name)),
            Width = 200,
            IsReadOnly = true,                   // auto-generated
        });
        Grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Type",
            ItemsSource = SectionCalc.ProfileTypes,
            SelectedItemBinding = new Binding(nameof(Profile.Type)),
            Width = 90,
        });
        Text("Web h [mm]", nameof(Profile.Hw), 85);
        Text("Web tw [mm]", nameof(Profile.Tw), 85);
        Text("Flange bf [mm]", nameof(Profile.Bf), 95);
        Text("Flange tf [mm]", nameof(Profile.Tf), 95);
        Text("Plate bp [mm]", nameof(Profile.Bp), 90);
        Text("Plate tp [mm]", nameof(Profile.Tp), 90);
        RO("Ash [cm²]", nameof(Profile.CalcAshCm2), 80, "{0:0.00}");
        RO("Zmin [cm³]", nameof(Profile.CalcZminCm3), 85, "{0:0.00}");
        RO("I [cm⁴]", nameof(Profile.CalcICm4), 80, "{0:0.0}");
        RO("NA [mm]", nameof(Profile.CalcNaMm), 75, "{0:0.0}");
    }

    public void Bind(Project p)
    {
        // Handlers are detached from the previous collection and its profiles before it is
        // replaced, so a repeated Bind neither stacks handlers nor keeps renaming profiles that
        // are no longer shown.
        _items.CollectionChanged -= Items_CollectionChanged;
        foreach (var pr in _items) pr.PropertyChanged -= Profile_PropertyChanged;
        _items = new ObservableCollection<Profile>(p.Profiles);
        _items.CollectionChanged += Items_CollectionChanged;
        foreach (var pr in _items) pr.PropertyChanged += Profile_PropertyChanged;
        Grid.ItemsSource = _items;
        AutoFlange.IsChecked = p.AutoEffectiveFlange;
        _bound = true;
    }

    public void Commit(Project p)
    {
        if (!_bound) return;
        p.Profiles = _items.Where(m => !string.IsNullOrWhiteSpace(m.Name)).ToList();
        // IsChecked is a nullable bool, so an indeterminate (null) state is stored as false.
        p.AutoEffectiveFlange = AutoFlange.IsChecked == true;
    }

    /// <summary>Subscribe to dimension changes so the Name auto-regenerates
    /// when Type/Hw/Tw/Bf/Tf are edited.</summary>
    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (Profile pr in e.OldItems) pr.PropertyChanged -= Profile_PropertyChanged;
        if (e.NewItems != null)
            foreach (Profile pr in e.NewItems) pr.PropertyChanged += Profile_PropertyChanged;
    }

    private void Profile_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not Profile p) return;
        // Only Type, Hw, Tw, Bf and Tf feed the name. Edits to Bp, Tp or Name itself leave it
        // alone, which also keeps the Name assignment below from re-entering this branch.
        if (e.PropertyName is nameof(Profile.Type) or nameof(Profile.Hw) or nameof(Profile.Tw)
            or nameof(Profile.Bf) or nameof(Profile.Tf))
        {
            var auto = p.BuildAutoName();
            // Assigning only when the value differs skips a redundant set of Name.
            if (p.Name != auto) p.Name = auto;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var p = new Profile { Type = "flatbar", Hw = 100, Tw = 10, Bp = 200, Tp = 6 };
        // The initializer sets the dimensions before the profile is in the collection and
        // subscribed, so the name must be built here rather than by Profile_PropertyChanged.
        p.Name = p.BuildAutoName();
        _items.Add(p);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Profile src) return;
        // Name is not copied; it is rebuilt from the copied dimensions, as in Add_Click.
        var p = new Profile
        {
            Type = src.Type, Hw = src.Hw, Tw = src.Tw, Bf = src.Bf, Tf = src.Tf, Bp = src.Bp, Tp = src.Tp,
        };
        p.Name = p.BuildAutoName();
        _items.Add(p);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is Profile p) _items.Remove(p);
    }

    /// <summary>Handler for the effective-flange check box; the state is read
    /// on commit.</summary>
    private void AutoFlange_Changed(object sender, RoutedEventArgs e)
    {
    }

    private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
    }
}
