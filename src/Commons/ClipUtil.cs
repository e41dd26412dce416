/*
 * Parses comma-separated map text into a MapInfo. Field 0 is the MapType number, field 1 the name,
 * and fields 2 to 9 are latitude/longitude pairs for the top-left, top-right, bottom-right and
 * bottom-left corners. For MapType.英式橄榄球, fields 10 to 13 add the top and bottom gate points, so
 * at least 14 fields are required; other types need 10 and ignore any extra. Any missing or
 * unparsable field ends in an OperationCodeException carrying 剪贴板数据错误.
 */
using TraceTrainerNet8.Exceptions;
using TraceTrainerNet8.Models;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Commons
{
    public class ClipUtil
    {
        public static MapInfo ConvertMapInfo(string mapInfoString)
        {
            MapInfo mapInfo = new();
            bool isValid = true;
            // A null string throws NullReferenceException here, before the error-code path. The
            // name in field 1 is taken as is, so a comma inside it shifts every later field.
            string[] fields = mapInfoString.Split(',');
            if (fields.Length >= 10)
            {
                int mapType;
                // Any int is accepted as the type; it is not checked against the MapType members,
                // and only the rugby value changes the layout.
                if (int.TryParse(fields[0], out mapType))
                {
                    double TopLeft_Latitude
                        , TopLeft_Longitude
                        , TopRight_Latitude
                        , TopRight_Longitude
                        , BottomRight_Latitude
                        , BottomRight_Longitude
                        , BottomLeft_Latitude
                        , BottomLeft_Longitude;
                    // double.TryParse here uses the current culture's number format. The && chain
                    // stops at the first failure, leaving later out values unassigned but unused.
                    if (double.TryParse(fields[2], out TopLeft_Latitude)
                        && double.TryParse(fields[3], out TopLeft_Longitude)
                        && double.TryParse(fields[4], out TopRight_Latitude)
                        && double.TryParse(fields[5], out TopRight_Longitude)
                        && double.TryParse(fields[6], out BottomRight_Latitude)
                        && double.TryParse(fields[7], out BottomRight_Longitude)
                        && double.TryParse(fields[8], out BottomLeft_Latitude)
                        && double.TryParse(fields[9], out BottomLeft_Longitude))
                    {
                        // 如果是橄榄球，则获取橄榄球球门信息
                        if (mapType == (int)MapType.英式橄榄球)
                        {
                            double rugbyTopGateX
                                , rugbyTopGateY
                                , rugbyBottomGateX
                                , rugbyBottomGateY;
                            // The length check comes first in the && chain, so fields[10] is never
                            // read from a string of 10 to 13 fields.
                            if (fields.Length >= 14
                                && double.TryParse(fields[10], out rugbyTopGateX)
                                && double.TryParse(fields[11], out rugbyTopGateY)
                                && double.TryParse(fields[12], out rugbyBottomGateX)
                                && double.TryParse(fields[13], out rugbyBottomGateY))
                            {
                                // Gate values fill SimpleLocation's two constructor slots in X, Y
                                // order, the same slots the corners fill with latitude, longitude.
                                mapInfo = new MapInfo
                                {
                                    MapName = fields[1],
                                    MapType = mapType,
                                    TopLeft = new SimpleLocation(TopLeft_Latitude, TopLeft_Longitude),
                                    TopRight = new SimpleLocation(TopRight_Latitude, TopRight_Longitude),
                                    BottomRight = new SimpleLocation(BottomRight_Latitude, BottomRight_Longitude),
                                    BottomLeft = new SimpleLocation(BottomLeft_Latitude, BottomLeft_Longitude),
                                    RugbyTopGate = new SimpleLocation(rugbyTopGateX, rugbyTopGateY),
                                    RugbyBottomGate = new SimpleLocation(rugbyBottomGateX, rugbyBottomGateY)
                                };
                            }
                            else
                            {
                                isValid = false;
                            }
                        }
                        else
                        {
                            // Example: "0,Pitch,1,2,3,4,5,6,7,8" yields a MapType 0 map with
                            // top-left (1, 2) and bottom-left (7, 8).
                            mapInfo = new MapInfo
                            {
                                MapName = fields[1],
                                MapType = mapType,
                                TopLeft = new SimpleLocation(TopLeft_Latitude, TopLeft_Longitude),
                                TopRight = new SimpleLocation(TopRight_Latitude, TopRight_Longitude),
                                BottomRight = new SimpleLocation(BottomRight_Latitude, BottomRight_Longitude),
                                BottomLeft = new SimpleLocation(BottomLeft_Latitude, BottomLeft_Longitude)
                            };
                        }
                    }
                    else
                    {
                        isValid = false;
                    }
                }
                else
                {
                    isValid = false;
                }
            }
            else
            {
                isValid = false;
            }
            // Every failure path only clears isValid, so all of them end in this single throw.
            if (!isValid)
            {
                throw new OperationCodeException(OperationCode.剪贴板数据错误);
            }
            return mapInfo;
        }
    }
}
