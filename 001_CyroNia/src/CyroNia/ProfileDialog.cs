/*
 * Builds a modal dialog that defines one stiffener profile from a type and the web, flange and
 * attached-plate sizes. Every value or type change runs Refresh, which redraws the section
 * preview, updates the suggested name and shows the section modulus and web area. On "Add profile"
 * a blank name falls back to the suggested one, which must not match an existing project profile,
 * and the web must be nonzero. Only then is Profile filled with values rounded to two decimals and
 * the dialog closes with true. Cancel closes with false and leaves Profile null.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using Eto.Drawing;
using Eto.Forms;

namespace CyroNia;

/// <summary>Define a new stiffener profile (flat bar / T / angle / bulb). The web can carry an
/// attached plate (bp, tp).</summary>
public class ProfileDialog : Dialog<bool>
{
    private static readonly string[] Types = { "flatbar", "tee", "angle", "bulb" };
    public JsonObject Profile { get; private set; }

    private readonly TextBox _name = new();
    private readonly DropDown _type = new();
    /// <summary>
    /// Sizes are in millimetres; a zero flange width or thickness means the section has no flange.
    /// </summary>
    private readonly CalcBox _hw = New(0, 5000, 1), _tw = New(0, 200, 1), _bf = New(0, 2000, 1),
                             _tf = New(0, 200, 1), _bp = New(0, 5000, 1), _tp = New(0, 200, 1);
    private readonly Label _calc = new() { Text = "" };
    private readonly ProfilePreview _sketch = new();
    /// <summary>
    /// While false, Refresh keeps the name box's placeholder in step with the dimensions.
    /// </summary>
    private bool _nameTouched;

    private static CalcBox New(double min, double max, int dp)
        => new() { MinValue = min, MaxValue = max, DecimalPlaces = dp, Width = 90 };

    public ProfileDialog(JsonNode proj, double defaultTpMm = 0)
    {
        Title = "New profile"; Padding = 10; Resizable = true;
        foreach (var t in Types) _type.Items.Add(t);
        _type.SelectedIndex = 0;
        _hw.Value = 100; _tw.Value = 8; _bf.Value = 0; _tf.Value = 0;
        _bp.Value = 200; _tp.Value = defaultTpMm > 0 ? defaultTpMm : 6;   // default = the caller's plate thickness

        var form = new DynamicLayout { Spacing = new Size(8, 4) };
        void fe(string lbl, Control c) => form.AddRow(new Label { Text = lbl }, c);
        fe("Name:", _name);
        fe("Type:", _type);
        fe("Web height hw [mm]:", _hw);
        fe("Web thickness tw [mm]:", _tw);
        fe("Flange bf [mm]:", _bf);
        fe("Flange tf [mm]:", _tf);
        fe("Attached plate bp [mm]:", _bp);
        fe("Attached plate tp [mm]:", _tp);

        var ok = new Button { Text = "Add profile" };
        var cancel = new Button { Text = "Cancel" };
        DefaultButton = ok; AbortButton = cancel;

        // Clearing the name, or leaving only spaces, sets this back to false so the suggested name
        // tracks the sizes again.
        _name.TextChanged += (s, e) => { _nameTouched = _name.Text.Trim().Length > 0; };
        foreach (var cb in new[] { _hw, _tw, _bf, _tf, _bp, _tp })
            cb.ValueChanged += (s, e) => Refresh();
        _type.SelectedIndexChanged += (s, e) => Refresh();

        ok.Click += (s, e) =>
        {
            var name = _name.Text.Trim();
            // The fallback is the same text the placeholder showed, so the user gets the name they
            // saw.
            if (name.Length == 0) name = AutoName();
            // The comparison ignores case, so "t200x10" clashes with an existing "T200x10".
            if (Exists(proj, name))   { MessageBox.Show(this, $"A profile called \"{name}\" already exists in this project. Give it a different name.", "Name in use", MessageBoxType.Warning); return; }
            if (_hw.Value <= 0 || _tw.Value <= 0) { MessageBox.Show(this, "A profile needs a web: enter a web height and thickness.", "Incomplete profile", MessageBoxType.Warning); return; }
            Profile = new JsonObject {
                ["name"] = name, ["type"] = _type.Items[_type.SelectedIndex].Text,
                ["hw"] = Math.Round(_hw.Value, 2), ["tw"] = Math.Round(_tw.Value, 2),
                ["bf"] = Math.Round(_bf.Value, 2), ["tf"] = Math.Round(_tf.Value, 2),
                ["bp"] = Math.Round(_bp.Value, 2), ["tp"] = Math.Round(_tp.Value, 2),
            };
            Close(true);
        };
        cancel.Click += (s, e) => Close(false);

        var root = new DynamicLayout { Padding = 6, Spacing = new Size(8, 6) };
        root.Add(form);
        root.AddRow(_sketch);          // the section, drawn as it is defined
        root.AddRow(_calc);
        root.AddRow(new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
            Items = { null, ok, cancel } });
        Content = root;
        Refresh();
    }

    private string AutoName()
    {
        // Whole numbers lose their decimals and others keep up to two: 100 gives "100" and 7.25
        // gives "7.25".
        string F(double d) => d == Math.Floor(d) ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString("0.##", CultureInfo.InvariantCulture);
        bool has = _bf.Value > 0 && _tf.Value > 0;
        var type = _type.SelectedIndex >= 0 ? _type.Items[_type.SelectedIndex].Text : "flatbar";
        // Bulb always gives "HP"; any other type without both flange values gives "FB"; with a
        // flange, angle gives "L" and the rest give "T". For example, a tee with 200, 10, 100 and
        // 12 becomes "T200x10+100x12".
        string n = (type == "bulb" ? "HP" : !has ? "FB" : type == "angle" ? "L" : "T") + F(_hw.Value) + "x" + F(_tw.Value);
        if (has) n += "+" + F(_bf.Value) + "x" + F(_tf.Value);
        return n;
    }

    private static bool Exists(JsonNode proj, string name)
    {
        // A project with no profiles array, or a non-array value there, cannot clash with any
        // name.
        if (proj?["profiles"] is not JsonArray arr) return false;
        foreach (var n in arr)
            if (string.Equals(n?["name"]?.ToString(), name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void Refresh()
    {
        if (!_nameTouched) _name.PlaceholderText = AutoName();
        var type = _type.SelectedIndex >= 0 ? _type.Items[_type.SelectedIndex].Text : "flatbar";
        _sketch.Set(type, _hw.Value, _tw.Value, _bf.Value, _tf.Value, _bp.Value, _tp.Value);
        double z = ElementDialog.SectionModulusPublic(_bp.Value, _tp.Value, _tw.Value, _hw.Value, _bf.Value, _tf.Value);
        // For example, 100 mm by 8 mm gives 800 mm², shown as 8.00 cm².
        double web = _hw.Value * _tw.Value / 100.0;        // mm x mm = mm2 -> cm2
        // A non-positive Z shows the prompt instead of the figures.
        _calc.Text = z > 0 ? $"Z = {z:0.0} cm³     web area = {web:0.00} cm²" : "Enter a web height and thickness.";
    }
}
