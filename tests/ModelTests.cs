/*
 * Checks the models' own arithmetic without a phone run: how HistorySummary reads a record header
 * and trims it to a percent range, how TTResult fills, windows and filters a track and builds a
 * profile from it, and how the AutoMapper profiles from InProcessPhone spread raw points and group
 * summaries into sessions. Most tracks are one package of points one second apart, each 0.00002
 * degrees north of the last.
 */
using AutoMapper;
using TraceTrainerNet8.DTOs;
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Models.MiddleWareContainer;
using TraceTrainerNet8.Models.MockModel;
using Xunit;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Tests;

public class HistorySummaryTests
{
    [Fact]
    public void OnlyASavedRecordFillsItsFields()
    {
        // As the asserts read it, 7 is the device id, 101 gives month 1 and day 1 with no year,
        // and 30 is the point count; a year-free date is only checked not to lie in the future.
        var saved = new HistorySummary(7, 2, 101, 86300, 100, 30, "uuid");

        Assert.Equal((7, 30, "uuid"), (saved.IdFromDevice, saved.GPSInfoCount, saved.UUID));
        Assert.Equal((1, 1), (saved.StartDate.Month, saved.StartDate.Day));
        Assert.True(saved.StartDate <= DateTime.Now);
        // 3 packages fits 30 points split 14 to a package, as the tracker stub sends them; the 200
        // seconds run from 86300 past midnight to 100.
        Assert.Equal(3, saved.PackageCount);
        Assert.Equal(200, saved.DurationSecond);

        var started = new HistorySummary(7, 1, 101, 86300, 100, 30, "uuid");
        Assert.Equal((1, 0, 0, null), (started.FileState, started.IdFromDevice, started.GPSInfoCount, started.UUID));
    }

    [Fact]
    public void UseRangeTrimsEachEndByItsShareOfTheWholeDuration()
    {
        var summary = new HistorySummary(1, 2, 101, 36000, 39600, 100, "u");
        // The record spans 3600 s from 36000 to 39600; keeping 10 to 90 percent cuts 360 s from
        // each end, leaving 2880 s from 36360 to 39240.
        summary.SetUseRangeAndChangeOther([10, 90]);

        Assert.Equal(2880, summary.DurationSecond);
        Assert.Equal(36360, summary.StartSecondFromDay);
        Assert.Equal(39240, summary.EndSecondFromDay);
    }

    [Fact]
    public void UseRangeCarriesAStartPastMidnightIntoTheNextDay()
    {
        var summary = new HistorySummary(1, 2, 101, 86000, 3200, 100, "u");
        var day = summary.StartDate;
        // From 86000 to 3200 next day is 3600 s; dropping the first 20 percent adds 720 s, and
        // 86720 wraps to 320 on the following date.
        summary.SetUseRangeAndChangeOther([20, 100]);

        Assert.Equal(320, summary.StartSecondFromDay);
        Assert.Equal(day.AddDays(1), summary.StartDate);
        Assert.Equal(2880, summary.DurationSecond);
    }
}

public class TTResultTests
{
    static TTResult Track(params (double Lat, double Lon, int Second)[] points)
    {
        var package = new HistoryPackage(0);
        foreach (var (lat, lon, second) in points)
        {
            package.AddSimpleLocation(new SimpleLocation(lat, lon) { TimeCountFromDaySecond = second });
        }
        return new TTResult { HistoryPackages = [package] };
    }

    static TTResult North(int count, double stepDegrees = 0.00002) =>
        Track(Enumerable.Range(0, count).Select(i => (30 + i * stepDegrees, 120.0, 100 + i)).ToArray());

    [Fact]
    public async Task TheRangeTrimsPointsAndTheTimeWindowDropsTheRest()
    {
        var whole = North(10);
        await whole.SetMapAndMemberInfoAndFixTime([0, 100], 100, 109);
        // One point a second is doubled, except the first and the last, which is never added.
        Assert.Equal(17, whole.FixSimpleCoordinates.Count);

        var trimmed = North(10);
        await trimmed.SetMapAndMemberInfoAndFixTime([10, 90], 100, 109);
        // Dropping two seconds of points, by range or by a window starting at 102, removes four
        // coordinates, 17 to 13.
        Assert.Equal(13, trimmed.FixSimpleCoordinates.Count);

        var windowed = North(10);
        await windowed.SetMapAndMemberInfoAndFixTime([0, 100], 102, 109);
        Assert.Equal(13, windowed.FixSimpleCoordinates.Count);
    }

    [Fact]
    public async Task AGapIsFilledTwiceASecondInEvenSteps()
    {
        // The two points are three seconds and 0.0003 degrees of latitude apart, about 33.36 m.
        var result = Track((30, 120, 10), (30.0003, 120, 13));
        await result.SetMapAndMemberInfoAndFixTime([0, 100], 10, 13);

        // The first point plus two per second over three seconds gives 7, in six equal steps.
        Assert.Equal(7, result.FixSimpleCoordinates.Count);
        var steps = result.FixSimpleCoordinates.Skip(1).Select(x => x.DistanceToPrevious).ToList();
        Assert.All(steps, x => Assert.Equal(steps[0], x, 6));
        Assert.Equal(33.36, result.TotalDistance, 1);
    }

