/*
 * Drives the tracker page calls against host processes whose PHONE folder holds the devices.json
 * from TrackerFiles, and reads the same trackers through the in-process IBluetoothStore. Longer
 * tests keep one HostRun open, send calls and wait for given CSReceiver lines with WaitFor.
 * WaitFor takes each matching line once, whatever order the lines arrived in. Short tests play all
 * calls through Run and compare message codes. Downloaded records are read back with
 * ReadFixTTResultById and compared point by point with the coordinates and seconds TrackerFiles
 * generates.
 */
using System.Text.Json;
using TraceTrainerNet8.Commons;
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Stores;
using Xunit;
using static TraceTrainerNet8.Commons.MetaData;
using static TraceTrainerNet8.Tests.HostRun;

namespace TraceTrainerNet8.Tests;

static class Trackers
{
    /// <summary>
    /// Extra files such as gps.txt are written next to devices.json. on: false writes the file's On
    /// flag as false.
    /// </summary>
    public static string Phone(bool on = true, params (string, string)[] more) => NewPhone([("devices.json", TrackerFiles.Two(on)), .. more]);

    /// <summary>Lists the tracker's records and waits for the list.</summary>
    public static string List(HostRun run)
    {
        run.Send($"SendCurrentHistoryListOrder [\"{TrackerFiles.Act}\",true]");
        // The list is returned as raw JSON text, so it can be pasted straight into a download
        // call's argument list.
        return Args(run.WaitFor("CSReceiver.OnSummaryListFromDeviceReceive"))[0].GetRawText();
    }

    /// <summary>The stored summaries once a download has finished.</summary>
    public static JsonElement Downloaded(HostRun run)
    {
        // The summaries come from the first untaken update, allowing up to 60 s. The sync success
        // line must also appear before the caller goes on.
        var summaries = Args(run.WaitFor("CSReceiver.OnSummaryUpdate", 60))[0];
        run.WaitFor("CSReceiver.OnHistorySyncSuccess()");
        return summaries;
    }

    /// <summary>The points of a stored record, as ReadFixTTResultById reads them back.</summary>
    public static List<(double Lat, double Lon, int Second)> Points(HostRun run, JsonElement summary)
    {
        run.Send($"ReadFixTTResultById [{summary.GetRawText()}]");
        var result = Args(run.WaitFor("CSReceiver.OnTTResultReceive"))[0];
        // Packages are flattened in order, so the points come out in record order across package
        // boundaries.
        return result.GetProperty("HistoryPackages").EnumerateArray().SelectMany(x => x.GetProperty("SimpleLocations").EnumerateArray())
            .Select(x => (x.GetProperty("Latitude").GetDouble(), x.GetProperty("Longitude").GetDouble(), x.GetProperty("TimeCountFromDaySecond").GetInt32())).ToList();
    }

    public static void AreTheFilesPoints(List<(double Lat, double Lon, int Second)> points)
    {
        Assert.Equal(20, points.Count);
        for (int i = 0; i < 20; i++)
        {
            // Coordinates are compared after rounding to 9 decimals, the precision TrackerFiles
            // writes, so floating-point error from the round trip does not fail the check.
            Assert.Equal((TrackerFiles.Lat(i), TrackerFiles.Lon(i)), (Math.Round(points[i].Lat, 9), Math.Round(points[i].Lon, 9)));
            Assert.Equal(36000 + i, points[i].Second);
        }
    }
}

public class ScanJobTests
{
    [Fact]
    public void ScanListsOnlyTheAppsTrackersWithTheirPower()
    {
        using var run = new HostRun(Trackers.Phone());
        run.Send("ScanBluetoothDevice []");
        // The file's Power of 375 comes back as 50 for $ACT-01. This line is taken before the
        // device list is awaited.
        Assert.Equal($"CSReceiver.OnPowerInfoUpdate(\"{TrackerFiles.Act}\",50)", run.WaitFor("CSReceiver.OnPowerInfoUpdate"));
        var devices = Args(run.WaitFor("CSReceiver.OnDiscoverDevices"))[0];
        // Only $ACT-01 is listed, though the file has two devices in range.
        Assert.Equal(TrackerFiles.Act, devices.EnumerateArray().Single().GetProperty("UUID").GetString());
        // End drains all output, and the tracker marked without the service must appear in none of
        // it.
        Assert.DoesNotContain(run.End(), x => x.Contains(TrackerFiles.Other));
    }

