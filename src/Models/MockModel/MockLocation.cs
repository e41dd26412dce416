/*
 * A latitude/longitude point that builds a new MAUI Location on every read of MauiLocation, which
 * JSON and LiteDB skip.
 */
using LiteDB;
using Microsoft.Maui.Devices.Sensors;
using System.Text.Json.Serialization;

namespace TraceTrainerNet8.Models.MockModel
{
    public class MockLocation : ILocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        [JsonIgnore, BsonIgnore] public Location MauiLocation
        {
            get
            {
                return new(Latitude, Longitude);
            }
        }

        /// <summary>
        /// Defaults to -1 until a time is assigned.
        /// </summary>
        public double TimeCountFromDaySecond { get; set; } = -1;
    }
}
