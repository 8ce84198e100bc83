using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [Guid("FD7329C8-492A-4474-A92B-EEDC9E7E216F")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(false)]
    public interface IAsyncTaskEvents
    {
        event IProgressChangedEventHandler ProgressChanged;

        event AsyncTaskCompletedEventHandler Completed;

        event EventHandler Canceling;

        event EventHandler StateChanged;
    }
}