    [Fact]
    public void ScanWithBluetoothOffSaysSo()
    {
        // With the file's On flag false, scanning gives only code 5.
        Assert.Equal([5], Jobs.Codes(Run(Trackers.Phone(on: false), "ScanBluetoothDevice []")));
    }

    [Fact]
    public void ConnectReachesAScannedTrackerOnly()
    {
        var lines = Run(Trackers.Phone(), "ScanBluetoothDevice []", $"ConnectBluetoothDeviceByUUID [\"{TrackerFiles.Act}\"]", "ConnectBluetoothDeviceByUUID [\"0c3d0000-0000-0000-0000-000000000009\"]",
            $"ConnectBluetoothDeviceByUUID [\"{TrackerFiles.Other}\"]");
        Assert.Contains($"CSReceiver.OnConnectSuccess(\"{TrackerFiles.Act}\")", lines);
        // After one scan, $ACT-01 connects, the unknown UUID gives 8, and the tracker without the
        // service gives 10.
        Assert.Equal([8, 10], Jobs.Codes(lines));
    }

    [Fact]
    public void SendDevicePowerOrderReadsThePower()
    {
        using var run = new HostRun(Trackers.Phone());
        run.Send($"SendDevicePowerOrder [\"{TrackerFiles.Act}\"]");
        // The order is answered with code 1.
        Assert.Equal(1, Code(run.WaitFor("CSReceiver.OnMessageReceive")));
        // Two power updates follow. The first is taken and discarded, and the second must carry
        // 50.
        run.WaitFor("CSReceiver.OnPowerInfoUpdate");
        Assert.Equal($"CSReceiver.OnPowerInfoUpdate(\"{TrackerFiles.Act}\",50)", run.WaitFor("CSReceiver.OnPowerInfoUpdate"));
    }
}

public class PositionJobTests
{
    [Fact]
    public void SendCurrentGPSOrderAveragesTenFixes()
    {
        using var run = new HostRun(Trackers.Phone());
        run.Send($"SendCurrentGPSOrder [\"{TrackerFiles.Act}\"]");
        // Code 18 arrives within 60 s, along with a 90% progress line. The location then equals
        // the file's Position of 30.1, 120.2.
        Assert.Equal(18, Code(run.WaitFor("CSReceiver.OnMessageReceive", 60)));
        Assert.Equal("CSReceiver.OnProgressUpdate(\"90%\")", run.WaitFor("CSReceiver.OnProgressUpdate(\"90%\")"));
        var location = Args(run.WaitFor("CSReceiver.OnCurrentLocationUpdate"))[0];
        Assert.Equal(30.1, location.GetProperty("Latitude").GetDouble(), 9);
        Assert.Equal(120.2, location.GetProperty("Longitude").GetDouble(), 9);
    }

    [Fact]
    public void SendCurrentGPSOrderByPhoneAidWeighsInThePhonesFix()
    {
        using var run = new HostRun(Trackers.Phone(true, ("gps.txt", "30.2,120.4")));
        run.Send($"SendCurrentGPSOrderByPhoneAid [\"{TrackerFiles.Act}\"]");
        Assert.Equal(1, Code(run.WaitFor("CSReceiver.OnMessageReceive", 60)));
        var location = Args(run.WaitFor("CSReceiver.OnCurrentLocationUpdate"))[0];
        // gps.txt gives the phone's position, 30.2, 120.4. The result is its midpoint with the
        // tracker's 30.1, 120.2: (30.1 + 30.2) / 2 = 30.15 and (120.2 + 120.4) / 2 = 120.3. The
        // answer code here is 1, not 18.
        Assert.Equal(30.15, location.GetProperty("Latitude").GetDouble(), 9);
        Assert.Equal(120.3, location.GetProperty("Longitude").GetDouble(), 9);
    }
}

