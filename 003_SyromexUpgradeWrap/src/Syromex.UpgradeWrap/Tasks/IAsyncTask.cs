/*
 * COM-imported contract for a task. It exposes the task's state, outcome and error details,
 * cancellation, and blocking waits with an optional millisecond timeout, and it can package the
 * outcome as completion event data.
 */
using System;
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid(TasksConst.Guid_IAsyncTask)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAsyncTask : IAsyncResult, IAsyncTaskEvents
    {
        AsyncTaskState State { get; }
        Boolean IsSuccessCompleted { get; }
        Boolean IsCancelled { get; }

        Object Result { get; }
        int ErrorCode { get; }
        string ErrorText { get; }
        Exception Error { get; }
        void Cancel();
        bool WaitDone();
        bool WaitDone(int millisecondsTimeout);

        TaskCompletedStatus CompletedStatus { get; }
        AsyncTaskCompletedEventArgs GetCompletedEventArgs();
    }
}
