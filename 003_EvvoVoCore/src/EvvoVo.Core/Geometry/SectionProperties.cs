/*
 * Holds the properties of a stiffener-with-plate section, as built by
 * SectionCalc.StiffenerSection.
 */
namespace EvvoVo.Core.Geometry
{
    /// <summary>Section properties of a stiffener with attached plate.</summary>
    public readonly struct SectionProperties
    {
        public double AreaCm2 { get; }
        public double WebAreaCm2 { get; }
        public double ZMinCm3 { get; }
        public double ICm4 { get; }
        /// <summary>
        /// Radius of gyration in cm, √(I/A).
        /// </summary>
        public double ICm { get; }
        /// <summary>
        /// Kept in mm, unlike the other fields.
        /// </summary>
        public double NaFromPlateMm { get; }

        public SectionProperties(double area, double web, double z, double i, double iCm, double na)
        {
            AreaCm2 = area;
            WebAreaCm2 = web;
            ZMinCm3 = z;
            ICm4 = i;
            ICm = iCm;
            NaFromPlateMm = na;
        }

        /// <summary>
        /// Returned when the section area is not positive.
        /// </summary>
        public static readonly SectionProperties Zero = new SectionProperties(0, 0, 0, 0, 0, 0);
    }
}
