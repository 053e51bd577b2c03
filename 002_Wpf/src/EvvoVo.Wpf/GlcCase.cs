using System.Collections.Generic;
using EvvoVo.Core.Domain;

namespace EvvoVo.Wpf;

/// <summary>One editable quantity, carried on the same object as its label so the window is one list to fill rather than four loops that must agree.</summary>
public class GlcField
{
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Help { get; set; } = "";
    public System.Action<Project, double>? Apply;
    public string Value { get; set; } = "";
    public bool ZeroIsValue { get; set; }

    public static GlcField Num(string label, string unit, string help, double current,
        System.Action<Project, double> apply, bool zeroIsValue = false) => new()
    {
        Label = label,
        Unit = unit,
        Help = help,
        Apply = apply,
        ZeroIsValue = zeroIsValue,
        Value = current == 0 && !zeroIsValue ? "" : current.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
    };

    public void Commit(Project p)
    {
        if (Apply is null) return;
        // A comma is read as the decimal point, so "1,5" gives 1.5. "1,234.5" becomes "1.234.5"
        // and does not parse.
        var s = (Value ?? "").Trim().Replace(',', '.');
        // A blank field writes 0, which pairs with Num showing zero as blank.
        if (s.Length == 0) { Apply(p, 0); return; }
        // Text that does not parse leaves the project value unchanged, with no message.
        if (System.Double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
            Apply(p, v);
    }
}

/// <summary>A label and its value, shown side by side.</summary>
public class GlcLine
{
    public string Key { get; set; } = "";
    public string Val { get; set; } = "";
    public GlcLine() { }
    public GlcLine(string k, string v) { Key = k; Val = v; }
}

public class GlcCase
{
    public string Title { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusColour { get; set; } = "#6B7280";
    public System.Windows.Media.Brush StatusBrush => Solid(StatusColour);
    public System.Windows.Media.Brush StatusBg => Faint(StatusColour);
    private static System.Windows.Media.Brush Solid(string hex)
    {
        // An invalid colour string makes ConvertFromString throw. A new brush is built on every
        // read of the property.
        var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so WPF need not track changes to it.
        b.Freeze(); return b;
    }
    private static System.Windows.Media.Brush Faint(string hex)
    {
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        // An alpha of 30 out of 255 gives about 12% opacity, a light tint of the status colour.
        var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, c.R, c.G, c.B));
        b.Freeze(); return b;
    }

    public string Explanation { get; set; } = "";
    public string Formula { get; set; } = "";

    public List<GlcLine> Params { get; set; } = new();
    public List<GlcField> Inputs { get; set; } = new();
    public List<GlcLine> Results { get; set; } = new();

    /// <summary>Hidden rather than emptied, so a case with no inputs gets no blank heading above nothing.</summary>
    public System.Windows.Visibility InputsVis => Inputs.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>
    /// Results are hidden when empty for the same reason as inputs.
    /// </summary>
    public System.Windows.Visibility ResultsVis => Results.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>A case with no parameters has nothing to say here, and a blank heading above nothing reads as a gap that should hold something.</summary>
    public System.Windows.Visibility ParamsVis => Params.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
}
