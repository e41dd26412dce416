/*
 * Pins the rules of the static helpers: byte decoding, clipboard map parsing, field size and
 * position checks, plane geometry, name conflicts, enum fallback and AES hex round trips. Each
 * test calls a helper directly with hand-built input and compares exact values, so a changed
 * constant, rounding or field order shows up here. MapUtilTests.Field also builds the north-up
 * fields that MathUtilTests and RecordJobTests use.
 */
using TraceTrainerNet8.Commons;
using TraceTrainerNet8.Exceptions;
using TraceTrainerNet8.Models;
using Xunit;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Tests;

public class ByteUtilTests
{
    [Fact]
    public void Get2BytesKeepsTheLow16BitsLittleEndian()
    {
        // 70000 is 0x11170. Only the low 16 bits, 0x1170, survive, written low byte first as 0x70,
        // 0x11.
        Assert.Equal(new byte[] { 0x70, 0x11 }, 70000.Get2Bytes());
        Assert.Equal(new byte[] { 0x01, 0x00 }, 1.Get2Bytes());
    }

    [Fact]
    public void GetUintReadsOneTwoAndFourBytesAndNothingElse()
    {
        // One byte reads 0xFF as 255. Two bytes 0x77, 0x01 read little-endian as 0x0177 = 375.
        // Four bytes give back the whole value. A three-byte array is not read and gives 0.
        Assert.Equal(255, ByteUtil.GetUint([0xFF]));
        Assert.Equal(375, ByteUtil.GetUint([0x77, 0x01]));
        Assert.Equal(36000500, ByteUtil.GetUint(BitConverter.GetBytes(36000500)));
        Assert.Equal(0, ByteUtil.GetUint([1, 2, 3]));
    }

    [Fact]
    public void GetIntReadsTwosComplement()
    {
        // Unlike GetUint, the top bit is a sign: 0xFF is -1 but 0x7F is 127, and 0xFE, 0xFF read
        // little-endian is 0xFFFE, which is -2.
        Assert.Equal(-1, ByteUtil.GetInt([0xFF]));
        Assert.Equal(127, ByteUtil.GetInt([0x7F]));
        Assert.Equal(-2, ByteUtil.GetInt([0xFE, 0xFF]));
        Assert.Equal(-180000000, ByteUtil.GetInt(BitConverter.GetBytes(-180000000)));
    }
}

public class ClipUtilTests
{
    [Fact]
    public void ReadsTypeNameAndFourCornersInOrder()
    {
        // The fields are map type, name, then latitude and longitude of the top left, top right,
        // bottom right and bottom left corners, in that order.
        var map = ClipUtil.ConvertMapInfo("0,Home,30.2,120.1,30.2,120.2,30.1,120.2,30.1,120.1");

        Assert.Equal("Home", map.MapName);
        Assert.Equal((int)MapType.足球场, map.MapType);
        Assert.Equal((30.2, 120.1), (map.TopLeft.Latitude, map.TopLeft.Longitude));
        Assert.Equal((30.2, 120.2), (map.TopRight.Latitude, map.TopRight.Longitude));
        Assert.Equal((30.1, 120.2), (map.BottomRight.Latitude, map.BottomRight.Longitude));
        Assert.Equal((30.1, 120.1), (map.BottomLeft.Latitude, map.BottomLeft.Longitude));
        // Type 0 takes no gate numbers, so the gates stay null.
        Assert.Null(map.RugbyTopGate);
    }

    [Fact]
    public void RugbyGatesAreReadFromFourMoreNumbers()
    {
        var corners = "30.2,120.1,30.2,120.2,30.1,120.2,30.1,120.1";

        // Type 5 reads four more numbers: the top gate, then the bottom gate, each latitude first.
        var rugby = ClipUtil.ConvertMapInfo($"5,R,{corners},30.19,120.15,30.11,120.15");
        Assert.Equal((30.19, 120.15), (rugby.RugbyTopGate.Latitude, rugby.RugbyTopGate.Longitude));
        Assert.Equal((30.11, 120.15), (rugby.RugbyBottomGate.Latitude, rugby.RugbyBottomGate.Longitude));

        // A non-numeric gate value fails with the same code as a bad corner.
        var badGate = Assert.Throws<OperationCodeException>(() => ClipUtil.ConvertMapInfo($"5,R,{corners},x,120.15,30.11,120.15"));
        Assert.Equal(OperationCode.剪贴板数据错误, badGate.OperationCode);
    }

