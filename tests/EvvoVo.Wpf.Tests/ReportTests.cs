/*
 * Exercises ReportPdf on a sailing catamaran fixture that GlcCardsTests also reuses. One test
 * writes the PDF to a unique temporary file, reads its words back with PdfPig and checks the
 * cover, the running header and two section headings. The other renders the pages to PNG and reads
 * the pixel size from each image's header.
 */
using System.IO;
using System.Linq;
using EvvoVo.Core;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;
using UglyToad.PdfPig;

namespace EvvoVo.Wpf.Tests
{
    public class ReportTests
    {
        /// <summary>An ISO sailing catamaran with plating, a stiffener, two crossbeams and a spade rudder.</summary>
        internal static Project Catamaran() => new Project
        {
            Ruleset = "ISO 12215-5", ShipType = "sailing", IsoDesignCategory = "A", Planing = false,
            Materials = Materials.DefaultLibrary(), DefaultMaterial = "5083-H116",
            Vessel = { Name = "Kestrel 40", HullType = "catamaran", NHulls = 2, L = 12, B = 7, BDk = 7, BWL = 2.4,
                       T = 0.6, D = 1.6, DisplacementT = 6, BeamCbM = 5.8, CrossStructure = "crossbeams" },
            Elements =
            {
                new Element { Name = "Bottom", Kind = "plate", Area = "bottom", XL = 0.4, Spacing = 0.5, Span = 1.0, ActualT = 6 },
                new Element { Name = "Side", Kind = "plate", Area = "side", XL = 0.4, Spacing = 0.5, Span = 1.0, ActualT = 5 },
                new Element { Name = "Bottom long", Kind = "stiffener", Area = "bottom", XL = 0.4, Spacing = 0.5, Span = 1.2 },
            },
            Crossbeams =
            {
                new Crossbeam { Name = "Forward beam", BbhiM = 5, XStarM = 8, EiHoriz = 420, SmCm3 = 300 },
                new Crossbeam { Name = "Aft beam", BbhiM = 5, XStarM = 1, EiHoriz = 400, SmCm3 = 300 },
            },
            Rudders =
            {
                new Rudder { Name = "Port rudder", Type = 1, AM2 = 0.5, HrM = 1.25, HbM = 0.1, HuM = 0.6, C1M = 0.5, C2M = 0.3,
                             Co1M = 0.08, Co2M = 0.05, StockMaterial = "AISI 316", StockDMm = 60 },
            },
        };

        [Fact]
        public void Build_WritesPdfWithVesselName()
        {
            // The Guid keeps concurrent runs from writing to the same file.
            string path = Path.Combine(Path.GetTempPath(), $"evvovo-report-{System.Guid.NewGuid():N}.pdf");
            try
            {
                ReportPdf.Build(Catamaran(), path);

                // The using declaration disposes the document at the end of the try block, so the
                // file is closed before the finally block deletes it.
                using var pdf = PdfDocument.Open(path);
                Assert.True(pdf.NumberOfPages > 1);
                // This builds one string per page with its words joined by spaces, so text[0] is
                // the cover.
                var text = pdf.GetPages().Select(pg => string.Join(" ", pg.GetWords().Select(w => w.Text))).ToList();
                Assert.Contains("Kestrel 40", text[0]);                         // the cover
                Assert.All(text.Skip(1), t => Assert.StartsWith("Kestrel 40", t)); // the running header
                // A heading may fall on any page, so these checks search all pages joined
                // together.
                Assert.Contains("Rudders — ISO 12215-8:2009", string.Join(" ", text));
                Assert.Contains("Global loads — ISO 12215-7 Clause 12", string.Join(" ", text));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void RenderPages_GivesA4PngsAt96Dpi()
        {
            var pages = ReportPdf.RenderPages(Catamaran(), 96);

            Assert.True(pages.Count > 1);
            // At 96 dpi, A4's 595,28 × 841,89 pt become 793,7 × 1122,5 px, which are expected as
            // 794 × 1123.
            foreach (var png in pages)
            {
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                // Reads a big-endian 32-bit value. The IHDR width sits at byte 16 and the height
                // at byte 20, after the 8-byte signature and the chunk's length and type.
                int Be(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
                Assert.Equal(794, Be(16));    // 595,28 pt at 96/72
                Assert.Equal(1123, Be(20));   // 841,89 pt
            }
        }
    }
}
