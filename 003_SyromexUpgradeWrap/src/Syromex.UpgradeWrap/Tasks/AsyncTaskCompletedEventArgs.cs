/*
 * Declares the COM-imported dual interface for a task's completion data: its outcome, error
 * details and user state. Only Result can be written, so handlers may replace the result.
 */
using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid(TasksConst.Guid_AsyncTaskCompletedEventArgs)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface AsyncTaskCompletedEventArgs
    {
        IAsyncTask Task { get; }
        TaskCompletedStatus Status { get; }
        Object Result { get; set; }
        Exception Error { get; }
        int ErrorCode { get; }
        string ErrorText { get; }
        Object UserState { get; }
    }
}
