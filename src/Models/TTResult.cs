/*
 * Turns a session's raw GPS packages into cleaned, time-filled coordinates, a total distance in
 * meters and a scored MemberProfile. SetMapAndMemberInfoAndFixTime runs FixSimpleLocation, then
 * CalCoordinatePackage, then SetMemberProfile, each reading what the step before it left. Only Id
 * and HistoryPackages are stored in LiteDB; the derived members are BsonIgnore.
 * CalCoordinatePackage appends to FixSimpleCoordinates and adds to TotalDistance without clearing
 * them, so a second run builds on the first.
 */
using LiteDB;
using System.Numerics;
using System.Text.Json.Serialization;
using TraceTrainerNet8.Commons;

namespace TraceTrainerNet8.Models
{
    public class TTResult
    {
        [JsonPropertyName("Id"), BsonId] public int Id { get; set; }
        [JsonPropertyName("HistoryPackages")] public List<HistoryPackage> HistoryPackages { get; set; } = new();
        [JsonPropertyName("TotalDistance"), BsonIgnore] public double TotalDistance { get; set; }

        [JsonPropertyName("FixSimpleCoordinates"), BsonIgnore] public List<SimpleCoordinate> FixSimpleCoordinates { get; set; } = new();

        [JsonPropertyName("MemberProfile"), BsonIgnore] public MemberProfile MemberProfile { get; set; } = new();

        [JsonPropertyName("MockMap"), BsonIgnore] public MapInfo MockMap { get; set; } = new();

