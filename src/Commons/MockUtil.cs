/*
 * Builds a placeholder MapInfo from the bounding box of the given points: maximum latitude is the
 * top edge and minimum longitude the left, so (30.1, 120.2) and (30.3, 120.1) give top-left (30.3,
 * 120.1) and bottom-right (30.1, 120.2). The name is empty and the type is 未指定.
 */
using TraceTrainerNet8.Models;

namespace TraceTrainerNet8.Commons
{
    public class MockUtil
    {
        public static MapInfo GetMockMapInfo<T>(List<T> locations) where T : ILocation
        {
            // 获取最小和最大纬度和经度
            double minLatitude = locations.Min(x => x.Latitude);
            // An empty list makes Min throw InvalidOperationException.
            double minLongitude = locations.Min(x => x.Longitude);
            double maxLatitude = locations.Max(x => x.Latitude);
            double maxLongitude = locations.Max(x => x.Longitude);

            // 创建左上角和右下角的SimpleLocation
            SimpleLocation topLeftLocation = new SimpleLocation(maxLatitude, minLongitude);
            SimpleLocation bottomLeftLocation = new SimpleLocation(minLatitude, minLongitude);
            SimpleLocation topRightLocation = new SimpleLocation(maxLatitude, maxLongitude);
            SimpleLocation bottomRightLocation = new SimpleLocation(minLatitude, maxLongitude);
            MapInfo mapInfo = new MapInfo()
            {
                MapName = "",
                TopLeft = topLeftLocation,
                BottomLeft = bottomLeftLocation,
                TopRight = topRightLocation,
                BottomRight = bottomRightLocation,
                // 未指定
                MapType = (int)MetaData.MapType.未指定,
            };
            return mapInfo;
        }
    }
}
