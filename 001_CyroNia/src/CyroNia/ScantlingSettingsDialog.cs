/*
 * Builds a modal Eto dialog that edits two ScantlingSettings values: the automatic-thickness flag
 * and the stock thickness list. The controls start from the current settings, and every edit to
 * the list re-parses it to refresh a live preview. OK parses the text again and refuses an empty
 * result with a warning while staying open. Otherwise it writes both settings, echoes them to the
 * command line and closes with true. Cancel closes with false and changes nothing.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace CyroNia
{
    /// <summary>
    /// The settings dialog: automatic built thickness and the stock thickness list.
    ///
    /// Nothing is saved until OK is pressed; on OK the dialog saves and reports it
    /// on the command line.
    /// </summary>
    public class ScantlingSettingsDialog : Dialog<bool>
    {
        private readonly CheckBox _auto;
        private readonly TextBox _list;
        private readonly Label _preview;

        public ScantlingSettingsDialog()
        {
            Title    = "Valvivel Scantling — settings";
            Padding  = new Padding(10);
            Resizable = true;
            MinimumSize = new Size(560, 300);

            _auto = new CheckBox
            {
                Text = "Write the built thickness automatically from the calculation",
                Checked = ScantlingSettings.AutoStandardThickness,
            };

            // Only the numbers survive: Format renders the list as text here, and Parse turns the
            // text back into numbers on OK.
            _list = new TextBox { Text = ScantlingSettings.Format(ScantlingSettings.Thicknesses) };
            _list.TextChanged += (s, e) => ShowPreview();

            _preview = new Label { TextColor = Colors.Gray };

            var reset = new Button { Text = "Reset to default" };
            // Reset only rewrites the text box; the default list is saved only if OK is pressed
            // afterwards.
            reset.Click += (s, e) => _list.Text = ScantlingSettings.Format(ScantlingSettings.DefaultList);

            var ok = new Button { Text = "OK" };
            ok.Click += (s, e) =>
            {
                double[] parsed = ScantlingSettings.Parse(_list.Text);
                // An empty parse covers both a blank field and text with no readable numbers;
                // returning keeps the dialog open for correction.
                if (parsed.Length == 0)
                {
                    MessageBox.Show(this,
                        "The thickness list is empty or unreadable, so it has not been saved. "
                      + "Separate the sizes with commas, e.g. 3, 4, 5, 6, 8.",
                        "Valvivel Scantling", MessageBoxType.Warning);
                    return;
                }

                // Both settings are written only after the list passes the check above, so a
                // rejected list also leaves the checkbox unsaved.
                ScantlingSettings.Thicknesses              = parsed;
                // Checked is a nullable bool; comparing with true treats an indeterminate null as
                // off.
                ScantlingSettings.AutoStandardThickness    = _auto.Checked == true;

                RhinoApp.WriteLine(
                    "Valvivel Scantling: settings saved — automatic thickness "
                  + (_auto.Checked == true ? "ON" : "OFF")
                  + ", list " + ScantlingSettings.Format(parsed) + " mm.");
                Close(true);
            };

            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => Close(false);

            // These bindings let Enter trigger OK and Escape trigger Cancel.
            DefaultButton = ok;
            AbortButton   = cancel;

            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(8, 8) };

            layout.AddRow(new Label { Text = "Built thickness", Font = new Font(SystemFont.Bold) });
            layout.AddRow(_auto);
            layout.AddRow(new Label
            {
                Text = "Rounds the calculated requirement UP to the next size on the list — "
                     + "a required 10,15 mm becomes 12. Never down: the requirement is a "
                     + "minimum, so the nearest size is not good enough.\n\n"
                     + "Only fills a thickness that is still blank. A plate that already "
                     + "carries one keeps it; use \"Apply standard thickness\" in the panel's "
                     + "More menu to overwrite deliberately.",
                TextColor = Colors.Gray,
                Wrap = WrapMode.Word,
            });

            layout.AddRow(new Label { Text = "Stock thicknesses [mm], comma separated:" });
            layout.AddRow(_list);
            layout.AddRow(_preview);
            layout.AddRow((Control[])null);

            // The expanding empty item between Reset and the other buttons pushes Cancel and OK to
            // the right edge.
            layout.AddRow(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items =
                {
                    reset,
                    new StackLayoutItem(null, expand: true),
                    cancel,
                    ok,
                },
            });

            Content = layout;
            // Runs once here so the preview is filled before any text change has fired.
            ShowPreview();
        }

        private void ShowPreview()
        {
            double[] parsed = ScantlingSettings.Parse(_list.Text);
            if (parsed.Length == 0)
            {
                _preview.Text      = "Nothing readable in that list.";
                _preview.TextColor = Colors.Red;
                return;
            }

            // The fixed sample 10.15 shows how the list rounds. The code treats a result of zero
            // or less as no size on the list reaching it.
            double example = ScantlingSettings.NextUp(10.15, parsed);
            _preview.Text = $"{parsed.Length} sizes: {ScantlingSettings.Format(parsed)}"
                          + $"   ·   a required 10,15 mm would be written as "
                          + (example > 0
                                ? example.ToString("0.##") + " mm"
                                : "nothing — 10,15 exceeds every size on the list");
            // Restores grey, since an earlier unreadable list may have turned the label red.
            _preview.TextColor = Colors.Gray;
        }
    }
}
