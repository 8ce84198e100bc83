/*
 * Mirrors a COM object in memory, whose first field points to its vtable.
 */
namespace Syromex.UpgradeWrap.Helpers
{
    internal struct IUnknownStruct
    {
        public System.IntPtr pvtbl;
    }
}
