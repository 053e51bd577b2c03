/*
 * Binds a label and two numbers to JSON keys; with no extension-data property, any other key in
 * the object is dropped on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Domain
{
    public class OperationalPoint
    {
        [JsonPropertyName("label")]    public string Label { get; set; } = "";
        [JsonPropertyName("speed_kn")] public double SpeedKn { get; set; }
        [JsonPropertyName("hs_m")]     public double HsM { get; set; }
    }
}
