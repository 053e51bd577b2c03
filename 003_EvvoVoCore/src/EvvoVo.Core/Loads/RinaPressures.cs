namespace EvvoVo.Core.Loads
{
    /// <summary>RINA bottom pressure, kN/m²: P = max(P1, P2) with the factors used.</summary>
    public class BottomPressure
    {
        public double P { get; set; }
        /// <summary>Static (hydrostatic and wave) bottom pressure.</summary>
        public double P1 { get; set; }
        /// <summary>Planing impact pressure.</summary>
        public double P2 { get; set; }
        /// <summary>Longitudinal coefficient α.</summary>
        public double ALong { get; set; }
        /// <summary>Vertical acceleration a_v, in g.</summary>
        public double AV { get; set; }
        public double FL { get; set; }
        /// <summary>Deadrise factor.</summary>
        public double Fi { get; set; }
        /// <summary>Area factor.</summary>
        public double Fa { get; set; }
        /// <summary>Support contour C_S.</summary>
        public double CS { get; set; }
    }

    /// <summary>RINA side pressure, kN/m²: P = max(P1, P2).</summary>
    public class SidePressure
    {
        public double P { get; set; }
        public double P1 { get; set; }
        public double P2 { get; set; }
    }
}
