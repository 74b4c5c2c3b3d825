/*
 * Checks ClientProtection.VerifyForLaunch, the gate run on a client tree before a game starts. A
 * tree built by ClientFilesTests.SignedClient passes, and each kind of tampering raises an
 * exception that names the file at fault. A file's verdict is cached until Invalidate drops it.
 */
using System;
using System.IO;
using PeldeVo.Core;
using Xunit;

namespace PeldeVo.Core.Tests
{
    public class ClientProtectionTests
    {
        [Fact]
        public void SignedClientPassesTheGate()
        {
            using (var dir = new TempDir())
            {
                ClientFilesTests.SignedClient(dir);
                ClientProtection.VerifyForLaunch(dir.Root);
            }
        }

        [Theory]
        [InlineData("proxy", null)]
        [InlineData("unsigned", "scripts/client.files.sig")]
        [InlineData("altered", "scripts/client.files")]
        [InlineData("changed", "system/game.exe")]
        [InlineData("resized", "system/game.exe")]
        public void GateRefusesATamperedClient(string tamper, string blamed)
        {
            using (var dir = new TempDir())
            {
                string list = ClientFilesTests.SignedClient(dir);
                switch (tamper)
                {
                    // A d3d9.dll in the tree root counts as a proxy DLL. Its exception carries no
                    // file path, and the cast in the assertion succeeds, so
                    // ProxyDllDetectedException derives from ClientIntegrityException.
                    case "proxy": dir.Write("d3d9.dll", "proxy"); break;
                    case "unsigned": File.Delete(list + ".sig"); break;
                    // Appends a well-formed extra record, so the list still parses but no longer
                    // matches its signature; the list itself is blamed.
                    case "altered": File.AppendAllText(list, "A " + new string('0', 64) + " 1 extra.txt\n"); break;
                    // A same-size content change and, in the next case, a size change; both blame
                    // the game binary.
                    case "changed": dir.Write("system/game.exe", "game binarY"); break;
                    case "resized": dir.Write("system/game.exe", "game binary!"); break;
                }
                Exception ex = Record.Exception(() => ClientProtection.VerifyForLaunch(dir.Root));
                Assert.IsType(blamed == null ? typeof(ProxyDllDetectedException) : typeof(ClientIntegrityException), ex);
                Assert.Equal(blamed, ((ClientIntegrityException)ex).FilePath);
            }
        }

        [Fact]
        public void VerifiedFileIsCachedUntilInvalidated()
        {
            using (var dir = new TempDir())
            {
                ClientFilesTests.SignedClient(dir);
                // A whole-second stamp: Mono sets times at microsecond precision only.
                string game = dir.Path("system/game.exe");
                // A fixed time stamp lets the rewrite below restore the exact same size and time.
                var stamp = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(game, stamp);
                ClientProtection.VerifyForLaunch(dir.Root);

                dir.Write("system/game.exe", "game binarY");
                File.SetLastWriteTimeUtc(game, stamp);
                // Same size and time stamp: the cached verdict stands until the cache is dropped.
                ClientProtection.VerifyForLaunch(dir.Root);
                // After Invalidate the file is checked afresh and the changed content is caught.
                ClientProtection.Invalidate(dir.Root);
                Assert.Throws<ClientIntegrityException>(() => ClientProtection.VerifyForLaunch(dir.Root));
            }
        }
    }
}
