/*
 * Latitude and longitude pair with an optional second of the day. It converts to a MAUI Location
 * and combines component-wise with + and -.
 */
using System.Text.Json.Serialization;
using LiteDB;
using Microsoft.Maui.Devices.Sensors;

namespace TraceTrainerNet8.Models;

public class SimpleLocation: ILocation {

  [JsonPropertyName("Latitude")]
  public double Latitude { get; set; }

  [JsonPropertyName("Longitude")]
  public double Longitude { get; set; }

  [JsonPropertyName("TimeCountFromDaySecond")]
  public int TimeCountFromDaySecond { get; set; }=-1; 

  [JsonIgnore]
  [BsonIgnore]
  public Location MauiLocation => new Location(Latitude, Longitude);

  public SimpleLocation(int latitude, int longitude)
  {
      // Integer inputs are divided by 6000000.0, e.g. 180000000 gives 30.0.
      Latitude = latitude / 6000000.0;
      Longitude = longitude / 6000000.0;
  }

  public SimpleLocation(double latitude, double longitude)
  {
      Latitude = latitude;
      Longitude = longitude;
  }

  public SimpleLocation(int latitude, int longitude, int timeCountFromDayMilliSecond) : this(latitude, longitude)
  {
      // Milliseconds are reduced by integer division, so 3599999 gives 3599.
      TimeCountFromDaySecond = timeCountFromDayMilliSecond / 1000;
  }

  public SimpleLocation()
  {
  }
  public static SimpleLocation operator - (SimpleLocation a,SimpleLocation b){
    // The difference keeps the default time of -1 rather than subtracting the two times.
    return new SimpleLocation(){Latitude = a.Latitude - b.Latitude, Longitude = a.Longitude - b.Longitude};
  } 

  public static SimpleLocation operator +(SimpleLocation a,SimpleLocation b){
    // Times are added as well, so two unset values of -1 give -2.
    return new SimpleLocation(){TimeCountFromDaySecond = a.TimeCountFromDaySecond + b.TimeCountFromDaySecond , Latitude = a.Latitude + b.Latitude, Longitude = a.Longitude + b.Longitude};
  } 

  /// <summary>
  /// The numbers follow the current culture's format.
  /// </summary>
  public override string ToString() => $"{Latitude},{Longitude}";
}
