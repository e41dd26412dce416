/*
 * Holds the naming, timing, range and sync state of a mock session as plain settable properties;
 * MockTTResult stores a summary and passes its RecordMap to the coordinate recalculation.
 */
using TraceTrainerNet8.Commons;

namespace TraceTrainerNet8.Models.MockModel
{
    public class MockSummary
    {
        public bool MapRotate { get; set; }

        public string UUID { get; set; }

        public string Name { get; set; }

        public int IdFromDevice { get; set; }
        public int IdFromTTResult { get; set; }

        public DateTime StartDate { get; set; }
        public string StartDateFormat { get; set; }
        public double StartSecondFromDay { get; set; }
        public double EndSecondFromDay { get; set; }
        /// <summary>
        /// Name fields default to empty strings rather than null.
        /// </summary>
        public string HistoryName { get; set; } = "";
        public string OwnerName { get; set; } = "";

        /// <summary>
        /// A two-element range; a new summary starts at 0 and 100.
        /// </summary>
        public int[] UseRange { get; set; } = new int[2] { 0, 100 };

        public bool IsAlreadySync { get; set; }

        public int DurationSecond { get; set; }

        public string DurationSecondFormat { get; set; }

        public string SyncDateFormat { get; set; }

        /// <summary>
        /// MapType 未指定 is the mock map, so a new summary has its map derived from its own points.
        /// </summary>
        public MapInfo RecordMap { get; set; } = new() { MapType = (int)MetaData.MapType.未指定 };
    }
}
