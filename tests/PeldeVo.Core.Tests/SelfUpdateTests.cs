/*
 * Exercises LauncherSelfUpdater and CoreCompat against a launcher published through the shared
 * StandInServer fixture. Each test starts from a signed OldLauncher in a folder with non-ASCII
 * characters. The updater's flow is Inspect, then StageAndVerifyAsync or StageBytesAndVerify, then
 * either ApplyInProcessAtomicSwap or a batch script that moves the staged exe and signature into
 * place. The checks cover staged and backup paths, rollback when a rename fails, and the exact cmd
 * text written for a swap, including the UTF-8 code page, escaping and exit codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PeldeVo.Publish;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>
    /// xUnit shares one StandInServer across the class but creates a new instance per test. Each
    /// test therefore gets its own TempDir and live launcher, which Dispose removes.
    /// </summary>
    public sealed class SelfUpdateTests : IClassFixture<StandInServer>, IDisposable
    {
        /// <summary>
        /// Two distinct launcher images: the one installed before each test and the one the server
        /// publishes.
        /// </summary>
        private static readonly byte[] OldLauncher = StandInServer.RandomBytes(3500, 10);
        private static readonly byte[] NewLauncher = StandInServer.RandomBytes(4000, 11);
        private readonly StandInServer server;
        private readonly TempDir temp = new TempDir();
        private readonly string liveExe;

        public SelfUpdateTests(StandInServer server)
        {
            this.server = server;
            // A launcher folder with non-ASCII characters, as under a localized user directory.
            liveExe = temp.Write("install 遊戲/PeldeVo.exe", OldLauncher);
            // The live exe starts with a detached .sig signed with the Update key, the pair a swap
            // moves together.
            File.WriteAllBytes(liveExe + ".sig", Publisher.SignBytes(RsaKeyDomain.Update, OldLauncher));
        }

        public void Dispose()
        {
            temp.Dispose();
        }

        /// <summary>cmd is switched to UTF-8 before the script's first non-ASCII character.</summary>
        private static void AssertReadAsUtf8(string script)
        {
            // First throws when no character is above 0x7E; here the non-ASCII folder name always
            // supplies one.
            int firstNonAscii = script.IndexOf(script.First(c => c > 0x7E));
            // IndexOf returns -1 when the chcp line is missing, which falls outside the range and
            // fails the check.
            Assert.InRange(script.IndexOf("chcp 65001 >NUL", StringComparison.Ordinal), 0, firstNonAscii);
        }

        [Fact]
        public async Task ServedLauncherIsInspectedStagedVerifiedAndSwappedIn()
        {
            using (var http = new SecureHttpClient())
            {
                string name = "self-" + Guid.NewGuid().ToString("N");
                // Publishes a client tree built around NewLauncher under a fresh name and reads
                // its manifest back.
                UpdateManifest manifest = await server.PublishAndFetchAsync(name, StandInServer.WriteClientTree(temp.Path("source"), NewLauncher), http);
                var updater = new LauncherSelfUpdater(liveExe);

                SelfUpdateCheckResult check = updater.Inspect(manifest);
                Assert.True(check.NeedsUpdate, check.Reason);
                Assert.Equal(server.BaseUrl + name + "/PeldeVo.exe", check.OfferedUrl);
                Assert.False(new LauncherSelfUpdater(liveExe, new SelfUpdateOptions { CurrentVersionOverride = "99.0.0.0" }).Inspect(manifest).NeedsUpdate);

                SelfUpdateStageReport staged = await updater.StageAndVerifyAsync(manifest, http, CancellationToken.None);
                Assert.True(staged.SelfCheck.Passed);
                // The swap runs only after staging has passed its self-check.
                SelfUpdateSwapReport swap = updater.ApplyInProcessAtomicSwap();

                Assert.True(swap.PostSwapSelfCheck.Passed);
                Assert.Equal(NewLauncher, File.ReadAllBytes(liveExe));
                // The old exe is kept at BackupExePath, and the staged pair is removed.
                Assert.Equal(OldLauncher, File.ReadAllBytes(updater.BackupExePath));
                Assert.False(File.Exists(updater.StagedExePath) || File.Exists(updater.StagedSigPath));
                // After the swap, Inspect sees the new launcher as current.
                Assert.False(updater.Inspect(manifest).NeedsUpdate);

                // A validly signed launcher other than the manifest's is staged, refused and wiped.
                string served = Path.Combine(server.WwwDirectory, name, "PeldeVo.exe");
                // The served file is replaced by OldLauncher with a valid Update signature. The
                // signature alone passes, but the bytes no longer match the manifest entry, so
                // staging must throw.
                File.WriteAllBytes(served, OldLauncher);
                File.WriteAllBytes(served + ".sig", Publisher.SignBytes(RsaKeyDomain.Update, OldLauncher));
                await Assert.ThrowsAsync<SelfUpdateException>(() => updater.StageAndVerifyAsync(manifest, http, CancellationToken.None));
                // A refused stage leaves no staged exe or signature behind.
                Assert.False(File.Exists(updater.StagedExePath) || File.Exists(updater.StagedSigPath));
            }
        }

        [Fact]
        public async Task CoreUpdateStagesTheServedCoreAndHandsTheSwapToItsScript()
        {
            using (var http = new SecureHttpClient())
            {
                string name = "core-" + Guid.NewGuid().ToString("N");
                string source = StandInServer.WriteClientTree(temp.Path("source"), NewLauncher);
                UpdateManifest manifest = await server.PublishAndFetchAsync(name, source, http);
                string launcherDir = Path.GetDirectoryName(liveExe);
                var statuses = new List<string>();

                // Returns true when the live core differs from the manifest's. statuses.Add
                // receives progress text, and -updated is passed on to the relaunch.
                Assert.True(await CoreCompat.TrySelfUpdateCoreAndShimAsync(manifest, http, server.BaseUrl + name + "/", liveExe,
                    "-updated", statuses.Add, CancellationToken.None));

                byte[] core = File.ReadAllBytes(Path.Combine(source, "peldevo.core.dll"));
                // The served core is staged beside the launcher as PeldeVo.Core.new.dll, and the
                // move into place is left to the batch script.
                Assert.Equal(core, File.ReadAllBytes(Path.Combine(launcherDir, "PeldeVo.Core.new.dll")));
                string script = File.ReadAllText(Path.Combine(launcherDir, "PeldeVo.coreupdate.bat"));
                Assert.Contains("move /y \"%NEW_CORE%\" \"%LIVE_CORE%\" >NUL", script);
                Assert.Contains("start \"\" \"%LIVE_EXE%\" -updated", script);
                AssertReadAsUtf8(script);
                // Exactly one status message is reported.
                Assert.Single(statuses);
                // The stand-in cmd.exe records the script it was handed.
                string log = Path.Combine(launcherDir, "cmd.exe.log");
                // cmd.exe.log may still be written after the call returns. It is polled up to 100
                // times at 100 ms, about ten seconds, until it contains --- end.
                for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("--- end")); i++) await Task.Delay(100);
                Assert.Contains("start \"\" \"%LIVE_EXE%\" -updated", File.ReadAllText(log));

                // A live core that already matches the manifest leaves nothing to do.
                File.WriteAllBytes(Path.Combine(launcherDir, "PeldeVo.Core.dll"), core);
                // Once the live core matches, the call returns false, and a null argument and null
                // status callback are accepted.
                Assert.False(await CoreCompat.TrySelfUpdateCoreAndShimAsync(manifest, http, server.BaseUrl + name + "/", liveExe,
                    null, null, CancellationToken.None));
            }
        }

        [Fact]
        public void FailedRenameRollsTheSwapBack()
        {
            var updater = new LauncherSelfUpdater(liveExe);
            // StageBytesAndVerify takes the manifest entry, the bytes and their signature
            // directly, so no server is needed. The entry's size and SHA-256 are those of
            // NewLauncher.
            string sha = FenvotixHash.BytesHex(NewLauncher);
            updater.StageBytesAndVerify(new UpdateLauncherEntry("PeldeVo.exe", "PeldeVo.exe", NewLauncher.Length, sha, "2.0.0.1"),
                NewLauncher, Publisher.SignBytes(RsaKeyDomain.Update, NewLauncher));
            // A folder in the live signature's place: the exe moves in, then the signature's rename fails.
            File.Delete(updater.CurrentSigPath);
            // A directory at the live .sig path makes the signature's rename fail after the exe
            // has already moved.
            Directory.CreateDirectory(updater.CurrentSigPath);

            // The swap must throw and undo its first move.
            Assert.Throws<SelfUpdateException>(() => updater.ApplyInProcessAtomicSwap());

            // The live exe holds OldLauncher again, and no backup is left behind.
            Assert.Equal(OldLauncher, File.ReadAllBytes(liveExe));
            Assert.False(File.Exists(updater.BackupExePath));
        }

        [Fact]
        public void SwapScriptMovesThePairWithRollbackExitCodesAndRelaunches()
        {
            var updater = new LauncherSelfUpdater(liveExe, new SelfUpdateOptions { RelaunchAfterSwap = true });
            // The arguments contain a quoted &, a bare & and a %. 4242 is the process id the
            // script waits on.
            string script = File.ReadAllText(updater.WriteSwapBatchScript("-x \"a & b\" & y%", 4242));

            Assert.Contains("set \"LIVE_EXE=" + liveExe + "\"", script);
            AssertReadAsUtf8(script);
            Assert.Contains("set \"NEW_SIG=" + updater.StagedSigPath + "\"", script);
            Assert.Contains("tasklist /FI \"PID eq 4242\"", script);
            // Exit 2 when the staged exe is absent.
            Assert.Contains("if not exist \"%NEW_EXE%\" exit /b 2", script);
            // Exit 3 when the live exe cannot be moved to the backup; nothing has changed yet, so
            // there is nothing to restore.
            Assert.Contains("move /y \"%LIVE_EXE%\" \"%OLD_EXE%\" >NUL" + Environment.NewLine + "  if errorlevel 1 exit /b 3", script);
            string restore = "  if exist \"%OLD_EXE%\" move /y \"%OLD_EXE%\" \"%LIVE_EXE%\" >NUL" + Environment.NewLine
                + "  if exist \"%OLD_SIG%\" move /y \"%OLD_SIG%\" \"%LIVE_SIG%\" >NUL" + Environment.NewLine;
            // If the new exe or the new signature fails to move, restore puts back whichever old
            // files exist, and the script exits with 4 or 5 respectively.
            Assert.Contains("move /y \"%NEW_EXE%\" \"%LIVE_EXE%\" >NUL" + Environment.NewLine + "if errorlevel 1 (" + Environment.NewLine + restore + "  exit /b 4", script);
            Assert.Contains("move /y \"%NEW_SIG%\" \"%LIVE_SIG%\" >NUL" + Environment.NewLine + "if errorlevel 1 (" + Environment.NewLine + restore + "  exit /b 5", script);
            // The relaunch comes last. The quoted & is left alone, the bare & becomes ^&, and % is
            // doubled so cmd keeps both literal.
            Assert.EndsWith(")" + Environment.NewLine + "start \"\" \"%LIVE_EXE%\" -x \"a & b\" ^& y%%" + Environment.NewLine + "exit /b 0" + Environment.NewLine, script);
            // Without RelaunchAfterSwap the script never starts the launcher.
            Assert.DoesNotContain("start ", File.ReadAllText(new LauncherSelfUpdater(liveExe).WriteSwapBatchScript()));
        }
    }
}
