/*
 * Handler signature for progress events whose arguments accept cancel and pause requests.
 */
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    public delegate void CancelableProgressChangedEventHandler(object sender, CancelableProgressChangedEventArgs e);
}
