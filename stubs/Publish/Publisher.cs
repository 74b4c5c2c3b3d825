// Stand-in for the publisher's signing tool: the publisher's private keys cannot be had, so this
// signs with the project's own key pairs in stubs/keys, whose public halves SignatureVerifier pins.
using System;
using System.Globalization;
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
                if (args.Length == 4 && args[0] == "publish")
                {
                    UpdateManifest manifest = Publish(args[1], args[2], args[3]);
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1} files in {2} parts",
                        Path.Combine(args[2], UpdateManifest.DefaultFileName), manifest.FileCount, manifest.PartCount));
                    return 0;
                }
                Console.Error.WriteLine("usage: Publish sign <FileList|Lines|Update> <file>");
                Console.Error.WriteLine("       Publish publish <clientRoot> <wwwDir> <baseUrl>");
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

        /// <summary>
        /// Publishes a client tree as an update the launcher can be served: writes and signs
        /// scripts/client.files in <paramref name="clientRoot"/>, then signs the launcher
        /// (peldevo.exe) and lines.json there when present, builds the part archives into
        /// &lt;wwwDir&gt;/parts and the signed update_manifest.json into <paramref name="wwwDir"/>,
        /// and copies beside them what the launcher fetches directly: PeldeVo.exe and its .sig,
        /// PeldeVo.Core.dll, lines.json and its .sig, and scripts/client.files and its .sig under
        /// &lt;wwwDir&gt;/scripts.
        /// </summary>
        public static UpdateManifest Publish(string clientRoot, string wwwDir, string baseUrl)
        {
            string launcher = FindTopLevelFile(clientRoot, "peldevo.exe");
            string lines = FindTopLevelFile(clientRoot, "lines.json");
            string core = FindTopLevelFile(clientRoot, "peldevo.core.dll");
            // The part archives leave out every .sig but the list's own, so the list must not pin
            // the launcher's and lines.json's signatures: they are made after it.
            if (launcher != null) File.Delete(launcher + ".sig");
            if (lines != null) File.Delete(lines + ".sig");
            string listPath = Path.Combine(clientRoot, "scripts", "client.files");
            ClientFilesManifest.Build(clientRoot, new ClientFilesOptions()).Write(listPath);
            Sign(RsaKeyDomain.FileList, listPath);
            if (launcher != null) Sign(RsaKeyDomain.Update, launcher);
            if (lines != null) Sign(RsaKeyDomain.Lines, lines);

            UpdateManifest manifest = UpdateManifest.Build(clientRoot, Path.Combine(wwwDir, "parts"),
                new UpdateManifestBuildOptions { BaseUrl = baseUrl, LauncherSourcePath = launcher });
            string manifestPath = Path.Combine(wwwDir, UpdateManifest.DefaultFileName);
            manifest.Write(manifestPath);
            Sign(RsaKeyDomain.Update, manifestPath);

            if (launcher != null) CopyWithSignature(launcher, Path.Combine(wwwDir, "PeldeVo.exe"));
            if (core != null) File.Copy(core, Path.Combine(wwwDir, "PeldeVo.Core.dll"), true);
            if (lines != null) CopyWithSignature(lines, Path.Combine(wwwDir, "lines.json"));
            Directory.CreateDirectory(Path.Combine(wwwDir, "scripts"));
            CopyWithSignature(listPath, Path.Combine(wwwDir, "scripts", "client.files"));
            return manifest;
        }

        /// <summary>Signs <paramref name="data"/> with the stand-in private key of the domain.</summary>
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

        /// <summary>The file directly in <paramref name="directory"/> named <paramref name="name"/> in any case, or null.</summary>
        private static string FindTopLevelFile(string directory, string name)
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                if (string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase)) return file;
            }
            return null;
        }

        private static void CopyWithSignature(string source, string destination)
        {
            File.Copy(source, destination, true);
            File.Copy(source + ".sig", destination + ".sig", true);
        }
    }
}
