namespace Syromex.UpgradeWrap.Helpers
{
    using System;
    using System.Diagnostics;

    internal static class OnlineDateTime
    {
        private static DateTime startTime;

        private static Stopwatch watch;

        public static bool IsRunning
        {
            get { return watch != null && watch.IsRunning; }
        }

        public static DateTime Now
        {
            get
            {
                if (IsRunning)
                {
                    // After Start, time advances by the stopwatch from the given server time, so
                    // local clock changes do not shift it. Before Start, the local clock is used.
                    return startTime.Add(watch.Elapsed);
                }

                return DateTime.Now;
            }
        }

        public static DateTime UtcNow
        {
            get { return Now.ToUniversalTime(); }
        }

        public static DateTime Today
        {
            get { return Now.Date; }
        }

        public static void Start()
        {
            Start(DateTime.Now);
        }

        public static void Start(DateTime serverTime)
        {
            if (watch == null)
            {
                watch = Stopwatch.StartNew();
            }
            else
            {
                // Restarting re-bases on the new server time instead of adding to the old elapsed
                // span.
                watch.Reset();
                watch.Start();
            }

            startTime = serverTime;
        }
    }
}
