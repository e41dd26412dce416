/*
 * Batch of SimpleLocation points under a package id, with a compression flag; locations are
 * appended in call order.
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models;
public class HistoryPackage {
  [JsonPropertyName("IsUseCompress")]
  public bool IsUseCompress { get; set; }
  [JsonPropertyName("HistoryPackageId")]
  public int HistoryPackageId { get; set; }
  [JsonPropertyName("SimpleLocations")]
  public List<SimpleLocation> SimpleLocations { get; set; } = [];
  public HistoryPackage(){}
  /// <summary>
  /// Each non-default constructor sets only its own field and leaves the other at false or 0.
  /// </summary>
  public HistoryPackage(int packageId) {
    HistoryPackageId = packageId;
  }
  public HistoryPackage(bool isUseCompress) {
    IsUseCompress = isUseCompress;
  }
  public void AddSimpleLocation(SimpleLocation simpleLocation) {
    SimpleLocations.Add(simpleLocation);
  }
}