    /// <summary>
    /// The cases in order: one corner number short, a non-numeric type, type 5 without its gates,
    /// and a non-numeric coordinate.
    /// </summary>
    [Theory]
    [InlineData("0,Home,30.2,120.1,30.2,120.2,30.1,120.2,30.1")]
    [InlineData("x,Home,30.2,120.1,30.2,120.2,30.1,120.2,30.1,120.1")]
    [InlineData("5,R,30.2,120.1,30.2,120.2,30.1,120.2,30.1,120.1")]
    [InlineData("0,Home,30.2,120.1,30.2,north,30.1,120.2,30.1,120.1")]
    public void AnyBadFieldIsClipboardDataError(string text)
    {
        var error = Assert.Throws<OperationCodeException>(() => ClipUtil.ConvertMapInfo(text));
        Assert.Equal(OperationCode.剪贴板数据错误, error.OperationCode);
    }
}

public class MapUtilTests
{
    /// <summary>A north-up field of the given size in metres, centred on 30, 120.</summary>
    internal static MapInfo Field(int mapType, double widthM, double heightM)
    {
        // 111195 m make one degree of latitude, and a degree of longitude shrinks by the cosine of
        // latitude. For 60 by 100 m, dLat = 50 / 111195 ≈ 0.00045° and dLon = 30 / (111195 × cos
        // 30°) ≈ 0.00031°.
        double lat = 30, lon = 120, dLat = heightM / 2 / 111195, dLon = widthM / 2 / (111195 * Math.Cos(lat * Math.PI / 180));
        return new MapInfo
        {
            MapType = mapType,
            TopLeft = new SimpleLocation(lat + dLat, lon - dLon),
            TopRight = new SimpleLocation(lat + dLat, lon + dLon),
            BottomRight = new SimpleLocation(lat - dLat, lon + dLon),
            BottomLeft = new SimpleLocation(lat - dLat, lon - dLon),
        };
    }

    [Fact]
    public void SmallDependsOnTheFieldType()
    {
        // The limit depends on the type. At the same 21 m height a 足球场 is small at 9 m wide but
        // not at 11 m, while a 1 by 1 m 标准篮球场 is not small.
        Assert.False(MapUtil.IsMapSmall(Field((int)MapType.足球场, 11, 21)));
        Assert.True(MapUtil.IsMapSmall(Field((int)MapType.足球场, 9, 21)));
        Assert.True(MapUtil.IsMapSmall(Field((int)MapType.自定义场地, 16, 14)));
        Assert.False(MapUtil.IsMapSmall(Field((int)MapType.未指定, 16, 16)));
        Assert.True(MapUtil.IsMapSmall(Field((int)MapType.英式橄榄球, 24, 40)));
        Assert.False(MapUtil.IsMapSmall(Field((int)MapType.标准篮球场, 1, 1)));
    }

    [Fact]
    public void OnlyRugbyFieldsCanBeTooBig()
    {
        // Of these cases only the 76 by 100 m 英式橄榄球 field is big. A 500 m 足球场 is not.
        Assert.True(MapUtil.IsMapBig(Field((int)MapType.英式橄榄球, 76, 100)));
        Assert.False(MapUtil.IsMapBig(Field((int)MapType.英式橄榄球, 70, 140)));
        Assert.False(MapUtil.IsMapBig(Field((int)MapType.足球场, 500, 500)));
    }

    [Fact]
    public void ARecordIsInTheMapWhenItsFirstMiddleOrLastPointIsNearTheCentre()
    {
        var map = Field((int)MapType.足球场, 60, 100);
        // Each package holds one point at longitude 120 and the given latitude. 30.01 lies about
        // 1.1 km north of the centre.
        HistoryPackage At(double lat) => new() { SimpleLocations = [new SimpleLocation(lat, 120)] };
        var far = 30.01;

        // 30.0005 is about 56 m north, past the 50 m half-height, yet it counts. With three
        // packages the middle is index 1. With five it is index 2, so the centre point at index 1
        // no longer counts and the last case is false.
        Assert.True(MapUtil.IsInMap(map, [At(far), At(far), At(30.0005)]));
        Assert.True(MapUtil.IsInMap(map, [At(far), At(30), At(far)]));
        Assert.False(MapUtil.IsInMap(map, [At(far), At(30), At(far), At(far), At(far)]));
    }
}

