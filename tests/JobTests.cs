/*
 * Drives the app end to end through HostRun: each test builds a phone folder with NewPhone,
 * optionally seeded with files such as preferences.json or clipboard.txt, sends commands written
 * as a name and a JSON argument array, and checks the printed lines. Lines starting with
 * CSReceiver. are calls into the page, parsed by Args; lines starting with # report host effects
 * such as the status bar, page load and sharing. Running again on the same phone folder is how a
 * test checks what a later start keeps.
 */
using System.Text.Json;
using TraceTrainerNet8.Commons;
using Xunit;
using static TraceTrainerNet8.Tests.HostRun;

namespace TraceTrainerNet8.Tests;

static class Jobs
{
    public const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    public const string Transcript = """{"OwnerName":{"Title":"Owner","Value":"Ann"},"HistoryProfile":{"TotalDistance":{"Title":"Distance","Value":"1200 m"}}}""";

    /// <summary>The one line that starts with the text.</summary>
    public static string Line(List<string> lines, string start) => Assert.Single(lines, x => x.StartsWith(start));

    /// <summary>
    /// Parses the single line that starts with start and returns its argument at index; a missing
    /// or repeated line fails through Line.
    /// </summary>
    public static JsonElement Arg(List<string> lines, string start, int index = 0) => Args(Line(lines, start))[index];

    /// <summary>
    /// The code of each OnMessageReceive line in output order; tests compare the whole list, so an
    /// extra or missing report fails too.
    /// </summary>
    public static List<int> Codes(List<string> lines) => lines.Where(x => x.StartsWith("CSReceiver.OnMessageReceive(")).Select(Code).ToList();

    public static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// A phone after MockData, with the sample record's summary, map and race as the page got them.
    /// </summary>
    public static (string Phone, string Summary, string Map, string Race) Mocked()
    {
        var phone = NewPhone();
        // As read here, OnInit's argument 2 holds maps, 3 summaries and 4 races, and the sample
        // record's entry is the first of each; argument 0 holds members.
        var init = Args(Run(phone, "MockData []").Single(x => x.StartsWith("CSReceiver.OnInit(")));
        return (phone, init[3][0].GetRawText(), init[2][0].GetRawText(), init[4][0].GetRawText());
    }

    /// <summary>
    /// Reads the one file in the phone's folder whose name starts with start; none or several fail
    /// Assert.Single.
    /// </summary>
    public static byte[] Shared(string phone, string folder, string start) =>
        File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(phone, folder)), x => Path.GetFileName(x).StartsWith(start)));

    /// <summary>
    /// D0 CF 11 E0 opens the compound-document format of legacy .xls files; a file under four bytes
    /// throws at the slice rather than failing the assert.
    /// </summary>
    public static void IsXls(byte[] file) => Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, file[..4]);

    public static void IsPng(byte[] file) => Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, file[..4]);
}

public class PhoneJobTests
{
    [Fact]
    public void TheStartOpensThePageUnderTheSavedTheme()
    {
        // With no commands a run prints only the status bar and the page load; without
        // preferences.json the bar is light, and theme_type 0 makes it black.
        var light = Run(NewPhone());
        Assert.Equal(["# status bar: #F5F5F5 DarkContent", "# page: wwwroot/index.html loaded"], light);

        var dark = Run(NewPhone(("preferences.json", """{"theme_type":0}""")));
        Assert.Equal("# status bar: #000000 LightContent", dark[0]);
    }

    [Fact]
    public void TheBackButtonGoesToThePage()
    {
        using var run = new HostRun(NewPhone());
        run.Send("#back").WaitFor("CSReceiver.OnBackButtonPressed()");
    }

    [Fact]
    public void ExitAppEndsTheRunAtOnce()
    {
        using var run = new HostRun(NewPhone());
        // Init is sent right after ExitApp, so no OnInit line may appear.
        var lines = run.Send("ExitApp []", "Init []").End();
        Assert.DoesNotContain(lines, x => x.StartsWith("CSReceiver.OnInit"));
    }

