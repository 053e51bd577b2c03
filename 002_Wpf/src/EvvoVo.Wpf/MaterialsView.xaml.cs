/*
 * Edits a project's material list through a DataGrid whose columns are built in code. Bind copies
 * the project's materials into a local observable collection, which the grid and the add and
 * remove buttons then change. Commit writes that collection back, so additions and removals reach
 * the project only on Commit, while field edits change the shared Material objects directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EvvoVo.Core;
using EvvoVo.Core.Domain;

namespace EvvoVo.Wpf;

/// <summary>Editable grid of structural plate materials.
/// Mechanical properties are edited as plain text boxes; the
/// 'f1 (override)' column edits the material's F1 value directly.</summary>
public partial class MaterialsView : UserControl, IProjectView
{
    /// <summary>
    /// Stays false until Bind runs, so a Commit before any Bind leaves the project's materials
    /// untouched instead of replacing them with the empty initial collection.
    /// </summary>
    private bool _bound;
    private ObservableCollection<Material> _items = new();

    public MaterialsView()
    {
        InitializeComponent();
        BuildColumns();
    }

    private void BuildColumns()
    {
        void Text(string h, string path, double w) => Grid.Columns.Add(new DataGridTextColumn
        {
            Header = h,
            Binding = new Binding(path),
            Width = w,
        });

        Text("Name", nameof(Material.Name), 180);
        Grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Type",
            ItemsSource = new[] { "aluminium", "steel" },
            SelectedItemBinding = new Binding(nameof(Material.MaterialClass)),
            Width = 100,
        });
        Text("Grade", nameof(Material.Grade), 110);
        Text("Temper", nameof(Material.Temper), 90);
        Text("Condition", nameof(Material.Condition), 120);
        Text("ReH", nameof(Material.Reh), 80);
        Text("σf", nameof(Material.SigmaF), 80);
        Text("f1 (override)", nameof(Material.F1), 90);
    }

    public void Bind(Project p)
    {
        _items = new ObservableCollection<Material>(p.Materials);
        Grid.ItemsSource = _items;
        _bound = true;
    }

    public void Commit(Project p)
    {
        if (!_bound) return;
        // Rows whose Name is null, empty or whitespace are dropped, so clearing a material's name
        // deletes it on commit.
        p.Materials = _items.Where(m => !string.IsNullOrWhiteSpace(m.Name)).ToList();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        _items.Add(new Material { Name = "New material", MaterialClass = "aluminium" });
    }

    private void AddStd_Click(object sender, RoutedEventArgs e)
    {
        // HashSet.Add returns false for a name already seen. A library entry whose name matches a
        // material already in the grid is therefore skipped, and a name repeated within the
        // library is added once.
        var have = _items.Select(m => m.Name).ToHashSet();
        foreach (var m in Materials.DefaultLibrary())
            if (have.Add(m.Name)) _items.Add(m);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is Material m) _items.Remove(m);
    }
}
