using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Syromex.UpgradeWrap;
using Syromex.UpgradeWrap.Tasks;
using Xunit;

namespace Syromex.Tests
{
    /// <summary>
    /// UpgradeInterface's jobs against the stand-ins that stubs/start runs (stubs/servers, stubs/catalogue).
    /// </summary>
    [Collection("Process-wide")]
    public class UpgradeTests
    {
        private const string AppId = "5101";
        private const string Recovery = "com.syromex.recovery";
        private const string Repair = "com.syromex.repair";

        // Const.rootFolder
        private static readonly string Root = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex"), "ModuleUpgrade");
        private static readonly string AppPath = Path.Combine(Root, AppId);

        private static void InitializeAndQuery()
        {
            UpgradeInterface.OnInitialize(AppId, "en-US", "", "");
            Assert.True(UpgradeInterface.OnQueryUpgrade(new Dictionary<string, string> { { Recovery, "1.0.0" }, { Repair, "2.9.9" } }));
        }

        private static string Installed()
        {
            string path = Path.Combine(Root, "installed.log");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private static string[] ClientRuns(int count)
        {
            string path = Path.Combine(AppPath, "SharpUpgrade.log");
            // 600 polls of 100 ms wait about 60 seconds, the same limit the tasks get with
            // WaitDone(60000).
            for (int i = 0; i < 600; i++)
            {
                string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                // Each client run logs one " app 5101 " line, and the count is cumulative until
                // the log is deleted.
                if (lines.Count(l => l.Contains(" app " + AppId + " ")) >= count)
                {
                    return lines;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the client stand-in did not run " + count + " times");
        }

        [Fact]
        public void QueryFindsTheNewerModulesAndWritesTheResponse()
        {
            InitializeAndQuery();
            JObject response = JObject.Parse(File.ReadAllText(Path.Combine(AppPath, "Response")));
            Assert.Equal("2.1.0", (string)response[Recovery]["module_version_name"]);
            Assert.Equal(1, (int)response[Repair]["force_upgrade"]);
            Assert.Equal(32, ((string)response[Recovery]["file_md5"]).Length);

            IAsyncTask task = UpgradeInterface.OnAsynQueryUpgrade(new Dictionary<string, string> { { Recovery, "2.1.0" } });
            Assert.True(task.WaitDone(60000));
            // The async query rewrites Response, and with the current version 2.1.0 nothing is
            // offered, so the object is empty.
            Assert.Empty(JObject.Parse(File.ReadAllText(Path.Combine(AppPath, "Response"))).Properties());

            // "1.0" is still older than 2.1.0, and Response is rewritten again.
            Assert.True(UpgradeInterface.OnQueryUpgrade(new Dictionary<string, string> { { Recovery, "1.0" } }));
            Assert.Equal("2.1.0", (string)JObject.Parse(File.ReadAllText(Path.Combine(AppPath, "Response")))[Recovery]["module_version_name"]);
        }

        [Fact]
        public void DownloadInstallDownloadsChecksAndInstallsThroughTheService()
        {
            InitializeAndQuery();
            var downloadPercents = new List<int>();
            var installPercents = new List<int>();
            AsyncTaskCompletedEventArgs downloaded = null;
            AsyncTaskCompletedEventArgs installed = null;

            IDownloadInstallTask task = UpgradeInterface.DownloadInstall(Recovery, "/silent --lang en");
            task.DownloadProgressChanged += (s, e) => downloadPercents.Add(e.ProgressPercentage);
            task.InstallProgressChanged += (s, e) => installPercents.Add(e.ProgressPercentage);
            task.DownloadCompleted += (s, e) => downloaded = e;
            task.InstallCompleted += (s, e) => installed = e;

            Assert.True(task.WaitDone(60000), task.ErrorText);
            Assert.Equal(TaskCompletedStatus.Success, downloaded.Status);
            Assert.Equal(100, downloadPercents.Last());
            Assert.Equal(TaskCompletedStatus.Success, installed.Status);
            Assert.Equal(100, installPercents.Last());
            JObject response = JObject.Parse(File.ReadAllText(Path.Combine(AppPath, "Response")));
            Assert.Equal((string)response[Recovery]["file_md5"], Md5(Path.Combine(Root, Recovery + ".exe")));
            Assert.Contains(Recovery + " /silent --lang en", Installed());
            Assert.Contains(Recovery + ".exe", File.ReadAllText(Path.Combine(Root, "InstallService.log")));
        }

        private static string Md5(string path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // BitConverter yields "AB-CD-…", so stripping dashes and lowercasing gives the
                // 32-character hex form used by file_md5.
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
            }
        }

        [Fact]
        public void ForcedUpdateInstallsAForcedModuleOnce()
        {
            InitializeAndQuery();
            // Only Repair has force_upgrade set, so a forced update of Recovery yields no task.
            Assert.Null(UpgradeInterface.ForcedUpdate(Recovery, "/forced"));

            IDownloadInstallTask task = UpgradeInterface.ForcedUpdate(Repair, "/forced");
            Assert.True(task.WaitDone(60000), task.ErrorText);

            Assert.Contains(Repair + " /forced", Installed());
            JObject record = JObject.Parse(File.ReadAllText(Path.Combine(AppPath, "ForceUpdateRecord")));
            Assert.Equal("3.0.0", (string)record[Repair]);
            // Once ForceUpdateRecord holds 3.0.0 for Repair, neither the forced update nor its
            // form runs again.
            Assert.Null(UpgradeInterface.ForcedUpdate(Repair, "/forced"));
            Assert.False(UpgradeInterface.ShowForcedUpdateForm(Repair, "/forced"));
        }

        [Fact]
        public void UpdateFormsStartTheClientWithWhatItIsToShow()
        {
            InitializeAndQuery();
            // Clearing AutoPopRecord and the log lets ClientRuns count from zero, and keeps an
            // earlier test's record from affecting the auto form below.
            File.Delete(Path.Combine(AppPath, "AutoPopRecord"));
            File.Delete(Path.Combine(AppPath, "SharpUpgrade.log"));

            Assert.True(UpgradeInterface.ShowUpdateForm(IntPtr.Zero, new Dictionary<string, string> { { Recovery, "/x" } }));
            Assert.Contains("offer " + Recovery + " 2.1.0 forced=0 arguments=/x", ClientRuns(1));
            Assert.Equal(AppId, (string)JObject.Parse(File.ReadAllText(Path.Combine(AppPath, "Display")))["appid"]);

            Assert.True(UpgradeInterface.ShowForcedUpdateForm(Repair, "/f"));
            string[] log = ClientRuns(2);
            Assert.Contains(" app " + AppId + " forced True", log.Last(l => l.Contains(" app ")));
            Assert.Contains("offer " + Repair + " 3.0.0 forced=1 arguments=/f", log);

            UpgradeInterface.ShowAutoUpdateForm(IntPtr.Zero, new Dictionary<string, string> { { Recovery, "/auto" } });
            Assert.Contains("offer " + Recovery + " 2.1.0 forced=0 arguments=/auto", ClientRuns(3));
            DateTime written = File.GetLastWriteTimeUtc(Path.Combine(AppPath, "Parameter"));
            // This pause gives any rewrite of Parameter a visibly later write time, so the
            // equality check below cannot pass just because both writes share one timestamp tick.
            Thread.Sleep(50);
            UpgradeInterface.ShowAutoUpdateForm(IntPtr.Zero, new Dictionary<string, string> { { Recovery, "/again" } });
            // The second auto form call for the same module must leave Parameter untouched.
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(AppPath, "Parameter")));
        }

