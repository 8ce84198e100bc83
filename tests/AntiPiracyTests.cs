using System;
using System.Threading;
using Syromex.AntiPiracy;
using Xunit;

namespace Syromex.Tests
{
    /// <summary>
    /// AntiPiracyMgr.Instance is shared by the whole process, so these tests must not run beside
    /// others: a CheckPiracy handler would catch another test's raise.
    /// </summary>
    [CollectionDefinition("Process-wide", DisableParallelization = true)]
    public class ProcessWideCollection
    {
    }

    [Collection("Process-wide")]
    public class AntiPiracyTests
    {
        /// <summary>
        /// Subscribes before running the action so no raise is missed, waits up to a minute, and
        /// always unsubscribes so the handler does not outlive the test.
        /// </summary>
        private static AntiPiracyEventArgs Raised(Action action)
        {
            AntiPiracyEventArgs raised = null;
            var done = new ManualResetEvent(false);
            AntiPiracyCallback handler = (sender, e) => { raised = e; done.Set(); };
            AntiPiracyMgr.Instance.CheckPiracy += handler;
            try
            {
                action();
                Assert.True(done.WaitOne(60000), "CheckPiracy was not raised");
                return raised;
            }
            finally
            {
                AntiPiracyMgr.Instance.CheckPiracy -= handler;
            }
        }

        [Fact]
        public void OnlineCheckWithRegCodeIsRefusedByTheLicenceServer()
        {
            AntiPiracyMgr mgr = AntiPiracyMgr.Instance;
            mgr.Timeout = TimeSpan.FromSeconds(10);
            // Starts as Success so the assertion proves DoOnlineCheck set Piracy.
            AntiPiracyResult result = AntiPiracyResult.Success;

            AntiPiracyEventArgs e = Raised(() => result = mgr.DoOnlineCheck("app-key", "app-secret", AccountType.RegCode, "user", 1001));
            Assert.Equal(AntiPiracyResult.Piracy, result);
            Assert.Equal(AntiPiracyResult.Piracy, e.Result);
            Assert.Equal(40001, (int)e.ErrorCode);

            e = Raised(() => mgr.OnlineCheck("app-key", "app-secret", AccountType.RegCode, "other-user", 1001));
            Assert.Equal(AntiPiracyResult.Piracy, e.Result);
            Assert.False(e.CheckOnline);
        }

        [Fact]
        public void WidOrWafWithoutUidOrFuncIdIsAnArgumentError()
        {
            AntiPiracyMgr mgr = AntiPiracyMgr.Instance;
            foreach (AccountType type in new[] { AccountType.WID, AccountType.WAF })
            {
                AntiPiracyResult result = AntiPiracyResult.Success;
                // An empty last argument must fail for both WID and WAF as an argument error, with
                // no exception attached.
                AntiPiracyEventArgs e = Raised(() => result = mgr.DoOnlineCheck("app-key", "app-secret", type, "user", "1001", "uid", ""));
                Assert.Equal(AntiPiracyResult.Failure, result);
                Assert.Equal(AntiPiracyErrorCode.ArgumentError, e.ErrorCode);
                Assert.Null(e.Exception);
            }
        }

        [Fact]
        public void OfflineKeyIsRefusedByTheEngine()
        {
            AntiPiracyEventArgs e = Raised(() => AntiPiracyMgr.Instance.LoadOfflineKey("saved server text", new byte[32], 12345));
            Assert.Equal(AntiPiracyResult.Piracy, e.Result);
            Assert.Equal(AntiPiracyErrorCode.Piracy, e.ErrorCode);
        }

        [Fact]
        public void RoutineIsRefused()
        {
            Thread.Sleep(3100);
            AntiPiracyEventArgs e = Raised(() => AntiPiracyMgr.Instance.Routine(1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(AntiPiracyResult.Piracy, e.Result);
            Assert.Equal((int)AntiPiracyErrorCode.Piracy, e.ErrorNumber);
        }
    }
}