        /// <summary>
        /// Scores the coordinates left by CalCoordinatePackage and replaces MemberProfile only
        /// after the whole calculation finishes; with no coordinates the profile keeps its
        /// defaults.
        /// </summary>
        private async Task SetMemberProfile(Member? member = null)
        {
            await Task.Run(() =>
            {
                MemberProfile memberProfile = new();

                #region 計算攻防智敏強度

                if (FixSimpleCoordinates.Count > 0)
                {
                    // Attack and defense start at 1 so the split below never divides by zero; with
                    // no forward or backward steps it comes out 50/50.
                    double attackCount = 1, defenseCount = 1, agilityCount = 0, enduranceCount = 0;

                    double walkDistance = 0, slowJogDistance = 0, fastJogDistance = 0;

                    for (int i = 1; i < FixSimpleCoordinates.Count; i++)
                    {
                        double x1 = FixSimpleCoordinates[i - 1].X, y1 = FixSimpleCoordinates[i - 1].Y, x2 = FixSimpleCoordinates[i].X, y2 = FixSimpleCoordinates[i].Y;

                        var distance = FixSimpleCoordinates[i].DistanceToPrevious;

                        // Y was negated in CalCoordinatePackage, so this compares the flipped Y;
                        // steps under 1 m count as neither attack nor defense.
                        if (y2 < y1 && distance >= 1) attackCount++;
                        else if (y2 > y1 && distance >= 1) defenseCount++;

                        if (i + 1 < FixSimpleCoordinates.Count)
                        {
                            double x3 = FixSimpleCoordinates[i + 1].X, y3 = FixSimpleCoordinates[i + 1].Y;

                            Vector2 p1 = new((float)x1, (float)y1), p2 = new((float)x2, (float)y2), p3 = new((float)x3, (float)y3);

                            // If two consecutive points coincide, Normalize yields NaN, Acos gives
                            // NaN and the test below is false, so no turn is counted.
                            Vector2 vector1 = Vector2.Normalize(p2 - p1);
                            Vector2 vector2 = Vector2.Normalize(p3 - p2);

                            float dotProduct = Vector2.Dot(vector1, vector2);

                            // 夾角的弧度值
                            double angle = Math.Acos(dotProduct);

                            // A heading change of at least 60 degrees with an incoming step of at
                            // least 0.5 m counts as one turn; the last step is never tested
                            // because it has no following point.
                            if (angle >= (Math.PI / 3) && distance >= 0.5)
                            {
                                agilityCount++;
                            }
                        }

                        if (FixSimpleCoordinates[i].DistanceToPrevious >= 1)
                        {
                            enduranceCount++;
                        }

                        // Steps are binned by length: under 1 m is walking, strictly between 1 and
                        // 2 m is slow jogging, and everything else is fast jogging, so a step of
                        // exactly 1 m is fast.
                        if (FixSimpleCoordinates[i].DistanceToPrevious < 1)
                        {
                            walkDistance += FixSimpleCoordinates[i].DistanceToPrevious;
                        }
                        else if (FixSimpleCoordinates[i].DistanceToPrevious > 1 && FixSimpleCoordinates[i].DistanceToPrevious < 2)
                        {
                            slowJogDistance += FixSimpleCoordinates[i].DistanceToPrevious;
                        }
                        else
                        {
                            fastJogDistance += FixSimpleCoordinates[i].DistanceToPrevious;
                        }
                    }

                    #region 計算卡路里範圍

                    //每公尺的卡路里值
                    double walkLight = 1.375, slowJogLight = 1.55, fastJogLight = 1.725;
                    double walkMiddle = 1.45, slowJogMiddle = 1.7, fastJogMiddle = 1.95;
                    double walkHeavy = 1.525, slowJogHeavy = 1.85, fastJogHeavy = 2.175;

                    //體重
                    double weight = member == null || member.Weight == null || member.Weight <= 0 ? 60 : member.GetWeightOnKg() ?? 60;
                    // Weight falls back to 60 kg with no member, a null or non-positive weight, or
                    // a null kilogram value; the branches below pick a minimum and a maximum
                    // factor per bucket by weight band.
                    double weightCaloricFactorMin, weightCaloricFactorSecond, weightCaloricFactorThird, weightCaloricFactorMax, weightCaloricFactorSecondMax, weightCaloricFactorThirdMax;

                    // Without a usable weight the range is widest, from the light factors to the
                    // heavy ones.
                    if (member == null || member!.Weight == null || member!.Weight <= 0)
                    {
                        weightCaloricFactorMin = walkLight;
                        weightCaloricFactorSecond = slowJogLight;
                        weightCaloricFactorThird = fastJogLight;
                        weightCaloricFactorMax = walkHeavy;
                        weightCaloricFactorSecondMax = slowJogHeavy;
                        weightCaloricFactorThirdMax = fastJogHeavy;
                    }
                    else if (member!.GetWeightOnKg() <= 60)
                    {
                        // At or below 60 kg the range runs from 90% of the light factors up to the
                        // light factors.
                        weightCaloricFactorMin = walkLight * .9;
                        weightCaloricFactorSecond = slowJogLight * .9;
                        weightCaloricFactorThird = fastJogLight * .9;
                        weightCaloricFactorMax = walkLight;
                        weightCaloricFactorSecondMax = slowJogLight;
                        weightCaloricFactorThirdMax = fastJogLight;

                    }
                    else if (member!.GetWeightOnKg() > 60 && member!.GetWeightOnKg() <= 70)
                    {
                        // Each heavier band moves up one step: light to middle above 60 kg, middle
                        // to heavy above 70 kg.
                        weightCaloricFactorMin = walkLight;
                        weightCaloricFactorSecond = slowJogLight;
                        weightCaloricFactorThird = fastJogLight;
                        weightCaloricFactorMax = walkMiddle;
                        weightCaloricFactorSecondMax = slowJogMiddle;
                        weightCaloricFactorThirdMax = fastJogMiddle;
                    }
                    else if (member!.GetWeightOnKg() > 70 && member!.GetWeightOnKg() <= 80)
                    {
                        weightCaloricFactorMin = walkMiddle;
                        weightCaloricFactorSecond = slowJogMiddle;
                        weightCaloricFactorThird = fastJogMiddle;
                        weightCaloricFactorMax = walkHeavy;
                        weightCaloricFactorSecondMax = slowJogHeavy;
                        weightCaloricFactorThirdMax = fastJogHeavy;
                    }
                    else
                    {
                        // Reached above 80 kg, and also when GetWeightOnKg returns null for a
                        // positive Weight, since every comparison with null is false.
                        weightCaloricFactorMin = walkHeavy;
                        weightCaloricFactorSecond = slowJogHeavy;
                        weightCaloricFactorThird = fastJogHeavy;
                        weightCaloricFactorMax = walkHeavy * 1.1;
                        weightCaloricFactorSecondMax = slowJogHeavy * 1.1;
                        weightCaloricFactorThirdMax = fastJogHeavy * 1.1;
                    }

                    // Bucket distance times factor, summed, times weight, then truncated: 100 m of
                    // walking with no member gives min 100 × 1.375 × 60 = 8250 and max 100 × 1.525
                    // × 60 = 9150.
                    memberProfile.MinCaloric = (int)((walkDistance * weightCaloricFactorMin + slowJogDistance * weightCaloricFactorSecond + fastJogDistance * weightCaloricFactorThird) * weight);

                    memberProfile.MaxCaloric = (int)((walkDistance * weightCaloricFactorMax + slowJogDistance * weightCaloricFactorSecondMax + fastJogDistance * weightCaloricFactorThirdMax) * weight);

                    #endregion

                    // The divisor includes the first point, which has no step; 3 long steps among
                    // 10 points give 30.0.
                    memberProfile.Endurance = Math.Round((enduranceCount / FixSimpleCoordinates.Count) * 100, 1);

                    // The longest single step times ten, capped at 100: a 3.2 m step gives 32.0.
                    memberProfile.Speed = Math.Round((FixSimpleCoordinates.Max(x => x.DistanceToPrevious)) * 10, 1);

                    if (memberProfile.Speed > 100)
                    {
                        memberProfile.Speed = 100;
                    }

                    var agilityRatio = (agilityCount / FixSimpleCoordinates.Count);
                    // One turn among 100 points gives 0.01 × 5000 = 50; two or more reach the cap.
                    memberProfile.Agility = Math.Round(agilityRatio * 5000, 1);

                    if (memberProfile.Agility > 100)
                    {
                        memberProfile.Agility = 100;
                    }

                    // Counts of 4 and 2 give 16.67 per count, rounded to 67 and 33.
                    var percentPerCount = 100 / (attackCount + defenseCount);
                    memberProfile.Attack = Math.Round(attackCount * percentPerCount, 0);
                    memberProfile.Defense = Math.Round(defenseCount * percentPerCount, 0);

                    // TotalDistance divided by 100, capped at 100: 2500 m gives 25.0.
                    var intensity = Math.Round(((TotalDistance / 10000) * 100), 1);

                    if (intensity > 100)
                    {
                        intensity = 100;
                    }

                    memberProfile.Intensity = intensity;

                    #endregion
                }

                MemberProfile = memberProfile;
            });
        }

