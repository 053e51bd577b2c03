/*
 * Describes one element loaded from project JSON; Kind and Area default to plate and bottom.
 * Declared inputs bind to fixed keys, and any other keys land in Extra, where Ext can read them as
 * numbers. The Res* results are JsonIgnore, so they are never written. ZEffective combines the
 * declared ActualZ with the computed ResAsBuiltZ.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace EvvoVo.Core.Domain
{
    public class Element
    {
        [JsonPropertyName("name")]      public string Name { get; set; } = "";
        [JsonPropertyName("kind")]      public string Kind { get; set; } = "plate";
        [JsonPropertyName("area")]      public string Area { get; set; } = "bottom";
        [JsonPropertyName("material")]  public string? Material { get; set; }
        [JsonPropertyName("profile")]   public string? Profile { get; set; }
        [JsonPropertyName("notes")]     public string? Notes { get; set; }

        /// <summary>
        /// The position, geometry and margin inputs are nullable, so an absent key stays null and
        /// can be told apart from an explicit 0.
        /// </summary>
        [JsonPropertyName("xL")]        public double? XL { get; set; }
        [JsonPropertyName("z0")]        public double? Z0 { get; set; }
        // plate geometry
        [JsonPropertyName("spacing")]   public double? Spacing { get; set; }
        // stiffener geometry
        [JsonPropertyName("span")]      public double? Span { get; set; }
        [JsonPropertyName("S")]         public double? S { get; set; }
        [JsonPropertyName("b")]         public double? B { get; set; }
        [JsonPropertyName("beta_x_deg")] public double? BetaXDeg { get; set; }
        [JsonPropertyName("m")]         public double? M { get; set; }
        // as-built margins
        [JsonPropertyName("actual_t")]  public double? ActualT { get; set; }
        [JsonPropertyName("actual_Z")]  public double? ActualZ { get; set; }
        [JsonPropertyName("web_hw_mm")] public double? WebHwMm { get; set; }
        [JsonPropertyName("web_tw_mm")] public double? WebTwMm { get; set; }
        [JsonPropertyName("face_bf_mm")] public double? FaceBfMm { get; set; }
        [JsonPropertyName("face_tf_mm")] public double? FaceTfMm { get; set; }
        [JsonPropertyName("plate_tp_mm")] public double? PlateTpMm { get; set; }
        [JsonPropertyName("curvature_h")] public double? CurvatureH { get; set; }
        [JsonPropertyName("rina_c")]    public double? RinaC { get; set; }

        // Results
        [JsonIgnore] public string? ResP { get; set; }
        [JsonIgnore] public string? ResRequired { get; set; }
        [JsonIgnore] public string? ResUtil { get; set; }
        [JsonIgnore] public string? ResStatus { get; set; }
        /// <summary>
        /// A non-null ResAsBuiltZ wins in ZEffective and disables its setter. With ResAsBuiltZ 12.5
        /// and ActualZ 10, ZEffective reads 12.5, and assigning 11 leaves ActualZ at 10. With
        /// ResAsBuiltZ null, the same assignment writes ActualZ.
        /// </summary>
        [JsonIgnore] public double? ResAsBuiltZ { get; set; }

        // As-built Z when available, else the declared Z.
        [JsonIgnore] public double? ZEffective { get => ResAsBuiltZ ?? ActualZ; set { if (ResAsBuiltZ == null) ActualZ = value; } }

        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
        /// <summary>
        /// Reads a number from the captured unknown keys: {"k": 3} yields 3.0. A null Extra, a
        /// missing key or a non-number such as "3" all yield null.
        /// </summary>
        public double? Ext(string key)
        {
            if (Extra != null && Extra.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number)
                return v.GetDouble();
            return null;
        }
    }
}
