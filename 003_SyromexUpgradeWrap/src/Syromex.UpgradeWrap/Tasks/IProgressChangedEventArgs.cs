using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid("EC9FDB86-97CB-4D16-9267-D30AD92C2586")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IProgressChangedEventArgs
    {
        int ProgressPercentage { get; }
        Object UserState { get; }
        bool Cancel { get; }
    }
}
