// Stand-in for QuestPDF (not served here): the fluent calls EvvoVo's report makes to describe its pages.
using System;
using System.Collections.Generic;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public static class ContainerExtensions
    {
        static Container C(IContainer c) => (Container)c;

        static IContainer Pad(IContainer c, float l, float t, float r, float b)
        {
            var p = c as PaddingEl ?? C(c).Set(new PaddingEl());
            p.L += l; p.T += t; p.R += r; p.B += b;
            return p;
        }

        public static IContainer Padding(this IContainer c, float value) => Pad(c, value, value, value, value);
        public static IContainer PaddingTop(this IContainer c, float value) => Pad(c, 0, value, 0, 0);
        public static IContainer PaddingBottom(this IContainer c, float value) => Pad(c, 0, 0, 0, value);
        public static IContainer PaddingLeft(this IContainer c, float value) => Pad(c, value, 0, 0, 0);
        public static IContainer PaddingVertical(this IContainer c, float value) => Pad(c, 0, value, 0, value);

        static IContainer Edge(IContainer c, Action<BorderEl> set)
        {
            var b = c as BorderEl ?? C(c).Set(new BorderEl());
            set(b);
            return b;
        }

        public static IContainer BorderTop(this IContainer c, float value) => Edge(c, b => b.Top = value);
        public static IContainer BorderBottom(this IContainer c, float value) => Edge(c, b => b.Bottom = value);
        public static IContainer BorderLeft(this IContainer c, float value) => Edge(c, b => b.Left = value);
        public static IContainer BorderColor(this IContainer c, string color) => Edge(c, b => b.Colour = color);

        public static IContainer Background(this IContainer c, string color) => C(c).Set(new BackgroundEl { Colour = color });
        public static IContainer AlignCenter(this IContainer c) => C(c).Set(new CenterEl());
        public static IContainer Width(this IContainer c, float value) => C(c).Set(new WidthEl { W = value });

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            C(c).Set(d.El);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            C(c).Set(d.El);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            C(c).Set(d.El);
        }

        public static TextSpanDescriptor Text(this IContainer c, string text) => new TextDescriptor(C(c).Set(new TextEl())).Span(text);

        public static void Text(this IContainer c, Action<TextDescriptor> content) => content(new TextDescriptor(C(c).Set(new TextEl())));

        public static void Image(this IContainer c, byte[] imageData) => C(c).Set(new ImageEl { Data = imageData });

        public static void PageBreak(this IContainer c) => C(c).Set(new BreakEl());
    }

    public class ColumnDescriptor
    {
        internal readonly ColumnEl El = new();

        public void Spacing(float value) => El.Spacing = value;

        public IContainer Item()
        {
            var c = new Container();
            El.Items.Add(c);
            return c;
        }
    }

    public class RowDescriptor
    {
        internal readonly RowEl El = new();

        IContainer Add(char kind, float size)
        {
            var c = new Container();
            El.Items.Add((c, kind, size));
            return c;
        }

        public IContainer RelativeItem() => Add('r', 1);
        public IContainer AutoItem() => Add('a', 0);
        public IContainer ConstantItem(float size) => Add('c', size);
    }

    public class TableDescriptor
    {
        internal readonly TableEl El = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(El.Columns));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(El.HeaderCells));

        public IContainer Cell() => new TableCellDescriptor(El.Cells).Cell();
    }

    public class TableColumnsDefinitionDescriptor
    {
        readonly List<(float, bool)> _columns;
        internal TableColumnsDefinitionDescriptor(List<(float, bool)> columns) => _columns = columns;

        public void ConstantColumn(float width) => _columns.Add((width, true));
        public void RelativeColumn(float size = 1) => _columns.Add((size, false));
    }

    public class TableCellDescriptor
    {
        readonly List<Container> _cells;
        internal TableCellDescriptor(List<Container> cells) => _cells = cells;

        public IContainer Cell()
        {
            var c = new Container();
            _cells.Add(c);
            return c;
        }
    }

    public class TextDescriptor
    {
        readonly TextEl _text;
        internal TextDescriptor(TextEl text) => _text = text;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _text.Default = style;

        public TextSpanDescriptor Span(string text) => Add(new TextEl.Span { Text = text });
        public TextSpanDescriptor CurrentPageNumber() => Add(new TextEl.Span { Live = c => c.Page.ToString() });
        public TextSpanDescriptor TotalPages() => Add(new TextEl.Span { Live = c => c.Total.ToString() });

        TextSpanDescriptor Add(TextEl.Span s)
        {
            _text.Spans.Add(s);
            return new TextSpanDescriptor(s);
        }
    }

    public class TextSpanDescriptor
    {
        readonly TextEl.Span _span;
        internal TextSpanDescriptor(TextEl.Span span) => _span = span;

        TextSpanDescriptor With(Func<TextStyle, TextStyle> f) { _span.Style = f(_span.Style); return this; }

        public TextSpanDescriptor FontSize(float value) => With(s => s.FontSize(value));
        public TextSpanDescriptor FontColor(string color) => With(s => s.FontColor(color));
        public TextSpanDescriptor SemiBold() => With(s => s.Semi());
        public TextSpanDescriptor Italic() => With(s => s.Oblique());
    }
}
