/*
 * Carries nullable copies of settings that also appear on Project, such as service, ship_type,
 * design_acg_g and iso_design_category, so a null marks a setting the entry leaves unspecified.
 * hs_m and support_contour_cs exist only here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Domain
{
    public class RuleParams
    {
        [JsonPropertyName("service")]  public string? Service { get; set; }
        [JsonPropertyName("ship_type")] public string? ShipType { get; set; }
        [JsonPropertyName("hs_m")] public double? HsM { get; set; }
        [JsonPropertyName("design_acg_g")] public double? DesignAcgG { get; set; }
        [JsonPropertyName("use_designer_acg")] public bool? UseDesignerAcg { get; set; }
        // ISO 12215-5
        [JsonPropertyName("iso_design_category")] public string? IsoDesignCategory { get; set; }
        [JsonPropertyName("support_contour_cs")] public double? SupportContourCs { get; set; }
    }
}
