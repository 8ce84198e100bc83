/*
 * Declares an internal enum of four message box choice values.
 */
using System.Windows.Forms;

namespace Syromex.DrFone.Common.MsgBox
{
    internal enum MsgBoxType { OkCancel, OK, YesNo,YesNoCacel}
}
