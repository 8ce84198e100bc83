using System;
using System.IO;

namespace Syromex.UpgradeWrap
{
    sealed class Const
    {
        public static string rootFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syromex"), "ModuleUpgrade");

        public static int[] LinkColor = new int[3] { 0, 157, 223 };

        public const string Key                 = "YOUR_API_KEY";
        public const string Fingerprint         = "YOUR_API_FINGERPRINT";
        public const string defaultLanguage     = "en-US";
        public const string ShortName           = "ModuleUpgrade";
        public const string CompanyName         = "Syromex";
        public const string AutoPopUpRecord     = "AutoPopRecord";
        public const string UpdateRecord        = "UpdateRecord";
        public const string ForceUpdateRecord   = "ForceUpdateRecord";
        public const string UpdatedInfoArg = "Parameter";
        public const string ClientDisplayArg    = "Display";
        public const string UpdatedResponse     = "Response";
        public const string ClientFolder        = "Client";
        public const string clientApp           = "SharpUpgrade.exe" ;
        public const string DownloadHost = "download.syromex.example";
        public const string ApiBaseHost = "was.syromex.example";
        public const string UrlWasApiBase = "http://was.syromex.example/v1/?";
    }
}
