/*
 * Checks that AccountVault stores account slots on disk without the plain password yet reads them
 * back intact, and that AccountMonitor launches, supervises, relaunches, queues and stops game
 * processes. The monitor tests run real processes. GameClient.Write prepares a client tree whose
 * game connects to a local TcpListener, and each launch opens two connections: a line probe, then
 * the game's own. Closing the game's accepted connection makes it exit, so the next poll sees the
 * change. StartOverride swaps GameLauncher's start step for the length of a test and restores it
 * on disposal. Because that hook and ClientLimit's slots are process-wide, the class sits in the
 * "Processes" xUnit collection, whose tests do not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using PeldeVo;
using PeldeVo.Core;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>Saved accounts and the monitor's supervision of the games it starts.</summary>
    [Collection("Processes")]
    public class AccountTests
    {
        /// <summary>
        /// Only slot 3 is written, then the vault is reloaded from disk several times, so each
        /// assertion sees what was persisted rather than the in-memory vault.
        /// </summary>
        [Fact]
        public void VaultKeepsSlotsWithTheirPasswordProtected()
        {
            using (var dir = new TempDir())
            {
                var vault = new AccountVault(dir.Root);
                vault.UpdateSlot(3, username: "captain", password: "s3cret-pw", lineId: "line2", charIdx: 2,
                    fenvotixAccount: null, completed: true, autoRelogin: false);

                // The raw file must not contain the password, yet GetPassword(null) on a reloaded
                // slot recovers it below, so the vault keeps it in a form it can reverse.
                Assert.DoesNotContain("s3cret-pw", File.ReadAllText(vault.FilePath));
                AccountSlot slot = AccountVault.Load(dir.Root).Slots[3];
                // A loaded vault always has DefaultMaxClients slots, even though only slot 3 was
                // ever written.
                Assert.Equal(ClientLimit.DefaultMaxClients, AccountVault.Load(dir.Root).Slots.Count);
                Assert.Equal("captain", slot.Username);
                Assert.Equal("s3cret-pw", slot.GetPassword(null));
                Assert.Equal("line2", slot.LineId);
                // The charIdx passed to UpdateSlot comes back as AutoLoginCharacterIndex.
                Assert.Equal(2, slot.AutoLoginCharacterIndex);
                Assert.False(slot.AutoRelogin);
                // A slot that was never written yields an empty password, not null.
                Assert.Equal("", AccountVault.Load(dir.Root).Slots[0].GetPassword(null));
            }
        }

        [Fact]
        public void MonitorLaunchesSupervisesRelaunchesAndStopsOnKick()
        {
            // The port is handed to GameClient.Write, so games launched from dir connect back to
            // this listener.
            TcpListener listener = GameClient.Listen();
            int port = GameClient.PortOf(listener);
            using (var dir = new TempDir())
            using (new StartOverride())
            {
                GameClient.Write(dir, port);
                var vault = new AccountVault(dir.Root);
                // Slot 0 on line1 with the last argument, autoRelogin, set to true; that flag is
                // what lets the monitor start the game again after a disconnect.
                vault.UpdateSlot(0, "captain", "pw", "line1", 0, null, true, true);
                // Reads the lines.json that GameClient.Write put in dir; the same manifest is
                // passed to every poll.
                LineManifest lines = LineManifest.FromJson(File.ReadAllText(dir.Path("lines.json")));
                var monitor = new AccountMonitor(vault) { Lines = lines };
                AccountProcessEntry entry = monitor.Entries[0];
                var seen = new List<AccountProcessState>();
                // Records the entry's state each time the monitor is about to launch; the expected
                // sequence later shows the hook runs once per launch, while the entry is
                // Launching.
                monitor.BeforeLaunch = lineId => seen.Add(entry.State);

                // A launch counts one client against line1 in monitor.Usage at once, before the
                // game has connected.
                monitor.Launch(0, dir.Root, GameClient.GameExe);
                Assert.Equal(AccountProcessState.Launched, entry.State);
                Assert.Equal(1, monitor.Usage.GetCount("line1"));
                TcpClient first = AcceptGame(listener);
                // The game's process must show up among the owners of established connections on
                // this port before the poll runs.
                Assert.Contains(entry.ProcessId, NetWatch.GetEstablishedPids(new[] { port }));
                // With the game connected, one poll moves the entry from Launched to Running.
                CoreCompat.PollAndSuperviseCompat(monitor, dir.Root, lines);
                Assert.Equal(AccountProcessState.Running, entry.State);

                // The server cuts the connection: the game ends and, with auto-relogin, is started again.
                int firstPid = entry.ProcessId;
                // Closing the server side ends the game; waiting for the exit keeps the next poll
                // from racing it.
                first.Close();
                WaitForExit(firstPid);
                // The poll sees the exit and, with auto-relogin on, starts a new process at once:
                // the entry is back to Launched with a different pid.
                CoreCompat.PollAndSuperviseCompat(monitor, dir.Root, lines);
                Assert.Equal(AccountProcessState.Launched, entry.State);
                Assert.NotEqual(firstPid, entry.ProcessId);
                Assert.Equal(new[] { AccountProcessState.Launching, AccountProcessState.Launching }, seen.ToArray());

                // Cut again soon after connecting: logged in elsewhere, so the slot stops.
                TcpClient second = AcceptGame(listener);
                // Poll once while connected so the entry is running before the cut.
                CoreCompat.PollAndSuperviseCompat(monitor, dir.Root, lines);
                int secondPid = entry.ProcessId;
                second.Close();
                WaitForExit(secondPid);
                // This time the slot is Stopped rather than relaunched, its status text carries
                // the marker checked below, and line1's usage count drops back to zero.
                CoreCompat.PollAndSuperviseCompat(monitor, dir.Root, lines);
                Assert.Equal(AccountProcessState.Stopped, entry.State);
                Assert.Contains("頂號", entry.StatusText);
                Assert.False(entry.IsRunning);
                Assert.Equal(0, monitor.Usage.GetCount("line1"));
            }
            // Stopped only after the using block, so the listener outlives every game started from
            // dir.
            listener.Stop();
        }

        /// <summary>
        /// Covers two ways a launch is held back: no free client slot gives Queuing, and no line
        /// with room gives LinesExhausted.
        /// </summary>
        [Fact]
        public void MonitorQueuesAtTheClientLimitAndReportsExhaustedLines()
        {
            TcpListener listener = GameClient.Listen();
            using (var dir = new TempDir())
            using (new StartOverride())
            {
                GameClient.Write(dir, GameClient.PortOf(listener));
                var vault = new AccountVault(dir.Root);
                vault.UpdateSlot(0, "one", "pw", "line1", 0, null, true, true);
                vault.UpdateSlot(1, "two", "pw", "line1", 0, null, true, true);
                var monitor = new AccountMonitor(vault) { Lines = LineManifest.FromJson(File.ReadAllText(dir.Path("lines.json"))) };

                var held = new List<ClientSlot>();
                try
                {
                    // Taking all ClientLimit.MaxClients slots leaves none for the monitor, so the
                    // launch must queue instead of failing.
                    for (int i = 0; i < ClientLimit.MaxClients; i++) held.Add(ClientLimit.AcquireSlot());
                    monitor.Launch(0, dir.Root, GameClient.GameExe);
                    Assert.Equal(AccountProcessState.Queuing, monitor.Entries[0].State);
                    Assert.False(monitor.Entries[0].IsRunning);

                    // Freeing one slot lets the next poll retry the queued entry, which then
                    // launches.
                    held[0].Dispose();
                    monitor.PollAndSupervise(dir.Root, GameClient.GameExe, true, false, null, null);
                    Assert.Equal(AccountProcessState.Launched, monitor.Entries[0].State);
                }
                finally
                {
                    // Runs even when an assertion fails, so no slot stays taken for later tests in
                    // the same process.
                    foreach (ClientSlot slot in held) slot.Dispose();
                }

                // Fills line1 to DefaultMaxClients clients, which this test expects to reach its
                // cap; with no line left under its cap, the launch ends in LinesExhausted instead
                // of queuing.
                monitor.Usage.SetCount("line1", ClientLimit.DefaultMaxClients);
                monitor.Launch(1, dir.Root, GameClient.GameExe);
                Assert.Equal(AccountProcessState.LinesExhausted, monitor.Entries[1].State);
                // Stops the entry that launched from the queue, so its game does not outlive the
                // test.
                monitor.Stop(0);
                Assert.False(monitor.Entries[0].IsRunning);
            }
            listener.Stop();
        }

        /// <summary>The game's connection, after the line probe's that comes first.</summary>
        private static TcpClient AcceptGame(TcpListener listener)
        {
            // Closed at once: only the game's own connection is returned, and the caller closes
            // that one to end the game.
            GameClient.Accept(listener).Close();
            return GameClient.Accept(listener);
        }

        /// <summary>
        /// Fails the test if the process runs longer than 30 s; Process.GetProcessById throws
        /// ArgumentException when no process has that id.
        /// </summary>
        private static void WaitForExit(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid)) Assert.True(p.WaitForExit(30000));
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        /// <summary>Starts the stand-in game straight away, as GameLauncher.StartOverride allows.</summary>
        private sealed class StartOverride : IDisposable
        {
            public StartOverride()
            {
                // Starts system/game.exe under the client dir directly, without the shell, with
                // the arguments BuildArgs makes; this takes the place of GameLauncher's own start
                // for as long as the object lives.
                GameLauncher.StartOverride = (dir, user, pwd, line, character, bot) => Process.Start(new ProcessStartInfo(
                    Path.Combine(dir, "system", "game.exe"), GameLauncher.BuildArgs(user, pwd, line, character, bot)) { UseShellExecute = false });
            }

            public void Dispose()
            {
                // Clears the hook so later tests go through GameLauncher's normal start.
                GameLauncher.StartOverride = null;
            }
        }
    }
}
