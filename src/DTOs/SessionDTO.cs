/*
 * JSON shape for a list of sessions, each holding sub-sessions that pair a history summary with
 * its TTResult and a second index.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using TraceTrainerNet8.Models;

namespace TraceTrainerNet8.DTOs
{
    public class SessionDTO
    {
        [JsonPropertyName("Sessions")] public List<SessionDetailDTO> Sessions { get; set; } = new();
    }

    public class SessionDetailDTO
    {
        [JsonPropertyName("SubSessions")] public List<SessionSubDetailDTO> SubSessions { get; set; } = new();
    }

    public class SessionSubDetailDTO
    {
        [JsonPropertyName("SecondIndex")] public int SecondIndex { get; set; }

        [JsonIgnore] public DateTime CreateDate
        {
            get
            {
                var format = "yyyy-MM-dd HH:mm:ss";

                // CreateDate is computed on every read and never serialized; it parses
                // Summary.StartDateFormat with one exact invariant-culture pattern.
                if (DateTime.TryParseExact(Summary.StartDateFormat, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime resultDate))
                {
                    return resultDate;
                }
                else
                {
                    // A null or malformed start string yields DateTime.MaxValue, so such entries
                    // sort last in ascending order; a null Summary throws instead.
                    return DateTime.MaxValue;
                }
            }
        }

        [JsonPropertyName("Summary")] public HistorySummary Summary { get; set; }

        [JsonPropertyName("Result")] public TTResult Result { get; set; }
    }
}
