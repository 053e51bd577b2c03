/*
 * Modal dialog listing project summaries. It returns true with SelectedId set when a project is
 * opened, or false on cancel. Each list item stores its project id as a string Key, and
 * CommitSelection parses that back into SelectedId before the dialog closes.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using EvvoVo.Data;

namespace CyroNia
{
    /// <summary>
    /// Eto list dialog used to choose a project from the database.
    /// </summary>
    public class DbProjectPicker : Dialog<bool>
    {
        private readonly ListBox _list = new ListBox();
        /// <summary>
        /// Stays -1 when nothing parsable is selected, for example when Open is clicked on an empty
        /// list, even though the result is true.
        /// </summary>
        public long SelectedId { get; private set; } = -1;

        public DbProjectPicker(List<ProjectSummary> projects)
        {
            Title = "Open project from database";
            Padding = 10;
            MinimumSize = new Size(360, 300);
            Resizable = true;

            foreach (var p in projects)
                _list.Items.Add(new ListItem { Text = $"{p.Name}   [{p.Ruleset}]", Key = p.Id.ToString() });
            // The first project is preselected, so Enter, through DefaultButton, opens it straight
            // away.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;

            var open = new Button { Text = "Open" };
            open.Click += (s, e) => { CommitSelection(); Close(true); };
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => Close(false);

            DefaultButton = open;
            AbortButton = cancel;

            // A double-click behaves like clicking Open.
            _list.MouseDoubleClick += (s, e) => { CommitSelection(); Close(true); };

            var layout = new DynamicLayout
            {
                Padding = 6,
                Spacing = new Size(6, 8),
            };
            layout.Add(new Label { Text = "Select a project:" });
            // The list takes the extra vertical space when the dialog is resized.
            layout.Add(_list, null, true);
            layout.AddRow(new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Items = { null, open, cancel },
            });
            Content = layout;
        }

        private void CommitSelection()
        {
            if (_list.SelectedValue is ListItem li && long.TryParse(li.Key, out var id))
                SelectedId = id;
        }
    }
}
