/*
 * Events a task raises for progress, completion, cancellation requests and state changes. The
 * interface is not COM-visible; IAsyncTaskHandlers offers matching methods instead.
 */
using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [Guid(TasksConst.Guid_IAsyncTaskEvents)]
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
