/*
 * Computes MD5 digests of byte arrays, streams, strings and files, returning raw 16-byte arrays or
 * hex text built by ByteArrayHelper.ToHexString. The two byte-level overloads first try the
 * framework's MD5CryptoServiceProvider. When that throws InvalidOperationException, they compute
 * the same digest with BouncyCastle's MD5Digest. The string and file overloads encode or open
 * their input and then delegate to those two.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace Syromex.UpgradeWrap.Helpers
{
    static class HashHelper
    {
        public static byte[] ComputeMD5(byte[] buffer)
        {
            try
            {
                using (MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider())
                {
                    return provider.ComputeHash(buffer);
                }
            }
            catch (InvalidOperationException)
            {
                // The framework's provider throws InvalidOperationException when the system
                // enforces FIPS-only algorithms. MD5Digest yields the identical digest without it.
                MD5Digest md5 = new MD5Digest();

                md5.BlockUpdate(buffer, 0, buffer.Length);
                byte[] rst = new byte[md5.GetDigestSize()];
                md5.DoFinal(rst, 0);
                return rst;
            }
        }

        public static byte[] ComputeMD5(Stream stream)
        {
            try
            {
                using (MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider())
                {
                    return provider.ComputeHash(stream);
                }
            }
            catch (InvalidOperationException)
            {
                MD5Digest md5 = new MD5Digest();
                int bytesRead;
                byte[] buffer = new byte[4096];
                // Reads from the stream's current position in 4096-byte chunks until Read returns
                // 0. An empty stream yields the digest of zero bytes.
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    md5.BlockUpdate(buffer, 0, bytesRead);
                
                byte[] rst = new byte[md5.GetDigestSize()];
                md5.DoFinal(rst, 0);
                return rst;
            }
        }

        public static string ComputeMD5(string value, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(value);
            return ByteArrayHelper.ToHexString(HashHelper.ComputeMD5(bytes));
        }

        public static string ComputeFileMD5(string fileName)
        {
            // FileShare.ReadWrite lets a file be hashed while another process has it open for
            // writing. FileMode.Open throws if the file does not exist.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return ByteArrayHelper.ToHexString(HashHelper.ComputeMD5(stream));
            }
        }
    }
}
