/*
 * Three wait modes: no wait, wait until idle, or wait until terminated.
 */
using System.Runtime.Remoting.Messaging;

namespace Syromex.UpgradeWrap.Tasks
{
    public enum ExecuteWait {
        NoWait,
        WaitUntilIdle,
        WaitUntilTerminated
    }
}
