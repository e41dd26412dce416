namespace TraceTrainerNet8.Tests;

/// <summary>
/// PHONE/devices.json with two trackers in range: "$ACT-01" and one that isn't a tracker of the
/// app's, without their service. Record 1 is plain, one point a second; record 2 has half-seconds
/// and a gap.
/// </summary>
static class TrackerFiles
{
    public const string Act = "0c3d0000-0000-0000-0000-000000000001";
    public const string Other = "0c3d0000-0000-0000-0000-000000000002";

    public static string Two(bool on) => $$"""
        {"On": {{(on ? "true" : "false")}},
         "Devices": [
          {"Id": "{{Act}}", "Name": "$ACT-01", "Rssi": -55, "Power": 375, "Position": [30.1, 120.2],
           "Records": [{"Id": 1, "State": 2, "Date": "2026-12-10", "Points": [{{Plain()}}]},
                       {"Id": 2, "State": 2, "Date": "2026-12-10", "Points": [{{Halves()}}]}]},
          {"Id": "{{Other}}", "Name": "Other-02", "Rssi": -40, "Power": 420, "Position": [30.1, 120.2], "Service": false,
           "Records": [{"Id": 1, "State": 2, "Date": "2026-12-10", "Points": [{{Plain()}}]}]}]}
        """;

    /// <summary>20 points from 36000 s, 48 units (0.000008°) north and east each second.</summary>
    public static double Lat(int index) => Math.Round(30.1 + index * 0.000008, 9);

    public static double Lon(int index) => Math.Round(120.2 + index * 0.000008, 9);

    public static readonly double[] HalfSeconds = [40000, 40000.5, 40001, 40002.5, 40003, 40003.5, 40004];

    static string Plain() => string.Join(",", Enumerable.Range(0, 20).Select(i => FormattableString.Invariant($"[{Lat(i)}, {Lon(i)}, {36000 + i}]")));

    static string Halves() => string.Join(",", HalfSeconds.Select((second, i) => FormattableString.Invariant($"[{Lat(i)}, {Lon(i)}, {second}]")));
}
