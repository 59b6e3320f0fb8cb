/*
 * Converts between DateTime and a count of whole seconds since the Unix epoch held in a uint.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
    public static class Utilities
    {
        public static uint GetTcDateTimeTicks(DateTime dt)
        {
            try
            {
                // The epoch is built with dt's own millisecond value so the millisecond parts
                // cancel, e.g. 12:00:00.750 yields an exact whole-second difference; any exception
                // returns 0.
                TimeSpan difference = dt.Subtract(new DateTime(1970,1,1, 0, 0, 0, dt.Millisecond));
                return (uint)(difference.Ticks / TimeSpan.TicksPerSecond);
            }
            catch
            {
                return 0;
            }
        }
        public static DateTime ToTcDateTime(uint ticks)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // The uint is widened to long before multiplying, so every uint value fits; the result
            // has DateTimeKind.Unspecified and no sub-second part.
            long t = ticks * TimeSpan.TicksPerSecond;
            return dt.AddTicks(t);
        }
    }
}
