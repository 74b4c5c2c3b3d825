/*
 * Covers how GameLauncher builds and redacts the game's command line, how LaunchTicketManager
 * reads launch tokens and waits on the ready event, and how ClientLimit caps running clients. It
 * also tests what GameLauncher.Start does on a prepared client tree: it runs the game with a
 * ticket token, fails when no handshake arrives, and refuses a proxy DLL or a blocked program
 * before starting anything. The class shares the "Processes" collection with AccountTests, since
 * both touch process-wide hooks and real processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using PeldeVo.Core;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>Game launch: arguments, the ticket handshake, the client limit and GameLauncher.Start.</summary>
    [Collection("Processes")]
    public class GameLaunchTests
    {
        [Fact]
        public void BuildArgsCleansValuesAndRedactsThePassword()
        {
            // Quotes and line breaks are stripped from user and password, the zone is written
            // empty, and a bot value of true becomes neigua="1".
            string args = GameLauncher.BuildArgs("a\"b", "p\nw\"d", "line2", "1", true);
            Assert.Equal("-startgame -autologin user=\"ab\" pwd=\"pwd\" serverzone=\"\" serverline=\"line2\" usercha=\"1\" neigua=\"1\"", args);
            // A blank user drops the whole auto-login part, leaving only -startgame and the line.
            Assert.Equal("-startgame serverline=\"line3\"", GameLauncher.BuildArgs(" ", "x", "line3", null, false));
            // Only the quoted password value is replaced with ***; the rest stays as built.
            Assert.Equal("-startgame -autologin user=\"ab\" pwd=*** serverzone=\"\" serverline=\"line2\" usercha=\"1\" neigua=\"1\"", GameLauncher.RedactPassword(args));
            // A password with no closing quote is left untouched.
            Assert.Equal("-x pwd=\"open", GameLauncher.RedactPassword("-x pwd=\"open"));
        }

        /// <summary>
        /// A token is exactly 32 hex digits after -koplaunch= or -sklaunch=, found anywhere in the
        /// line and returned in lower case; 33 digits give null.
        /// </summary>
        [Theory]
        [InlineData("-startgame -koplaunch=0123456789ABCDEF0123456789abcdef", "0123456789abcdef0123456789abcdef")]
        [InlineData("Game.exe -sklaunch=0123456789abcdef0123456789abcdef \"x\"", "0123456789abcdef0123456789abcdef")]
        [InlineData("-koplaunch=0123456789abcdef0123456789abcdef0", null)]
        public void ExtractTokenReadsBothPrefixes(string commandLine, string token)
        {
            Assert.Equal(token, LaunchTicketManager.ExtractToken(commandLine));
        }

        [Fact]
        public void TicketHandshakeCompletesOnlyWhenTheReadyEventIsSet()
        {
            using (LaunchTicket ticket = LaunchTicketManager.CreateTicket())
            {
                // Opening the ready event by name and setting it plays the game's part, so the
                // wait succeeds.
                EventWaitHandle.OpenExisting(ticket.ReadyEventName).Set();
                Assert.True(ticket.WaitForHandshake(TimeSpan.FromSeconds(5)));
            }
            using (LaunchTicket ticket = LaunchTicketManager.CreateTicket())
            {
                // With nobody setting the event, the wait times out and the ticket disposes
                // itself.
                Assert.False(ticket.WaitForHandshake(TimeSpan.FromMilliseconds(50)));
                Assert.True(ticket.IsDisposed);
            }
        }

        [Fact]
        public void ClientLimitRefusesAtTheCapUntilASlotIsDisposed()
        {
            // With a cap of 2, two slots get different indexes, and a third acquire or a
            // CheckCanLaunch both throw until one is released; the freed index is then handed out
            // again.
            using (ClientSlot first = ClientLimit.AcquireSlot(2))
            {
                ClientSlot second = ClientLimit.AcquireSlot(2);
                Assert.NotEqual(first.SlotIndex, second.SlotIndex);
                Assert.Throws<ClientLimitExceededException>(() => ClientLimit.AcquireSlot(2));
                Assert.Throws<ClientLimitExceededException>(() => ClientLimit.CheckCanLaunch(null, @"system\Game.exe", 2));
                second.Dispose();
                ClientLimit.CheckCanLaunch(null, @"system\Game.exe", 2);
                using (ClientSlot again = ClientLimit.AcquireSlot(2)) Assert.Equal(second.SlotIndex, again.SlotIndex);
            }
        }

        [Fact]
        public void StartRunsTheGameWithTheTicketOnASignedClientTree()
        {
            TcpListener listener = GameClient.Listen();
            using (var dir = new TempDir())
            {
                GameClient.Write(dir, GameClient.PortOf(listener));
                // Passing waitForHandshake false lets Start return without anyone setting the
                // ticket's ready event.
                Process game = GameLauncher.Start(dir.Root, GameClient.GameExe, "captain", "secret", "line1", "2", false, waitForHandshake: false);
                using (game)
                using (TcpClient connection = GameClient.Accept(listener))
                {
                    string log = GameClient.WaitForLog(dir);
                    // The game logs its arguments as the runtime split them, quotes removed.
                    Assert.Contains("-startgame -autologin user=captain pwd=secret serverzone= serverline=line1 usercha=2 neigua=0 -koplaunch=", log);
                    // The token Start appended is well formed.
                    Assert.NotNull(LaunchTicketManager.ExtractToken(log));
                    // Closing the connection ends the game, which must exit within 30 s.
                    connection.Close();
                    Assert.True(game.WaitForExit(30000));
                }
            }
            listener.Stop();
        }

        [Fact]
        public void StartKillsAGameThatNeverAnswersTheHandshake()
        {
            using (var dir = new TempDir())
            {
                // Nothing listens on port 1 here and nothing sets the ready event, so Start fails
                // after the one-second timeout with the ticket's valid token attached.
                GameClient.Write(dir, 1);
                var ex = Assert.Throws<LaunchHandshakeException>(() =>
                    GameLauncher.Start(dir.Root, GameClient.GameExe, handshakeTimeout: TimeSpan.FromSeconds(1)));
                Assert.True(LaunchTicketManager.IsValidToken(ex.Token));
            }
        }

        [Fact]
        public void StartRefusesAProxyDllAndABlockedProgramBeforeAnyProcessStarts()
        {
            using (var dir = new TempDir())
            {
                GameClient.Write(dir, 1);
                // A proxy DLL in the system folder is enough to refuse the start.
                dir.Write("system/d3d9.dll", "proxy");
                Assert.Throws<ProxyDllDetectedException>(() => GameLauncher.Start(dir.Root, GameClient.GameExe, waitForHandshake: false));
                File.Delete(dir.Path("system/d3d9.dll"));

                using (Process blocker = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
                {
                    // Registers the running sleep process's name as blocked, so Start refuses with
                    // a message containing the expected marker.
                    CheatGuard.BlockedProcessNames.Add("sleep");
                    try
                    {
                        var ex = Assert.Throws<InvalidOperationException>(() => GameLauncher.Start(dir.Root, GameClient.GameExe, waitForHandshake: false));
                        Assert.Contains("不相容", ex.Message);
                    }
                    finally
                    {
                        // Restores the shared block list and ends sleep even when the assertion
                        // fails.
                        CheatGuard.BlockedProcessNames.Remove("sleep");
                        blocker.Kill();
                    }
                }
                // The game logs even a failed connection, so no log means it never ran.
                Assert.False(File.Exists(dir.Path("system/game.log")));
            }
        }
    }
}
