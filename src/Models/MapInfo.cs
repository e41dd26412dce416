/*
 * Describes a playing field by four corner coordinates and optional rugby gate points, and derives
 * its size in metres, its centre and its tilt from them on every read. Height, width and gate
 * distance fall back to fixed defaults when a needed point is missing. The centre, corner-offset
 * and tilt properties expect all four corners to be set.
 */
using System.Text.Json.Serialization;
using LiteDB;
using Microsoft.Maui.Devices.Sensors;
using TraceTrainerNet8.Commons;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Models;

public class  MapInfo {
  [JsonPropertyName("Id")]
  [BsonId]
  public int Id { get; set; }
  [JsonPropertyName("TopLeft")]
  public SimpleLocation? TopLeft { get; set; }
  [JsonPropertyName("TopRight")]
  public SimpleLocation? TopRight { get; set; }
  [JsonPropertyName("BottomLeft")]
  public SimpleLocation? BottomLeft { get; set; }
  [JsonPropertyName("BottomRight")]
  public SimpleLocation? BottomRight { get; set; }

  [JsonPropertyName("MapName")]
  public string MapName { get; set; }="";
  [JsonPropertyName("MapType")]
  public int MapType { get; set; } = (int)MetaData.MapType.未指定;
  [JsonPropertyName("RugbyTopGate")]
  public  SimpleLocation? RugbyTopGate { get; set; }
  [JsonPropertyName("RugbyBottomGate")]
  public  SimpleLocation? RugbyBottomGate { get; set; }
  private double _rugbyGateM = 6; // 默认6米
  //此距离是场地顶部4个坐标定义的四边形的下边和地部4个坐标定义的四边形的上边两条边到球门时算出来的，单位米
  [JsonPropertyName("RugbyGateM")]
  public double RugbyGateM => TopRight == null || RugbyTopGate == null || BottomRight == null || RugbyBottomGate == null 
    ? _rugbyGateM : (Location.CalculateDistance(TopRight.MauiLocation, RugbyTopGate.MauiLocation, DistanceUnits.Kilometers) + Location.CalculateDistance(BottomRight.MauiLocation, RugbyBottomGate.MauiLocation, DistanceUnits.Kilometers)) / 2 * 1000;
  /// <summary>场地高度</summary>
  private double _heightM = 1; // 默认1米，避免计算时除以0,主要用于点坐标计算（该对象的所有相关属性主要用于LocalXY的计算）
  [JsonPropertyName("HeightM")]
  public double HeightM => TopLeft is null || TopRight is null || BottomLeft is null || BottomRight is null 
    ? _heightM : ( Location.CalculateDistance(TopLeft.MauiLocation, BottomLeft.MauiLocation, DistanceUnits.Kilometers) + Location.CalculateDistance(TopRight.MauiLocation, BottomRight.MauiLocation, DistanceUnits.Kilometers)) / 2 * 1000;
  /// <summary>场地宽度</summary>
  private double _widthM = 1; // 默认1米，避免计算时除以0,主要用于点坐标计算（该对象的所有相关属性主要用于LocalXY的计算）
  [JsonPropertyName("WidthM")]
  public double WidthM => TopLeft is null || TopRight is null || BottomLeft is null || BottomRight is null 
    ? _widthM : (Location.CalculateDistance(TopLeft.MauiLocation, TopRight.MauiLocation, DistanceUnits.Kilometers) + Location.CalculateDistance(BottomLeft.MauiLocation, BottomRight.MauiLocation, DistanceUnits.Kilometers)) / 2 * 1000;
  /// <summary>场地缩放量</summary>
  private double _scaling = 1; // 默认1米，避免计算时除以0,主要用于点坐标计算（该对象的所有相关属性主要用于LocalXY的计算）
  [JsonPropertyName("Scaling")]
  public double Scaling => HeightM / WidthM;
  /// <summary>中心点经纬度</summary>
  [BsonIgnore]
  [JsonIgnore]
  public SimpleLocation? CenterPoint => new SimpleLocation(){Latitude = (TopLeft!.Latitude + TopRight!.Latitude + BottomLeft!.Latitude + BottomRight!.Latitude) / 4.0, Longitude = (TopLeft!.Longitude + TopRight!.Longitude + BottomLeft!.Longitude + BottomRight!.Longitude) / 4.0};
  [BsonIgnore]
  [JsonIgnore]
  public SimpleCoordinate? TopLeftM => MathUtil.GetPointWithoutRotate(TopLeft!, CenterPoint!);
  [BsonIgnore]
  [JsonIgnore]
  public SimpleCoordinate? TopRightM => MathUtil.GetPointWithoutRotate(TopRight!, CenterPoint!);
  [BsonIgnore]
  [JsonIgnore]
  public SimpleCoordinate? BottomLeftM => MathUtil.GetPointWithoutRotate(BottomLeft!, CenterPoint!);
  [BsonIgnore]
  [JsonIgnore]
  public SimpleCoordinate? BottomRightM => MathUtil.GetPointWithoutRotate(BottomRight!, CenterPoint!);

  [BsonIgnore]
  [JsonIgnore]
  public double MapSlantAngle => MathUtil.GetMapSlantAngle(TopLeftM!, TopRightM!, BottomLeftM!, BottomRightM!);   //弧度制：场地倾斜角度偏离X轴（横向）偏离上边向右旋转为正数，偏离下边为负数


}
