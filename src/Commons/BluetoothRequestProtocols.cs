/*
 * Holds the BLE service and characteristic UUIDs and the command and reply codes exchanged with
 * the device.
 */
namespace TraceTrainerNet8.Commons
{
    public static class BluetoothRequestProtocols
    {
        /// <summary>
        /// The three UUIDs differ only in the last digit of their first group.
        /// </summary>
        public const string SERVICE_ID = "6E400001-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string NOTIFY_ID = "6E400003-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string WRITE_ID = "6E400002-B5A3-F393-E0A9-E50E24DCCA9E";

        public static readonly byte[] GET_VERSION_POWER_GPSSTATE = new byte[] { 0x20 };

        public static readonly byte[] GET_FILESUMMARY = new byte[] { 0x30 };

        public static readonly byte[] GET_PERSISTENT_GPS_DATA = new byte[] { 0x32 };

        public static readonly byte[] GET_PERSISTENT_GPS_DATA_COMPRESS = new byte[] { 0x42 };

        /// <summary>
        /// These three commands are held as bare bytes rather than byte arrays like the others.
        /// </summary>
        public static readonly byte GET_GPS_DATA = 0x34;

        public static readonly byte STOP_RECORDING = 0x36;

        public static readonly byte START_RECORDING = 0x38;

        public static readonly byte[] GET_LATITUDE_LONGITUDE = new byte[] { 0x3A };

        public static readonly byte[] GET_CLEAR_HISTORY = new byte[] { 0xFE, 0xFE, 0xFE };

        /// <summary>
        /// Most reply codes are their request byte plus one: 0x20 is answered by 0x21, and 0x3A by
        /// 0x3B.
        /// </summary>
        public const byte RETURN_VERSION_POWER_GPSSTATE = 0x21;

        public const byte RETURN_FILESUMMARY = 0x31;

        public const byte RETURN_PERSISTENT_GPS_DATA = 0x33;

        /// <summary>
        /// The error codes repeat the request byte unchanged, 0x32 for the persistent GPS request
        /// and 0x34 for GPS data.
        /// </summary>
        public const byte RETURN_PERSISTENT_GPS_DATA_ERROR = 0x32;

        public const byte RETURN_PERSISTENT_GPS_DATA_COMPRESS = 0x43;

        public const byte RETURN_GPS_DATA = 0x35;

        public const byte RETURN_GPS_DATA_ERROR = 0x34;

        public const byte RETURN_STOP_RECORDING = 0x37;

        public const byte RETURN_START_RECORDING = 0x39;

        public const byte RETURN_LATITUDE_LONGITUDE = 0x3B;
    }
}
