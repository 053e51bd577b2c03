using System;
using System.IO;
using EvvoVo.Core.Composites;

namespace EvvoVo.Core.Tests
{
    public class CompositeTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temp folder, and
        /// Dispose removes it recursively.
        /// </summary>
        readonly string _file = Path.Combine(Directory.CreateTempSubdirectory("evvovo-comp-").FullName, "library.json");

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file)!, true);

        // Schema v2: E-glass CSM 450 and biaxial 600 at EL-b, a PVC core; plies take form and family
        // from their material, fibre mass from the material's g/m².
        const string Library = """
            { "schema_version": 2,
              "materials": [
                { "id": 1, "name": "CSM 450", "type": "CSM", "family": "EGlass", "form": "CsmHandLaid", "el": "ELb", "massOfFibreReinforcement_gm2": 450 },
                { "id": 2, "name": "Biax 600", "type": "Biaxial", "family": "EGlass", "form": "Biaxial0_90", "el": "ELb", "massOfFibreReinforcement_gm2": 600 },
                { "id": 3, "name": "PVC 80", "type": "Core", "isCore": true, "density_kgm3": 80 } ],
              "laminates": [
                { "id": 1, "name": "Single", "layers": [
                  { "materialId": 1, "layerOrder": 1, "thickness_mm": 1.1, "weight_kgm2": 1.5 },
                  { "materialId": 1, "layerOrder": 2, "thickness_mm": 1.1, "weight_kgm2": 1.5 },
                  { "materialId": 1, "layerOrder": 3, "thickness_mm": 1.1, "weight_kgm2": 1.5 } ] },
                { "id": 2, "name": "Sandwich", "layers": [
                  { "materialId": 2, "layerOrder": 1, "thickness_mm": 0.8, "weight_kgm2": 1.2 },
                  { "materialId": 2, "layerOrder": 2, "thickness_mm": 0.8, "weight_kgm2": 1.2 },
                  { "materialId": 3, "layerOrder": 3, "thickness_mm": 20, "isCore": true, "coreType": "PVC_I", "coreDensity_kgm3": 80 },
                  { "materialId": 1, "layerOrder": 4, "thickness_mm": 1.1, "weight_kgm2": 1.5 } ] } ] }
            """;

        [Fact]
        public void CompositeLibrary_LoadAndResolve_SingleSkinAndSandwich()
        {
            // CompositeLibrary.Load reads from a path, so the library is written to disk first.
            File.WriteAllText(_file, Library);
            var lib = CompositeLibrary.Load(_file);
            Assert.Equal(2, lib.SchemaVersion);
            Assert.Empty(lib.LoadNotes);

            // Single skin: ψ = 3·0,45 / 3·1,5 = 0,30; Table C.4 a) at EL-b (no 0,8): E = 38000ψ − 5000, σut = 800ψ² − 80ψ + 37.
            var single = lib.Resolve(lib.Laminates[0]);
            Assert.False(single.IsSandwich);
            Assert.Equal(0.30, single.Psi, 1e-9);
            // The thickness is the sum of the layers: 3 × 1,1 = 3,3 mm.
            Assert.Equal(3.3, single.Thickness, 1e-9);
            Assert.Equal(38000 * 0.3 - 5000, single.Skin.E, 1e-6);
            Assert.Equal(800 * 0.09 - 80 * 0.3 + 37, single.Skin.SigmaUt, 1e-6);
            Assert.Equal(1.0, single.K5);                     // all CSM

            // Sandwich: outer 2 × biax at ψ = 0,5, 20 mm PVC, inner 1 × CSM at ψ = 0,3.
            var sw = lib.Resolve(lib.Laminates[1]);
            Assert.True(sw.IsSandwich);
            Assert.Equal(CoreFamily.RigidPvcI, sw.Core.Family);
            double eo = 38000 * 0.5 - 5000, ei = 38000 * 0.3 - 5000;
            Assert.Equal(0.5 * (eo + ei), sw.Eio, 1e-6);       // eq. (40)
            Assert.False(sw.SkinsSimilar);                     // E differs by 119 % > 25 %
            Assert.Equal(0.9, sw.K5);                          // CSM 0,45 of 1,65 kg/m² fibre < half
            // Annex D.4: t_s = tc + (to + ti)/2, I = to·ti·ts²/(to + ti) + (to³ + ti³)/12 (mm⁴/mm → cm⁴/cm ×1e-3).
            double to = 1.6, ti = 1.1, ts = 20 + (to + ti) / 2;
            double i = (to * ti * ts * ts / (to + ti) + (to * to * to + ti * ti * ti) / 12) * 1e-3;
            // The neutral axis sits ti·ts/(to + ti) = 8,70 mm from the outer skin's mid-plane;
            // adding to/2 gives 9,50 mm to the outer surface.
            double yo = ti * ts / (to + ti) + to / 2;
            var sec = sw.Section!.Value;
            Assert.Equal(i, sec.I, 1e-9);
            Assert.Equal(10 * i / yo, sec.SMo, 1e-9);
        }
    }
}
