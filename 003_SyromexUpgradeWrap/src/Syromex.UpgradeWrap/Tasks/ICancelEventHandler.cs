/*
 * Handler signature for events that carry a settable Cancel flag.
 */
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    public delegate void ICancelEventHandler(object sender, ICancelEventArgs e);
}