public class HistoryJobTests
{
    [Fact]
    public void SendCurrentHistoryListOrderListsTheNewRecords()
    {
        using var run = new HostRun(Trackers.Phone());
        var list = JsonDocument.Parse(Trackers.List(run)).RootElement;
        Assert.Equal([1, 2], list.EnumerateArray().Select(x => x.GetProperty("IdFromDevice").GetInt32()));
        var first = list[0];
        // Record 1 spans seconds 36000 to 36019, with 20 points in 2 packages. That matches the 14
        // and 6 points per package read in BluetoothStoreReadingTests.
        Assert.Equal((36000, 36019, 20, 2), (first.GetProperty("StartSecondFromDay").GetInt32(), first.GetProperty("EndSecondFromDay").GetInt32(), first.GetProperty("GPSInfoCount").GetInt32(), first.GetProperty("PackageCount").GetInt32()));
        Assert.Equal(TrackerFiles.Act, first.GetProperty("UUID").GetString());
    }

    [Fact]
    public void SendCurrentHistoryOrderStoresTheRecordsWithTheFilesPoints()
    {
        using var run = new HostRun(Trackers.Phone());
        // The list text goes straight back as the argument, asking for every listed record.
        run.Send($"SendCurrentHistoryOrder [{Trackers.List(run)}]");
        var stored = Trackers.Downloaded(run);
        Assert.Equal(2, stored.GetArrayLength());
        // stored[0] holds record 1's 20 plain points.
        Trackers.AreTheFilesPoints(Trackers.Points(run, stored[0]));

        // Both calls are sent at once. After the download, the list answered for false is empty,
        // while Init still reports the two stored summaries.
        run.Send($"SendCurrentHistoryListOrder [\"{TrackerFiles.Act}\",false]", "Init []");
        Assert.Equal(2, Args(run.WaitFor("CSReceiver.OnInit"))[3].GetArrayLength());
        Assert.Equal("CSReceiver.OnSummaryListFromDeviceReceive([])", run.WaitFor("CSReceiver.OnSummaryListFromDeviceReceive"));
    }

    [Fact]
    public void SendCurrentHistoryCompressOrderStoresTheRecordsWithTheFilesPoints()
    {
        using var run = new HostRun(Trackers.Phone());
        run.Send($"SendCurrentHistoryCompressOrder [{Trackers.List(run)}]");
        var stored = Trackers.Downloaded(run);
        Trackers.AreTheFilesPoints(Trackers.Points(run, stored[0]));
        var halves = Trackers.Points(run, stored[1]);
        // Record 2's half-second times are stored as whole seconds, rounded down: 40000.5 becomes
        // 40000, 40002.5 becomes 40002 and 40003.5 becomes 40003.
        Assert.Equal([40000, 40000, 40001, 40002, 40003, 40003, 40004], halves.Select(x => x.Second));
    }

    [Fact]
    public void ClearDeviceHistoryByUUIDEmptiesTheTracker()
    {
        var phone = Trackers.Phone();
        using var run = new HostRun(phone);
        run.Send($"ClearDeviceHistoryByUUID [\"{TrackerFiles.Act}\"]");
        Assert.Equal(1, Code(run.WaitFor("CSReceiver.OnMessageReceive")));
        run.Send($"SendCurrentHistoryListOrder [\"{TrackerFiles.Act}\",true]");
        // Listing after the clear answers code 1 and sends no summary list line.
        Assert.Equal(1, Code(run.WaitFor("CSReceiver.OnMessageReceive")));

        Assert.DoesNotContain(run.End(), x => x.StartsWith("CSReceiver.OnSummaryListFromDeviceReceive"));
        // devices.json on disk is rewritten. The cleared tracker has no records left, and the
        // other still has its one.
        var devices = JsonDocument.Parse(File.ReadAllText(Path.Combine(phone, "devices.json"))).RootElement.GetProperty("Devices");
        Assert.Equal([0, 1], devices.EnumerateArray().Select(x => x.GetProperty("Records").GetArrayLength()));
    }
}

