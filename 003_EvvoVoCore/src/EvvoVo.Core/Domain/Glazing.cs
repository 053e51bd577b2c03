/*
 * Holds one glazing panel's inputs, read from and written to project JSON. String settings start
 * with non-empty defaults, and HeldSides and Plies start at 4 and 2. Unknown keys are kept in
 * Extra, and the five Res* strings are JsonIgnore so results are not saved with the panel.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace EvvoVo.Core.Domain
{
    public class Glazing
    {
        [JsonPropertyName("name")]       public string Name { get; set; } = "";
        [JsonPropertyName("group")]      public string Group { get; set; } = "hull";
        [JsonPropertyName("area")]       public string Area { get; set; } = "area_2b";
        [JsonPropertyName("material")]   public string Material { get; set; } = "PMMA";
        [JsonPropertyName("shape")]      public string Shape { get; set; } = "rectangular";
        [JsonPropertyName("edge")]       public string Edge { get; set; } = "simply_supported";
        /// <summary>
        /// HeldSides and Plies are ints, so a fractional JSON number for held_sides or plies makes
        /// deserialization throw rather than round.
        /// </summary>
        [JsonPropertyName("held_sides")] public int HeldSides { get; set; } = 4;
        [JsonPropertyName("front")]      public bool Front { get; set; }
        [JsonPropertyName("construction")] public string Construction { get; set; } = "monolithic";
        [JsonPropertyName("plies")]      public int Plies { get; set; } = 2;
        [JsonPropertyName("b_mm")]       public double BMm { get; set; }
        [JsonPropertyName("a_mm")]       public double AMm { get; set; }
        [JsonPropertyName("crown_mm")]   public double CrownMm { get; set; }
        [JsonPropertyName("interlayer_mm")] public double InterlayerMm { get; set; }
        [JsonPropertyName("ply_diff_mm")]   public double PlyDiffMm { get; set; }
        /// <summary>
        /// ActualTMm binds to the key t_mm. Renaming the property keeps the file format, but
        /// changing the attribute string breaks existing files.
        /// </summary>
        [JsonPropertyName("t_mm")]       public double ActualTMm { get; set; }
        /// <summary>
        /// The override values have no nullable form and read 0 when their keys are absent, so an
        /// absent override and an explicit 0 look the same.
        /// </summary>
        [JsonPropertyName("sigma_u_mpa")] public double SigmaUOverride { get; set; }
        [JsonPropertyName("e_mpa")]       public double EOverride { get; set; }
        [JsonPropertyName("p_kpa")]       public double PressureKpaOverride { get; set; }
        [JsonPropertyName("colour")]     public string Colour { get; set; } = "";
        [JsonPropertyName("build_up")]   public string BuildUp { get; set; } = "";
        [JsonPropertyName("notes")]      public string Notes { get; set; } = "";
        [JsonPropertyName("outer_b_mm")] public double OuterBMm { get; set; }
        [JsonPropertyName("outer_a_mm")] public double OuterAMm { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
        [JsonIgnore] public string? ResP { get; set; }
        [JsonIgnore] public string? ResT { get; set; }
        [JsonIgnore] public string? ResUtil { get; set; }
        [JsonIgnore] public string? ResStatus { get; set; }
        [JsonIgnore] public string? ResGov { get; set; }
    }
}