        [Fact]
        public void AdminStartProgramStartsItThroughTheService()
        {
            string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sh");
            string output = script + ".out";
            // The script echoes all its arguments into the output file, so "one two" comes back as
            // "one two\n".
            File.WriteAllText(script, "echo \"$*\" > '" + output + "'\n");

            int pid = UpgradeInterface.AdminStartProgram(script, "one two");

            Assert.True(pid > 0);
            // AdminStartProgram returns the pid before the program finishes, so this waits up to
            // 10 seconds for its output.
            for (int i = 0; i < 100 && !File.Exists(output); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("one two\n", File.ReadAllText(output));
            Assert.Contains(script, File.ReadAllText(Path.Combine(Root, "InstallService.log")));
        }

        [Fact]
        public void UnknownAppOrModuleFails()
        {
            UpgradeInterface.OnInitialize("404", "en-US", "", "");
            Assert.False(UpgradeInterface.OnQueryUpgrade(new Dictionary<string, string> { { Recovery, "1.0.0" } }));

            InitializeAndQuery();
            IDownloadInstallTask task = UpgradeInterface.DownloadInstall("com.syromex.unknown", "");
            // WaitDone returns false for a failed task, not only on timeout, so IsCompleted is
            // checked separately.
            Assert.False(task.WaitDone(60000));
            Assert.True(task.IsCompleted);
            Assert.False(File.Exists(Path.Combine(Root, "com.syromex.unknown.exe")));
            Assert.Equal(string.Empty, Installed());
        }
    }
}
