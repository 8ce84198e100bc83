using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Syromex.AntiPiracy
{
    /// <summary>
    /// P/Invoke surface for SytaLor.dll. Everything except init goes through the single ordinal-1
    /// export, with the operation chosen by index.
    /// </summary>
    internal static class NativeMethods
    {
        const string SymeLiaDll = "SytaLor.dll";

        /// <summary>
        /// Pack = 1 and field order must match the native layout exactly. Moving or resizing a
        /// field shifts every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct AP_CTX
        {
            public UInt64 i_tscp;
            public IntPtr args4;
            public IntPtr MainInitAddress;
            public IntPtr args5;
            public IntPtr auth_pwd_buf;
            public UInt32 routine_type;
            public unsafe fixed byte server_key[32];
            public UInt64 save_tscp;
            public IntPtr auth_user_buf;
            public IntPtr args1;
            public unsafe fixed byte hash_Walk[32];
            public Int32 aes_custom_len;
            public IntPtr proc_buffer;
            public unsafe fixed byte aes_ciphertext[192];
            public IntPtr args2;
            public UInt32 sizeOfModule;
            public unsafe fixed byte aes_user[128];
            public UInt64 Walk_time;
            public UInt32 aes_user_len;
            public UInt32 aes_ciphertext_len;
            public IntPtr args3;
            public unsafe fixed byte rsa_hash[128];
            public IntPtr out_buffer;
            public IntPtr out_len;
            public UInt32 aes_pwd_len;
            public IntPtr args6;
            public IntPtr aes_custom;
            public UInt32 user_len;
            public UInt32 pwd_len;
            public IntPtr args_ret;
            public UInt64 version;
        }

        /// <summary>
        /// Both imports are bound by export ordinal, not by name.
        /// </summary>
        [DllImport(SymeLiaDll, EntryPoint = "#2", CallingConvention = CallingConvention.StdCall)]
        public static extern int SymeLiaInit(
            ref AP_CTX lpApInit,
            AP_CALLBACK callBack);

        [DllImport(SymeLiaDll, EntryPoint = "#1", CallingConvention = CallingConvention.StdCall)]
        public static extern int SymeLiaCall(
            Int32 index,
            ref AP_CTX apctx,
            [MarshalAs(UnmanagedType.LPStr)]string user,
            int user_len,
            [MarshalAs(UnmanagedType.LPStr)]string pwd,
            int pwd_len,
            IntPtr buffer,
            ref int out_len);

        /// <summary>
        /// Called from native code with an error code and a reference to the error block.
        /// </summary>
        public delegate void AP_CALLBACK(
            uint ErrorCode,
            ref ErrorInfo errorInfo
            );

        /// <summary>
        /// Unicode CharSet, so file_name is 260 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct ErrorInfo
        {
            public UInt32 param;
            public UInt32 file_checksum;
            public UInt32 memory_checksum;
            public unsafe fixed char file_name[260];
            public UInt32 crc32_a;
            public UInt64 crc32_tick_count_a;
            public UInt32 new_crc32;
            public UInt64 new_crc32_tick_count;
            public IntPtr buffer;
            public UInt32 buffer_length;
        }

        private static int InternalCall(Int32 index, ref AP_CTX apctx, string user, string pwd, string text, out string status)
        {
            if (user == null)
            {
                user = string.Empty;
            }

            if (pwd == null)
            {
                pwd = string.Empty;
            }

            // One 4096-byte buffer carries text in and status out. status_size starts as the
            // input's byte count, or the full length when there is no text.
            var buffer = new byte[4096];
            Int32 status_size = buffer.Length;
            if (text != null)
            {
                status_size = Encoding.UTF8.GetBytes(text, 0, text.Length, buffer, 0);
            }

            // Pinned so the GC cannot move the buffer while native code writes into it.
            var p = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var in_out_buffer = p.AddrOfPinnedObject();

            int result;
            try
            {
                result = SymeLiaCall(
                        index,
                        ref apctx,
                        user,
                        user.Length,
                        pwd,
                        pwd.Length,
                        in_out_buffer,
                        ref status_size);
            }
            finally
            {
                p.Free();
            }

            // An output size of zero or less, or one reaching the full 4096 bytes, yields an empty
            // status.
            if (status_size > 0 && status_size < buffer.Length)
            {
                status = Encoding.UTF8.GetString(buffer, 0, status_size);
            }
            else
            {
                status = string.Empty;
            }

            return result;
        }

        public static int KeyExchange(ref AP_CTX apctx, string user, string pwd, string text, out string status)
        {
            return InternalCall(20306795, ref apctx, user, pwd, text, out status);
        }

        public static int Register(ref AP_CTX apctx, string user, string pwd, string text, out string status)
        {
            return InternalCall(39452152, ref apctx, user, pwd, text, out status);
        }

        public static int WalkMaze(ref AP_CTX apctx, string user, string pwd, string text, out string status)
        {
            return InternalCall(27059090, ref apctx, user, pwd, text, out status);
        }

        public static int Check(ref AP_CTX apctx, string user, string pwd)
        {
            string status;
            return InternalCall(352460782, ref apctx, user, pwd, null, out status);
        }

        public static int Routine(ref AP_CTX apctx, string user, string pwd)
        {
            string status;
            return InternalCall(36703951, ref apctx, user, pwd, null, out status);
        }

        public static int Free(ref AP_CTX apctx, string user, string pwd)
        {
            string status;
            return InternalCall(326920407, ref apctx, user, pwd, null, out status);
        }
    }
}
