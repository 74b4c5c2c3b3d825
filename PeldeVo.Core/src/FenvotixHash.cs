/*
 * Computes SHA-256 digests of byte arrays and files and renders them as 64-character lowercase
 * hex, the only form IsHex64 accepts. Each call creates and disposes its own hash object, so calls
 * share no state.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
namespace PeldeVo.Core
{
    public static class FenvotixHash
    {
        public const int HexLength = 64;
        /// <summary>
        /// Prefers the CNG implementation and falls back to the default SHA256 factory if
        /// constructing it throws.
        /// </summary>
        public static SHA256 NewSha256()
        {
            try { return new SHA256Cng(); }
            catch (Exception) { return SHA256.Create(); }
        }
        public static byte[] Bytes(byte[] data)
        {
            using (var h = NewSha256()) return h.ComputeHash(data);
        }
        public static byte[] File(string path)
        {
            // The file is read in one sequential pass with a 64 KB buffer and shared read access,
            // so other readers are not blocked while hashing.
            using (var h = NewSha256())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                return h.ComputeHash(fs);
        }
        public static string BytesHex(byte[] data)
        {
            return Hex(Bytes(data));
        }
        public static string FileHex(string path)
        {
            return Hex(File(path));
        }
        public static string Hex(byte[] digest)
        {
            var sb = new StringBuilder(digest.Length * 2);
            for (int i = 0; i < digest.Length; i++)
                sb.Append(digest[i].ToString("x2"));
            return sb.ToString();
        }
        public static bool IsHex64(string hash)
        {
            if (hash == null || hash.Length != HexLength) return false;
            for (int i = 0; i < hash.Length; i++)
            {
                char c = hash[i];
                // Uppercase letters fail here, which matches the lowercase "x2" output of Hex.
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }
    }
}