public class MathUtilTests
{
    [Fact]
    public void SlantAngleIsMeasuredFromNorthAndWrapped()
    {
        // Zero points along +Y, and turning toward -X is positive: (-1, 0) gives π/2, and (-1,
        // -0.1) gives π/2 + atan(0.1) ≈ 1.6705. The zero vector comes out as -π/2, not 0.
        Assert.Equal(0, MathUtil.GetSlantAngle(0, 1), 10);
        Assert.Equal(-Math.PI / 2, MathUtil.GetSlantAngle(1, 0), 10);
        Assert.Equal(Math.PI / 2, MathUtil.GetSlantAngle(-1, 0), 10);
        Assert.Equal(1.6705, MathUtil.GetSlantAngle(-1, -0.1), 4);
        Assert.Equal(-Math.PI / 2, MathUtil.GetSlantAngle(0, 0), 10);
    }

    [Fact]
    public void PointsAreMetresFromTheCentreWithEastScaledByLatitude()
    {
        var center = new SimpleLocation(60.0, 10.0);
        var point = MathUtil.GetPointWithoutRotate(new SimpleLocation(60.001, 10.001), center);

        // 0.001° of latitude is 111 m, and the same longitude step is 111 × cos 60° = 55.5 m.
        // These values fit 111000 m per degree, not the 111195 that Field uses.
        Assert.Equal(55.5, point.X, 6);
        Assert.Equal(111, point.Y, 6);
        Assert.Equal((int)CoordinateUnit.米, point.Unit);
    }

    [Fact]
    public void RotationRemovesTheFieldsSlant()
    {
        var center = new SimpleLocation(0, 0);
        // A point 0.001° east of the centre, about 111 m along X, turned by π/2 ends at (0, -111).
        var east = MathUtil.GetRotatePoint(new SimpleLocation(0, 0.001), center, Math.PI / 2);

        Assert.Equal(0, east.X, 6);
        Assert.Equal(-111, east.Y, 6);
        // Field builds level corners, so its slant angle is 0.
        var northUp = MapUtilTests.Field((int)MapType.足球场, 60, 100);
        Assert.Equal(0, northUp.MapSlantAngle, 6);
    }
}

public class CommonRuleTests
{
    [Fact]
    public void NameConflictCountsUpToTheFirstFreeName()
    {
        // A name not in the list comes back unchanged. With "A" and "A (1)" both taken, the count
        // goes on to "A (2)".
        Assert.Equal("B", CommonUtil.NameConflict(["A"], "B"));
        Assert.Equal("A (2)", CommonUtil.NameConflict(["A", "A (1)"], "A"));
    }

    [Fact]
    public void AnUndefinedEnumValueFallsBackToTheFirstMember()
    {
        // 2 is a defined SpeedUnit value and is kept. 7 and -1 are not defined, and both give 0.
        Assert.Equal(2, EnumValidator.GetValidEnumValue<SpeedUnit>(2));
        Assert.Equal(0, EnumValidator.GetValidEnumValue<SpeedUnit>(7));
        Assert.Equal(0, EnumValidator.GetValidEnumValue<StyleType>(-1));
    }

    [Fact]
    public void AesHexRoundTripsWithAFreshIvEachTime()
    {
        var text = "{\"MapName\":\"主场\"}";
        var first = AESHexUtil.Encrypt(text);
        var second = AESHexUtil.Encrypt(text);

        // Two encryptions of one text differ, yet both decrypt, so each output carries whatever
        // decryption needs. Output is lowercase hex only, and the two-byte input "00ff" throws.
        Assert.NotEqual(first, second);
        Assert.Matches("^[0-9a-f]+$", first);
        Assert.Equal(text, AESHexUtil.Decrypt(first));
        Assert.Equal(text, AESHexUtil.Decrypt(second));
        Assert.ThrowsAny<Exception>(() => AESHexUtil.Decrypt("00ff"));
    }
}
