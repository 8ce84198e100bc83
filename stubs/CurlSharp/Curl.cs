// Replaces CurlSharp (not served by any registry here): libcurl's global setup.
namespace CurlSharp
{
    public static class Curl
    {
        public static CurlCode GlobalInit(CurlInitFlag flags)
        {
            return (CurlCode)NativeMethods.curl_global_init((int)flags);
        }

        public static void GlobalCleanup()
        {
            NativeMethods.curl_global_cleanup();
        }
    }
}
