// Stand-in for the ADS library's IEC 61131-3 time/date converters: DATE and DATE_AND_TIME are
// seconds since 1970-01-01, TIME is milliseconds.
namespace TwinCAT.PlcOpen
{
    public static class PlcOpenDateConverterBase
    {
        private static readonly DateTime s_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        /// <summary>DATE / DT value (seconds since 1970-01-01) to a DateTime.</summary>
        public static DateTime ToDateTime(uint seconds) => s_epoch.AddSeconds(seconds);

        /// <summary>DateTime to a DATE / DT value (seconds since 1970-01-01). Out of range: throws if
        /// <paramref name="throwOnError"/>, else the nearest limit.</summary>
        public static uint ToTicks(DateTime value, bool throwOnError)
        {
            double seconds = Math.Floor((value - s_epoch).TotalSeconds);
            if (seconds < 0 || seconds > uint.MaxValue)
            {
                if (throwOnError)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Outside the DATE_AND_TIME range.");
                return seconds < 0 ? 0u : uint.MaxValue;
            }
            return (uint)seconds;
        }
    }

    public static class PlcOpenTimeConverter
    {
        /// <summary>TIME value (milliseconds) to a TimeSpan.</summary>
        public static TimeSpan MillisecondsToTimeSpan(uint milliseconds) => TimeSpan.FromMilliseconds(milliseconds);
    }
}
