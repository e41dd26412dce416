/*
 * Team member profile stored in LiteDB and serialized as JSON, with optional height, weight and
 * age plus unit codes for height and weight.
 */
using System.Text.Json.Serialization;
using LiteDB;

namespace TraceTrainerNet8.Models;

public class Member {
  [JsonPropertyName("Id")]
  [LiteDB.BsonId]
  public int Id { get; set; }
  [JsonPropertyName("Name")]
  public string Name { get; set; } = "NoName";
  [JsonPropertyName("Height")]
  public int? Height { get; set; }
  [JsonPropertyName("HeightUnit")]
  public int HeightUnit { get; set; }
  [JsonPropertyName("Weight")]
  public int? Weight { get; set; }
  [JsonPropertyName("WeightUnit")]
  public int WeightUnit { get; set; }
  [JsonPropertyName("Age")]
  public int? Age { get; set; }
  [JsonPropertyName("Sex")]
  public int Sex { get; set; }  // 0: 男 1:女
  [JsonPropertyName("Position")]
  public string Position { get; set; } = "";

 /// <summary>
 /// Returns Weight unchanged when the unit is 0 or there is no weight. Any other unit is treated as
 /// pounds and truncated to whole kilograms, e.g. 150 gives 68.
 /// </summary>
 public int? GetWeightOnKg()
  {
      return WeightUnit == 0 || Weight == null ? Weight : (int?)(Weight.Value * 0.45359237);
  }
}
