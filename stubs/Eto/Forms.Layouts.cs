// Stand-in for Eto.Forms layouts (StackLayout, DynamicLayout, GroupBox, Scrollable, TabControl): they keep their children.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public class StackLayoutItem
    {
        public StackLayoutItem(Control control, bool expand = false) { Control = control; Expand = expand; }
        public Control Control { get; set; }
        public bool Expand { get; set; }

        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    public class StackLayout : Panel
    {
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public int Spacing { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }

        /// <summary>A null item, or an item without a control, is a spacer.</summary>
        public Collection<StackLayoutItem> Items { get; } = [];

        public override IEnumerable<Control> Controls => Items.Select(i => i?.Control).Where(c => c != null);
    }

    public abstract class DynamicItem { }

    public class DynamicControl : DynamicItem
    {
        /// <summary>Null for an empty cell, which takes up the spare space.</summary>
        public Control Control { get; set; }
        public bool? XScale { get; set; }
        public bool? YScale { get; set; }
    }

    public class DynamicRow : DynamicItem
    {
        public Collection<DynamicItem> Items { get; } = [];
    }

    /// <summary>Lays its controls out in rows; each Add makes a one-cell row, each AddRow a row of cells.</summary>
    public class DynamicLayout : Panel
    {
        public new Padding? Padding { get; set; }
        public Size? Spacing { get; set; }
        public Collection<DynamicRow> Rows { get; } = [];

        public DynamicControl Add(Control control, bool? xscale = null, bool? yscale = null)
        {
            var item = new DynamicControl { Control = control, XScale = xscale, YScale = yscale };
            var row = new DynamicRow();
            row.Items.Add(item);
            Rows.Add(row);
            return item;
        }

        /// <summary>AddRow((Control[])null) adds an empty row, a spacer.</summary>
        public DynamicRow AddRow(params Control[] controls)
        {
            var row = new DynamicRow();
            foreach (var c in controls ?? []) row.Items.Add(new DynamicControl { Control = c });
            Rows.Add(row);
            return row;
        }

        public override IEnumerable<Control> Controls =>
            Rows.SelectMany(r => r.Items).OfType<DynamicControl>().Select(i => i.Control).Where(c => c != null);
    }

    public class GroupBox : Panel
    {
        public string Text { get; set; }
    }

    public class Scrollable : Panel
    {
        public BorderType Border { get; set; } = BorderType.Bezel;
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;
    }

    public class TabPage : Panel
    {
        public string Text { get; set; }
    }

    public class TabControl : Container
    {
        int _index = -1;

        public TabControl()
        {
            // The first page added is selected; removing the selected last page selects the one before it.
            Pages.CollectionChanged += (s, e) => SelectedIndex = Pages.Count == 0 ? -1 : Math.Clamp(_index, 0, Pages.Count - 1);
        }

        public event EventHandler<EventArgs> SelectedIndexChanged;
        public ObservableCollection<TabPage> Pages { get; } = [];

        public int SelectedIndex
        {
            get => _index;
            set
            {
                if (value == _index || value >= Pages.Count || value < -1) return;
                _index = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override IEnumerable<Control> Controls => Pages;
    }
}
