// Stand-in for the publisher's signing tool: the publisher's private keys cannot be had, so this
// signs with the project's own key pairs in stubs/keys, whose public halves SignatureVerifier pins.
using System;
using System.IO;
using System.Security.Cryptography;
using PeldeVo.Core;

namespace PeldeVo.Publish
{
    /// <summary>
    /// Signs documents the way the launcher verifies them: RSASSA-PKCS1-v1_5 with SHA-256 over the
    /// exact bytes, the detached signature written raw to &lt;file&gt;.sig.
    /// </summary>
    public static class Publisher
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0] == "sign")
                {
                    RsaKeyDomain domain = (RsaKeyDomain)Enum.Parse(typeof(RsaKeyDomain), args[1], false);
                    Console.WriteLine(Sign(domain, args[2]));
                    return 0;
                }
                Console.Error.WriteLine("usage: Publish sign <FileList|Lines|Update> <file>");
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Publish: " + ex.Message);
                return 1;
            }
        }

        /// <summary>Writes &lt;file&gt;.sig with the stand-in private key of the domain.</summary>
        public static string Sign(RsaKeyDomain domain, string file)
        {
            string sigPath = file + ".sig";
            File.WriteAllBytes(sigPath, SignBytes(domain, File.ReadAllBytes(file)));
            return sigPath;
        }

        public static byte[] SignBytes(RsaKeyDomain domain, byte[] data)
        {
            string keyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys", domain + ".private.xml");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(File.ReadAllText(keyPath));
                return rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
            }
        }
    }
}
