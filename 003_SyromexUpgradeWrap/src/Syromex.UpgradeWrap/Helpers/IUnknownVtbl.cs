/*
 * Lays out the three IUnknown slots as delegates in COM order, so they line up with
 * QueryInterface, AddRef and Release at the start of a COM vtable.
 */
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Helpers
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct IUnknownVtbl
    {
        public ComQueryInterface QueryInterface;
        public ComMethod AddRef;
        public ComMethod Release;

        public delegate int ComQueryInterface(System.IntPtr This, [MarshalAs(UnmanagedType.LPStruct)] System.Guid riid, out System.IntPtr ppvObject);

        public delegate int ComMethod(System.IntPtr This);
    }
}
