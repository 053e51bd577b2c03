// Stand-in for Eto.Forms list controls (DropDown, ListBox), headless: items and selection are kept.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Eto.Forms
{
    public class ListItem
    {
        string _key;
        public string Text { get; set; }
        public string Key { get => _key ?? Text; set => _key = value; }
        public override string ToString() => Text;
    }

    public class ListItemCollection : ObservableCollection<ListItem>
    {
        public void Add(string text) => Add(new ListItem { Text = text });
    }

    public abstract class ListControl : CommonControl
    {
        int _index = -1;

        protected ListControl()
        {
            // Clearing the list, or removing the selected item at its end, leaves nothing selected.
            Items.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset || _index >= Items.Count) SelectedIndex = -1;
            };
        }

        public event EventHandler<EventArgs> SelectedIndexChanged;
        public ListItemCollection Items { get; } = [];

        public int SelectedIndex
        {
            get => _index;
            set
            {
                value = Math.Max(value, -1);
                if (value == _index || value >= Items.Count) return; // out of range is ignored, as on the desktop
                _index = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedValue => _index < 0 ? null : Items[_index];
        public string SelectedKey => _index < 0 ? null : Items[_index].Key;
    }

    public class DropDown : ListControl { }

    public class ListBox : ListControl { }
}
