using System.Collections.Generic;
using System.Linq;

namespace EvvoVo.Core.Composites
{
    /// <summary>
    /// A laminate rolled up per ISO 12215-5 Annex C (plies) and Annex D (core), as
    /// <see cref="CompositeLibrary.Resolve(CompLaminate)"/> produces it.
    /// </summary>
    public class LaminateSpec
    {
        /// <summary>
        /// OuterSkin, InnerSkin and Core are set only for a sandwich, Skin only for a single skin;
        /// each may be null.
        /// </summary>
        public string Name = "";
        public List<string> Notes = new List<string>();
        public bool IsSandwich;
        public bool IsHybrid;
        public FibreFamily Family;
        public double FibreMass;
        public double Psi;
        public double CsmFraction;
        public double SprayedCsmFraction;
        public double Thickness;
        public double OuterSkinThickness;
        public double InnerSkinThickness;
        public double CoreThickness;
        public double OuterSkinFibreMass;
        public double InnerSkinFibreMass;
        public PlyProperties OuterSkin;
        public PlyProperties InnerSkin;
        public PlyProperties Skin;
        public CoreProperties Core;

        /// <summary>Family, form and dry fibre mass of each reinforcement ply.</summary>
        public List<(FibreFamily Family, ReinforcementForm Form, double Mass)> Plies = new List<(FibreFamily, ReinforcementForm, double)>();

        /// <summary>Annex D section of the sandwich; null for a single skin or an empty skin.</summary>
        public IsoAnnexD.Section? Section =>
            IsSandwich && OuterSkinThickness > 0 && InnerSkinThickness > 0
                ? IsoAnnexD.Sandwich(OuterSkinThickness, InnerSkinThickness, CoreThickness)
                : (IsoAnnexD.Section?)null;

        /// <summary>Skins within 25 % of each other in E, σut and σuc (C.2).</summary>
        public bool SkinsSimilar => OuterSkin == null || InnerSkin == null || IsoAnnexC.AreSimilar(OuterSkin, InnerSkin);

        /// <summary>
        /// 0 when either skin is missing, so no dissimilarity is reported.
        /// </summary>
        public double SkinDissimilarity => OuterSkin == null || InnerSkin == null ? 0.0 : IsoAnnexC.Dissimilarity(OuterSkin, InnerSkin);

        /// <summary>Skin modulus of Equation (40): Eio = 0,5·(Eto + Eci), outer skin in tension, inner in compression.</summary>
        public double Eio => OuterSkin == null || InnerSkin == null ? 0.0 : 0.5 * (OuterSkin.E + InnerSkin.Etc);

        /// <summary>Fibre type factor k5, ISO 12215-5 Table 14: 1,0 for E-glass with mostly chopped
        /// strand mat, 0,9 for E-glass with continuous fibres, 0,7 for carbon, aramid or hybrids.</summary>
        public double K5 => IsHybrid || Family == FibreFamily.HSCarbon || Family == FibreFamily.Aramid ? 0.7
                          : CsmFraction >= 0.5 ? 1.0 : 0.9;

        /// <summary>
        /// The wording must follow the same branch order and 0.5 threshold as K5, or the stated
        /// basis will disagree with the value.
        /// </summary>
        public string K5Basis => IsHybrid ? "0,7 — hybrid stack"
            : Family == FibreFamily.HSCarbon || Family == FibreFamily.Aramid ? "0,7 — " + IsoAnnexC.FamilyLabel(Family)
            : CsmFraction >= 0.5 ? $"1,0 — E-glass, chopped strand mat {CsmFraction * 100:0} % of fibre mass ({SprayedCsmFraction * 100:0} % sprayed)"
            : $"0,9 — E-glass, continuous fibres (CSM {CsmFraction * 100:0} % of fibre mass)";

        /// <summary>Properties differ by more than 25 % between the two principal directions (10.2.2):
        /// the fibre-mass weighted Annex C properties along and across the fibres compared.</summary>
        public bool DirectionallyDissimilar
        {
            get
            {
                // Total reinforcement fibre mass, used to weight each ply. Psi is the stack value,
                // including the 0.3 fallback.
                double m = Plies.Sum(p => p.Mass);
                if (m <= 0 || Psi <= 0 || Psi >= 1) return false;
                PlyProperties Mean(FibreDirection d)
                {
                    var r = new PlyProperties();
                    foreach (var p in Plies.Where(p => p.Family != FibreFamily.None))
                    {
                        // Every ply is evaluated at the stack psi and at ELa, not at its own psi
                        // or level, so only the effect of direction differs between the two means.
                        var q = IsoAnnexC.Properties(p.Family, p.Form, Psi, EvaluationLevel.ELa, d);
                        // Fibre-mass weights: plies of 0.3 and 0.6 kg/m² contribute 1/3 and 2/3.
                        r.E += q.E * p.Mass / m; r.SigmaUt += q.SigmaUt * p.Mass / m; r.SigmaUc += q.SigmaUc * p.Mass / m;
                    }
                    return r;
                }
                return !IsoAnnexC.AreSimilar(Mean(FibreDirection.Parallel), Mean(FibreDirection.Perpendicular));
            }
        }
    }
}
