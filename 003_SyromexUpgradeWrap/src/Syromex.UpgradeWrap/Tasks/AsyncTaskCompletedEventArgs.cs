using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid("8C976AA4-BCDA-47E0-9795-ADB1CEC4DA90")]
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
