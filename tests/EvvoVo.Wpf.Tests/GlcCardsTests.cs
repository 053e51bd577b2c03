using System.Linq;
using EvvoVo.Core.Engine;

namespace EvvoVo.Wpf.Tests
{
    public class GlcCardsTests
    {
        [Fact]
        public void Build_SailingCatamaran_CardsWithInputs_EditCommitsToProject()
        {
            var p = ReportTests.Catamaran();
            var cards = GlcCards.Build(p, IsoEngine.RunProject(p).GlobalLoads);

            Assert.Equal(new[] { "Cross structure", "GLC 1", "GLC 2", "GLC 3", "GLC 4", "GLC 5", "GLC 6" },
                         cards.Select(c => c.Title.Split(" — ")[0]));
            Assert.Equal("CROSSBEAMS", cards[0].Status);
            // 0 = no front crossbeam is a value, shown as such rather than blank.
            Assert.Equal("0", cards[0].Inputs.Single(f => f.Label.StartsWith("Front crossbeam")).Value);
            // M_TD = k_DC^0,5·(mLDC/1000)·9,81·k_DYNM·0,076·L_DIAG, k_DYNM = 2,5·12²/6000^0,66, L_DIAG = √(12² + 5,8²); the load is given to 0,1 kNm.
            double mtd = 6 * 9.81 * (2.5 * 144 / System.Math.Pow(6000, 0.66)) * 0.076 * System.Math.Sqrt(144 + 5.8 * 5.8);
            Assert.StartsWith(mtd.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kNm", cards[1].Results[0].Val);

            var bcb = cards[1].Inputs.Single(f => f.Label.Contains("B_CB"));
            Assert.Equal("5.8", bcb.Value);
            bcb.Value = "6,1";
            GlcCards.CommitAll(cards, p);

            Assert.Equal(6.1, p.Vessel.BeamCbM);
            Assert.False(p.Vessel.HasFrontCrossbeam);
        }
    }
}
