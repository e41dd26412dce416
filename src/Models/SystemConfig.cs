/*
 * User settings serialized under fixed JSON names; SprintTime, SprintRule and Acceleration keep
 * their defaults of 4, 14 and 0.30 when the JSON lacks them, and the other three default to 0.
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models
{
    public class SystemConfig
    {
        [JsonPropertyName("Style")] public int Style { get; set; }
        [JsonPropertyName("Language")] public int Language { get; set; }
        [JsonPropertyName("SpeedUnitType")] public int SpeedUnitType { get; set; }
        [JsonPropertyName("SprintTime")] public int SprintTime { get; set; } = 4;
        [JsonPropertyName("SprintRule")] public double SprintRule { get; set; } = 14;
        [JsonPropertyName("Acceleration")] public double Acceleration { get; set; } = 0.30;
    }
}
