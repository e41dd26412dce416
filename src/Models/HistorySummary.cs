/*
 * Summary of one recorded session, kept in LiteDB and sent as JSON. The detailed constructor turns
 * raw device values into a start date, start and end seconds within the day, and derived counts,
 * and the read-only format properties render these for display. Because times are seconds within a
 * day, durations and trims wrap at 86400. SetUseRangeAndChangeOther rewrites the duration, start
 * and end in place from a percentage range.
 */
using System.Text.Json.Serialization;
using LiteDB;
using TraceTrainerNet8.Commons;

namespace TraceTrainerNet8.Models;

/// <summary>
/// FileState 已完成 is the only state for which the detailed constructor fills in the recording fields.
/// </summary>
public class HistorySummary {
  [JsonPropertyName("Id")]
  [LiteDB.BsonId]
  public int Id { get; set; }
  [JsonPropertyName("MapRotate")]
  public bool MapRotate { get; set; }
  [JsonPropertyName("IdFromDevice")]
  public int IdFromDevice { get; set; }
  [JsonPropertyName("IdFromTTResult")]
  public int IdFromTTResult { get; set; }
  [JsonPropertyName("FileState")]
  public int FileState { get; set; } = (int)MetaData.FileState.已完成;    //2代表正常保存:1代表只记录了启动模式:0代表无有用数据
  [JsonPropertyName("SyncDate")]
  private DateTime _syncDate = DateTime.Now;
  [JsonPropertyName("StartDate")]
  public DateTime StartDate { get; set; }

