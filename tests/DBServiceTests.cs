/*
 * Exercises DBService directly against the store that InProcessPhone provides: inserting versus
 * updating members by id, renaming a map without touching its corners, attaching a field to a
 * record only when the record lies on it, and what reading or deleting an absent record gives.
 * Nothing here clears the store between tests, so each test compares counts taken before its own
 * change or looks rows up by the ids it just created.
 */
using TraceTrainerNet8.Exceptions;
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Services;
using Xunit;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Tests;

public class DBServiceTests
{
    readonly DBService _db = InProcessPhone.Get<DBService>();

    [Fact]
    public async Task IdZeroInsertsAndAnyOtherIdUpdates()
    {
        var member = new Member { Name = "Insert-" + Guid.NewGuid() };
        await _db.ModifyMember(member);
        Assert.NotEqual(0, member.Id);

        var count = (await _db.ReadMemberList()).Count;
        await _db.ModifyMember(new Member { Id = member.Id, Name = "Updated-" + member.Id });

        var members = await _db.ReadMemberList();
        Assert.Equal(count, members.Count);
        Assert.Equal("Updated-" + member.Id, members.Single(x => x.Id == member.Id).Name);
    }

    [Fact]
    public async Task EditMapNameKeepsTheStoredCorners()
    {
        var map = MapUtilTests.Field((int)MapType.足球场, 60, 100);
        await _db.AddNewMapInfo(map);
        await _db.EditMapName(new MapInfo { Id = map.Id, MapName = "Renamed" });

        var stored = await _db.ReadMapInfoById(map.Id);
        Assert.Equal("Renamed", stored.MapName);
        Assert.Equal(map.TopLeft.Latitude, stored.TopLeft.Latitude);
    }

    [Fact]
    public async Task ARecordIsMappedOnlyToAFieldItLiesOn()
    {
        // A record whose only point is at latitude 30, longitude 120; the unshifted field from
        // MapUtilTests.Field must cover that point, since mapping it succeeds below.
        var package = new HistoryPackage(0) { SimpleLocations = [new SimpleLocation(30.0, 120.0) { TimeCountFromDaySecond = 1 }] };
        var summary = new HistorySummary { HistoryName = "Mapped", IdFromTTResult = await _db.InsertTTResult(new TTResult { HistoryPackages = [package] }) };
        await _db.InsertHistorySummary(summary);

        summary.RecordMap = MapUtilTests.Field((int)MapType.足球场, 60, 100);
        // All four corners move one degree north, so the field no longer lies on the point;
        // mapping fails and the stored map keeps type 4.
        summary.RecordMap.TopLeft.Latitude += 1;
        summary.RecordMap.TopRight.Latitude += 1;
        summary.RecordMap.BottomLeft.Latitude += 1;
        summary.RecordMap.BottomRight.Latitude += 1;
        Assert.False(await _db.MapMapToHistory(summary));
        Assert.Equal(4, (await _db.ReadTTResultSummaryList()).Single(x => x.Id == summary.Id).RecordMap.MapType);

        summary.RecordMap = MapUtilTests.Field((int)MapType.足球场, 60, 100);
        Assert.True(await _db.MapMapToHistory(summary));
        Assert.Equal(0, (await _db.ReadTTResultSummaryList()).Single(x => x.Id == summary.Id).RecordMap.MapType);
    }

    [Fact]
    public async Task ReadingAMissingRecordSaysTheDatabaseHasNone()
    {
        // Reading an absent id throws an OperationCodeException carrying this code, whereas
        // HidenShare for the same id answers null.
        var error = await Assert.ThrowsAsync<OperationCodeException>(() => _db.ReadFixTTResultById(new HistorySummary { IdFromTTResult = 999999 }));
        Assert.Equal(OperationCode.读取失败数据库中没有记录, error.OperationCode);
        Assert.Null(await _db.HidenShare(new HistorySummary { IdFromTTResult = 999999 }));
    }

    [Fact]
    public async Task DeletingARecordDeletesItsSummaryAndResult()
    {
        var summary = new HistorySummary { IdFromTTResult = await _db.InsertTTResult(new TTResult()) };
        await _db.InsertHistorySummary(summary);
        await _db.DeleteSyncHistory(summary);

        Assert.DoesNotContain(await _db.ReadTTResultSummaryList(), x => x.Id == summary.Id);
        Assert.Null(await _db.ReadOriginalTTresultById(summary));
    }
}
