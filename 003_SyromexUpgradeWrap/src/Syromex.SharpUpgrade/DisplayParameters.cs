using System;

namespace Syromex.SharpUpgrade
{
    /// <summary>
    /// What the upgrade client program is to show, written to the file Display.
    /// </summary>
    [Serializable]
    public class DisplayParameters
    {
        public int hwnd;
        public string upgradeInfoPath;
        public string portPath;
        public string language;
        public bool forced;
        public string launchAppPath;
        public string launchArguments;
        public string launchModuleId;
        public string appid;
        public bool bQueryUpgradeError;
        public int downloadTimeOutSec;
        public bool bDebug;
        public string failJmpUrl;
        public string googleTrackingID;
        public string killAppPath;
    }
}
