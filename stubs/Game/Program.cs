// Stand-in for the game client (system\Game.exe), which cannot be had. It takes the launcher's
// command line (GameLauncher.BuildArgs plus -koplaunch=<token>), completes the launch handshake by
// setting the ticket's ready event, and connects to the host and port of its serverline in the
// client root's lines.json / launch_lines.json, logging its arguments to game.log beside the exe.
// On Windows the handshake completes. Under Mono named events are not shared between processes,
// so there the ready event cannot be opened and the launcher's handshake wait times out.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using PeldeVo.Core;

namespace PeldeVo.Game
{
    /// <summary>The stand-in game client's entry point.</summary>
    public static class Program
    {
        /// <summary>Exits 0 after the server closed the connection, 1 when the line is unknown or the connection fails.</summary>
        public static int Main(string[] args)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // PeldeVo.Core.dll sits beside the launcher in the client root, one folder up; its name
            // is matched ignoring case, as Windows does.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string wanted = new AssemblyName(e.Name).Name + ".dll";
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(exeDir), "*.dll"))
                {
                    if (string.Equals(Path.GetFileName(file), wanted, StringComparison.OrdinalIgnoreCase)) return Assembly.LoadFrom(file);
                }
                return null;
            };
            return Run(args, exeDir);
        }

        /// <summary>Kept apart from Main, so the Core is loaded only once the resolver is in place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string[] args, string exeDir)
        {
            string log = Path.Combine(exeDir, "game.log");
            string token = LaunchTicketManager.ExtractToken(Environment.CommandLine);
            EventWaitHandle ready;
            // The name LaunchTicket.ReadyEventName gives the launcher's ticket.
            if (token != null && EventWaitHandle.TryOpenExisting("Local\\FenvotixLaunchReady_" + token, out ready))
            {
                using (ready) ready.Set();
            }

            // The quotes of serverline="..." are gone once the command line is split into args.
            string line = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("serverline=", StringComparison.OrdinalIgnoreCase)) line = arg.Substring("serverline=".Length).Trim('"');
            }
            string clientRoot = Path.GetDirectoryName(exeDir);
            string linesPath = Path.Combine(clientRoot, "lines.json");
            LineManifest lines = LineManifest.FromJson(File.Exists(linesPath) ? File.ReadAllText(linesPath) : string.Empty);
            lines.LoadLaunchLinesJson(Path.Combine(clientRoot, "launch_lines.json"));
            LineEndpoint endpoint;
            if (line == null || !lines.Endpoints.TryGetValue(line, out endpoint))
            {
                File.AppendAllText(log, "unknown line: " + line + Environment.NewLine);
                return 1;
            }
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(endpoint.Host, endpoint.Port);
                    File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
                    var buffer = new byte[4096];
                    using (NetworkStream stream = client.GetStream())
                    {
                        while (stream.Read(buffer, 0, buffer.Length) > 0)
                        {
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                File.AppendAllText(log, "connection to " + endpoint.Host + ":" + endpoint.Port.ToString(CultureInfo.InvariantCulture) + " failed: " + ex.Message + Environment.NewLine);
                return 1;
            }
        }
    }
}
