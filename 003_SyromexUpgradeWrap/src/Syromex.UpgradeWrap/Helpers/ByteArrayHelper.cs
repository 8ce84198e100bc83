namespace Syromex.UpgradeWrap.Helpers
{
    using System.Text;

    internal static class ByteArrayHelper
    {
        public static string ToHexString(this byte[] This)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < This.Length; i++)
            {
                // Each byte becomes two lowercase digits, so {0x0A, 0xFF} gives "0aff".
                sb.Append(This[i].ToString("x2"));
            }

            return sb.ToString();
        }
    }
}
