/*
 * An X and Y point with a unit code; DistanceToPrevious goes into JSON but is not stored in
 * LiteDB.
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models;
public class SimpleCoordinate {
  [JsonPropertyName("Unit")]
  public int Unit { get; set; }
  [JsonPropertyName("X")]
  public double X { get; set; }
  [JsonPropertyName("Y")]
  public double Y { get; set; }
  [JsonPropertyName("DistanceToPrevious")]
  [LiteDB.BsonIgnore]
  public double DistanceToPrevious { get; set;}
}