    [Fact]
    public async Task PointsFarFromARealFieldAreDroppedAsDrift()
    {
        (double, double, int)[] points = [(30, 120, 1), (30.00001, 120, 2), (30.01, 120, 3), (30.00002, 120, 4), (30.00003, 120, 5)];
        // The third point jumps about 1.1 km north; against a real field it is dropped and the run
        // stays under 10 m, while on a type 4 map it stays, the track goes there and back, and the
        // mock map's top left reaches its latitude.
        var field = MapUtilTests.Field((int)MapType.足球场, 60, 100);

        var onField = Track(points);
        await onField.SetMapAndMemberInfoAndFixTime([0, 100], 1, 5, field);
        var onMockMap = Track(points);
        await onMockMap.SetMapAndMemberInfoAndFixTime([0, 100], 1, 5, new MapInfo { MapType = 4 });

        Assert.True(onMockMap.TotalDistance > 2000);
        Assert.True(onField.TotalDistance < 10);
        Assert.Equal(30.01, onMockMap.MockMap.TopLeft.Latitude, 6);
    }

    [Fact]
    public async Task TheProfileFollowsDirectionAndWeight()
    {
        var light = North(30);
        await light.SetMapAndMemberInfoAndFixTime([0, 100], 100, 129, null, new Member { Weight = 55 });
        var heavy = North(30);
        await heavy.SetMapAndMemberInfoAndFixTime([0, 100], 100, 129, null, new Member { Weight = 200, WeightUnit = 1 });
        var south = Track(Enumerable.Range(0, 30).Select(i => (30 - i * 0.00002, 120.0, 100 + i)).ToArray());
        await south.SetMapAndMemberInfoAndFixTime([0, 100], 100, 129);

        Assert.True(light.MemberProfile.Attack > light.MemberProfile.Defense);
        Assert.True(south.MemberProfile.Defense > south.MemberProfile.Attack);
        Assert.True(heavy.MemberProfile.MinCaloric > light.MemberProfile.MaxCaloric);
        Assert.True(light.MemberProfile.MaxCaloric > light.MemberProfile.MinCaloric);
        Assert.Equal(22.2, light.MemberProfile.Speed, 1);
        Assert.Equal(0, light.MemberProfile.Agility);
    }

    [Fact]
    public async Task NoPointsKeepTheDefaultProfile()
    {
        var empty = North(1);
        // One point, a one-second window and a map whose corners coincide leave no coordinates, so
        // the profile keeps its defaults.
        await empty.SetMapAndMemberInfoAndFixTime([0, 100], 100, 100, new MapInfo { MapType = 0, TopLeft = new(30.0, 120.0), TopRight = new(30.0, 120.0), BottomLeft = new(30.0, 120.0), BottomRight = new(30.0, 120.0) });

        Assert.Empty(empty.FixSimpleCoordinates);
        Assert.Equal(50, empty.MemberProfile.Attack);
        Assert.Equal(0, empty.MemberProfile.MaxCaloric);
    }
}

public class MapperTests
{
    readonly IMapper _mapper = InProcessPhone.Get<IMapper>();

    [Fact]
    public void RawPointsAreSpreadToTenthsOfASecond()
    {
        var package = new HistoryPackage(0);
        // Seconds 10 and 30 appear twice; the expected times fill tenths only from 10 to 11, 20 to
        // 21 and 30 to 30.5, none across the longer gaps or up to 35.
        foreach (var second in new[] { 10, 10, 11, 20, 21, 30, 30, 35 })
        {
            package.AddSimpleLocation(new SimpleLocation(30, 120 + second / 1000d) { TimeCountFromDaySecond = second });
        }
        var mock = _mapper.Map<MockTTResult>(new TTResult { HistoryPackages = [package] });

        var times = mock.LocationPackages.Select(x => Math.Round(x.TimeCountFromDaySecond, 1)).ToList();
        Assert.Equal([10, 10.1, 10.2, 10.3, 10.4, 10.5, 10.6, 10.7, 10.8, 10.9, 11, 20, 20.1, 20.2, 20.3, 20.4, 20.5, 20.6, 20.7, 20.8, 20.9, 21, 30, 30.1, 30.2, 30.3, 30.4, 30.5], times);
        // Time 10.7 is expected at 0.4 of the way from 120.010 to 120.011.
        Assert.Equal(120.0104, mock.LocationPackages[7].Longitude, 6);
    }

    [Fact]
    public void SessionsPairSummariesWithResultsInTimeOrder()
    {
        HistorySummary At(int second) => new() { StartDate = new DateTime(2026, 12, 10), StartSecondFromDay = second };
        var container = new SessionDTOContainer();
        // Summaries pair with results by position, so 160 goes with result 1, 100 with result 2
        // and 130 with none; ordered by start, SecondIndex counts from 100.
        container.AddSession([At(160), At(100), At(130)], [new TTResult { Id = 1 }, new TTResult { Id = 2 }]);
        container.AddSession([At(0)], [new TTResult { Id = 3 }]);
        // A summary list with no results becomes no session, leaving two.
        container.SessionSummary.Add([At(5)]);

        var dto = _mapper.Map<SessionDTO>(container);

        Assert.Equal(2, dto.Sessions.Count);
        var first = dto.Sessions[0].SubSessions;
        Assert.Equal([2, 1], first.Select(x => x.Result.Id));
        Assert.Equal([0, 60], first.Select(x => x.SecondIndex));
        Assert.Equal(0, dto.Sessions[1].SubSessions.Single().SecondIndex);
    }
}