  /// <summary>
  /// Treats StartDate as UTC, adds StartSecondFromDay seconds, then converts the result to the
  /// machine's local zone. For example, a midnight StartDate with 3600 seconds becomes 01:00 UTC
  /// before conversion.
  /// </summary>
  [JsonPropertyName("StartDateFormat")]
  [LiteDB.BsonIgnore]
  public string? StartDateFormat {
    get {
      // 1. 定义UTC和东八区时区（建议使用静态实例，避免重复创建）
      TimeZoneInfo utcZone = TimeZoneInfo.Utc;
      TimeZoneInfo local = TimeZoneInfo.Local;
      // 2. 构造UTC时间（标记为UTC类型，明确时间含义为“协调世界时”）
      DateTime utcDateTime = DateTime.SpecifyKind(StartDate, DateTimeKind.Utc);
      DateTime utcTime = TimeZoneInfo.ConvertTimeToUtc(utcDateTime, utcZone);
      // 3. 转换为东八区时间（核心修正逻辑，将UTC时间转换为本地时间（东八区），而非在UTC基础上强行调整1小时）
      DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime.AddSeconds(this.StartSecondFromDay), local);
        // 格式化输出结果
      return localTime.ToString("yyyy-MM-dd HH:mm:ss");
    }
  }

  [JsonPropertyName("StartSecondFromDay")]
  public double StartSecondFromDay { get; set; }
  [JsonPropertyName("EndSecondFromDay")]
  public double EndSecondFromDay { get; set; }
  [JsonPropertyName("IsAlreadySync")]
  [LiteDB.BsonIgnore]
  public bool  IsAlreadySync { get; set; }
  [JsonPropertyName("GPSInfoCount")]
  public int GPSInfoCount { get; set; }
  [JsonPropertyName("PackageCount")]
  public int PackageCount { get; set; }
  [JsonPropertyName("DurationSecond")]
  public int DurationSecond { get; set; }
  [JsonPropertyName("DurationSecondFormat")]
  [LiteDB.BsonIgnore]
  public string? DurationSecondFormat { 
    get {
      TimeSpan timeSpan = TimeSpan.FromSeconds(DurationSecond);
      return timeSpan.ToString(@"hh\:mm\:ss");   //没有天数
    }  
  }
  [JsonPropertyName("SyncDateFormat")]
  public string? SyncDateFormat { get; set; }
  /// <summary>
  /// Setting SyncDate also refreshes SyncDateFormat to minute precision. The field initializer
  /// bypasses this setter, so SyncDateFormat stays null until SyncDate is assigned.
  /// </summary>
  public DateTime SyncDate { 
    get => _syncDate; 
    set{
      _syncDate = value;
      SyncDateFormat = value.ToString("yyyy-MM-dd HH:mm");
    }
  }
  [JsonPropertyName("UUID")]
  public string? UUID { get; set; }
  [JsonPropertyName("Name")]
  public string? Name { get; set; }
  [JsonPropertyName("OwnerName")]
  public string? OwnerName { get; set; }="";
  [JsonPropertyName("HistoryName")]
  public string? HistoryName { get; set; }="";
  [JsonPropertyName("RecordMap")]
  public MapInfo? RecordMap { get; set; } = new MapInfo(){MapType = (int)MetaData.MapType.未指定};
  [LiteDB.BsonIgnore]
  public int[] UseRange { get; set; } = [0, 100];
  public HistorySummary() 
  {
  }
  /// <summary>
  /// startDayMonth packs day * 100 + month and is read by GetDateByCalDayMonth; fileCount becomes
  /// GPSInfoCount.
  /// </summary>
  public HistorySummary(int idFromDevice, int fileState, int startDayMonth, double startSecond, double endSecond, int fileCount,string uuid) 
  {
    FileState = fileState;
    if(fileState == (int)MetaData.FileState.已完成) {
      IdFromDevice = idFromDevice;
      GPSInfoCount = fileCount;
      UUID = uuid;
      StartDate = GetDateByCalDayMonth(startDayMonth);
      StartSecondFromDay = startSecond;
      EndSecondFromDay = endSecond;
      // Rounds up so that a partial package still counts, e.g. 29 points at 14 per package gives
      // 3.
      PackageCount = (int)Math.Ceiling(GPSInfoCount/14d);              
      // An end second below the start means the recording crossed midnight: start 86000 and end
      // 400 give 400 - 86000 + 86400 = 800 seconds.
      DurationSecond = endSecond - startSecond <0 ? (int)(endSecond - startSecond + 86400) : (int)(endSecond - startSecond) ;
    }
  }

  /// <summary>
  /// 该方法一旦被调用就意味着：选择的使用范围已更改导致其他属性改变。该方法做不同保存会导致二次错误计算。
  /// </summary>
  /// <param name="useRange"></param>
  internal void SetUseRangeAndChangeOther(int[] useRange) {
    UseRange = useRange;
    // An array of any other length is still stored, but the other fields stay unchanged.
    if (UseRange.Length == 2) {
      int start = UseRange[0];
      int end = UseRange[1];
      // Captured before the start trim, so the end trim is measured against the untrimmed
      // duration.
      int wholeDuration = this.DurationSecond;
      if (start > 0) {
        // 1. 计算需要删除的时间长度（秒）
        int removeDuration = (int)(this.DurationSecond * (start / 100.0));
        // 2. 更新总时长
        this.DurationSecond -= removeDuration;
        // 3. 更新开始时间（跳过前removeDuration秒）
        double newStartTime = this.StartSecondFromDay + removeDuration;
        // 处理时间跨天：如果新开始时间超过86400秒，需要调整到下一天
        if (newStartTime >= 86400) {
            newStartTime -= 86400;
            this.StartDate = this.StartDate.AddDays(1);
        }
        this.StartSecondFromDay = newStartTime;          
      }
      // The end trim is also a share of the whole duration, e.g. 3600 s at end 90 gives 360 s.
      if (end < 100) {
        // 1. 计算需要删除的时间长度（秒）
        int removeDuration = (int)(wholeDuration * ((100-end) / 100.0));
        // 2. 更新总时长
        this.DurationSecond -= removeDuration;
        // 3. 更新结束时间（去掉后removeDuration秒）
        double newEndTime = this.EndSecondFromDay - removeDuration;
        // 处理时间跨天：如果新结束时间不大于0，需要加上86400秒
        if (newEndTime <= 0) {
            newEndTime += 86400;
        }
        this.EndSecondFromDay = newEndTime;
      }
    }
  }

    #region Private Method
    /// <summary>
    /// Splits the packed value into month (the last two digits) and day (the rest), e.g. 1503 gives
    /// day 15 and month 3. It then chooses the most recent year in which that date is not later
    /// than now.
    /// </summary>
    private DateTime GetDateByCalDayMonth(int startDayMonth) {
      DateTime date;
      DateTime todayTime = DateTime.Now;
      try{
        int month = startDayMonth % 100;
        int day = startDayMonth / 100;
        int todayMonth = todayTime.Month;
        int todayDay = todayTime.Day;
        // This first guess uses last year when both month and day are ahead of today; the later
        // comparison with now moves any remaining future date back one year.
        if(todayMonth <= month && todayDay < day) {
          date = new DateTime(todayTime.Year - 1, month, day);
        }else {
          date = new DateTime(todayTime.Year, month, day);
        }
        if(date > todayTime) {
          date = date.AddYears(-1);
        }
      }catch(Exception) {
        date = DateTime.Now;
      }
      return date;
    }
    #endregion
}
