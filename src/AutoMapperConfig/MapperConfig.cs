/*
 * Registers AutoMapper maps for playback and session data. A TTResult maps to MockTTResult with
 * LocationPackages filled by MockHistoryPackageResolver, which flattens every package's points and
 * fills one-second gaps with tenth-second steps. A SessionDTOContainer maps to SessionDTO with
 * Sessions filled by SessionDTOResolver, which pairs summaries with results by position and ranks
 * each group by creation time. Members not named in ForMember follow AutoMapper's default name
 * matching.
 */
using AutoMapper;
using TraceTrainerNet8.DTOs;
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Models.MiddleWareContainer;
using TraceTrainerNet8.Models.MockModel;

namespace TraceTrainerNet8.AutoMapperConfig
{
    public class MapperConfig : Profile
    {
        public MapperConfig()
        {
            // 查询某一记录的详细信息
            CreateMap<TTResult, MockTTResult>()
                .ForMember(x => x.LocationPackages, opt => opt.MapFrom<MockHistoryPackageResolver>());

            // Self-map, so one HistorySummary can be copied into another through the mapper.
            CreateMap<HistorySummary, HistorySummary>();
            CreateMap<HistorySummary, MockSummary>();

            CreateMap<SessionDTOContainer, SessionDTO>()
                .ForMember(x => x.Sessions, opt => opt.MapFrom<SessionDTOResolver>());


        }

    }

    public class MockHistoryPackageResolver : IValueResolver<TTResult, MockTTResult, List<MockLocation>>
    {
        /// <summary>
        /// Builds new MockLocation objects from the source points, so the half-second shift below
        /// never touches source.HistoryPackages. With fewer than two points the loop body never
        /// runs and the result is empty.
        /// </summary>
        public List<MockLocation> Resolve(TTResult source, MockTTResult destination, List<MockLocation> destMember, ResolutionContext context)
        {
            // 1. 完成坐标点 
            List<MockLocation> mockLocations = source
                .HistoryPackages
                .SelectMany(x => x.SimpleLocations)
                .Select(simpleLocation => new MockLocation() { Latitude = simpleLocation.Latitude, Longitude = simpleLocation.Longitude, TimeCountFromDaySecond = simpleLocation.TimeCountFromDaySecond })
                .ToList();

            // 2. 为时间进行插值

            // 重复的时间行分两种情况 相差一或者相差为二
            // 时间完全没重复的情况下

            List<MockLocation> mockResult = new List<MockLocation>();

            for (int i = 0; i < mockLocations.Count - 1; i++)
            {
                // 时间正常 
                if (mockLocations[i + 1].TimeCountFromDaySecond - mockLocations[i].TimeCountFromDaySecond > 1)
                {
                    // A gap over a second gets no fill: only point i goes in, and the next point
                    // is handled as the start of the following pass.
                    mockResult.Add(mockLocations[i]);
                    continue;
                }
                // 时间重复
                if (mockLocations[i + 1].TimeCountFromDaySecond - mockLocations[i].TimeCountFromDaySecond == 0)
                {
                    // This mutates the flattened copy; it spreads duplicate pairs half a second
                    // apart. Example: 10, 10, 11 becomes 10, 10.5, 11, which yields 5 steps and
                    // then 5 steps. A larger gap after the pair keeps only the pair's second point.
                    mockLocations[i + 1].TimeCountFromDaySecond += 0.5;
                    mockResult.AddRange(GetInterpolation(mockLocations[i], mockLocations[i + 1]));
                    if (i + 2 < mockLocations.Count
                        && mockLocations[i + 2].TimeCountFromDaySecond - mockLocations[i + 1].TimeCountFromDaySecond <= 1)
                    {
                        mockResult.AddRange(GetInterpolation(mockLocations[i + 1], mockLocations[i + 2]));
                    }
                    else
                    {
                        mockResult.Add(mockLocations[i + 1]);
                    }
                    // Skips i + 1, whose shifted time was already emitted above, so the next pass
                    // starts at the point after the pair.
                    i++;
                    continue;
                }
                // One-second gap: times 20 and 21 with latitude 0 and 1 become ten points at 20.0
                // to 20.9 with latitude 0 to 0.9, leaving point 21 for the next pass.
                if (mockLocations[i + 1].TimeCountFromDaySecond - mockLocations[i].TimeCountFromDaySecond == 1)
                {
                    mockResult.AddRange(GetInterpolation(mockLocations[i], mockLocations[i + 1]));
                }
            }

            // Runs are appended in scan order, so this sort fixes the final order; OrderBy is
            // stable for equal times.
            return mockResult.OrderBy(loc => loc.TimeCountFromDaySecond).ToList();
        }

