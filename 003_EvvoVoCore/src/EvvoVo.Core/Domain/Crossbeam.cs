/*
 * Holds one crossbeam record as read from and written to project JSON. Each input property is
 * bound to a fixed snake_case key. Keys the class does not declare are kept in Extra and written
 * back on save, and the Res* strings are JsonIgnore, so results are never stored in the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace EvvoVo.Core.Domain
{
    public class Crossbeam
    {
        [JsonPropertyName("name")]      public string Name { get; set; } = "";
        /// <summary>
        /// Unlike Name, Material has no initializer, so it is null whenever the material key is
        /// absent from the JSON.
        /// </summary>
        [JsonPropertyName("material")]  public string Material { get; set; }
        [JsonPropertyName("length_m")]  public double LengthM { get; set; }
        [JsonPropertyName("b_bhi_m")]   public double BbhiM { get; set; }
        [JsonPropertyName("sm_cm3")]    public double SmCm3 { get; set; }
        [JsonPropertyName("aw_cm2")]    public double AwCm2 { get; set; }
        [JsonPropertyName("sm_vert_cm3")] public double SmVertCm3 { get; set; }
        [JsonPropertyName("ei_vert")]   public double EiVert { get; set; }
        [JsonPropertyName("ei_horiz")]  public double EiHoriz { get; set; }
        [JsonPropertyName("gj")]        public double Gj { get; set; }
        [JsonPropertyName("x_star_m")]  public double XStarM { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

        // Results
        [JsonIgnore] public string? ResStress { get; set; }
        [JsonIgnore] public string? ResUtil { get; set; }
        [JsonIgnore] public string? ResStatus { get; set; }
    }
}
