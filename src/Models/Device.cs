/*
 * Bluetooth device record kept in LiteDB under Id and exchanged as JSON. The scan-time BLE handle,
 * connection state, advertisement records and power are left out of both. Rssi is sent in JSON but
 * never stored.
 */
using System.Text.Json.Serialization;
using LiteDB;

namespace TraceTrainerNet8.Models;

[Serializable()] 
public class Device {
  /// <summary>
  /// id 从1开始
  /// </summary>
  [JsonPropertyName("Id")]
  [BsonId]
  public int Id { get; set; }
  [JsonPropertyName("OwnerName")]
  public string OwnerName { get; set; }="";
  [JsonPropertyName("UUID")]
  public string? UUID { get; set; }
  [JsonPropertyName("IdFromOwner")]
  public int IdFromOwner { get; set; }
  [JsonPropertyName("Name")]
  public string? Name { get; set; }
  /// <summary>
  /// 仅在扫描时动态获取，非持久数据
  /// </summary>
  [JsonIgnore]
  [BsonIgnore]
  public object? NativeDevice { get; set; }
  [JsonIgnore]
  [BsonIgnore]
  public Plugin.BLE.Abstractions.DeviceState? State { get; set; }
  [BsonIgnore]
  [JsonPropertyName("Rssi")]
  public int Rssi { get; set; }  // 信号强度
  [JsonIgnore]
  [BsonIgnore]
  public IList<Plugin.BLE.Abstractions.AdvertisementRecord>? AdvertisementRecords { get; set; }  // 广播信息
  /// <summary>
  /// Defaults to -1 rather than null, although the type is nullable.
  /// </summary>
  [JsonIgnore]
  [BsonIgnore]
  public int? Power { get; set; } = -1;
}
