/*
 * Exercises the signed client file list. It covers building the list from a directory tree in text
 * or JSON form, writing and signing it, loading it back with a signature check, and comparing its
 * records with the files on disk. SignedClient and SignList are shared helpers that other test
 * classes call to get a tree with a valid list and signature. The last two tests pin SafePath's
 * rules for relative paths and symbolic links.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PeldeVo.Core;
using PeldeVo.Publish;
using Xunit;

namespace PeldeVo.Core.Tests
{
    public class ClientFilesTests
    {
        /// <summary>
        /// A small client tree with the launcher, the game and an asset-class file, and its
        /// signed scripts/client.files; returns the list's path.
        /// </summary>
        internal static string SignedClient(TempDir dir, ClientFilesFormat format = ClientFilesFormat.Text)
        {
            dir.Write("peldevo.exe", "launcher");
            dir.Write("system/game.exe", "game binary");
            dir.Write("data/map.txt", "asset");
            return SignList(dir, format);
        }

        /// <summary>Builds, writes and signs scripts/client.files over the tree; returns its path.</summary>
        internal static string SignList(TempDir dir, ClientFilesFormat format = ClientFilesFormat.Text)
        {
            // The list lives inside the tree it describes, at
            // ClientFilesManifest.DefaultRelativePath.
            string list = dir.Path(ClientFilesManifest.DefaultRelativePath);
            ClientFilesManifest.Build(dir.Root, new ClientFilesOptions { Format = format }).Write(list);
            // Signing must follow Write, since the signature covers the written bytes; it is
            // stored next to the list with a .sig suffix.
            Publisher.Sign(RsaKeyDomain.FileList, list);
            return list;
        }

        [Theory]
        [InlineData(ClientFilesFormat.Text)]
        [InlineData(ClientFilesFormat.Json)]
        public void SignedListLoadsAndReportsMissingAndChangedFiles(ClientFilesFormat format)
        {
            using (var dir = new TempDir())
            {
                string list = SignedClient(dir, format);
                ClientFilesManifest loaded = ClientFilesManifest.LoadAndVerify(list);
                Assert.Equal(format, loaded.Format);
                // Entries are in ordinal path order with forward slashes.
                Assert.Equal(new[] { "data/map.txt", "peldevo.exe", "system/game.exe" }, loaded.Entries.Select(e => e.Path));
                Assert.False(loaded.Find("data/map.txt").IsLaunchClass);
                // Passing true asks for a full scan, which also covers asset-class records such as
                // data/map.txt.
                Assert.True(loaded.VerifyAgainstDisk(dir.Root, true).Ok);

                File.Delete(dir.Path("data/map.txt"));
                // Same length with one letter's case changed: the file is reported as mismatched,
                // not missing, so content is compared and not just size.
                dir.Write("system/game.exe", "game binarY");
                ClientFilesVerifyReport full = loaded.VerifyAgainstDisk(dir.Root, true);
                Assert.False(full.Ok);
                Assert.Equal(new[] { "data/map.txt" }, full.Missing);
                Assert.Equal(new[] { "system/game.exe" }, full.Mismatched);
                // Without a full scan the asset-class record is not looked at.
                ClientFilesVerifyReport launch = loaded.VerifyAgainstDisk(dir.Root, false);
                // Only peldevo.exe and system/game.exe are launch-class, so two records are
                // checked and the deleted asset goes unreported.
                Assert.Equal(2, launch.Checked);
                Assert.Empty(launch.Missing);

                byte[] bytes = File.ReadAllBytes(list);
                // Flipping one bit in the middle of the signed list must make loading fail the
                // signature check.
                bytes[bytes.Length / 2] ^= 1;
                File.WriteAllBytes(list, bytes);
                Assert.Throws<CryptographicException>(() => ClientFilesManifest.LoadAndVerify(list));

                // A file name outside printable ASCII: the JSON list carries it, the text format
                // refuses it rather than write a list that its parser could not read back.
                dir.Write("data/地圖.txt", "asset");
                if (format == ClientFilesFormat.Text) Assert.Throws<InvalidDataException>(() => SignList(dir, format));
                else Assert.NotNull(ClientFilesManifest.LoadAndVerify(SignList(dir, format)).Find("data/地圖.txt"));
            }
        }

        [Theory]
        [InlineData("/a")]
        [InlineData(@"\a")]
        [InlineData("C:a")]
        [InlineData("a/../b")]
        [InlineData("./a")]
        [InlineData("a//b")]
        [InlineData("")]
        [InlineData("a\u0001b")]
        public void SafePathRefusesUnsafeForms(string path)
        {
            // Refused in turn: a path rooted with either slash, a drive-relative path, a .. or .
            // segment, an empty segment, empty input and a control character.
            Assert.Throws<ArgumentException>(() => SafePath.Normalize(path));
        }

        [Fact]
        public void SafePathNormalizesSeparatorsAndRefusesLinks()
        {
            // Backslashes become forward slashes; letter case is left as it is.
            Assert.Equal("system/Game.exe", SafePath.Normalize(@"system\Game.exe"));
            using (var dir = new TempDir())
            {
                dir.Write("real/f.txt", "x");
                // Creates link as a symbolic link to real with the ln tool, so this test needs a
                // Unix-like system.
                using (var ln = Process.Start(new ProcessStartInfo("ln", "-s real link") { WorkingDirectory = dir.Root, UseShellExecute = false }))
                {
                    ln.WaitForExit();
                }
                SafePath.NoLinks(dir.Path("real/f.txt"));
                // The same file reached through the link is refused with an IOException.
                Assert.Throws<IOException>(() => SafePath.NoLinks(dir.Path("link/f.txt")));
            }
        }
    }
}
