/*
 * Stores a coordinate pair under the keys x and z.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVo.Core.Domain
{
    /// <summary>2D section profile point.</summary>
    public class Profile2DPoint
    {
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("z")] public double Z { get; set; }
        /// <summary>
        /// The deserializer uses this parameterless constructor and then sets X and Z.
        /// </summary>
        public Profile2DPoint() { }
        public Profile2DPoint(double x, double z) { X = x; Z = z; }
    }
}
