// Stand-in for SharpUpgrade.exe, the upgrade client program that UpgradeInterface.LaunchSharpUpgrade
// starts with the app id. The real one shows the upgrade window; this one shows nothing: it reads the
// Display file and the Parameter file Display names, and writes the modules it would offer to
// SharpUpgrade.log beside them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Syromex.SharpUpgrade
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SharpUpgrade.exe <app id>");
                return 2;
            }

            // Const.rootFolder of Syromex.UpgradeWrap
            string rootFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex"), "ModuleUpgrade");
            string appIdPath = Path.Combine(rootFolder, args[0]);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> display = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(appIdPath, "Display")));
            Dictionary<string, object> modules = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText((string)display["upgradeInfoPath"]));

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} app {1} forced {2}", DateTime.Now.ToString("s"), display["appid"], display["forced"]).AppendLine();
            foreach (KeyValuePair<string, object> item in modules)
            {
                Dictionary<string, object> info = (Dictionary<string, object>)item.Value;
                sb.AppendFormat("offer {0} {1} forced={2} arguments={3}", item.Key, info["module_version_name"], info["force_upgrade"], info["installArguments"]).AppendLine();
            }

            File.AppendAllText(Path.Combine(appIdPath, "SharpUpgrade.log"), sb.ToString());
            return 0;
        }
    }
}
