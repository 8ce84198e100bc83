/*
 * Declares an internal enum whose default member, Time, equals zero.
 */
using Microsoft.Win32;

namespace WUL.Reg
{
    enum RegExpireType
    {
        Time,
        Count
    }
}
