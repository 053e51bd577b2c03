// Stand-in for QuestPDF (not served here): a plain flowing layout of columns, rows, tables, text and images.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    public interface IContainer { }

    /// <summary>Text size, colour and face; each call gives a new style.</summary>
    public class TextStyle
    {
        internal float? Size;
        internal string Colour;
        internal bool? Bold, Slant;

        internal static readonly TextStyle Default = new() { Size = 12, Colour = "#000000", Bold = false, Slant = false };

        TextStyle With(Action<TextStyle> set)
        {
            var s = (TextStyle)MemberwiseClone();
            set(s);
            return s;
        }

        public TextStyle FontSize(float value) => With(s => s.Size = value);
        public TextStyle FontColor(string color) => With(s => s.Colour = color);

        /// <summary>This style's settings over the given one's.</summary>
        internal TextStyle Over(TextStyle b) => new()
        {
            Size = Size ?? b.Size, Colour = Colour ?? b.Colour, Bold = Bold ?? b.Bold, Slant = Slant ?? b.Slant,
        };

        internal TextStyle Semi() => With(s => s.Bold = true);
        internal TextStyle Oblique() => With(s => s.Slant = true);
    }
}

namespace QuestPDF.Elements
{
    /// <summary>What a page lays out with: its text style, and once known its number and the page count.</summary>
    internal sealed class Ctx
    {
        public TextStyle Style;
        public int Page, Total;
    }

    /// <summary>An unbreakable strip of a page. Draw gets the left, the top and the height it is given.</summary>
    internal sealed class Slice
    {
        public float H;
        public Action<SKCanvas, float, float, float> Draw = (k, x, y, h) => { };
        public bool Break, Gap;
        /// <summary>Drawn again above this slice when it opens a page (a table's header row).</summary>
        public List<Slice> Header;
    }

    internal abstract class Element
    {
        public abstract List<Slice> Slices(float w, Ctx c);

        /// <summary>The width it would take, at most max.</summary>
        public virtual float Width(float max, Ctx c) => max;

        /// <summary>All of it as one strip; a single strip stretches to the height it is given.</summary>
        public Slice Block(float w, Ctx c)
        {
            var s = Slices(w, c).Where(x => !x.Break).ToList();
            return new Slice
            {
                H = s.Sum(x => x.H),
                Draw = (k, x, y, h) =>
                {
                    if (s.Count == 1) { s[0].Draw(k, x, y, h); return; }
                    foreach (var p in s) { p.Draw(k, x, y, p.H); y += p.H; }
                },
            };
        }

        protected static List<Slice> One(float h, Action<SKCanvas, float, float, float> draw) =>
            new() { new Slice { H = h, Draw = draw } };

        /// <summary>Each strip rewritten, told whether it is the first and the last.</summary>
        protected static List<Slice> Map(List<Slice> src, Func<Slice, bool, bool, Slice> f)
        {
            int first = src.FindIndex(s => !s.Break), last = src.FindLastIndex(s => !s.Break);
            return src.Select((s, i) =>
            {
                if (s.Break) return s;
                var n = f(s, i == first, i == last);
                n.Gap = s.Gap;
                n.Header = s.Header?.Select(h => f(h, false, false)).ToList();
                return n;
            }).ToList();
        }

        protected static SKPaint Paint(string hex) => new() { Color = SKColor.Parse(hex), IsAntialias = true };
    }

    internal class Container : Element, IContainer
    {
        public Element Child;

        public T Set<T>(T e) where T : Element { Child = e; return e; }

        public override List<Slice> Slices(float w, Ctx c) => Child?.Slices(w, c) ?? One(0, (k, x, y, h) => { });
        public override float Width(float max, Ctx c) => Child?.Width(max, c) ?? 0;
    }

    internal sealed class PaddingEl : Container
    {
        public float L, T, R, B;

        public override List<Slice> Slices(float w, Ctx c) =>
            Map(base.Slices(Math.Max(0, w - L - R), c), (s, first, last) =>
            {
                float t = first ? T : 0, b = last ? B : 0;
                return new Slice { H = s.H + t + b, Draw = (k, x, y, h) => s.Draw(k, x + L, y + t, h - t - b) };
            });

        public override float Width(float max, Ctx c) => base.Width(Math.Max(0, max - L - R), c) + L + R;
    }

    /// <summary>Lines on the edges; they take no room.</summary>
    internal sealed class BorderEl : Container
    {
        public float Top, Bottom, Left;
        public string Colour = "#000000";

