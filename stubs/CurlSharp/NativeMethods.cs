// Replaces CurlSharp (not served by any registry here): the calls into the system's libcurl.
using System;
using System.Runtime.InteropServices;

namespace CurlSharp
{
    internal static class NativeMethods
    {
        private const string LibCurl = "libcurl.so.4";

        public const int CURLOPT_TIMEOUT = 13;
        public const int CURLOPT_FOLLOWLOCATION = 52;
        public const int CURLOPT_AUTOREFERER = 58;
        public const int CURLOPT_NOSIGNAL = 99;
        public const int CURLOPT_URL = 10002;
        public const int CURLOPT_WRITEFUNCTION = 20011;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UIntPtr WriteFunction(IntPtr ptr, UIntPtr size, UIntPtr nmemb, IntPtr userdata);

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern int curl_global_init(int flags);

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern void curl_global_cleanup();

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr curl_easy_init();

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern void curl_easy_cleanup(IntPtr handle);

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern int curl_easy_perform(IntPtr handle);

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern int curl_easy_setopt(IntPtr handle, int option, IntPtr value);

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern int curl_easy_setopt(IntPtr handle, int option, [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport(LibCurl, CallingConvention = CallingConvention.Cdecl)]
        public static extern int curl_easy_setopt(IntPtr handle, int option, WriteFunction value);
    }
}