        /// <summary>
        /// FixSimpleLocation joins packages in the order they were added, and its midnight handling
        /// shifts only the points after the first backward time jump.
        /// </summary>
        public void AddHistoryPackage(HistoryPackage historyPackage)
        {
            HistoryPackages.Add(historyPackage);
        }

        private async Task CalCoordinatePackage(List<SimpleLocation> locations, MapInfo? mapInfo = null)
        {
            await Task.Run(() =>
            {
                // MapType 未指定, or no map at all, means a mock map is derived from the points and
                // kept in MockMap.
                if (mapInfo == null || mapInfo.MapType == (int)MetaData.MapType.未指定)
                {
                    mapInfo = MockUtil.GetMockMapInfo(locations);
                    MockMap = mapInfo;
                }

                for (var i = 0; i < locations.Count; i++)
                {
                    SimpleCoordinate current = MathUtil.GetRotatePoint(locations[i], mapInfo.CenterPoint, mapInfo.MapSlantAngle);

                    if (i >= 1)
                    {
                        // The step length in meters is added to TotalDistance and stored on the
                        // later point of the pair.
                        var distance = Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(locations[i].MauiLocation, locations[i - 1].MauiLocation, Microsoft.Maui.Devices.Sensors.DistanceUnits.Kilometers) * 1000;
                        TotalDistance += distance;
                        current.DistanceToPrevious = distance;
                    }

                    // SetMemberProfile's attack and defense test reads this flipped Y.
                    current.Y = -current.Y;

                    FixSimpleCoordinates.Add(current);
                }
            });
        }