        public override List<Slice> Slices(float w, Ctx c) =>
            Map(base.Slices(w, c), (s, first, last) => new Slice
            {
                H = s.H,
                Draw = (k, x, y, h) =>
                {
                    s.Draw(k, x, y, h);
                    using var p = Paint(Colour);
                    if (first && Top > 0) k.DrawRect(x, y - Top / 2, w, Top, p);
                    if (last && Bottom > 0) k.DrawRect(x, y + h - Bottom / 2, w, Bottom, p);
                    if (Left > 0) k.DrawRect(x - Left / 2, y, Left, h, p);
                },
            });
    }

    internal sealed class BackgroundEl : Container
    {
        public string Colour;

        public override List<Slice> Slices(float w, Ctx c) =>
            Map(base.Slices(w, c), (s, first, last) => new Slice
            {
                H = s.H,
                Draw = (k, x, y, h) =>
                {
                    using (var p = Paint(Colour)) k.DrawRect(x, y, w, h, p);
                    s.Draw(k, x, y, h);
                },
            });
    }

    internal sealed class CenterEl : Container
    {
        public override List<Slice> Slices(float w, Ctx c)
        {
            float own = Math.Min(w, base.Width(w, c)), dx = (w - own) / 2;
            return Map(base.Slices(own, c), (s, first, last) =>
                new Slice { H = s.H, Draw = (k, x, y, h) => s.Draw(k, x + dx, y, h) });
        }
    }

    internal sealed class WidthEl : Container
    {
        public float W;

        public override List<Slice> Slices(float w, Ctx c) => base.Slices(Math.Min(W, w), c);
        public override float Width(float max, Ctx c) => Math.Min(W, max);
    }

    internal sealed class BreakEl : Element
    {
        public override List<Slice> Slices(float w, Ctx c) => new() { new Slice { Break = true } };
    }

    internal sealed class ImageEl : Element
    {
        public byte[] Data;

        public override List<Slice> Slices(float w, Ctx c)
        {
            var img = SKImage.FromEncodedData(Data);
            if (img == null) return One(0, (k, x, y, h) => { });
            float ih = w * img.Height / img.Width;
            return One(ih, (k, x, y, h) => k.DrawImage(img, SKRect.Create(x, y, w, ih)));
        }
    }

    internal sealed class ColumnEl : Element
    {
        public readonly List<Container> Items = new();
        public float Spacing;

        public override List<Slice> Slices(float w, Ctx c)
        {
            var o = new List<Slice>();
            foreach (var i in Items)
            {
                if (o.Count > 0 && Spacing > 0) o.Add(new Slice { H = Spacing, Gap = true });
                o.AddRange(i.Slices(w, c));
            }
            return o;
        }

        public override float Width(float max, Ctx c) => Items.Count == 0 ? 0 : Items.Max(i => i.Width(max, c));
    }

    /// <summary>Items side by side: constant, auto (own width) and relative (share of the rest).</summary>
    internal sealed class RowEl : Element
    {
        public readonly List<(Container C, char Kind, float Size)> Items = new();

        public override List<Slice> Slices(float w, Ctx c)
        {
            var ws = Items.Select(i => i.Kind == 'c' ? i.Size : i.Kind == 'a' ? i.C.Width(w, c) : 0).ToArray();
            float rest = Math.Max(0, w - ws.Sum()), rel = Items.Where(i => i.Kind == 'r').Sum(i => i.Size);
            for (int i = 0; i < ws.Length; i++)
                if (Items[i].Kind == 'r') ws[i] = rest * Items[i].Size / rel;
            var blocks = Items.Select((i, n) => i.C.Block(ws[n], c)).ToList();
            return One(blocks.Count == 0 ? 0 : blocks.Max(b => b.H), (k, x, y, h) =>
            {
                for (int i = 0; i < blocks.Count; i++) { blocks[i].Draw(k, x, y, h); x += ws[i]; }
            });
        }
    }

    /// <summary>Cells fill the columns row by row; a row never splits, the header opens every page the table reaches.</summary>
    internal sealed class TableEl : Element
    {
        public readonly List<(float Size, bool Constant)> Columns = new();
        public readonly List<Container> HeaderCells = new(), Cells = new();

