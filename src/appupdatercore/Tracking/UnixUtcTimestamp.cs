/*
 * Gives the current UTC time as whole seconds since the Unix epoch, for tracking timestamps.
 */
using System;

namespace appupdatercore.Tracking
{
    public static class UnixUtcTimestamp
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static int Seconds()
        {
            // The cast truncates, so 90.7 seconds becomes 90.
            return (int) DateTime.UtcNow.Subtract(UnixEpoch).TotalSeconds;
        }
    }
}