public class AllHistoryJobTests
{
    static JsonElement All(string order)
    {
        using var run = new HostRun(Trackers.Phone());
        // MockData and ModifyDeviceInfo set up the stored trackers, with the file's $ACT-01 under
        // owner Mock. The all-history order then runs over them.
        run.Send("MockData []", $$"""ModifyDeviceInfo [{"Name":"$ACT-01","UUID":"{{TrackerFiles.Act}}","OwnerName":"Mock"}]""", order);
        run.WaitFor("CSReceiver.OnInit");
        // The report is the first OnMessageReceive whose JSON starts with MessageType 0 and this
        // category, waited for up to 90 s.
        var report = Args(run.WaitFor("CSReceiver.OnMessageReceive({\"MessageType\":0,\"MessageCategory\":\"AutoReciveAllHistoryMessage\"", 90))[0];
        run.Send("Init []");
        var summaries = Args(run.WaitFor("CSReceiver.OnInit"))[3];
        // Three summaries are stored afterwards, and the second holds the file's 20 plain points.
        Assert.Equal(3, summaries.GetArrayLength());
        Trackers.AreTheFilesPoints(Trackers.Points(run, summaries[1]));
        return report;
    }

    static void FailedOnlyTheMockTracker(JsonElement report)
    {
        // Two successes and exactly one failure, for $ACT-MOCK, with transmission state 不在线或信号差.
        Assert.Equal(2, report.GetProperty("SuccessCount").GetInt32());
        var failed = report.GetProperty("AdditionalMessage").EnumerateArray().Single();
        Assert.Equal((int)MetaData.DeviceTransmissionState.不在线或信号差, failed.GetProperty("TransmissionState").GetInt32());
        Assert.Equal("$ACT-MOCK", failed.GetProperty("Device").GetProperty("Name").GetString());
    }

    [Fact]
    public void SendAllHistoryOrderReadsEveryStoredTracker() => FailedOnlyTheMockTracker(All("SendAllHistoryOrder []"));

    [Fact]
    public void SendAllHistoryCompressOrderReadsEveryStoredTracker() => FailedOnlyTheMockTracker(All("SendAllHistoryCompressOrder []"));

    [Fact]
    public void SendAllHistoryOrderWithNoStoredTrackerReportsNone()
    {
        // With no tracker stored beforehand, the report counts zero successes and lists no
        // failures.
        var report = Args(Jobs.Line(Run(Trackers.Phone(), "SendAllHistoryOrder []"), "CSReceiver.OnMessageReceive"))[0];
        Assert.Equal((0, 0), (report.GetProperty("SuccessCount").GetInt32(), report.GetProperty("AdditionalMessage").GetArrayLength()));
    }
}

/// <summary>
/// BluetoothStoreCore reading each kind of notification from a connected tracker.
/// </summary>
public class BluetoothStoreReadingTests
{
    /// <summary>
    /// Runs on first use by any test. It takes the store from the in-process app and records every
    /// notification into Received. It then scans, connects to $ACT-01 and opens its service,
    /// blocking on each step in that order. Received is declared after this field, but it is only
    /// read when the lambda runs, after both fields are set.
    /// </summary>
    static readonly Lazy<IBluetoothStore> Connected = new(() =>
    {
        var store = InProcessPhone.Get<IBluetoothStore>();
        store.OnDataReceive += (type, data) =>
        {
            lock (Received)
            {
                Received.Add((type, data));
                Monitor.PulseAll(Received);
            }
            return Task.CompletedTask;
        };
        store.StartScanAsync().Wait();
        store.ConnectDeviceAsync(Guid.Parse(TrackerFiles.Act)).Wait();
        store.GetBluetoothServiceAsync(Guid.Parse(TrackerFiles.Act)).Wait();
        return store;
    });

    static readonly List<(ReceiveDataType Type, object[] Data)> Received = new();

