/*
 * Holds a mock session's points, summary and derived figures. SetSummaryAndReCalCoordinatePackage
 * stores the summary, then rebuilds FixSimpleCoordinates and TotalDistance from LocationPackages.
 * It uses the summary's map, or else a mock map derived from the points, which is kept in MockMap.
 */
using System.Text.Json.Serialization;
using TraceTrainerNet8.Commons;

namespace TraceTrainerNet8.Models.MockModel
{
    public class MockTTResult
    {
        public MockSummary Summary { get; set; } = new();

        public List<MockLocation> LocationPackages { get; set; } = new();

        public List<SimpleCoordinate> FixSimpleCoordinates { get; set; } = new();

        public double TotalDistance { get; set; }

        public MemberProfile MemberProfile { get; set; } = new();

        public MapInfo MockMap { get; set; } = new();

        /// <summary>
        /// Clears the coordinates and TotalDistance, so each recalculation sums the distance afresh.
        /// </summary>
        private async Task ReCalCoordinatePackage(MapInfo? mapInfo = null)
        {
            // The work runs on the thread pool and changes this object's lists, so readers must
            // await the returned task first.
            await Task.Run(() =>
            {
                FixSimpleCoordinates.Clear();
                TotalDistance = 0;

                if (mapInfo == null || mapInfo.MapType == (int)MetaData.MapType.未指定)
                {
                    mapInfo = MockUtil.GetMockMapInfo(LocationPackages);
                    MockMap = mapInfo;
                }

                for (var i = 0; i < LocationPackages.Count; i++)
                {
                    // Each point is rotated about the map center by the slant angle; the first
                    // point keeps its default DistanceToPrevious.
                    SimpleCoordinate current = MathUtil.GetRotatePoint(LocationPackages[i], mapInfo.CenterPoint, mapInfo.MapSlantAngle);

                    if (i >= 1)
                    {
                        // CalculateDistance returns kilometres; multiplying by 1000 gives meters.
                        var distance = Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(LocationPackages[i].MauiLocation, LocationPackages[i - 1].MauiLocation, Microsoft.Maui.Devices.Sensors.DistanceUnits.Kilometers) * 1000;
                        TotalDistance += distance;
                        current.DistanceToPrevious = distance;
                    }

                    current.Y = -current.Y;

                    FixSimpleCoordinates.Add(current);
                }
            });
        }

        public async Task SetSummaryAndReCalCoordinatePackage(MockSummary summary)
        {
            Summary = summary;
            await ReCalCoordinatePackage(Summary.RecordMap);
        }
    }
}
