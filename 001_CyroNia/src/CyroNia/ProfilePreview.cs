using Eto.Drawing;
using Eto.Forms;
using System.Globalization;

namespace CyroNia;

/// <summary>
/// Schematic cross-section live preview for the Scantling dialog:
/// the attached plate (if any) above the web + top flange,
/// with the section's main dimensions. Values in millimeters; nothing computed —
/// it only reflects what is being typed (invalid entries render as blank dimensions).
/// </summary>
public class ProfilePreview : Drawable
{
    string _type = "flatbar";
    double _hw, _tw, _bf, _tf, _bp, _tp;

    public ProfilePreview()
    {
        Size = new Size(230, 150);
        Paint += OnPaint;
    }

    public void Set(string type, double hw, double tw, double bf, double tf, double bp, double tp)
    {
        _type = type ?? "flatbar";
        _hw = hw; _tw = tw; _bf = bf; _tf = tf; _bp = bp; _tp = tp;
        Invalidate();
    }

    void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var ink = SystemColors.ControlText;
        // The alpha of 90 gives a translucent fill derived from the theme's text color.
        var lite = Color.FromArgb(ink.Rb, ink.Gb, ink.Bb, 90);

        if (_hw <= 0 || _tw <= 0)
        {
            g.DrawText(SystemFonts.Default(8), lite, 6, 6, "no section — enter a web height and thickness");
            return;
        }

        // Model coords: x left→right [mm], y base→top [mm]; flange drawn centered on the web
        // (a simplified visual).
        double plateW = Math.Min(_bp, Math.Max(4 * Math.Max(_bf, _tw), 3 * _hw)); // clip absurd plates visually
        double totalW = Math.Max(Math.Max(plateW, _bf), _tw), totalH = _hw + _tf + _tp;
        if (totalW <= 0 || totalH <= 0) return;

        float pad = 16, captionH = 14;
        float availW = Width - 2 * pad, availH = Height - 2 * pad - captionH;
        if (availW <= 4 || availH <= 4) return;
        // One scale for both axes keeps the section's proportions. At the default 230×150 size the
        // area is 198×104; a 300 mm wide, 120 mm tall section gives s = min(0.66, 0.87) = 0.66.
        float s = (float)Math.Min(availW / totalW, availH / totalH);
        // Leaves 12 px under the base line for the clipped-plate note drawn at baseY + 1.
        float cx = Width / 2f, baseY = Height - pad - 12;
        // Screen y grows downward, so heights are subtracted from the base line.
        float Y(double mmFromBase) => baseY - (float)(mmFromBase * s);
        float W(double mm) => (float)(mm * s);

        // plate
        if (_tp > 0 && plateW > 0)
        {
            var pr = new RectangleF(cx - W(plateW) / 2, Y(_tp), W(plateW), W(_tp));
            g.FillRectangle(lite, pr);
            g.DrawRectangle(ink, pr);
            if (_bp > plateW) g.DrawText(SystemFonts.Default(7), lite, 4, baseY + 1, $"plate {Num(_bp)} shown clipped");
        }
        double yPlate = _tp;
        // web
        var webR = new RectangleF(cx - W(_tw) / 2, Y(yPlate + _hw), W(_tw), W(_hw));
        g.FillRectangle(lite, webR); g.DrawRectangle(ink, webR);
        // top flange (angle: flange starts AT the web's left edge going right; others centered)
        bool hasFlange = _bf > 0 && _tf > 0;
        if (hasFlange)
        {
            // Only "angle" starts the flange at the web's left edge; any other type string centers
            // it.
            float fx = _type == "angle" ? cx - W(_tw) / 2 : cx - W(_bf) / 2;
            var flR = new RectangleF(fx, Y(yPlate + _hw + _tf), W(_bf), W(_tf));
            g.FillRectangle(lite, flR); g.DrawRectangle(ink, flR);
        }
        string caption = $"{_type}  {Num(_hw)}×{Num(_tw)}" + (hasFlange ? $" + {Num(_bf)}×{Num(_tf)}" : "") + (_tp > 0 ? $"  on {Num(_bp)}×{Num(_tp)}" : "");
        g.DrawText(SystemFonts.Default(7.5f), ink, 4, 3, caption + "   [mm]");
    }

    /// <summary>
    /// Invariant culture always prints '.' as the decimal point; 12.345 prints as "12.35" and 250
    /// prints as "250".
    /// </summary>
    static string Num(double d) => d == Math.Floor(d) ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString("0.##", CultureInfo.InvariantCulture);
}
