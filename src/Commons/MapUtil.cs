/*
 * Checks map geometry against fixed limits. IsInMap compares three sampled track points with the
 * map centre by great-circle distance in metres, while IsMapSmall and IsMapBig compare MapInfo
 * dimensions with per-type thresholds. All three only read their inputs.
 */
using Microsoft.Maui.Devices.Sensors;
using TraceTrainerNet8.Models;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Commons
{
    public class MapUtil
    {
        public static bool IsInMap(MapInfo mapInfo,List<HistoryPackage> historyPackages)
        {
            Location CenterLocation = mapInfo.CenterPoint.MauiLocation;
            // 分别拿到该记录的开始时间，中间时间，结束时间
            Location BeginLocation = historyPackages.First().SimpleLocations.First().MauiLocation;
            Location EndLocation = historyPackages.Last().SimpleLocations.First().MauiLocation;
            // Count / 2 picks the upper middle for even counts: 4 packages give index 2.
            Location MiddleLocation = historyPackages[historyPackages.Count / 2].SimpleLocations.First().MauiLocation;
            double BeginDistance = Location.CalculateDistance(CenterLocation, BeginLocation,DistanceUnits.Kilometers)*1000;
            double MiddleDistance = Location.CalculateDistance(CenterLocation, MiddleLocation, DistanceUnits.Kilometers) * 1000;
            double EndDistance = Location.CalculateDistance(CenterLocation, EndLocation, DistanceUnits.Kilometers) * 1000;
            // False only when all three points are over 100 m away; a single point within 100 m
            // counts as in the map.
            if (BeginDistance > 100 && MiddleDistance > 100 && EndDistance > 100)
            {
                return false;
            }
            return true;
        }

        public static bool IsMapSmall(MapInfo mapInfo)
        {
            bool result = false;
            // Types without a case, the two basketball types, keep result false, so they are never
            // reported small.
            switch (mapInfo.MapType)
            {
                case (int)MapType.足球场:
                    if (mapInfo.WidthM >= 10 && mapInfo.HeightM >= 20)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;
                case (int)MapType.自定义场地:
                case (int)MapType.未指定:
                    if (mapInfo.WidthM >= 15 && mapInfo.HeightM >= 15)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;
                case (int)MapType.英式橄榄球:
                    // Rugby also needs RugbyGateM of at least 1, so a 30 by 40 map with gate 0.5
                    // is small.
                    if (mapInfo.WidthM >= 25 && mapInfo.HeightM >= 37 && mapInfo.RugbyGateM >= 1)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;
            }
            return result;

        }

        public static bool IsMapBig(MapInfo mapInfo)
        {
            bool result = false;
            // Only the rugby type has upper limits; exceeding any one of the three, such as height
            // 150, makes it big.
            if(mapInfo.MapType == (int)MapType.英式橄榄球)
            {
                if (mapInfo.WidthM <= 75 && mapInfo.HeightM <= 149 && mapInfo.RugbyGateM <= 27)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }
    }
}
