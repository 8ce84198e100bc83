/*
 * COM-imported, read-only progress data: a percentage, the caller's state and a Cancel flag.
 * CancelableProgressChangedEventArgs implements it with writable flags.
 */
using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid(TasksConst.Guid_IProgressChangedEventArgs)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IProgressChangedEventArgs
    {
        int ProgressPercentage { get; }
        Object UserState { get; }
        bool Cancel { get; }
    }
}