    static List<object[]> Ask(byte[] request, ReceiveDataType type, int count)
    {
        // Locking the Lazy lets only one request run at a time, so notifications from two requests
        // cannot mix.
        lock (BluetoothStoreReadingTests.Connected)
        {
            var store = Connected.Value;
            lock (Received)
            {
                // Cleared before sending, so only answers to this request are counted.
                Received.Clear();
            }
            store.SendDataAsync(request).Wait();
            lock (Received)
            {
                while (Received.Count(x => x.Type == type) < count)
                {
                    // Monitor.Wait releases the lock so the handler can add notifications. Each
                    // wait allows 5 s for the next one.
                    Assert.True(Monitor.Wait(Received, 5000), $"no {type}");
                }
                // Notifications of other types are ignored, not counted.
                return Received.Where(x => x.Type == type).Select(x => x.Data).ToList();
            }
        }
    }

    [Fact]
    public void PowerIsAPercentOfTheRange()
    {
        // One power notification, carrying the tracker's Guid and 50.
        var power = Ask([0x20], ReceiveDataType.电量, 1).Single();
        Assert.Equal((Guid.Parse(TrackerFiles.Act), 50), ((Guid)power[0], (int)power[1]));
    }

    [Fact]
    public void SummariesAreReadRecordByRecord()
    {
        // Two summary notifications, one per record in record order. Record 1's start date has
        // month 12 and day 10, from the file.
        var summaries = Ask([0x30], ReceiveDataType.设备记录摘要, 2).Select(x => (HistorySummary)x[0]).ToList();
        Assert.Equal((1, 2, 36000, 36019, 20), (summaries[0].IdFromDevice, summaries[0].FileState, summaries[0].StartSecondFromDay, summaries[0].EndSecondFromDay, summaries[0].GPSInfoCount));
        Assert.Equal((2, 40000, 40004, 7), (summaries[1].IdFromDevice, summaries[1].StartSecondFromDay, summaries[1].EndSecondFromDay, summaries[1].GPSInfoCount));
        Assert.Equal((12, 10, TrackerFiles.Act), (summaries[0].StartDate.Month, summaries[0].StartDate.Day, summaries[0].UUID));
    }

    [Fact]
    public void PackagesCarryFourteenTimedPointsEach()
    {
        // Two package notifications for record 1, indexed 0 and 1, with 14 and 6 points. That
        // makes 20 in all, so point 15 is the second package's point 1, at second 36015.
        var packages = Ask([0x32, 1, 0], ReceiveDataType.历史数据包, 2);
        Assert.Equal([0, 1], packages.Select(x => (int)x[0]));
        var points = packages.SelectMany(x => ((HistoryPackage)x[1]).SimpleLocations).ToList();
        Assert.Equal([14, 6], packages.Select(x => ((HistoryPackage)x[1]).SimpleLocations.Count));
        Assert.Equal((TrackerFiles.Lat(15), TrackerFiles.Lon(15)), (Math.Round(points[15].Latitude, 9), Math.Round(points[15].Longitude, 9)));
        Assert.Equal(36015, points[15].TimeCountFromDaySecond);
    }

    [Fact]
    public void CompressedPackagesStepFromTheirHeaderAndSkipEmptyHalfSeconds()
    {
        var package = (HistoryPackage)Ask([0x42, 2, 0], ReceiveDataType.增量历史数据包, 1).Single()[0];
        Assert.True(package.IsUseCompress);
        // Record 2's compressed package gives times equal to the file's half-seconds minus 40000,
        // rounded down: 40000.5 gives 0 and 40002.5 gives 2. Each point keeps its own coordinates.
        Assert.Equal([0, 0, 1, 2, 3, 3, 4], package.SimpleLocations.Select(x => x.TimeCountFromDaySecond));
        for (int i = 0; i < 7; i++)
        {
            Assert.Equal((TrackerFiles.Lat(i), TrackerFiles.Lon(i)), (Math.Round(package.SimpleLocations[i].Latitude, 9), Math.Round(package.SimpleLocations[i].Longitude, 9)));
        }
    }

    [Fact]
    public void PositionIsInMillionthsOfSixDegrees()
    {
        var location = (SimpleLocation)Ask([0x3A], ReceiveDataType.当前坐标, 1).Single()[0];
        // The position decodes to exactly 30.1 and 120.2, compared without rounding.
        Assert.Equal((30.1, 120.2), (location.Latitude, location.Longitude));
    }
}
