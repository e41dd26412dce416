/*
 * A race groups sessions, each with its own map, its duration and a list of recordings referenced
 * by id, together with a percentage range and field-type flags. Some JSON names differ from the
 * property names: Sessions is "Session", UseMap is "MapInfo" and HistoryList is "UseHistoryList".
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models;

public class RaceSummary {
  [JsonPropertyName("Id")]
  [LiteDB.BsonId]
  public int Id { get; set; }
  [JsonPropertyName("RaceName")]
  public string RaceName { get; set; } = "NoName";
  [JsonPropertyName("RaceType")]
  public int RaceType { get; set; }
  [JsonPropertyName("RaceMadeOrModifyDate")]
  public DateTime RaceMadeOrModifyDate { get; set; } = DateTime.Now;
  [JsonPropertyName("MapRotate")]
  public bool MapRotate { get; set; }

  [JsonPropertyName("Session")]
  public List<Session> Sessions { get; set; }  = [];
  public RaceSummary()
  {
  }
}

public class Session {
  [JsonPropertyName("DateFormat")]
  public string DateFormat { get; set; } = "";
  [JsonPropertyName("MapInfo")]
  public MapInfo UseMap { get; set; } = new();
  [JsonPropertyName("Durationsecond")]
  public double Durationsecond { get; set; }
  [JsonPropertyName("UseHistoryList")]
  public List<UseHistoryList> HistoryList { get; set; } = [];
}

public class UseHistoryList {
  [JsonPropertyName("IdFromSummary")]
  public int IdFromSummary { get; set; }
  [JsonPropertyName("UseRange")]
  public int[] UseRange { get; set; } = [0, 100];
  //0:NULL 1:all 2:FirstOrHome 4:Right 8:Middle 16:Backcourt 32:OverallField 64:Other
  [JsonPropertyName("FieldType")]
  public int FieldType { get; set; } = 1;
}
