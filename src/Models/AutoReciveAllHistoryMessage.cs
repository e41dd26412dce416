/*
 * Generic message envelope that collects items of type T in AdditionalMessage, alongside a type, a
 * fixed category string and a code, each serialized to JSON under its own property name.
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models;
/// <summary>
/// Any element type can be carried; the list is serialized as-is.
/// </summary>
public class AutoReciveAllHistoryMessage<T> : IMessage<T>
{
  [JsonPropertyName("MessageType")]
  public int MessageType { get; set; }
  [JsonPropertyName("MessageCategory")]
  public string MessageCategory => "AutoReciveAllHistoryMessage";
  [JsonPropertyName("MessageCode")]
  public int MessageCode { get; set; } = 1;
  [JsonPropertyName("SuccessCount")]
  public int SuccessCount { get; set; }
  [JsonPropertyName("AdditionalMessage")]
  public List<T> AdditionalMessage { get; set; } = new();
  public AutoReciveAllHistoryMessage()
  {
  }

  /// <summary>
  /// Appends to the end of the list, so items keep the order in which they were added.
  /// </summary>
  public void AddDeviceState(T state)
    {
        AdditionalMessage.Add(state);
    }
}