        /// <summary>
        /// Returns points from the first location up to, but not including, the second, one per
        /// tenth of a second, with latitude and longitude stepping linearly.
        /// </summary>
        private List<MockLocation> GetInterpolation(MockLocation mockLocation1, MockLocation mockLocation2)
        {
            List<MockLocation> mockLocations = new List<MockLocation>();
            // The cast truncates toward zero, so a gap under 0.1 s, a zero gap or a negative gap
            // gives 0.
            int pointCounts = (int)((mockLocation2.TimeCountFromDaySecond - mockLocation1.TimeCountFromDaySecond) * 10);
            if (pointCounts > 0)
            {
                double latDiff = (mockLocation2.Latitude - mockLocation1.Latitude) / pointCounts;
                double lonDiff = (mockLocation2.Longitude - mockLocation1.Longitude) / pointCounts;
                for (int i = 0; i < pointCounts; i++)
                {
                    mockLocations.Add(new MockLocation()
                    {
                        Latitude = mockLocation1.Latitude + latDiff * i,
                        Longitude = mockLocation1.Longitude + lonDiff * i,
                        TimeCountFromDaySecond = mockLocation1.TimeCountFromDaySecond + 0.1 * i
                    });
                }
            }
            // When no step fits, the start point itself, not a copy, is returned so the caller
            // still emits it.
            if (mockLocations.Count == 0)
            {
                mockLocations.Add(mockLocation1);
            }
            return mockLocations;
        }
    }

    public class SessionDTOResolver : IValueResolver<SessionDTOContainer, SessionDTO, List<SessionDetailDTO>>
    {
        public List<SessionDetailDTO> Resolve(SessionDTOContainer source, SessionDTO destination, List<SessionDetailDTO> destMember, ResolutionContext context)
        {
            var result = new List<SessionDetailDTO>();

            // 拿到所有子回话的列表
            var sessionListSummaryInfo = source.SessionSummary;
            // 拿到所有子回话中更加详细的信息
            var sessionListResult = source.SessionTTResult;
            // Summary group i pairs with result group i; summary groups past the end of
            // SessionTTResult are dropped.
            for (int i = 0; i < sessionListSummaryInfo.Count; i++)
            {
                if (i < sessionListResult.Count)
                {
                    // Zip stops at the shorter list, so unmatched entries in either group are left
                    // out.
                    var subList = sessionListSummaryInfo[i].Zip(sessionListResult[i],
                        (s, d) => new SessionSubDetailDTO { Summary = s, Result = d })
                        .ToList();
                    result.Add(new SessionDetailDTO { SubSessions = subList });
                }


            }
            // 为子回话中的每一条 采取的是时间前后来给次序
            foreach (var item in result)
            {
                if (item.SubSessions.Any())
                {
                    // Sorting by CreateDate makes first the earliest entry, so every SecondIndex
                    // is zero or more.
                    item.SubSessions = item.SubSessions.OrderBy(x => x.CreateDate).ToList();
                    SessionSubDetailDTO first = item.SubSessions.FirstOrDefault();
                    if (first != null)
                    {
                        foreach (var subSession in item.SubSessions)
                        {
                            // Whole seconds since the earliest entry, truncated: two entries 2.7 s
                            // apart get 0 and 2.
                            subSession.SecondIndex = (int)(subSession.CreateDate - first.CreateDate).TotalSeconds;
                        }
                    }
                }
            }
            return result;
        }
    }

}
