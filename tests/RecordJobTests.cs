/*
 * Drives the record, race and export page calls through a separate host process over mocked phone
 * folders, and checks the CSReceiver lines and message codes it prints. Each test plays its calls
 * in order through one HostRun.Run, which appends ExitApp and returns every output line, so later
 * calls see what earlier ones stored. Results are read back by parsing the JSON arguments of those
 * lines. The export tests also open the files the host left on the phone, found through
 * Jobs.Shared.
 */
using System.Text;
using System.Text.Json;
using Xunit;
using static TraceTrainerNet8.Tests.HostRun;

namespace TraceTrainerNet8.Tests;

public class RecordJobTests
{
    /// <summary>
    /// Built once for the class. Its phone is reused only by MockDataGivesOneOfEach; elsewhere its
    /// Summary, Map and Race texts serve as call arguments.
    /// </summary>
    static readonly (string Phone, string Summary, string Map, string Race) Mock = Jobs.Mocked();

    /// <summary>
    /// A 60 by 100 m field centred on latitude 30, with every latitude its JSON writes as 30.x
    /// turned into 31.x, about 111 km north. The tests below expect calls given this map to be
    /// rejected.
    /// </summary>
    static string Far => Jobs.Json(MapUtilTests.Field(0, 60, 100)).Replace("\"Latitude\":30.", "\"Latitude\":31.");

    /// <summary>Each run gets its own phone with the sample data.</summary>
    static List<string> Run(params string[] lines) => HostRun.Run(Jobs.Mocked().Phone, lines);

    [Fact]
    public void MockDataGivesOneOfEach()
    {
        var init = Args(Jobs.Line(HostRun.Run(Mock.Phone, "Init []"), "CSReceiver.OnInit"));
        Assert.All(init, list => Assert.Equal(1, list.GetArrayLength()));
        // Follows the race's first session to its first used history, which must point back at the
        // one stored summary.
        var race = init[4][0].GetProperty("Session")[0].GetProperty("UseHistoryList")[0];
        Assert.Equal(init[3][0].GetProperty("Id").GetInt32(), race.GetProperty("IdFromSummary").GetInt32());
    }

    [Fact]
    public void MapMapToHistorySavesOnlyAFieldTheRecordLiesOn()
    {
        var summary = JsonDocument.Parse(Mock.Summary).RootElement;
        // Both calls run on one phone: first with the record's own map, then with the summary's
        // map text swapped for Far.
        var lines = Run($"MapMapToHistory [{Mock.Summary}]", $"MapMapToHistory [{Mock.Summary.Replace(Mock.Map, Far)}]");

        // Only the first call succeeds. Only one summary update is printed in all, so the refused
        // call stores nothing.
        Assert.Equal(["CSReceiver.MapMapResult(true)", "CSReceiver.MapMapResult(false)"], lines.Where(x => x.StartsWith("CSReceiver.MapMapResult")));
        Assert.Single(lines, x => x.StartsWith("CSReceiver.OnSummaryUpdate"));
        Assert.Equal(summary.GetProperty("RecordMap").GetProperty("MapType").GetInt32(), Jobs.Arg(lines, "CSReceiver.OnSummaryUpdate")[0].GetProperty("RecordMap").GetProperty("MapType").GetInt32());
    }

    [Fact]
    public void ModifySummarySavesIt()
    {
        // Only the history name is changed in the summary text, and the update must carry the new
        // name.
        var lines = Run($"ModifySummary [{Mock.Summary.Replace("\"HistoryName\":\"Mock\"", "\"HistoryName\":\"Renamed\"")}]");
        Assert.Equal("Renamed", Jobs.Arg(lines, "CSReceiver.OnSummaryUpdate")[0].GetProperty("HistoryName").GetString());
    }

    [Fact]
    public void DeleteSyncHistoryIsRefusedWhileARaceUsesTheRecord()
    {
        // The first delete is refused with code 21 because race 1 still uses the record. Deleting
        // the race gives code 1. The three calls yield just those two codes, and the summary list
        // sent afterwards is empty.
        var lines = Run($"DeleteSyncHistory [{Mock.Summary}]", "DeleteRace [1]", $"DeleteSyncHistory [{Mock.Summary}]");
        Assert.Equal([21, 1], Jobs.Codes(lines));
        Assert.Equal("CSReceiver.OnSummaryUpdate([])", Jobs.Line(lines, "CSReceiver.OnSummaryUpdate"));
    }

    [Fact]
    public void ReadFixTTResultByIdSendsTheFixedRecord()
    {
        // Id 1 is the mocked record. With IdFromTTResult set to 9 the call answers code 33 in
        // place of a result.
        var lines = Run($"ReadFixTTResultById [{Mock.Summary}]", $"ReadFixTTResultById [{Mock.Summary.Replace("\"IdFromTTResult\":1", "\"IdFromTTResult\":9")}]");
        var result = Jobs.Arg(lines, "CSReceiver.OnTTResultReceive");
        // 117 points and over 100 m of distance, so the returned track is not empty.
        Assert.Equal(117, result.GetProperty("FixSimpleCoordinates").GetArrayLength());
        Assert.True(result.GetProperty("TotalDistance").GetDouble() > 100);
        Assert.Equal([1, 33], Jobs.Codes(lines));
    }

    [Fact]
    public void ReadFixTTResultsSendsEachRecord()
    {
        // The same summary sent twice is read twice, not merged.
        var lines = Run($"ReadFixTTResults [[{Mock.Summary},{Mock.Summary}]]");
        Assert.Equal(2, lines.Count(x => x.StartsWith("CSReceiver.OnTTResultReceive")));
        Assert.Equal([1, 1], Jobs.Codes(lines));
    }

    [Fact]
    public void ReadFixSessionTTResultByIdSendsTheRaceWithItsRecords()
    {
        var lines = Run($"ReadFixSessionTTResultById [{Mock.Race}]");
        var sub = Jobs.Arg(lines, "CSReceiver.OnRaceDetailReceive").GetProperty("Sessions")[0].GetProperty("SubSessions")[0];
        // The race's sub-session carries both the summary (Id 1) and its result with points.
        Assert.Equal(1, sub.GetProperty("Summary").GetProperty("Id").GetInt32());
        Assert.NotEqual(0, sub.GetProperty("Result").GetProperty("FixSimpleCoordinates").GetArrayLength());
        Assert.Equal([1], Jobs.Codes(lines));
    }

    [Fact]
    public void CheckSessionValidSaysWhetherEveryRecordIsOnTheField()
    {
        // The record's own map gives code 20, and Far gives 19.
        var lines = Run($"CheckSessionValid [[{Mock.Summary}],{Mock.Map}]", $"CheckSessionValid [[{Mock.Summary}],{Far}]");
        Assert.Equal([20, 19], Jobs.Codes(lines));
    }

    [Fact]
    public void ModifyRaceAndDeleteRaceSendTheRaces()
    {
        var lines = Run("""ModifyRace [{"RaceName":"Cup"}]""", "DeleteRace [1]");
        var races = lines.Where(x => x.StartsWith("CSReceiver.OnRaceListUpdate")).Select(x => Args(x)[0]).ToList();
        // After ModifyRace the list holds the mocked race plus Cup. Deleting race 1 leaves only
        // Cup.
        Assert.Equal(2, races[0].GetArrayLength());
        Assert.Equal("Cup", races[1].EnumerateArray().Single().GetProperty("RaceName").GetString());
        Assert.Equal([1, 1], Jobs.Codes(lines));
    }
}

