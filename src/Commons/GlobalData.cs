/*
 * Compile-time string constants: six preference key names and one header string ending in "://";
 * const values are copied into callers when they are built.
 */
namespace TraceTrainerNet8.Commons
{
    public static class GlobalData
    {
        public const string PREFERENCES_THEME_TYPE  ="theme_type";
        public const string PREFERENCES_LANGUAGE_TYPE  ="language_type";
        public const string PREFERENCES_SPEED_UNIT  ="speed_unit";
        public const string PREFERENCES_SPEED_RULE  ="speed_rule";
        public const string PREFERENCES_SPEED_TIME  ="speed_time";
        public const string PREFERENCES_ACCELERATION = "speed_acceleration";
        public const string HEADER_MAPINFO = "mapInfo://";
    }
}