    [Fact]
    public void BluetoothChecksAnswerThePage()
    {
        var lines = Run(NewPhone(), "CheckAndRequestBluetoothPermission []", "CheckBluetoothEnable []", "OpenBluetooth []");
        Assert.Contains("CSReceiver.OnBluetoothPermissionCheck(true)", lines);
        Assert.Contains("CSReceiver.IsBlueToothEnable(true)", lines);
        // Of the three calls only one reports through OnMessageReceive; the checks answer through
        // their own callbacks.
        Assert.Equal([1], Jobs.Codes(lines));
    }
}

public class SettingsJobTests
{
    [Fact]
    public void InitConfigSendsTheDefaultsAndMendsUnknownValues()
    {
        var fresh = Run(NewPhone(), "InitConfig []");
        // Compared as exact JSON text, so property order and the number format of 0.3 are part of
        // the check.
        Assert.Equal("""CSReceiver.OnSystemConfig({"Style":1,"Language":0,"SpeedUnitType":1,"SprintTime":2,"SprintRule":14,"Acceleration":0.3})""", Jobs.Line(fresh, "CSReceiver.OnSystemConfig"));

        // theme_type 5, language_type 99 and speed_unit 7 lie outside the known values, and each
        // comes back as 0.
        var odd = Run(NewPhone(("preferences.json", """{"theme_type":5,"language_type":99,"speed_unit":7}""")), "InitConfig []");
        var config = Jobs.Arg(odd, "CSReceiver.OnSystemConfig");
        Assert.Equal((0, 0, 0), (config.GetProperty("Style").GetInt32(), config.GetProperty("Language").GetInt32(), config.GetProperty("SpeedUnitType").GetInt32()));
    }

    [Fact]
    public void ModifySystemConfigIsSentBackAndKept()
    {
        var phone = NewPhone();
        // Style and Language are left out of the request and keep their defaults 1 and 0; the
        // later InitConfig shows the change was stored.
        var lines = Run(phone, """ModifySystemConfig [{"SprintRule":20,"SpeedUnitType":2,"SprintTime":3,"Acceleration":0.5}]""");
        var expected = """CSReceiver.OnSystemConfig({"Style":1,"Language":0,"SpeedUnitType":2,"SprintTime":3,"SprintRule":20,"Acceleration":0.5})""";
        Assert.Equal(expected, Jobs.Line(lines, "CSReceiver.OnSystemConfig"));
        Assert.Equal([1], Jobs.Codes(lines));

        Assert.Equal(expected, Jobs.Line(Run(phone, "InitConfig []"), "CSReceiver.OnSystemConfig"));
    }

    [Fact]
    public void SetSpeedUnitSendsTheConfig()
    {
        var lines = Run(NewPhone(), "SetSpeedUnit [2]");
        Assert.Equal(2, Jobs.Arg(lines, "CSReceiver.OnSystemConfig").GetProperty("SpeedUnitType").GetInt32());
        Assert.Equal([1], Jobs.Codes(lines));
    }

    [Fact]
    public void SetLanguageIsKeptForTheNextStart()
    {
        var phone = NewPhone();
        var lines = Run(phone, "SetLanguage [3]");
        // Unlike SetSpeedUnit, SetLanguage sends no config back; the language shows only in the
        // next InitConfig.
        Assert.DoesNotContain(lines, x => x.StartsWith("CSReceiver.OnSystemConfig"));
        Assert.Equal([1], Jobs.Codes(lines));

        Assert.Equal(3, Jobs.Arg(Run(phone, "InitConfig []"), "CSReceiver.OnSystemConfig").GetProperty("Language").GetInt32());
    }

    [Fact]
    public void SetThemeColoursTheNextStart()
    {
        var phone = NewPhone();
        Assert.Equal([1], Jobs.Codes(Run(phone, "SetTheme [0]")));
        Assert.Equal("# status bar: #000000 LightContent", Run(phone)[0]);
    }
}

public class MapJobTests
{
    /// <summary>
    /// Id, name, then four latitude and longitude pairs; the asserts below read the first pair as
    /// TopLeft and the second as TopRight.
    /// </summary>
    const string Outline = "0,Home,30.2,120.1,30.2,120.2,30.1,120.2,30.1,120.1";

    static string Field(int mapType, double width, double height) => Jobs.Json(MapUtilTests.Field(mapType, width, height));

