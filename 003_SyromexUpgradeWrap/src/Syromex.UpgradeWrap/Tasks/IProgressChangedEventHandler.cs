/*
 * Progress handler signature, hidden from COM, used by IAsyncTaskEvents and IDownloadInstallTask.
 */
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComVisible(false)]
    public delegate void IProgressChangedEventHandler(object sender, IProgressChangedEventArgs e);
}
