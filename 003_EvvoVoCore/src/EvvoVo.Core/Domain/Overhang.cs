/*
 * Holds one named overhang entry from project JSON, with unknown keys kept in Extra across a load
 * and save. is_float must be a JSON boolean; a string such as "true" makes deserialization throw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace EvvoVo.Core.Domain
{
    public class Overhang
    {
        [JsonPropertyName("name")]     public string Name { get; set; } = "";
        [JsonPropertyName("l_m")]      public double LM { get; set; }
        [JsonPropertyName("d_m")]      public double DM { get; set; }
        [JsonPropertyName("b_m")]      public double BM { get; set; }
        [JsonPropertyName("is_float")] public bool IsFloat { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
