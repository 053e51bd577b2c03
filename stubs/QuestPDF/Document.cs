// Stand-in for QuestPDF (not served here): the document, page and output members EvvoVo's report calls, drawn with SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF
{
    /// <summary>
    /// Lays out the pages in two passes: each page's content is first cut into sheets, then every
    /// sheet is drawn with SkiaSharp, either into a PDF or as one PNG per sheet. The page count is
    /// known only once all pages have been cut. Settings.License is never read, so generating with
    /// no license set throws nothing here, unlike QuestPDF, which refuses to generate.
    /// </summary>
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum ImageFormat { Png }

    public class ImageGenerationSettings
    {
        public int RasterDpi { get; set; } = 96;
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    }

    public interface IDocument { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>A sheet size in points (1/72 inch).</summary>
    public class PageSize
    {
        internal float Width { get; }
        internal float Height { get; }
        internal PageSize(float width, float height) { Width = width; Height = height; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }
}

namespace QuestPDF.Fluent
{
    public class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float M;
        internal Func<TextStyle, TextStyle> Style;
        internal readonly Container Top = new(), Body = new(), Bottom = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => M = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler;
        public IContainer Header() => Top;
        public IContainer Content() => Body;
        public IContainer Footer() => Bottom;

        Ctx Context(int page, int total) =>
            new() { Style = Style?.Invoke(TextStyle.Default) ?? TextStyle.Default, Page = page, Total = total };

        float Inner => PageSize.Width - 2 * M;

        /// <summary>First pass: the content cut into sheets, each a list of slices and their top.</summary>
        internal List<List<(Slice S, float Y)>> Paginate()
        {
            var c = Context(0, 0);
            float room = PageSize.Height - 2 * M - Top.Block(Inner, c).H - Bottom.Block(Inner, c).H;
            var sheets = new List<List<(Slice, float)>> { new() };
            float y = 0;
            foreach (var s in Body.Slices(Inner, c))
            {
                var sheet = sheets[^1];
                if (s.Break) { if (sheet.Count > 0) { sheets.Add(new()); y = 0; } continue; }
                if (s.Gap && sheet.Count == 0) continue;
                if (y + s.H > room && sheet.Count > 0)
                {
                    sheets.Add(sheet = new());
                    y = 0;
                    if (s.Gap) continue;
                    foreach (var h in s.Header ?? new()) { sheet.Add((h, y)); y += h.H; }
                }
                sheet.Add((s, y));
                y += s.H;
            }
            return sheets;
        }

        /// <summary>Second pass: one sheet drawn, its page number and the page count known.</summary>
        internal void Draw(SKCanvas k, List<(Slice S, float Y)> sheet, int page, int total)
        {
            var c = Context(page, total);
            var head = Top.Block(Inner, c);
            var foot = Bottom.Block(Inner, c);
            head.Draw(k, M, M, head.H);
            foreach (var (s, y) in sheet) s.Draw(k, M, M + head.H + y, s.H);
            foot.Draw(k, M, PageSize.Height - M - foot.H, foot.H);
        }
    }

    public class Document : IDocument, IDocumentContainer
    {
        readonly List<PageDescriptor> _pages = new();

        public static IDocument Create(Action<IDocumentContainer> handler)
        {
            var d = new Document();
            handler(d);
            return d;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            _pages.Add(p);
        }

        internal void Render(Func<PageSize, SKCanvas> begin, Action end)
        {
            var sheets = new List<(PageDescriptor P, List<(Slice, float)> Sheet)>();
            foreach (var p in _pages)
                foreach (var s in p.Paginate()) sheets.Add((p, s));
            for (int i = 0; i < sheets.Count; i++)
            {
                sheets[i].P.Draw(begin(sheets[i].P.PageSize), sheets[i].Sheet, i + 1, sheets.Count);
                end();
            }
        }
    }

    public static class GenerateExtensions
    {
        public static void GeneratePdf(this IDocument document, string filePath)
        {
            using var file = File.Create(filePath);
            using var pdf = SKDocument.CreatePdf(file);
            ((Document)document).Render(s => pdf.BeginPage(s.Width, s.Height), pdf.EndPage);
            pdf.Close();
        }

        /// <summary>
        /// Every image is encoded as PNG at quality 100, and settings.ImageFormat is ignored,
        /// unlike QuestPDF, which honours the chosen format.
        /// </summary>
        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
        {
            float scale = (settings?.RasterDpi ?? new ImageGenerationSettings().RasterDpi) / 72f;
            var pages = new List<byte[]>();
            SKSurface surface = null;
            ((Document)document).Render(s =>
            {
                surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(s.Width * scale), (int)Math.Ceiling(s.Height * scale)));
                surface.Canvas.Clear(SKColors.White);
                surface.Canvas.Scale(scale);
                return surface.Canvas;
            }, () =>
            {
                using (var image = surface.Snapshot())
                using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                    pages.Add(png.ToArray());
                surface.Dispose();
            });
            return pages;
        }
    }
}
