/*
 * Pairs an int transmission state with the Device it refers to, for JSON.
 */
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models;
public class DeviceTransmissionState {

  [JsonPropertyName("TransmissionState")]
  public int TransmissionState { get; set; }
  [JsonPropertyName("Device")]
  public Device? Device { get; set; }

}
