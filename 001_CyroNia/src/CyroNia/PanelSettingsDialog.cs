/*
 * Lets the user edit the scantling settings kept on a project JSON node. Each control starts from
 * the node's value, or from a built-in default when the key is missing or of another type. OK
 * writes all seven values back, rounded to each stepper's decimal places, while Cancel leaves the
 * node untouched. The dialog also shows the global prediction hit-rate from ScantlingPanel, and
 * Reset score clears it immediately, whether the dialog is then confirmed or cancelled.
 */
using Eto.Drawing;
using Eto.Forms;
using System.Text.Json.Nodes;

namespace CyroNia
{
    // Panel insight uses simple defaults; these knobs let the user tune them per project.
    public class PanelSettingsDialog : Dialog<bool>
    {
        private readonly JsonNode _proj;
        private readonly CheckBox _insights;
        private readonly NumericStepper _spacing, _tol, _web, _aspect;
        private readonly CheckBox _useFrame;
        private readonly NumericStepper _frame;

        public PanelSettingsDialog(JsonNode proj)
        {
            _proj = proj;
            Title = "Scantling settings";
            Padding = 10;
            Resizable = true;

            _insights = new CheckBox { Text = "Use insights (suggest kind / area when defining parts)",
                                       Checked = GetB(proj?["use_insights"], true) };

            _useFrame = new CheckBox { Text = "Use frame spacing for lengths of stiffeners",
                                   Checked = GetB(proj?["use_frame_spacing"], true) };
             // Frame spacing runs from 0 to 20 m in three decimals, with 0.6 m used when the
             // project has no value.
             _frame = NS(0, 20, 3);
             _frame.Value = GetD(proj?["frame_spacing_m"], 0.6);
            _spacing = NS(0, 10, 3);
            _spacing.Value = GetD(proj?["default_spacing_m"], 0.5);
            _tol = NS(0, 50, 2);
            _tol.Value = GetD(proj?["insight_z_tol_m"], 0.5);
            _web = NS(0, 2000, 0);
            _web.Value = GetD(proj?["insight_girder_web_mm"], 200);
            // The aspect ratio runs from 1 to 50 with one decimal, while every other stepper range
            // starts at zero.
            _aspect = NS(1, 50, 1);
            _aspect.Value = GetD(proj?["insight_plate_aspect"], 4.0);

            var ok = new Button { Text = "OK" };
            ok.Click += (s, e) => { Save(); Close(true); };
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => Close(false);
            DefaultButton = ok; AbortButton = cancel;

            var form = new DynamicLayout { Spacing = new Size(8, 6) };
            form.AddRow(_insights);
            form.AddRow(_useFrame); 
            Kv(form, "Frame spacing [m]:", _frame); 
            Kv(form, "Default stiffener spacing [m]:", _spacing);
            Kv(form, "Height match tolerance [m]:", _tol);
            Kv(form, "Girder web-height threshold [mm]:", _web);
            Kv(form, "Beam aspect threshold (L / w):", _aspect);

            // hit-rate so the user can see whether the predictions are paying off
            scoreLbl = new Label { Text = ScantlingPanel.ScoreSummary() };
            var reset = new Button { Text = "Reset score" };
            reset.Click += (s, e) => { ScantlingPanel.ResetScore(); scoreLbl.Text = ScantlingPanel.ScoreSummary(); };
            var gbox = new GroupBox { Text = "Prediction hit-rate (global)" };
            var score = new DynamicLayout { Padding = 6, Spacing = new Size(6, 6) };
            score.AddRow(scoreLbl);
            score.AddRow(new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                                          Items = { null, new StackLayoutItem(reset) } });
            gbox.Content = score;

            var outer = new DynamicLayout { Padding = 6, Spacing = new Size(6, 10) };
            outer.Add(form);
            outer.Add(gbox);
            outer.AddRow(new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                                Items = { null, new StackLayoutItem(ok), new StackLayoutItem(cancel) } });
            Content = outer;
        }

        /// <summary>
        /// Kept as a field so the reset handler can rewrite the label text after the score is
        /// cleared.
        /// </summary>
        private Label scoreLbl;

        private static NumericStepper NS(double min, double max, int dp) =>
            new NumericStepper { MinValue = min, MaxValue = max, DecimalPlaces = dp, Width = 100 };

        private static void Kv(DynamicLayout f, string l, Control c) =>
            f.AddRow(new Label { Text = l }, c);

        private void Save()
        {
            // Without a project node there is nowhere to store the values, so OK just closes.
            if (_proj == null) return;
            // An indeterminate check box, whose Checked is null, is saved as true, matching the
            // default used when loading.
            _proj["use_insights"] = _insights.Checked ?? true;
            _proj["use_frame_spacing"] = _useFrame.Checked ?? true;
            // Rounding matches each stepper's DecimalPlaces; for example, a frame spacing of
            // 0.60049 is stored as 0.6.
            _proj["frame_spacing_m"] = System.Math.Round(_frame.Value, 3);
            _proj["default_spacing_m"] = System.Math.Round(_spacing.Value, 3);
            _proj["insight_z_tol_m"] = System.Math.Round(_tol.Value, 2);
            _proj["insight_girder_web_mm"] = System.Math.Round(_web.Value, 0);
            _proj["insight_plate_aspect"] = System.Math.Round(_aspect.Value, 1);
        }

        /// <summary>
        /// A missing node gives the default, and a node of another type, such as a string, makes
        /// GetValue throw, which also falls back to the default.
        /// </summary>
        private static bool GetB(JsonNode n, bool d) { try { return n == null ? d : n.GetValue<bool>(); } catch { return d; } }
        private static double GetD(JsonNode n, double d) { try { return n == null ? d : n.GetValue<double>(); } catch { return d; } }
    }
}
