using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using CurlSharp;

namespace Syromex.UpgradeWrap
{
    /// <summary>
    /// Sends the upgrade events to Google Analytics (measurement protocol).
    /// </summary>
    internal class UpgradeGATracker
    {
        private const string collectUrl = "https://www.google-analytics.com/collect?";
        private const int timeoutSec = 5;

        private static readonly UpgradeGATracker instance = new UpgradeGATracker();

        private string trackingId;
        private string clientId;

        public static UpgradeGATracker Instance
        {
            get { return instance; }
        }

        public static void Init(string trackingId, string clientId)
        {
            instance.trackingId = trackingId;
            instance.clientId = string.IsNullOrEmpty(clientId) ? Guid.NewGuid().ToString() : clientId;
        }

        public void TrackEvent(string category, string action, string label, int? value)
        {
            if (string.IsNullOrEmpty(this.trackingId))
            {
                return;
            }

            StringBuilder sb = new StringBuilder(collectUrl);
            sb.Append("v=1&tid=").Append(Uri.EscapeDataString(this.trackingId));
            sb.Append("&cid=").Append(Uri.EscapeDataString(this.clientId));
            sb.Append("&t=event&ec=").Append(Uri.EscapeDataString(category));
            sb.Append("&ea=").Append(Uri.EscapeDataString(action));
            sb.Append("&el=").Append(Uri.EscapeDataString(label));
            if (value.HasValue)
            {
                sb.Append("&ev=").Append(value.Value);
            }

            ThreadPool.QueueUserWorkItem(this.Send, sb.ToString());
        }

        private void Send(object url)
        {
            try
            {
                using (CurlEasy curl = new CurlEasy())
                {
                    curl.Timeout = timeoutSec;
                    curl.Url = (string)url;
                    curl.WriteFunction = delegate(byte[] buf, int size, int nmemb, object extraData) { return size * nmemb; };
                    CurlCode code = curl.Perform();
                    Trace.WriteLine(url + " " + code, "UpgradeGATracker.Send");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "UpgradeGATracker.Send");
            }
        }
    }
}
