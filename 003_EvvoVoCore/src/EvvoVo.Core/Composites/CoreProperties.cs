using System.Collections.Generic;

namespace EvvoVo.Core.Composites
{
    /// <summary>Mechanical properties of a sandwich core material (MPa, density in kg/m³).</summary>
    public class CoreProperties
    {
        public CoreFamily Family;
        public double Density;
        public double TauU;
        public double G;
        public double SigmaUc;
        public double Eco;
        public double? ElongationAtBreak;
        public double TauD;

        /// <summary>The compressive modulus is not usable in bending for end grain balsa.</summary>
        public bool EcoUsableForBending => Family != CoreFamily.EndGrainBalsa;

        /// <summary>
        /// Filled by ApplyTable11 with the Table 11 row that produced TauD, so the chosen factor
        /// can be reported next to the value.
        /// </summary>
        public string TauDBasis = "";
        public string Source = "";
        public List<string> Notes = new List<string>();
    }
}
