namespace Syromex.UpgradeWrap.Helpers
{
    using System;

    internal static class DateTimeHelper
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static long ToEpoch(this DateTime This)
        {
            return (long)(This.ToUniversalTime() - epoch).TotalSeconds;
        }
    }
}
