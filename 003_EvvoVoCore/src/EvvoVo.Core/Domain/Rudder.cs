/*
 * Holds the inputs for one rudder: a name, an integer type defaulting to 1, area and length
 * values, relief and welding switches, an optional stock material and stiffness values. Each is
 * bound to a fixed JSON key, and unknown keys are kept in Extra.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace EvvoVo.Core.Domain
{
    public class Rudder
    {
        [JsonPropertyName("name")]  public string Name { get; set; } = "";
        /// <summary>
        /// Type is an int, so a fractional or quoted value for type fails deserialization; an
        /// absent key leaves 1.
        /// </summary>
        [JsonPropertyName("type")]  public int Type { get; set; } = 1;
        [JsonPropertyName("A_m2")]  public double AM2 { get; set; }
        [JsonPropertyName("A1_m2")] public double A1M2 { get; set; }
        [JsonPropertyName("A2_m2")] public double A2M2 { get; set; }
        [JsonPropertyName("A3_m2")] public double A3M2 { get; set; }
        [JsonPropertyName("c1_m")]  public double C1M { get; set; }
        [JsonPropertyName("c2_m")]  public double C2M { get; set; }
        [JsonPropertyName("co1_m")] public double Co1M { get; set; }
        [JsonPropertyName("co2_m")] public double Co2M { get; set; }
        [JsonPropertyName("u_m")]   public double UM { get; set; }
        [JsonPropertyName("hr_m")]  public double HrM { get; set; }
        [JsonPropertyName("hb_m")]  public double HbM { get; set; }
        [JsonPropertyName("hu_m")]  public double HuM { get; set; }
        [JsonPropertyName("hd_m")]  public double HdM { get; set; }
        [JsonPropertyName("he_m")]  public double HeM { get; set; }
        /// <summary>
        /// hs_m is also a key on OperationalPoint and RuleParams; each type binds it separately.
        /// </summary>
        [JsonPropertyName("hs_m")]  public double HsM { get; set; }
        [JsonPropertyName("Ls_m")]  public double LsM { get; set; }
        [JsonPropertyName("surface_piercing")] public bool SurfacePiercing { get; set; }

        [JsonPropertyName("k_use_relief")] public bool KUseRelief { get; set; }
        [JsonPropertyName("k_serv_relief")] public bool KServRelief { get; set; }
        /// <summary>
        /// StockMaterial is the only nullable input and stays null when stock_material is absent.
        /// The numeric inputs fall back to 0 and the switches to false.
        /// </summary>
        [JsonPropertyName("stock_material")] public string? StockMaterial { get; set; }
        [JsonPropertyName("stock_welded")] public bool StockWelded { get; set; }
        [JsonPropertyName("stock_d_mm")] public double StockDMm { get; set; }
        [JsonPropertyName("EI_upper")] public double EiUpper { get; set; }
        [JsonPropertyName("EI_rudder")] public double EiRudder { get; set; }
        [JsonPropertyName("EI_skeg")] public double EiSkeg { get; set; }
        [JsonPropertyName("GJ_skeg")] public double GjSkeg { get; set; }
        [JsonPropertyName("rs_m")] public double RsM { get; set; }

        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