        public override List<Slice> Slices(float w, Ctx c)
        {
            float fixedW = Columns.Where(x => x.Constant).Sum(x => x.Size);
            float rel = Columns.Where(x => !x.Constant).Sum(x => x.Size);
            var ws = Columns.Select(x => x.Constant ? x.Size : Math.Max(0, w - fixedW) * x.Size / rel).ToArray();
            var header = Rows(HeaderCells, ws, c);
            var rows = Rows(Cells, ws, c);
            if (header.Count > 0) rows.ForEach(r => r.Header = header);
            return header.Concat(rows).ToList();
        }

        List<Slice> Rows(List<Container> cells, float[] ws, Ctx c)
        {
            var o = new List<Slice>();
            for (int r = 0; r < cells.Count; r += ws.Length)
            {
                var blocks = cells.Skip(r).Take(ws.Length).Select((x, i) => x.Block(ws[i], c)).ToList();
                o.Add(new Slice
                {
                    H = blocks.Max(b => b.H),
                    Draw = (k, x, y, h) =>
                    {
                        for (int i = 0; i < blocks.Count; i++) { blocks[i].Draw(k, x, y, h); x += ws[i]; }
                    },
                });
            }
            return o;
        }

        public override float Width(float max, Ctx c) =>
            Columns.All(x => x.Constant) ? Math.Min(max, Columns.Sum(x => x.Size)) : max;
    }

    /// <summary>Spans of styled text, wrapped at spaces (and inside a word longer than the line).</summary>
    internal sealed class TextEl : Element
    {
        public sealed class Span
        {
            public string Text;
            public Func<Ctx, string> Live;
            public TextStyle Style = new();
        }

        public readonly List<Span> Spans = new();
        public Func<TextStyle, TextStyle> Default;

        static readonly ConcurrentDictionary<(bool, bool), SKTypeface> Faces = new();

        /// <summary>The system's default family, semibold and italic as asked; unhinted widths, the same on paper and on screen.</summary>
        static SKFont Font(TextStyle s) =>
            new(Faces.GetOrAdd((s.Bold == true, s.Slant == true), k => SKTypeface.FromFamilyName(null,
                k.Item1 ? SKFontStyleWeight.SemiBold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                k.Item2 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)), s.Size ?? 12) { Subpixel = true, LinearMetrics = true };

        sealed class Line
        {
            public readonly List<(string Text, float X, SKFont Font, string Colour)> Runs = new();
            public float W, H, Base;
        }

        List<Line> Lines(float w, Ctx c)
        {
            var basis = Default?.Invoke(c.Style) ?? c.Style;
            var lines = new List<Line> { new() };
            void Close(SKFont f)
            {
                var l = lines[^1];
                l.H = Math.Max(l.H, f.Spacing);
                l.Base = Math.Max(l.Base, -f.Metrics.Ascent);
            }
            foreach (var span in Spans)
            {
                var st = span.Style.Over(basis);
                var font = Font(st);
                Close(font);
                foreach (Match m in Regex.Matches(span.Live?.Invoke(c) ?? span.Text ?? "", @"\n|[^ \n]+ *| +"))
                {
                    if (m.Value == "\n") { lines.Add(new()); Close(font); continue; }
                    string piece = m.Value;
                    while (piece.Length > 0)
                    {
                        var l = lines[^1];
                        float x = l.Runs.Count == 0 ? 0 : l.W;
                        string part = piece;
                        if (x + font.MeasureText(part.TrimEnd()) > w)
                        {
                            if (l.Runs.Count > 0) { lines.Add(new()); Close(font); continue; }
                            int n = part.Length;
                            while (n > 1 && font.MeasureText(part[..n]) > w) n--;
                            part = part[..n];
                        }
                        l.Runs.Add((part, x, font, st.Colour));
                        l.W = x + font.MeasureText(part);
                        piece = piece[part.Length..];
                        if (piece.Length > 0) { lines.Add(new()); Close(font); }
                    }
                }
            }
            return lines;
        }

        public override List<Slice> Slices(float w, Ctx c)
        {
            var lines = Lines(w, c);
            return One(lines.Sum(l => l.H), (k, x, y, h) =>
            {
                foreach (var l in lines)
                {
                    foreach (var r in l.Runs)
                        using (var p = Paint(r.Colour)) k.DrawText(r.Text, x + r.X, y + l.Base, r.Font, p);
                    y += l.H;
                }
            });
        }

        public override float Width(float max, Ctx c) =>
            Math.Min(max, Lines(float.MaxValue, c).Max(l => l.Runs.Count == 0 ? 0 : l.Runs[^1].X + l.Runs[^1].Font.MeasureText(l.Runs[^1].Text.TrimEnd())));
    }
}
