/*
 * Declares a public two-member enum; Buy is explicitly zero, the default.
 */
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO.Compression;

namespace SyroMex.DrFoneMac
{
    public enum BuyClickedType
    {
        BuyClickedType_Buy = 0,
        /// <summary>
        /// Implicitly valued one.
        /// </summary>
        BuyClickedType_Renew,
    }
}