    [Fact]
    public void AddMapByClipReadsAnOutlineOrASharedMapAndEmptiesTheClipboard()
    {
        var phone = NewPhone(("clipboard.txt", Outline));
        var maps = Jobs.Arg(Run(phone, "AddMapByClip []"), "CSReceiver.OnMapInfoUpdate");
        Assert.Equal("Home", maps[0].GetProperty("MapName").GetString());
        // After an import clipboard.txt is gone, so the next AddMapByClip finds nothing.
        Assert.False(File.Exists(Path.Combine(phone, "clipboard.txt")));

        Run(phone, "ShareMapInfoById [1]");
        // The shared file imports as a second map: its name clashes with Home and becomes Home
        // (1), while its corners arrive unchanged.
        File.Copy(Path.Combine(phone, "shared", "MapInfo.txt"), Path.Combine(phone, "clipboard.txt"));
        maps = Jobs.Arg(Run(phone, "AddMapByClip []"), "CSReceiver.OnMapInfoUpdate");
        Assert.Equal(2, maps.GetArrayLength());
        Assert.Equal("Home (1)", maps[1].GetProperty("MapName").GetString());
        Assert.Equal(30.2, maps[1].GetProperty("TopLeft").GetProperty("Latitude").GetDouble());

        // With clipboard.txt gone the code is 3; an outline cut off after the first latitude gives
        // 2.
        Assert.Equal([3], Jobs.Codes(Run(phone, "AddMapByClip []")));
        File.WriteAllText(Path.Combine(phone, "clipboard.txt"), "0,Home,30.2");
        Assert.Equal([2], Jobs.Codes(Run(phone, "AddMapByClip []")));
    }

    [Fact]
    public void ShareMapInfoByIdSharesTheMapAsANewOne()
    {
        var phone = NewPhone(("clipboard.txt", Outline));
        var lines = Run(phone, "AddMapByClip []", "ShareMapInfoById [1]", "ShareMapInfoById [9]");
        // Line asserts exactly one # shared line, so sharing the absent id 9 neither shares nor
        // reports a code.
        Assert.Equal("# shared: MapInfo MapInfo.txt", Jobs.Line(lines, "# shared"));
        Assert.Empty(Jobs.Codes(lines));

        var text = File.ReadAllText(Path.Combine(phone, "shared", "MapInfo.txt"));
        Assert.StartsWith(GlobalData.HEADER_MAPINFO, text);
        // The shared text is HEADER_MAPINFO followed by the map JSON encrypted by AESHexUtil, and
        // its Id is 0 rather than the stored 1.
        var map = JsonDocument.Parse(AESHexUtil.Decrypt(text[GlobalData.HEADER_MAPINFO.Length..])).RootElement;
        Assert.Equal((0, "Home"), (map.GetProperty("Id").GetInt32(), map.GetProperty("MapName").GetString()));
    }

    [Fact]
    public void ModifyMapSavesOnlyAFieldOfASensibleSize()
    {
        // The 5 by 5 field gets OnMapInfoIsSmall and the 80 by 150 one of type 5 gets
        // OnMapInfoIsBig; only the 60 by 100 field is saved, so one OnMapInfoUpdate line lists one
        // map.
        var lines = Run(NewPhone(), $"ModifyMap [{Field(0, 5, 5)}]", $"ModifyMap [{Field(5, 80, 150)}]", $"ModifyMap [{Field(0, 60, 100)}]");
        Assert.Contains("CSReceiver.OnMapInfoIsSmall()", lines);
        Assert.Contains("CSReceiver.OnMapInfoIsBig()", lines);
        Assert.Equal(1, Jobs.Arg(lines, "CSReceiver.OnMapInfoUpdate").GetArrayLength());
    }

    [Fact]
    public void AddMapInsureSavesAnySize()
    {
        var lines = Run(NewPhone(), $"AddMapInsure [{Field(0, 5, 5)}]");
        Assert.Equal(1, Jobs.Arg(lines, "CSReceiver.OnMapInfoUpdate").GetArrayLength());
        Assert.Empty(Jobs.Codes(lines));
    }