public class ExportJobTests
{
    static readonly (string Phone, string Summary, string Map, string Race) Mock = Jobs.Mocked();

    [Fact]
    public void ShareRawHistorySharesTheRecordAsJson()
    {
        // A fresh mocked phone, so the shared file read back comes only from this run.
        var phone = Jobs.Mocked().Phone;
        var lines = HostRun.Run(phone, $"ShareRawHistory [{Mock.Summary}]");
        Assert.StartsWith("# shared: Share raw history TempRawHistory(", Jobs.Line(lines, "# shared"));
        // The shared file is read as UTF-8, and any leading byte order mark is trimmed before
        // parsing.
        var json = JsonDocument.Parse(Encoding.UTF8.GetString(Jobs.Shared(phone, "shared", "TempRawHistory")).TrimStart('\uFEFF')).RootElement;
        Assert.NotEqual(0, json.GetProperty("LocationPackages").GetArrayLength());
        var distance = json.GetProperty("FixSimpleCoordinates").EnumerateArray().Sum(x => x.GetProperty("DistanceToPrevious").GetDouble());
        // TotalDistance must equal the sum of every point's DistanceToPrevious, to six decimals.
        Assert.Equal(distance, json.GetProperty("TotalDistance").GetDouble(), 6);
        Assert.Equal([1], Jobs.Codes(lines));
    }

    /// <summary>
    /// Share calls write under shared and Download calls under saved. Single and plural calls are
    /// told apart by the file name prefix. An empty phone is enough, since the transcripts travel
    /// in the call.
    /// </summary>
    [Theory]
    [InlineData($"ShareTranscript [{Jobs.Transcript},[\"{Jobs.Png}\"]]", "shared", "transcript(")]
    [InlineData($"ShareTranscripts [[{Jobs.Transcript},{Jobs.Transcript}]]", "shared", "transcripts(")]
    [InlineData($"DownloadTranscript [{Jobs.Transcript},null]", "saved", "transcript(")]
    [InlineData($"DownloadTranscripts [[{Jobs.Transcript}]]", "saved", "transcripts(")]
    public void TranscriptJobsShareOrSaveAWorkbook(string call, string folder, string start)
    {
        var phone = NewPhone();
        Assert.Equal([1], Jobs.Codes(HostRun.Run(phone, call)));
        Jobs.IsXls(Jobs.Shared(phone, folder, start));
    }

    [Fact]
    public void ShareDetailResultImgSharesThePicture()
    {
        var phone = NewPhone();
        // The text "no picture" in place of PNG data gives code 24, and only the first call's file
        // is checked.
        var lines = HostRun.Run(phone, $"ShareDetailResultImg [\"{Jobs.Png}\"]", "ShareDetailResultImg [\"no picture\"]");
        Jobs.IsPng(Jobs.Shared(phone, "shared", "result"));
        Assert.Equal([1, 24], Jobs.Codes(lines));
    }

    [Fact]
    public void DownloadDetailResultImgSavesThePicture()
    {
        var phone = NewPhone();
        Assert.Equal([1], Jobs.Codes(HostRun.Run(phone, $"DownloadDetailResultImg [\"{Jobs.Png}\"]")));
        Jobs.IsPng(Jobs.Shared(phone, "saved", "result("));
    }

    [Fact]
    public void HidenShareSharesTheStoredRecord()
    {
        var phone = Jobs.Mocked().Phone;
        Assert.Equal([1], Jobs.Codes(HostRun.Run(phone, $"HidenShare [{Mock.Summary}]")));
        var json = JsonDocument.Parse(Jobs.Shared(phone, "shared", "debug.debug")).RootElement;
        // The file holds the stored record's packages, 60 points in all across them.
        Assert.Equal(60, json.GetProperty("HistoryPackages").EnumerateArray().Sum(x => x.GetProperty("SimpleLocations").GetArrayLength()));
    }
}
