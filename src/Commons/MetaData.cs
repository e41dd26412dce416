/*
 * Groups the app's enums as nested types of MetaData, reached as MetaData.X or through using
 * static. Every member takes an implicit value from 0 in declaration order, and other code casts
 * them to int, reads them from parsed text or keeps them in int fields such as MapInfo.MapType and
 * SimpleCoordinate.Unit, so inserting or reordering members changes what those numbers mean.
 * Because each first member is 0, EnumValidator.GetValidEnumValue falls back to it.
 */
namespace TraceTrainerNet8.Commons
{
    public class MetaData
    {
        /// <summary>
        /// Type of the first argument of IBluetoothStore.OnDataReceive handlers.
        /// </summary>
        public enum ReceiveDataType
        {
            初始化,
            权限检查,
            蓝牙开关,
            仅操作符,
            操作符,
            UUID连接成功,
            扫描列表,
            电量,
            场地信息,
            DB记录摘要,
            设备记录摘要,
            详细记录,
            场地匹配结果,
            成员列表,
            硬件列表,
            当前坐标,
            进度提示,
            历史数据包,
            增量历史数据包,
            历史传输完成,
            记录场地太小,
            系统配置,
            记录场地太大,
            全局消息,
            战术分析记录,
            详细战术分析记录
        }

        public enum ProcessCode
        {
            操作中,
            查找设备,
            尝试连接,
            请求服务,
            传输数据,
        }

        public enum OperationStateCode
        {
            DEFAULT_STATE,
            ERROR_ABORT,
            CLOSE_DIALOG,
        }


        /// <summary>
        /// ClipUtil.ConvertMapInfo throws OperationCodeException with 剪贴板数据错误, value 2.
        /// </summary>
        public enum OperationCode
        {
            未知错误,
            成功,
            剪贴板数据错误,
            剪贴板无数据,
            查找设备,
            蓝牙功能未开启,
            设备不支持蓝牙低功耗,
            程序没有访问蓝牙权限,
            找不到设备可能是信号不好,
            访问超时可能是信号不好,
            获取服务失败可能是信号不好,
            连接设备,
            获取服务,
            蓝牙功能超时,
            手机GPS无数据,
            手机GPS功能未开启或权限不足,
            传输超时可能是蓝牙信号不好或干扰,
            场地太小,
            获取单点坐标,
            记录超出场地范围,
            记录存在场地范围,
            无法删除已经加入战术的记录,
            修改程序配置出错可能是没有存储权限,
            剪贴板中没有正确的地图信息,
            分享失败可能是权限不足,
            修改失败可能是系统内存不足或权限不足,
            蓝牙扫描意外终止,
            蓝牙连接意外终止,
            坐标点获取失败请排查设备连接问题,
            读取记录失败可能是设备内存不足或权限不足,
            连续传输失败可能是信号干扰或设备电量过低,
            请求意外失败请检查设备状态如电量是否充足,
            蓝牙操作意外终止可能是权限不足,
            读取失败数据库中没有记录,
        }


        /// <summary>
        /// Values run 0 to 5; ClipUtil reads field 0 of map text as one of these, and only 英式橄榄球
        /// (5) adds gate fields and the RugbyGateM limits in MapUtil.
        /// </summary>
        public enum MapType
        {
            足球场,
            标准篮球场,
            半场篮球场,
            自定义场地,
            未指定,
            英式橄榄球,
        }

        public enum RaceType
        {
            团队战术,
            个人分析,
        }

        public enum DeviceTransmissionState
        {
            成功,
            意外中断,
            不在线或信号差,
            没有新的记录
        }

        public enum StyleType
        {
            黑,
            白,
        }

        [Obsolete]
        public enum MemberPosition
        {
            前锋,
            中锋,
            后卫,
            控卫,
            分卫,
            后腰,
            守门员,
            小前锋,
            大前锋,
            其他,
            未定义
        }

        public enum FieldType
        {
            未指定,
            主场,
            客场,
        }

        public enum FileState
        {
            未开始,
            记录中,
            已完成,
        }

        public enum Sex
        {
            秘密,
            男,
            女,
        }

        public enum WeightUnit
        {
            公斤,
            磅
        }

        public enum HeightUnit
        {
            厘米,
            英寸,
        }

        public enum SpeedUnit
        {
            米每秒,
            公里每小时,
            英里每小时,
        }

        /// <summary>
        /// MathUtil tags its metre results with 米, value 1.
        /// </summary>
        public enum CoordinateUnit
        {
            像素,
            米,
        }

        public enum MessageType
        {
            info,
            success,
            warning,
            error
        }

        /// <summary>
        /// 跟随系统 is 0, the value EnumValidator returns for an undefined language number.
        /// </summary>
        public enum LanguageType
        {
            跟随系统,
            中文,
            英文,
            德文,
            葡萄牙语,
            西班牙语,
            法语,
            意大利语,
            日语,
            韩语,
            希伯来语
        }
    }
}
