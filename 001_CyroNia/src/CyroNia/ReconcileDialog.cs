using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace CyroNia
{
    /// <summary>
    /// The model and the stored element disagree: one line per measurement, stored → model.
    /// The ticked lines are taken from the model; OK returns true, Cancel false.
    /// </summary>
    public class ReconcileDialog : Dialog<bool>
    {
        private readonly List<(CheckBox box, string key)> _lines = new List<(CheckBox, string)>();

        public ReconcileDialog(List<(string text, string key)> diffs)
        {
            Title = "Model differs from the stored element";
            Padding = 10;
            Resizable = true;

            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(6, 6) };
            layout.AddRow(new Label { Text = "The model measures differently. Tick what to take from the model:" });
            foreach (var (text, key) in diffs)
            {
                var box = new CheckBox { Text = text, Checked = true };
                _lines.Add((box, key));
                layout.AddRow(box);
            }

            var ok = new Button { Text = "OK" };
            ok.Click += (s, e) => Close(true);
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => Close(false);
            DefaultButton = ok;
            AbortButton = cancel;
            layout.AddRow(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items = { null, ok, cancel },
            });
            Content = layout;
        }

        /// <summary>The element keys to take from the model.</summary>
        public IEnumerable<string> ApplyKeys => _lines.Where(l => l.box.Checked == true).Select(l => l.key).ToList();
    }
}
