using System.Collections.Generic;

namespace EvvoVo.Core.Loads
{
    /// <summary>MELVENIX design vertical acceleration at the centre of gravity.</summary>
    public struct MelvenixAcceleration
    {
        /// <summary>Design a_CG, m/s², after any designer override.</summary>
        public double Acg { get; set; }
        /// <summary>Design a_CG in g.</summary>
        public double AcgG { get; set; }
        /// <summary>Rule a_CG, m/s², before the designer override.</summary>
        public double AcgRule { get; set; }
        /// <summary>Speed of the governing operational point, kn.</summary>
        public double GovSpeedKn { get; set; }
        /// <summary>Significant wave height of the governing operational point, m.</summary>
        public double GovHsM { get; set; }
        public List<string> Notes { get; set; }
    }
}
