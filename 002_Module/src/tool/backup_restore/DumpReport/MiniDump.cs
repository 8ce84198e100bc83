/*
 * Declares an internal three-member enum valued zero through two; None is the default.
 */
#region Using Directives

using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.Security;
using System.Diagnostics.CodeAnalysis;
#endregion

namespace WMM.DumpReport
{
    enum MiniDumpType
    {
        None,
        Tiny,
        Normal
    }
}
