using System.Collections.Generic;
using EvvoVo.Core.Domain;

namespace EvvoVo.Core
{
    /// <summary>
    /// Material factors for MELVENIX scantlings: aluminium f1 and σF tables, and the steel f1
    /// interpolation on Reh. f1 scales the allowable stress of every plate, stiffener and
    /// girder check.
    /// </summary>
    public static class MelvenixMaterials
    {
        /// <summary>
        /// Keys are exact, case-sensitive strings, including the "NV " prefix. The condition must
        /// be one of wrought, extruded_inline, extruded_transverse or welded; anything else misses
        /// the table.
        /// </summary>
        private static readonly Dictionary<(string grade, string temper, string condition), double> F1Table =
            new Dictionary<(string, string, string), double>
        {
            // 5xxx non-heat-treatable, wrought.
            {("NV 5052","H32","wrought"), 0.61}, {("NV 5052","H34","wrought"), 0.69},
            {("NV 5059","H321","wrought"), 1.00},
            {("NV 5454","H32","wrought"), 0.73}, {("NV 5454","H34","wrought"), 0.79},
            {("NV 5086","H116","wrought"), 0.83},
            {("NV 5083","H116","wrought"), 0.90}, {("NV 5083","H321","wrought"), 0.90},
            {("NV 5383","H116","wrought"), 0.90}, {("NV 5383","H321","wrought"), 0.90},
            // 6xxx heat-treatable, extruded inline.
            {("NV 6060","T6","extruded_inline"), 0.55},
            {("NV 6061","T5","extruded_inline"), 0.76}, {("NV 6061","T6","extruded_inline"), 0.76},
            {("NV 6063","T6","extruded_inline"), 0.60},
            {("NV 6005A","T5","extruded_inline"), 0.76}, {("NV 6005A","T6","extruded_inline"), 0.76},
            {("NV 6082","T5","extruded_inline"), 0.80}, {("NV 6082","T6","extruded_inline"), 0.90},
            // 6xxx, extruded transverse.
            {("NV 6060","T6","extruded_transverse"), 0.51},
            {("NV 6061","T5","extruded_transverse"), 0.71}, {("NV 6061","T6","extruded_transverse"), 0.71},
            {("NV 6082","T5","extruded_transverse"), 0.75}, {("NV 6082","T6","extruded_transverse"), 0.85},
            {("NV 6005A","T5","extruded_transverse"), 0.76}, {("NV 6005A","T6","extruded_transverse"), 0.76},
            // Welded HAZ factors.
            {("NV 5052","H32","welded"), 0.27}, {("NV 5052","H34","welded"), 0.27},
            {("NV 5454","H32","welded"), 0.35}, {("NV 5454","H34","welded"), 0.35},
            {("NV 5086","H116","welded"), 0.42},
            {("NV 5083","H116","welded"), 0.53}, {("NV 5083","H321","welded"), 0.53},
            {("NV 5383","H116","welded"), 0.64}, {("NV 5383","H321","welded"), 0.64},
            {("NV 6060","T6","welded"), 0.27},
            {("NV 6061","T5","welded"), 0.48}, {("NV 6061","T6","welded"), 0.48},
            {("NV 6063","T6","welded"), 0.27},
            {("NV 6005A","T5","welded"), 0.48}, {("NV 6005A","T6","welded"), 0.48},
            {("NV 6082","T5","welded"), 0.48}, {("NV 6082","T6","welded"), 0.48},
        };

