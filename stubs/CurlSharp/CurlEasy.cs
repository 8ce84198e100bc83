// Replaces CurlSharp (not served by any registry here): one libcurl easy handle.
using System;
using System.Runtime.InteropServices;

namespace CurlSharp
{
    public class CurlEasy : IDisposable
    {
        private IntPtr handle;
        private CurlWriteCallback writeFunction;
        // kept in a field so that the collector leaves it alive while libcurl holds it
        private NativeMethods.WriteFunction nativeWriteFunction;
        private Exception callbackError;

        public CurlEasy()
        {
            this.handle = NativeMethods.curl_easy_init();
            if (this.handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("curl_easy_init failed");
            }

            // no signals: libcurl runs inside a managed, multi-threaded process
            NativeMethods.curl_easy_setopt(this.handle, NativeMethods.CURLOPT_NOSIGNAL, new IntPtr(1));
        }

        ~CurlEasy()
        {
            this.Dispose(false);
        }

        public int Timeout
        {
            set { NativeMethods.curl_easy_setopt(this.handle, NativeMethods.CURLOPT_TIMEOUT, new IntPtr(value)); }
        }

        public bool AutoReferer
        {
            set { NativeMethods.curl_easy_setopt(this.handle, NativeMethods.CURLOPT_AUTOREFERER, new IntPtr(value ? 1 : 0)); }
        }

        public bool FollowLocation
        {
            set { NativeMethods.curl_easy_setopt(this.handle, NativeMethods.CURLOPT_FOLLOWLOCATION, new IntPtr(value ? 1 : 0)); }
        }

        public string Url
        {
            set { NativeMethods.curl_easy_setopt(this.handle, NativeMethods.CURLOPT_URL, value); }
        }

        public CurlWriteCallback WriteFunction
        {
            set
            {
                this.writeFunction = value;
                if (this.nativeWriteFunction == null)
                {
                    this.nativeWriteFunction = this.OnWrite;
                    NativeMethods.curl_easy_setopt(this.handle, NativeMethods.CURLOPT_WRITEFUNCTION, this.nativeWriteFunction);
                }
            }
        }

        public CurlCode Perform()
        {
            this.callbackError = null;
            CurlCode code = (CurlCode)NativeMethods.curl_easy_perform(this.handle);
            if (this.callbackError != null)
            {
                throw this.callbackError;
            }

            return code;
        }

        private UIntPtr OnWrite(IntPtr ptr, UIntPtr size, UIntPtr nmemb, IntPtr userdata)
        {
            try
            {
                int count = (int)size.ToUInt32() * (int)nmemb.ToUInt32();
                byte[] buf = new byte[count];
                Marshal.Copy(ptr, buf, 0, count);

                CurlWriteCallback callback = this.writeFunction;
                int taken = callback != null ? callback(buf, (int)size.ToUInt32(), (int)nmemb.ToUInt32(), null) : count;
                return new UIntPtr((uint)taken);
            }
            catch (Exception ex)
            {
                // an exception may not cross libcurl's frames: end the transfer, Perform throws it
                this.callbackError = ex;
                return UIntPtr.Zero;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.handle != IntPtr.Zero)
            {
                NativeMethods.curl_easy_cleanup(this.handle);
                this.handle = IntPtr.Zero;
            }
        }
    }
}
