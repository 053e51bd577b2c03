// Stand-in for Eto.Forms GridView, headless: it keeps its rows, columns and selection; a cell names the row property it shows.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Eto.Forms
{
    public enum GridLines { None, Horizontal, Vertical, Both }

    public abstract class Cell { }

    public class TextBoxCell : Cell
    {
        public TextBoxCell(string property) { Property = property; }

        /// <summary>The row object's property the cell shows.</summary>
        public string Property { get; }
    }

    public class GridColumn : Widget
    {
        public string HeaderText { get; set; }
        public bool Editable { get; set; }
        public Cell DataCell { get; set; }
    }

    public class GridColumnCollection : ObservableCollection<GridColumn> { }

    public abstract class Grid : Control
    {
        int[] _rows = [];

        public event EventHandler<EventArgs> SelectionChanged;
        public GridColumnCollection Columns { get; } = [];
        public GridLines GridLines { get; set; }
        public bool AllowEmptySelection { get; set; } = true;

        public int SelectedRow
        {
            get => _rows.Length == 0 ? -1 : _rows[0];
            set => SelectedRows = value < 0 ? [] : [value];
        }

        public IEnumerable<int> SelectedRows
        {
            get => _rows;
            set
            {
                var rows = (value ?? []).ToArray();
                if (rows.SequenceEqual(_rows)) return;
                _rows = rows;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class GridView : Grid
    {
        IEnumerable<object> _store;

        /// <summary>A new store, or clearing the one shown, drops the selection, as on the desktop.</summary>
        public IEnumerable<object> DataStore
        {
            get => _store;
            set
            {
                if (_store is INotifyCollectionChanged old) old.CollectionChanged -= OnStoreChanged;
                _store = value;
                if (_store is INotifyCollectionChanged now) now.CollectionChanged += OnStoreChanged;
                SelectedRows = [];
            }
        }

        void OnStoreChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int n = _store.Count();
            SelectedRows = e.Action == NotifyCollectionChangedAction.Reset ? [] : SelectedRows.Where(r => r < n);
        }

        public object SelectedItem => SelectedRow < 0 ? null : _store?.ElementAtOrDefault(SelectedRow);
    }
}
