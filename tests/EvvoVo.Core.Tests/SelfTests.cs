/*
 * Runs each engine self-test through one helper. The helper fails when a self-test returns no
 * checks or when any check misses, and it lists every failed item with its expected and actual
 * values, tolerance and source.
 */
using System.Collections.Generic;
using System.Linq;
using EvvoVo.Core.Engine;

namespace EvvoVo.Core.Tests
{
    // The engine's own worked-example self-tests: every printed figure must be met.
    public class SelfTests
    {
        static void AllPass(List<Iso12215p10.Check> lines)
        {
            // Without this, an empty list would pass the Empty assertion below without checking
            // anything.
            Assert.NotEmpty(lines);
            var failed = lines.Where(c => !c.Pass)
                .Select(c => $"{c.Item}: expected {c.Expected}, got {c.Actual} (±{c.TolPct} %, {c.Source})");
            Assert.Empty(failed);
        }

        [Fact] public void Iso7Figures() => AllPass(IsoEngine.SelfTestIso7Figures());
        [Fact] public void Iso7Floats() => AllPass(IsoEngine.SelfTestIso7Floats());
        [Fact] public void Glc4() => AllPass(Iso7Glc4.SelfTestGlc4());
        [Fact] public void Glc3() => AllPass(Iso7Glc3.SelfTestGlc3());
        [Fact] public void AnnexD() => AllPass(Iso7AnnexD.SelfTestAnnexD());
    }
}