        /// <summary>Minimum 0.2% proof stress (N/mm²) per grade and temper.</summary>
        private static readonly Dictionary<(string grade, string temper), double> SigmaFTable =
            new Dictionary<(string, string), double>
        {
            {("NV 5052","H32"), 145}, {("NV 5052","H34"), 165},
            {("NV 5059","H321"), 240},
            {("NV 5454","H32"), 175}, {("NV 5454","H34"), 190},
            {("NV 5086","H116"), 195},
            {("NV 5083","H116"), 215}, {("NV 5083","H321"), 215},
            {("NV 5383","H116"), 220}, {("NV 5383","H321"), 220},
            {("NV 6060","T6"), 150},
            {("NV 6061","T5"), 205}, {("NV 6061","T6"), 240},
            {("NV 6063","T6"), 170},
            {("NV 6005A","T5"), 215}, {("NV 6005A","T6"), 215},
            {("NV 6082","T5"), 230}, {("NV 6082","T6"), 260},
        };

        /// <summary>Steel f1 factor — piecewise interpolation on the reh band:
        /// reh<=235 → 1.00; reh>=460 → 1.92, interpolated between.</summary>
        private static readonly (double reh, double f1)[] SteelF1 =
            { (235, 1.00), (315, 1.28), (355, 1.39), (390, 1.49), (460, 1.92) };

        /// <summary>Interpolated steel f1 around the catalog NV-NS/27/32/36/40/47 bands.</summary>
        public static double SteelF1Factor(double reh)
        {
            // Linear interpolation needs SteelF1 sorted by ascending reh. Values outside the band
            // are clamped to the end f1 values.
            int last = SteelF1.Length - 1;
            if (reh <= SteelF1[0].reh) return SteelF1[0].f1;
            if (reh >= SteelF1[last].reh) return SteelF1[last].f1;
            for (int i = 0; i < SteelF1.Length - 1; i++)
            {
                if (SteelF1[i].reh <= reh && reh <= SteelF1[i + 1].reh)
                {
                    // Example: reh 265 lies between 235 and 315, so w = 30/80 = 0.375 and f1 =
                    // 1.00 + 0.28·0.375 = 1.105.
                    double w = (reh - SteelF1[i].reh) / (SteelF1[i + 1].reh - SteelF1[i].reh);
                    return SteelF1[i].f1 + (SteelF1[i + 1].f1 - SteelF1[i].f1) * w;
                }
            }
            // This is reached only when reh is NaN, because every comparison above is then false.
            return 1.0;
        }

        /// <summary>f1 material factor. Steel: interpolated on Reh (235 if unset).
        /// Aluminium: explicit F1, else the table (condition defaults to welded),
        /// falling back to 0.90 for an unknown grade/temper.</summary>
        public static double F1(Material m)
        {
            // For steel, an explicit F1 on the material is ignored.
            if (Materials.IsSteel(m)) return SteelF1Factor(m.Reh ?? 235);
            if (m.F1.HasValue) return m.F1.Value;
            // Only a null condition defaults to welded. An empty condition misses the table and
            // yields 0.90.
            var key = (m.Grade ?? "", m.Temper ?? "", m.Condition ?? "welded");
            return F1Table.TryGetValue(key, out double v) ? v : 0.90;
        }

        /// <summary>Yield stress σF (N/mm²). Steel: Reh (235 if unset). Aluminium: explicit
        /// SigmaF, else the table, falling back to f1 * 240 when the grade/temper pair is unknown.</summary>
        public static double YieldStress(Material m)
        {
            if (Materials.IsSteel(m)) return m.Reh ?? 235;
            if (m.SigmaF.HasValue) return m.SigmaF.Value;
            var key = (m.Grade ?? "", m.Temper ?? "");
            // Fallback example: an unknown pair with F1 unset gives 0.90 · 240 = 216. With an
            // explicit F1 of 0.5 it gives 120.
            return SigmaFTable.TryGetValue(key, out double v) ? v : F1(m) * 240.0;
        }

        /// <summary>
        /// Each call returns a new instance. Its table values are f1 = 0.90 and σF = 215.
        /// </summary>
        public static Material DefaultAlloy() => new Material
        {
            Name = "5083-H116",
            MaterialClass = "aluminium",
            Grade = "NV 5083",
            Temper = "H116",
            Condition = "wrought",
        };
    }
}
