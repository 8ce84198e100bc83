/*
 * Handler signature for task completion, kept hidden from COM callers.
 */
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComVisible(false)]
    public delegate void AsyncTaskCompletedEventHandler(object sender, AsyncTaskCompletedEventArgs e);
}
