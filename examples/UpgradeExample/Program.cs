using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Syromex.AntiPiracy;
using Syromex.UpgradeWrap;
using Syromex.UpgradeWrap.Tasks;

namespace UpgradeExample
{
    /// <summary>
    /// Uses the libraries as a product does: UpgradeExample.exe app_id module=version [module=version ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // FindIndex starts at index 1, so the app id may hold anything while every later
            // argument must contain '='; exit code 2 marks bad usage.
            if (args.Length < 2 || Array.FindIndex(args, 1, a => a.IndexOf('=') < 0) >= 0)
            {
                Console.WriteLine("usage: UpgradeExample.exe app_id module=version [module=version ...]");
                return 2;
            }

            string appId = args[0];
            // Must run before any other UpgradeInterface call; OnQueryUpgrade without it throws
            // NullReferenceException.
            UpgradeInterface.OnInitialize(appId, "en-US", "", "");

            Dictionary<string, string> moduleId2Ver = new Dictionary<string, string>();
            Dictionary<string, string> moduleId2Arguments = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                // Split cuts at every '=': "a=1=2" keeps "1" and drops the rest, and a module
                // named twice keeps its last version.
                string[] pair = args[i].Split('=');
                moduleId2Ver[pair[0]] = pair[1];
                moduleId2Arguments[pair[0]] = "/silent";
            }

            if (UpgradeInterface.OnQueryUpgrade(moduleId2Ver))
            {
                // the query's answer, as the library saved it for the client program
                string response = Path.Combine(Path.Combine(Path.Combine(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex"), "ModuleUpgrade"), appId), "Response");
                // Read only after a successful query, since this file is what the query leaves
                // behind.
                foreach (JProperty module in JObject.Parse(File.ReadAllText(response)).Properties())
                {
                    Console.WriteLine("upgrade found: {0} {1} forced={2}", module.Name, module.Value["module_version_name"], module.Value["force_upgrade"]);
                }
            }
            else
            {
                Console.WriteLine("upgrade query failed");
            }

            Console.WriteLine("update form shown: {0}", UpgradeInterface.ShowUpdateForm(IntPtr.Zero, moduleId2Arguments));

            // args.Length of at least 2 was checked above, so args[1] exists and holds '='.
            string first = args[1].Split('=')[0];
            IDownloadInstallTask task = UpgradeInterface.DownloadInstall(first, "/silent");
            task.DownloadProgressChanged += delegate(object sender, IProgressChangedEventArgs e) { Console.WriteLine("download {0}%", e.ProgressPercentage); };
            task.DownloadCompleted += delegate(object sender, AsyncTaskCompletedEventArgs e) { Console.WriteLine("download {0}", e.Status); };
            task.InstallProgressChanged += delegate(object sender, IProgressChangedEventArgs e) { Console.WriteLine("install {0}%", e.ProgressPercentage); };
            task.InstallCompleted += delegate(object sender, AsyncTaskCompletedEventArgs e) { Console.WriteLine("install {0}", e.Status); };
            // 300000 ms is five minutes; the outcome is printed whatever WaitDone answers.
            task.WaitDone(300000);
            Console.WriteLine("download and install of {0}: {1} {2}", first, task.CompletedStatus, task.ErrorText);

            AntiPiracyResult result = AntiPiracyMgr.Instance.DoOnlineCheck("example-app-key", "example-app-secret", AccountType.RegCode, "example-user", 1);
            Console.WriteLine("licence check: {0}", result);
            return 0;
        }
    }
}
