/*
 * Serialisable material record holding a name, optional class, grade, temper and condition text,
 * and three optional numeric values. Any JSON properties without a matching member are collected
 * into Extra and written back on serialisation.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Domain
{
    public class Material
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("material_class")] public string? MaterialClass { get; set; }
        [JsonPropertyName("grade")] public string? Grade { get; set; }
        [JsonPropertyName("temper")] public string? Temper { get; set; }
        [JsonPropertyName("condition")] public string? Condition { get; set; }
        [JsonPropertyName("f1")] public double? F1 { get; set; }
        [JsonPropertyName("reh")] public double? Reh { get; set; }
        [JsonPropertyName("sigma_f")] public double? SigmaF { get; set; }

        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
