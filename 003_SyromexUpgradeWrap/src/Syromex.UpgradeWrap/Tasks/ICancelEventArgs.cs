using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComImport]
    [Guid("6593D3F5-D715-412B-9D50-6D7D79487B9D")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICancelEventArgs   
    {
        bool Cancel { get; set; }
    }

}
