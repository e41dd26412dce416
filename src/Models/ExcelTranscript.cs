/*
 * JSON shape of a recording's report. Every field is an InnerData pair holding a display title and
 * a value as strings, and HistoryProfile nests the per-recording metrics in the same pair form.
 * Every property is nullable, so any key missing from the input deserializes to null and must be
 * checked before use.
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models;

// 1. 顶层主类表示整个JSON
public class ExcelTranscript {
  [JsonPropertyName("StartDateFormat")]
    public InnerData? StartDateFormat { get; set; }
    [JsonPropertyName("OwnerName")]
    public InnerData? OwnerName { get; set; }
    [JsonPropertyName("HistoryName")]
    public InnerData? HistoryName { get; set; }
    [JsonPropertyName("RecordMapName")]
    public InnerData? RecordMapName { get; set; }
    /// <summary>
    /// A nested object rather than a pair, and each of its own fields can also be null.
    /// </summary>
    [JsonPropertyName("HistoryProfile")]
    public HistoryProfile? HistoryProfile { get; set; }
}

public class HistoryProfile {
  [JsonPropertyName("TotalDistance")]
  public InnerData? TotalDistance { get; set; }
  [JsonPropertyName("SprintDistance")]
  public InnerData? SprintDistance { get; set; }
  [JsonPropertyName("AttackDefencePer")]
  public InnerData? AttackDefencePer { get; set; }
  [JsonPropertyName("AverageSpeed")]
  public InnerData? AverageSpeed { get; set; }
  [JsonPropertyName("MaxSpeed")]
  public InnerData? MaxSpeed { get; set; }
  [JsonPropertyName("SprintTime")]
  public InnerData? SprintTime { get; set; }
  [JsonPropertyName("SprintCount")]
  public InnerData? SprintCount { get; set; }
  [JsonPropertyName("Caloric")]
  public InnerData? Caloric { get; set; }
  [JsonPropertyName("PlayTime")]
  public InnerData? PlayTime { get; set; }
  [JsonPropertyName("MaxAcceleration")]
  public InnerData? MaxAcceleration { get; set; }
  [JsonPropertyName("MaxDeceleration")]
  public InnerData? MaxDeceleration { get; set; }
  [JsonPropertyName("AccelerationCount")]
  public InnerData? AccelerationCount { get; set; }
  [JsonPropertyName("DecelerationCount")]
  public InnerData? DecelerationCount { get; set; }

}

/// <summary>
/// Both strings default to empty, so a pair deserialized without a title or value yields "" rather
/// than null.
/// </summary>
public class InnerData {
    [JsonPropertyName("Title")]
    public string Title { get; set; } = "";
    [JsonPropertyName("Value")]
    public string Value { get; set; } = "";
}
