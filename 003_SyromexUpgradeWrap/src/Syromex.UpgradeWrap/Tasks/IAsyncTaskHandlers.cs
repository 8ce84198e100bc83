/*
 * Dispatch interface with one method per task event. Fixed DispIds 1 to 4 let late-bound COM
 * callers invoke ProgressChanged, Completed, StateChanged and Canceling by number.
 */
using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid(TasksConst.Guid_IAsyncTaskHandlers)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IAsyncTaskHandlers
    {
        [DispId(1)]
        void ProgressChanged(object sender, IProgressChangedEventArgs e);

        [DispId(2)]
        void Completed(object sender, AsyncTaskCompletedEventArgs e);

        [DispId(3)]
        void StateChanged(object sender, EventArgs e);

        [DispId(4)]
        void Canceling(object sender, EventArgs e);
    }
}
