using System;
using System.IO;
using System.Security.Cryptography;

namespace PeldeVo.Core
{
    /// <summary>
    /// Verifies detached signatures: RSASSA-PKCS1-v1_5 with SHA-256 over the exact bytes, against
    /// the RSA-3072 public key pinned for the document's <see cref="RsaKeyDomain"/>. A detached
    /// signature file holds the raw 384-byte signature.
    /// </summary>
    public static class SignatureVerifier
    {
        /// <summary>Length of an RSA-3072 signature in bytes.</summary>
        public const int SignatureLength = 384;

        /// <summary>Cap on a detached signature file; the signature itself is exactly 384 bytes.</summary>
        public const long MaxSignatureFileBytes = 768L;

        private const string FileListKey =
            "<RSAKeyValue><Modulus>4gSeif30gwN3BzWSL3rZBSRP01j931nYGSglv65q4n7Pal8F8CYnpuj2TKFRRkWjyS6p3HddAhMlUgp/aeg9Pg6R4AppX717Cj9lP9DXfosRE28EBMHTsjFjB9W1qP0lU0ijNFurLLGXX1Sonj+tSZrOl4GjQWCSTp9fgH5EsDPFHZTLNeW18JE3Bqf3wUabQpGNLjul2wepX4x6QnStm3LQq0yZJba2atYYu+ymupDyU7LKxRCSdAV7zd+Xl41cg6hldFfw4dAXUiWnugrREugE02/1kr98xJkvE5EjBu5yJ7ncylVYVs94crVMquQKOSSkN1zbXfazxsZxgddS/iKtp3l1x/F4kwKvZBS5i61ABHizCG4PNClH/00gVFJomaZUeVw9GHcYWlShBONhf4uAWt2qiKclFn2yPIfhwXFJLTtpTcDlqqXczXWsla6eGwNa9eO2luHyaF6Rt2dBGmrp/z4Iab+K7H4KI72WLr3mct1Nj9B5/Tkg1cfyq+Up</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const string LinesKey =
            "<RSAKeyValue><Modulus>n1Jv862zSuXph9dr7uGkOEd2FSqIrdt354agICOcn1zlrH9Km3yCDYZZvmY50hY2F1EmpPQFvEplxRGV+f+d6FAs1fq2CPTnxmyVFDm+ABbq8vZGTy5C7fKW9vBsUbYSCAbz0m0VvHwYIZV6Ix9PscNaI1FeOfimKUTn2rBeVPlgG2kNEn5l0tR4eY26vDDWRJ4zDvsqWoCspuZ/Kx0YXxNUu80Xm87QznANPkTJF5nUMSp0vXe+hK+lvPYMJrp9JltBeo3KvPREH3XSYhiVloblL+Ul3f/xj+BmlXy60PoGCaUIEQNNX4DiHbsr0y02tLhNhWjCWFjv5JnXlA8TX/FtC5UIvCkuVt9h0BG21ZpzVhl4pOCMxj/Egf/HcZtQPDOaSrcd5yHIDFVtUWBjx/af7ssj9uyD5BmrSZNx7ZnNGC0RDwpvqF4ZfkbV+o6ZX1RI8dTJ5iznheIkVMKOpS5HGYDgIB2j72ZitzbfD8h0opXBUxaZQMNgd8jgZ5Fb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const string UpdateKey =
            "<RSAKeyValue><Modulus>tyjPF5FUh1uKds2vCJvQ91U2UZRi4iGSTnYU1EiVI8gVSeP881pfZuApOBxvMQW4j6FMGmw0y9+OXQwisJMWQXz8C3uRfgWVaiICrHUQqqr0gkf2yAsKkeJN096WZLIWTvKnqfoYRcnWD9DX1gmYsvZXrNrqrIs6fPeoewFtUUsukannfad8BT4i6QR/d7LHrMhFORKnur9beyXmu8JTK0ySbyqZRA5ipituFDkgrKqx3pKy36EYDdWKyH9bAa52CG5lzIyOotCR8zcT4rPYMmjTtM49t5qPXTBcorRKfMmoM8q3z4fYFvxpLyAfJFh9blVoOFYcuV8hQQD0D6dYM27E1431bq8aam+31LLdm5R2XCx0lEI/8TsZFCSOSO1d8CxZGeD9Zx8mYJhe6j1McgOk2TycgkF3fwHJ1KgDh77j6JcqiaEHSb+0q983K9upI8I3vXvkjveZrzYQwO6x0kGz/wd3qbz8KVl0Key+U0Izz81Lm86CyONrjhGKU3Kv</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Throws CryptographicException unless <paramref name="signature"/> is a valid signature
        /// over <paramref name="data"/> made with the key of <paramref name="domain"/>.
        /// </summary>
        public static void VerifyDetached(byte[] data, byte[] signature, RsaKeyDomain domain)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (signature == null) throw new ArgumentNullException("signature");
            // A signature of any other length cannot come from a 3072-bit key.
            if (signature.Length != SignatureLength)
                throw new CryptographicException("detached signature is " + signature.Length + " bytes, expected " + SignatureLength);

            bool valid;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PinnedKey(domain));
                valid = rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
            if (!valid)
                throw new CryptographicException("signature does not verify with the pinned " + domain + " key");
        }

        /// <summary>
        /// Reads the document (at most <paramref name="maxBytes"/>) and its detached signature and
        /// verifies them with <see cref="VerifyDetached"/>. Returns the bytes that verified, so a
        /// caller parses exactly those and never reads the file a second time.
        /// </summary>
        public static byte[] VerifyFileDetached(string path, string signaturePath, RsaKeyDomain domain, long maxBytes)
        {
            byte[] data = ReadBounded(path, maxBytes);
            byte[] signature = ReadBounded(signaturePath, MaxSignatureFileBytes);
            VerifyDetached(data, signature, domain);
            return data;
        }

        /// <summary>
        /// Reads a whole file, refusing one larger than <paramref name="maxBytes"/> with
        /// InvalidDataException before any of it is read.
        /// </summary>
        public static byte[] ReadBounded(string path, long maxBytes)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = fs.Length;
                if (length > maxBytes)
                    throw new InvalidDataException(Path.GetFileName(path) + " is " + length + " bytes, the limit is " + maxBytes);
                var data = new byte[length];
                int read = 0;
                while (read < data.Length)
                {
                    int n = fs.Read(data, read, data.Length - read);
                    if (n <= 0) throw new EndOfStreamException("file shrank while it was read: " + path);
                    read += n;
                }
                return data;
            }
        }

        private static string PinnedKey(RsaKeyDomain domain)
        {
            switch (domain)
            {
                case RsaKeyDomain.FileList: return FileListKey;
                case RsaKeyDomain.Lines: return LinesKey;
                case RsaKeyDomain.Update: return UpdateKey;
                default: throw new ArgumentOutOfRangeException("domain", domain, "unknown key domain");
            }
        }
    }
}
