/*
 * Runs a real nginx over HTTPS on a loopback port as a shared test fixture. The constructor picks
 * a free port, fills the placeholders of the stub nginx.conf template into a config of its own,
 * starts nginx and polls the port until it accepts a connection. Tests write files under
 * WwwDirectory and reach them through BaseUrl. PublishAndFetchAsync publishes a client tree there
 * and then fetches and verifies its signed manifest over HTTPS. Dispose kills nginx and deletes
 * the temp root, and the constructor calls it itself when startup fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PeldeVo.Publish;

namespace PeldeVo.Core.Tests
{
    /// <summary>
    /// xunit class fixture: the stand-in update server (stubs/server/nginx.conf) serving a temp
    /// www directory over HTTPS at https://localhost:&lt;free port&gt;/ until disposed. Mono trusts
    /// its certificate after <c>cert-sync --user stubs/server/localhost.crt</c>.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// Holds both the nginx prefix folder and the served www folder; it is disposed last in
        /// Dispose, after nginx has stopped.
        /// </summary>
        private readonly TempDir root = new TempDir();
        private readonly Process nginx;

        /// <summary>Starts nginx and waits until it accepts connections.</summary>
        public StandInServer()
        {
            string prefix = root.Path("nginx");
            WwwDirectory = root.Path("www");
            Directory.CreateDirectory(prefix);
            Directory.CreateDirectory(WwwDirectory);

            // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
            // at once so nginx can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "https://localhost:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/";

            string server = Path.Combine(FindStubs(), "server");
            string conf = Path.Combine(prefix, "nginx.conf");
            // The template's @PREFIX@, @ROOT@, @PORT@, @CERT@ and @KEY@ markers get this
            // instance's paths and port, so each fixture runs from its own copy of one template.
            File.WriteAllText(conf, File.ReadAllText(Path.Combine(server, "nginx.conf"))
                .Replace("@PREFIX@", prefix).Replace("@ROOT@", WwwDirectory)
                .Replace("@PORT@", port.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("@CERT@", Path.Combine(server, "localhost.crt")).Replace("@KEY@", Path.Combine(server, "localhost.key")));
            string errorLog = Path.Combine(prefix, "error.log");
            // -p sets the prefix (with a trailing slash), -e the error log that is read back on
            // failure, and -c the generated config; UseShellExecute false starts the binary
            // directly.
            nginx = Process.Start(new ProcessStartInfo("nginx", "-p \"" + prefix + "/\" -e \"" + errorLog + "\" -c \"" + conf + "\"")
            {
                UseShellExecute = false
            });

            // Polls every 50 ms, for up to about 200 retries (roughly ten seconds); a successful
            // connect returns from the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var probe = new TcpClient())
                    {
                        // A refused connection throws SocketException; the first catch retries
                        // only while i < 200 and nginx is still running, and otherwise the second
                        // catch reports the failure.
                        probe.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException) when (i < 200 && !nginx.HasExited)
                {
                    Thread.Sleep(50);
                }
                catch (SocketException)
                {
                    // The error log is read before Dispose deletes the prefix folder that holds
                    // it; if nginx wrote no log, the message carries empty text.
                    string log = File.Exists(errorLog) ? File.ReadAllText(errorLog) : string.Empty;
                    Dispose();
                    throw new InvalidOperationException("the stand-in nginx did not start: " + log);
                }
            }
        }

        /// <summary>The folder the server serves.</summary>
        public string WwwDirectory { get; private set; }

        /// <summary>https://localhost:&lt;port&gt;/, ending in '/'.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>
        /// Publishes <paramref name="clientRoot"/> into the served folder <paramref name="name"/>
        /// and fetches the signed manifest from there the way the launcher does.
        /// </summary>
        public async Task<UpdateManifest> PublishAndFetchAsync(string name, string clientRoot, SecureHttpClient http)
        {
            // Publishes into www/<name> with the matching URL as base, so each caller's name keeps
            // its files apart on the shared server.
            Publisher.Publish(clientRoot, Path.Combine(WwwDirectory, name), BaseUrl + name + "/");
            // The manifest is fetched under the Update key domain and capped at MaxManifestBytes;
            // VerifyAndParse then checks the signature against the data before parsing.
            SignedDocument document = await http.GetSignedAsync(BaseUrl + name + "/" + UpdateManifest.DefaultFileName,
                RsaKeyDomain.Update, UpdateManifest.MaxManifestBytes, null, CancellationToken.None);
            return UpdateManifest.VerifyAndParse(document.Data, document.Signature);
        }

        /// <summary>
        /// Writes a small client tree (lower-case names as ClientFilesManifest lists them) whose
        /// launcher is <paramref name="launcherBytes"/>, and returns its root.
        /// </summary>
        public static string WriteClientTree(string clientRoot, byte[] launcherBytes)
        {
            // Seeds 2, 3 and 4 differ, so no two generated files share contents, and the callers
            // pass seed-1 bytes as the launcher; the backslash paths give nested folders, and the
            // 300000-byte file is the large one.
            TempDir.WriteFile(clientRoot, "peldevo.exe", launcherBytes);
            TempDir.WriteFile(clientRoot, "peldevo.core.dll", RandomBytes(3000, 2));
            TempDir.WriteFile(clientRoot, @"system\game.exe", RandomBytes(5000, 3));
            TempDir.WriteFile(clientRoot, @"data\big.bin", RandomBytes(300000, 4));
            TempDir.WriteFile(clientRoot, @"data\readme.txt", Encoding.UTF8.GetBytes("不朽海盜王 readme\n"));
            return clientRoot;
        }

        /// <summary>Reproducible pseudo-random bytes.</summary>
        public static byte[] RandomBytes(int length, int seed)
        {
            var bytes = new byte[length];
            // The same seed yields the same bytes, so a tree written again from the same seeds
            // hashes the same.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>Stops nginx and removes its folders.</summary>
        public void Dispose()
        {
            // Kill or HasExited can throw InvalidOperationException when the process is already
            // gone; that case is ignored so the handle and the folders are still released.
            try
            {
                if (!nginx.HasExited) nginx.Kill();
                // Waits at most 5 seconds so that a stuck nginx cannot hang teardown.
                nginx.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            nginx.Dispose();
            root.Dispose();
        }

        private static string FindStubs()
        {
            // Walks from the test binary's folder up to the file-system root and returns the first
            // stubs folder that holds server/nginx.conf.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string stubs = Path.Combine(dir.FullName, "stubs");
                if (File.Exists(Path.Combine(stubs, "server", "nginx.conf"))) return stubs;
            }
            throw new DirectoryNotFoundException("stubs/server/nginx.conf not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
