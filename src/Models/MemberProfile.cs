/*
 * Six member ratings that each default to 50.0 when unset or missing from JSON, plus a caloric
 * range whose bounds default to 0, all serialized under their own names.
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models;
public class MemberProfile {
  [JsonPropertyName("Attack")]
  public double Attack { get; set; } = 50.0;
  [JsonPropertyName("Defense")]
  public double Defense { get; set; } = 50.0;
  [JsonPropertyName("Agility")]
  public double Agility { get; set; }=50.0;
  [JsonPropertyName("Speed")]
  public double Speed { get; set; }=50.0;
  [JsonPropertyName("Endurance")]
  public double Endurance { get; set; }=50.0;
  [JsonPropertyName("Intensity")]
  public double Intensity { get; set; }=50.0;
  [JsonPropertyName("MinCaloric")]
  public int MinCaloric { get; set; }
  [JsonPropertyName("MaxCaloric")]
  public int MaxCaloric { get; set; }
}