        /// <summary>
        /// The same mapInfo drives both the 200 m outlier filter and the rotation; null skips the
        /// filter and falls back to a mock map.
        /// </summary>
        public async Task SetMapAndMemberInfoAndFixTime(int[] useRange, double startSecondFromDay, double endSecondFromDay, MapInfo? mapInfo = null, Member? member = null)
        {
            List<SimpleLocation> fixedLocations = await FixSimpleLocation(useRange, startSecondFromDay, endSecondFromDay, mapInfo);

            await CalCoordinatePackage(fixedLocations, mapInfo);

            await SetMemberProfile(member);
        }

        /// <summary>
        /// 先FIX在旋轉
        /// </summary>
        private async Task<List<SimpleLocation>> FixSimpleLocation(int[] useRange, double startSecondFromDay, double endSecondFromDay, MapInfo? mapInfo = null)
        {
            // The SimpleLocation objects are taken from HistoryPackages by reference, so the
            // midnight shift below is written into the stored packages too.
            return await Task.Run(() =>
            {
                //整包座標
                List<SimpleLocation> wholeLocations = new();

                //塡補時間座標
                List<SimpleLocation> fixLocations = new();

                //整包座標
                for (var i = 0; i < HistoryPackages.Count; i++)
                {
                    wholeLocations.AddRange(HistoryPackages[i].SimpleLocations);
                }

                var wholeLocationCount = wholeLocations.Count;
                int leftCount, rightCount;

                leftCount = 0;
                rightCount = 0;

                // The range gives floored percentages to drop from each end: 200 points with {10,
                // 90} drop 20 from each side and keep GetRange(20, 160).
                if (useRange[0] > 0)
                {
                    leftCount = (int)(wholeLocationCount * ((double)useRange[0] / 100));
                }

                if (useRange[1] < 100)
                {
                    rightCount = (int)(wholeLocationCount * ((100 - (double)useRange[1]) / 100));
                }

                // If the two cut counts add up to more than the total, GetRange throws; a start of
                // 0 or less, or an end of 100 or more, cuts nothing on that side.
                var removeCount = leftCount + rightCount < 0 ? 0 : leftCount + rightCount;

                wholeLocations = wholeLocations.GetRange(leftCount, wholeLocationCount - removeCount);

                #region 訓練時間調整

                // A window crossing midnight moves its end into the next day: start 85000 and end
                // 3600 give end 90000.
                if (startSecondFromDay > endSecondFromDay)
                {
                    endSecondFromDay += 86400;
                }

                // At the first backward jump, that point and every later one gain 86400, so 86390,
                // 86399, 5 become 86390, 86399, 86405; only one crossing is handled.
                for (var i = 0; i < wholeLocations.Count - 1; i++)
                {
                    if ((wholeLocations[i + 1].TimeCountFromDaySecond - wholeLocations[i].TimeCountFromDaySecond < 0))
                    {
                        for (var j = i + 1; j < wholeLocations.Count; j++)
                        {
                            wholeLocations[j].TimeCountFromDaySecond += 86400;
                        }

                        break;
                    }
                }

                wholeLocations.RemoveAll(x => x.TimeCountFromDaySecond < startSecondFromDay
                                                || x.TimeCountFromDaySecond > endSecondFromDay);

                #endregion

                #region 刪除異常飄點

                // Only a real map filters: points more than 200 m from its CenterPoint are
                // dropped.
                if (mapInfo != null && mapInfo.MapType != (int)MetaData.MapType.未指定)
                {
                    var centerLocation = mapInfo!.CenterPoint;
                    var errorDistance = 200;//公尺

                    wholeLocations.RemoveAll(x =>
                           Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(centerLocation.MauiLocation, x.MauiLocation, Microsoft.Maui.Devices.Sensors.DistanceUnits.Kilometers) * 1000 > errorDistance);
                }

                #endregion

                // Every point except the last is copied, with gaps filled so each second holds
                // about two samples; the last point only closes the final gap, and fewer than two
                // points give an empty list.
                for (var i = 0; i < wholeLocations.Count - 1; i++)
                {
                    var firstTime = wholeLocations[i].TimeCountFromDaySecond;
                    var lastTime = wholeLocations[i + 1].TimeCountFromDaySecond;

                    if (lastTime - firstTime > 1)
                    {
                        var insertCount = 0;
                        var isFirstTimeSingle = false;
                        // A time held by a single point gets one extra insert. Unique times 100
                        // and 103 give 1 + 1 + (3 - 1) × 2 = 6 inserts, each a sixth further on,
                        // the sixth landing on the next point.
                        if (wholeLocations.Count(x => x.TimeCountFromDaySecond == firstTime) == 1)
                        {
                            insertCount++;
                            isFirstTimeSingle = true;
                        }

                        if (wholeLocations.Count(x => x.TimeCountFromDaySecond == lastTime) == 1)
                        {
                            insertCount++;
                        }

                        insertCount += ((lastTime - firstTime - 1) * 2);

                        double latitudeIncrease = ((wholeLocations[i + 1].Latitude - wholeLocations[i].Latitude) / insertCount), longitudeIncrease = ((wholeLocations[i + 1].Longitude - wholeLocations[i].Longitude) / insertCount);

                        fixLocations.Add(wholeLocations[i]);

                        for (var j = 0; j < insertCount; j++)
                        {
                            SimpleLocation inserted = new();
                            inserted.Latitude = wholeLocations[i].Latitude + (latitudeIncrease * (j + 1));
                            inserted.Longitude = wholeLocations[i].Longitude + (longitudeIncrease * (j + 1));

                            if (isFirstTimeSingle)
                            {
                                // Times are (2t + j + 1) / 2 truncated: for t = 100 the six
                                // inserts get 100, 101, 101, 102, 102, 103. When t already has two
                                // points, j + 2 starts them at 101.
                                inserted.TimeCountFromDaySecond = (int)((((wholeLocations[i].TimeCountFromDaySecond) * 2d) + (j + 1)) / 2d);
                            }
                            else
                            {
                                inserted.TimeCountFromDaySecond = (int)((((wholeLocations[i].TimeCountFromDaySecond) * 2d) + (j + 2)) / 2d);
                            }


                            fixLocations.Add(inserted);
                        }
                    }
                    else if (i - 1 >= 0 && wholeLocations[i - 1].TimeCountFromDaySecond != firstTime && i + 1 < wholeLocations.Count && wholeLocations[i + 1].TimeCountFromDaySecond != firstTime)
                    {
                        fixLocations.Add(wholeLocations[i]);
                        fixLocations.Add(wholeLocations[i]);
                    }
                    else
                    {
                        fixLocations.Add(wholeLocations[i]);
                    }
                }

                return fixLocations;
            });
        }

        /// <summary>
        /// Counts the raw points in all packages, before trimming, filtering or gap filling.
        /// </summary>
        public int GetGPSInfoCount()
        {
            var count = 0;

            foreach (var historyPackage in HistoryPackages)
            {
                count += historyPackage.SimpleLocations.Count;
            }

            return count;
        }

        /// <summary>
        /// Adds the whole seconds of startSecondFromDay to every raw point in place, subtracting
        /// 86400 once above 86400: start 86000 and 500 give 100, while exactly 86400 stays. Each
        /// call shifts the points again.
        /// </summary>
        public void FixIncrementTime(double startSecondFromDay)
        {
            foreach (var historyPackage in HistoryPackages)
            {
                historyPackage.SimpleLocations.ForEach(item =>
                {
                    item.TimeCountFromDaySecond += (int)startSecondFromDay;
                    item.TimeCountFromDaySecond = item.TimeCountFromDaySecond > 86400 ?
                                                  item.TimeCountFromDaySecond - 86400 : item.TimeCountFromDaySecond;
                });
            }
        }
    }
}
