using System.Linq;
using EvvoVo.Core.Domain;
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

            // The card order is fixed: index 1 is GLC 1 and index 4 is GLC 4, as used below.
            Assert.Equal(new[] { "Cross structure", "GLC 1", "GLC 2", "GLC 3", "GLC 4", "GLC 5", "GLC 6" },
                         cards.Select(c => c.Title.Split(" — ")[0]));
            Assert.Equal("CROSSBEAMS", cards[0].Status);
            // 0 = no front crossbeam is a value, shown as such rather than blank.
            Assert.Equal("0", cards[0].Inputs.Single(f => f.Label.StartsWith("Front crossbeam")).Value);
            // M_TD = k_DC^0,5·(mLDC/1000)·9,81·k_DYNM·0,076·L_DIAG, k_DYNM = 2,5·12²/6000^0,66, L_DIAG = √(12² + 5,8²); the load is given to 0,1 kNm.
            double mtd = 6 * 9.81 * (2.5 * 144 / System.Math.Pow(6000, 0.66)) * 0.076 * System.Math.Sqrt(144 + 5.8 * 5.8);
            // The load is formatted in invariant culture with one optional decimal.
            Assert.StartsWith(mtd.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kNm", cards[1].Results[0].Val);

            var bcb = cards[1].Inputs.Single(f => f.Label.Contains("B_CB"));
            Assert.Equal("5.8", bcb.Value);
            // A decimal comma is accepted and committed as 6.1.
            bcb.Value = "6,1";
            GlcCards.CommitAll(cards, p);

            Assert.Equal(6.1, p.Vessel.BeamCbM);
            // A front-crossbeam input of 0 commits as no front crossbeam.
            Assert.False(p.Vessel.HasFrontCrossbeam);
        }

        [Fact]
        public void Build_Glc4Card_UsesGlc4sOwnExemptionAndMoments_NotGlc3s()
        {
            var p = ReportTests.Catamaran();
            // Long against its beam (GLC 3 applies), short against its depth (GLC 4 is exempt).
            p.Vessel.Overhangs.Add(new Overhang { Name = "Forward, hull", LM = 3, BM = 0.5, DM = 1 });
            var g4 = GlcCards.Build(p, IsoEngine.RunProject(p).GlobalLoads)[4];
            Assert.Equal("EXEMPT", g4.Status);
            Assert.StartsWith("GLC 4 (longitudinal broaching / pitchpoling) — EXEMPT", g4.Results.Single().Val);

            // Both apply and, with the rig entered, both are computed: the card lists GLC 4's root moment only.
            p.Vessel.Overhangs[0].DM = 0.5;
            p.Vessel.FbXM = 4;
            p.Vessel.CanoeBodyDraughtM = 0.5;
            p.Rig = new Rig { IM = 14, JM = 5, PM = 14, EM = 5.5, EHbM = 1.5, BAsM = 1.0, HBiM = 1.5, EsM = 4,
                              BCpM = 5.5, KSagF = 0.02, Beta1Deg = 10, NPh = 4 };
            var g = IsoEngine.RunProject(p).GlobalLoads;
            // GLC 3's root moment exists in the results yet stays off the GLC 4 card.
            Assert.Contains(g.Checks, c => c.Name.StartsWith("GLC 3") && c.Name.EndsWith("root moment"));
            g4 = GlcCards.Build(p, g)[4];
            Assert.Equal("ASSESSED", g4.Status);
            Assert.Equal(new[] { "GLC 4 — Forward, hull overhang root moment" },
                         g4.Results.Where(l => l.Key.EndsWith("root moment")).Select(l => l.Key));
        }
    }
}