    [Fact]
    public void EditMapNameChangesOnlyTheName()
    {
        var phone = NewPhone(("clipboard.txt", Outline));
        var lines = Run(phone, "AddMapByClip []", """EditMapName [{"Id":1,"MapName":"Away"}]""");
        // Last, because AddMapByClip already sent a list; the renamed map keeps the outline's
        // TopRight longitude 120.2.
        var map = Args(lines.Last(x => x.StartsWith("CSReceiver.OnMapInfoUpdate")))[0][0];
        Assert.Equal("Away", map.GetProperty("MapName").GetString());
        Assert.Equal(120.2, map.GetProperty("TopRight").GetProperty("Longitude").GetDouble());
        Assert.Equal([1], Jobs.Codes(lines));
    }

    [Fact]
    public void DeleteMapRemovesIt()
    {
        var lines = Run(NewPhone(("clipboard.txt", Outline)), "AddMapByClip []", "DeleteMap [1]");
        Assert.Equal("CSReceiver.OnMapInfoUpdate([])", lines.Last(x => x.StartsWith("CSReceiver.OnMapInfoUpdate")));
    }
}

public class MemberAndDeviceJobTests
{
    [Fact]
    public void ModifyMemberInsertsThenUpdatesById()
    {
        // On a fresh phone the first member gets Id 1, so the second command, carrying Id 1,
        // updates it: the list still holds one member, now Bea.
        var lines = Run(NewPhone(), """ModifyMember [{"Name":"Ann","Weight":70}]""", """ModifyMember [{"Id":1,"Name":"Bea"}]""");
        var members = lines.Where(x => x.StartsWith("CSReceiver.OnMemberListUpdate")).Select(x => Args(x)[0]).ToList();
        Assert.Equal("Ann", members[0][0].GetProperty("Name").GetString());
        Assert.Equal(1, members[1].GetArrayLength());
        Assert.Equal("Bea", members[1][0].GetProperty("Name").GetString());
        Assert.Equal([1, 1], Jobs.Codes(lines));
    }

    [Fact]
    public void InitListsWhatTheLastStartSaved()
    {
        var phone = NewPhone();
        // A fresh phone's OnInit carries five empty lists; members come first, as the second run
        // shows.
        Assert.Equal("CSReceiver.OnInit([],[],[],[],[])", Jobs.Line(Run(phone, "Init []"), "CSReceiver.OnInit"));
        Run(phone, """ModifyMember [{"Name":"Ann"}]""");

        var members = Jobs.Arg(Run(phone, "Init []"), "CSReceiver.OnInit");
        Assert.Equal("Ann", members[0].GetProperty("Name").GetString());
    }

    [Fact]
    public void DeleteMemberSendsTheList()
    {
        var lines = Run(NewPhone(), """ModifyMember [{"Name":"Ann"}]""", "DeleteMember [1]");
        Assert.Equal("CSReceiver.OnMemberListUpdate([])", lines.Last(x => x.StartsWith("CSReceiver.OnMemberListUpdate")));
    }

    [Fact]
    public void ModifyDeviceInfoSavesTheTracker()
    {
        // With $$ the interpolation is written {{...}}, so the single braces stay JSON; the saved
        // tracker gets Id 1 and keeps the given UUID.
        var lines = Run(NewPhone(), $$"""ModifyDeviceInfo [{"Name":"$ACT-01","UUID":"{{TrackerFiles.Act}}","OwnerName":"Ann"}]""");
        var device = Jobs.Arg(lines, "CSReceiver.OnDeviceUpdate")[0];
        Assert.Equal((1, TrackerFiles.Act), (device.GetProperty("Id").GetInt32(), device.GetProperty("UUID").GetString()));
        Assert.Equal([1], Jobs.Codes(lines));
    }

    [Fact]
    public void DeleteBluetoothDeviceSendsTheList()
    {
        var lines = Run(NewPhone(), """ModifyDeviceInfo [{"Name":"$ACT-01"}]""", "DeleteBluetoothDevice [1]");
        Assert.Equal("CSReceiver.OnDeviceUpdate([])", lines.Last(x => x.StartsWith("CSReceiver.OnDeviceUpdate")));
    }
}
