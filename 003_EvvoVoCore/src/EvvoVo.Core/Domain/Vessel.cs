/*
 * Serialisable vessel particulars read by the scantling engines: main dimensions, speed, hull
 * form, multihull and wet-deck data, plus two derived read-only values kept out of the JSON.
 * Unmapped JSON properties are kept in Extra, so they survive a load-and-save round trip.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Domain
{
    public class Vessel
    {
        /// <summary>
        /// The name starts as placeholder text, so a vessel created without JSON still has
        /// something to display.
        /// </summary>
        [JsonPropertyName("name")] public string Name { get; set; } = "Unnamed craft";
        [JsonPropertyName("L")]       public double L { get; set; }
        [JsonPropertyName("B")]       public double B { get; set; }
        [JsonPropertyName("B_WL")]    public double BWL { get; set; }
        [JsonPropertyName("B_WL2")]   public double BWL2 { get; set; }
        [JsonPropertyName("D")]       public double D { get; set; }
        [JsonPropertyName("T")]       public double T { get; set; }
        [JsonPropertyName("displacement_t")] public double DisplacementT { get; set; }
        [JsonPropertyName("V_max_kn")] public double VMaxKn { get; set; }
        [JsonPropertyName("B_dk")]     public double BDk { get; set; }
        /// <summary>
        /// These defaults apply when the JSON omits the property: deadrise 20 degrees, one hull of
        /// type monohull, and empty lists and strings.
        /// </summary>
        [JsonPropertyName("deadrise_cg_deg")] public double DeadriseCgDeg { get; set; } = 20.0;
        [JsonPropertyName("block_coeff")] public double BlockCoeff { get; set; }
        [JsonPropertyName("hull_type")] public string HullType { get; set; } = "monohull";
        [JsonPropertyName("n_hulls")]  public int NHulls { get; set; } = 1;
        [JsonPropertyName("bwl_areas")] public List<double> BwlAreas { get; set; } = new();
        [JsonPropertyName("cross_structure")] public string CrossStructure { get; set; } = "";
        [JsonPropertyName("overhangs")] public List<Overhang> Overhangs { get; set; } = new();

        [JsonPropertyName("support_contour_cs")] public double SupportContourCs { get; set; }

        [JsonPropertyName("canoe_body_draught_m")] public double CanoeBodyDraughtM { get; set; }
        [JsonPropertyName("beam_between_hulls_m")] public double BeamBetweenHullsM { get; set; }
        [JsonPropertyName("wetdeck_beam_m")] public double WetdeckBeamM { get; set; }
        [JsonPropertyName("chine_height_m")] public double ChineHeightM { get; set; }
        [JsonPropertyName("float_length_m")] public double FloatLengthM { get; set; }
        [JsonPropertyName("float_aft_x_m")] public double FloatAftXM { get; set; }
        [JsonPropertyName("float_wetdeck_merges")] public bool FloatWetdeckMerges { get; set; }
        [JsonPropertyName("beam_cb_m")] public double BeamCbM { get; set; }
        [JsonPropertyName("origin_x_m")] public double OriginXM { get; set; }
        [JsonPropertyName("baseline_z_m")] public double BaselineZM { get; set; }
        [JsonPropertyName("wet_deck_length_m")] public double WetDeckLengthM { get; set; }
        [JsonPropertyName("hull_mass_kg")] public double HullMassKg { get; set; }
        [JsonPropertyName("crossbeam_count")] public int CrossbeamCount { get; set; }
        [JsonPropertyName("has_front_crossbeam")] public bool HasFrontCrossbeam { get; set; }
        [JsonPropertyName("wetdeck_sm_cm3")] public double WetdeckSmCm3 { get; set; }
        [JsonPropertyName("wetdeck_aw_cm2")] public double WetdeckAwCm2 { get; set; }
        [JsonPropertyName("wetdeck_ei")] public double WetdeckEi { get; set; }
        [JsonPropertyName("wetdeck_x_fwd_m")] public double WetdeckXFwdM { get; set; }
        [JsonPropertyName("wetdeck_x_aft_m")] public double WetdeckXAftM { get; set; }
        [JsonPropertyName("fb_pitchpole_kn")] public double FbPitchpoleKn { get; set; }
        [JsonPropertyName("fb_x_m")] public double FbXM { get; set; }

        /// <summary>
        /// Maximum speed in knots divided by the square root of L. With L 16 and V_max 40 it gives
        /// 10. It falls back to zero when L is not positive, so it never divides by zero.
        /// LongitudinalStrength uses this value directly.
        /// </summary>
        [JsonIgnore]
        public double SpeedLengthRatio => L > 0 ? VMaxKn / Math.Sqrt(L) : 0.0;

        [JsonIgnore]
        public double CB
        {
            get
            {
                // An explicit positive block coefficient takes precedence over the value derived
                // from displacement.
                if (BlockCoeff > 0) return BlockCoeff;
                // Example: L 10, BWL 3 and T 0.5 give a denominator of 15.375, so a displacement
                // of 7.6875 yields 0.5. Any zero dimension makes the denominator zero, and the
                // result is then zero.
                double denom = 1.025 * L * BWL * T;
                return denom > 0 ? DisplacementT / denom : 0.0;
            }
        }

        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
