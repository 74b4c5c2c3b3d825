using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>A fresh temporary directory, deleted with everything in it on Dispose.</summary>
    internal sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peldevo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        /// <summary>Full path of the directory.</summary>
        public string Root { get; }

        /// <summary>Full path of <paramref name="relative"/> ('/'-separated) under the directory.</summary>
        public string Path(string relative)
        {
            return System.IO.Path.Combine(Root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>Writes UTF-8 text (no BOM) to a relative path, creating its folders; returns the full path.</summary>
        public string Write(string relative, string text)
        {
            return Write(relative, new UTF8Encoding(false).GetBytes(text));
        }

        /// <summary>Writes bytes to a relative path, creating its folders; returns the full path.</summary>
        public string Write(string relative, byte[] bytes)
        {
            return WriteFile(Root, relative, bytes);
        }

        /// <summary>Writes bytes to <paramref name="relative"/> ('/' or '\') under any <paramref name="root"/>, creating folders.</summary>
        public static string WriteFile(string root, string relative, byte[] bytes)
        {
            string full = System.IO.Path.Combine(root, relative.Replace('\\', '/').Replace('/', System.IO.Path.DirectorySeparatorChar));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes);
            return full;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }

    /// <summary>Client trees around the stand-in game (stubs/Game).</summary>
    internal static class GameClient
    {
        /// <summary>The game as the code is told where it is: test trees use the lower-case names the list pins.</summary>
        public const string GameExe = @"system\game.exe";

        /// <summary>
        /// A signed client tree: the stand-in game as system/game.exe, the Core beside the launcher,
        /// and lines.json with line1 on <paramref name="linePort"/> of this machine.
        /// </summary>
        public static void Write(TempDir dir, int linePort)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            dir.Write("system/game.exe", File.ReadAllBytes(Path.Combine(bin, "Game.exe")));
            dir.Write("peldevo.core.dll", File.ReadAllBytes(Path.Combine(bin, "PeldeVo.Core.dll")));
            dir.Write("peldevo.exe", "launcher");
            dir.Write("lines.json", "{\"endpoints\":{\"line1\":\"127.0.0.1:" + linePort + "\"}}");
            ClientFilesTests.SignList(dir);
        }

        /// <summary>A listener for the games to connect to, on a free port of this machine.</summary>
        public static TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        public static int PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>The next game's connection; fails the test when none comes within 30 s.</summary>
        public static TcpClient Accept(TcpListener listener)
        {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(30000), "the game never connected");
            return accept.Result;
        }

        /// <summary>What the game logged; it logs its arguments once it is connected.</summary>
        public static string WaitForLog(TempDir dir)
        {
            string log = dir.Path("system/game.log");
            // The game creates the file before it writes its line, so an empty file is waited out too.
            for (int i = 0; i < 300 && !(File.Exists(log) && new FileInfo(log).Length > 0); i++) Thread.Sleep(100);
            return File.ReadAllText(log);
        }
    }
}
