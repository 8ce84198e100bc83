/*
 * COM-imported event arguments with one writable Cancel flag that handlers can set.
 */
using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid(TasksConst.Guid_ICancelEventArgs)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICancelEventArgs   
    {
        bool Cancel { get; set; }
    }

}
