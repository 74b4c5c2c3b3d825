/*
 * Exercises the update pipeline end to end: it builds and signs a manifest offline, then publishes
 * client trees to the nginx fixture and heals client folders from them. xunit creates one
 * StandInServer for the whole class and a new instance of this class per test. Each test therefore
 * gets its own TempDir and SecureHttpClient, released in Dispose, while the served folder is
 * shared, so each test publishes under its own folder name. Most tests follow one order: write a
 * tree, publish and fetch the verified manifest, prepare a workspace, run
 * UpdateSelfHealer.HealAsync, then assert on its report and on the disk.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PeldeVo.Publish;
using Xunit;

namespace PeldeVo.Core.Tests
{
    public sealed class UpdatePipelineTests : IClassFixture<StandInServer>, IDisposable
    {
        private readonly StandInServer server;
        private readonly TempDir temp = new TempDir();
        private readonly SecureHttpClient http = new SecureHttpClient();

        public UpdatePipelineTests(StandInServer server)
        {
            this.server = server;
        }

        public void Dispose()
        {
            http.Dispose();
            temp.Dispose();
        }

        [Fact]
        public void BuiltManifestReloadsSignedAndRebuildsToTheSameParts()
        {
            string root = StandInServer.WriteClientTree(temp.Path("client"), StandInServer.RandomBytes(4000, 1));
            // Five files at two per part give three parts (2 + 2 + 1), which the PartCount
            // assertion relies on; the delete entry must survive the signed round trip.
            var options = new UpdateManifestBuildOptions { BaseUrl = "https://localhost/u/", MaxFilesPerPart = 2 };
            options.Delete.Add("old/legacy.dat");
            UpdateManifest built = UpdateManifest.Build(root, temp.Path("parts"), options);
            string path = temp.Path(UpdateManifest.DefaultFileName);
            built.Write(path);
            // Signing writes the signature beside the manifest, and LoadAndVerify reads both, so
            // equal serializations show the round trip lost nothing.
            Publisher.Sign(RsaKeyDomain.Update, path);

            Assert.Equal(built.Serialize(), UpdateManifest.LoadAndVerify(path).Serialize());
            Assert.Equal(3, built.PartCount);
            foreach (UpdatePart part in built.Parts)
            {
                // Each part's recorded hash must match the archive written to the parts folder.
                Assert.Equal(part.Sha256, FenvotixHash.FileHex(temp.Path("parts/" + part.FileName)));
            }
            // Part ids depend on the bytes alone, not on when the files were written or packed.
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // Every file gets the same fixed modification time, which differs from the time it
                // was actually written.
                File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            }
            UpdateManifest rebuilt = UpdateManifest.Build(root, temp.Path("parts2"), options);
            Assert.Equal(built.Parts.Select(p => p.PartId), rebuilt.Parts.Select(p => p.PartId));

            // One appended byte breaks the signature, so loading must now throw.
            File.AppendAllText(path, " ");
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => UpdateManifest.LoadAndVerify(path));
        }

        [Fact]
        public async Task HealFillsAnEmptyClientRootResumingAnInterruptedPartDownload()
        {
            string source = StandInServer.WriteClientTree(temp.Path("source"), StandInServer.RandomBytes(4000, 1));
            UpdateManifest manifest = await server.PublishAndFetchAsync("fill", source, http);
            UpdatePart part = Assert.Single(manifest.Parts);
            byte[] partBytes = File.ReadAllBytes(Path.Combine(server.WwwDirectory, "fill", "parts", part.FileName));
            // The first half of the real part is planted under the partial name so the healer
            // resumes from it; for example, a 10000-byte part gives half = 5000, so
            // ResumedFromBytes is 5000 and 5000 bytes are fetched.
            int half = partBytes.Length / 2;
            var workspace = new UpdateWorkspace(temp.Path("client"));
            string partial = TempDir.WriteFile(workspace.PartsDirectory, part.FileName + UpdateWorkspace.PartialSuffix, partBytes.Take(half).ToArray());

            // The client root is empty, so every manifest file counts as missing.
            UpdateSelfHealRunReport run = await new UpdateSelfHealer(workspace).HealAsync(manifest, null, http, null, CancellationToken.None);

            Assert.Equal(manifest.FileCount, run.Scan.MissingFiles.Count);
            Assert.Equal(new[] { Path.GetFileName(partial) }, run.Scan.ResumablePartialsFound);
            PartDownloadReport download = Assert.Single(run.Downloads);
            Assert.Equal(half, download.ResumedFromBytes);
            Assert.Equal(partBytes.Length - half, download.BytesDownloadedOverNetwork);
            Assert.Equal(manifest.FileCount, run.HealedFileCount);
            foreach (UpdateFileEntry file in manifest.Files)
            {
                Assert.Equal(file.Sha256, FenvotixHash.FileHex(workspace.ResolveTarget(file.Path)));
            }
            // After extraction both the partial and the finished archive are gone, and the pending
            // marker is cleared.
            Assert.False(File.Exists(partial) || File.Exists(workspace.PartArchivePath(part.PartId)));
            Assert.True(run.PendingMarkerCleared);
        }

        [Fact]
        public async Task HealRepairsChangedAndMissingFilesDeletesObsoleteOnesAndFastSkipsTheRest()
        {
            string source = StandInServer.WriteClientTree(temp.Path("source"), StandInServer.RandomBytes(4000, 1));
            UpdateManifest manifest = await server.PublishAndFetchAsync("repair", source, http);
            // Install copies the source tree, including the scripts/client.files list that
            // publishing left there, so the client starts identical to the published version.
            string root = Install(source, temp.Path("client"));
            var workspace = new UpdateWorkspace(root);
            var healer = new UpdateSelfHealer(workspace);
            ClientFilesManifest clientFiles = ClientFilesManifest.LoadAndVerify(Path.Combine(root, "scripts", "client.files"));
            // The first run on the intact install hashes every file and finds nothing to repair;
            // the fast skip of the second run is measured against it.
            UpdateSelfHealRunReport first = await healer.HealAsync(manifest, null, http, clientFiles, CancellationToken.None);
            Assert.False(first.Scan.NeedsRepair);
            Assert.Equal(manifest.FileCount, first.Scan.HashedOnDiskCount);

            // Sets up two damages (one changed file, one missing), one obsolete file, and a
            // pending marker naming the version, which the next scan reads as an interrupted
            // install.
            TempDir.WriteFile(root, @"data\readme.txt", Encoding.UTF8.GetBytes("changed"));
            File.Delete(Path.Combine(root, "system", "game.exe"));
            TempDir.WriteFile(root, @"old\legacy.dat", new byte[] { 1 });
            File.WriteAllText(workspace.PendingPath, manifest.Version);
            // The same manifest with old/legacy.dat added to the delete list; every other field is
            // copied unchanged.
            var withDelete = new UpdateManifest(manifest.Version, manifest.Generated, manifest.BaseUrl, manifest.Parts, manifest.Files,
                manifest.Launcher, new[] { "old/legacy.dat" }, manifest.Dirs);
            // A ConcurrentQueue accepts Enqueue calls from several threads at once.
            var progress = new ConcurrentQueue<UpdateHealProgress>();
            UpdateSelfHealRunReport second = await healer.HealAsync(withDelete, null, http, clientFiles, progress.Enqueue, CancellationToken.None);

            Assert.True(second.Scan.InterruptedInstallDetected);
            Assert.Equal(new[] { "data/readme.txt" }, second.Scan.MismatchedFiles);
            Assert.Equal(new[] { "system/game.exe" }, second.Scan.MissingFiles);
            // All files except the two damaged ones are skipped without hashing, and exactly those
            // two are extracted again.
            Assert.Equal(manifest.FileCount - 2, second.Scan.FastSkippedCount);
            Assert.Equal(2, second.HealedFileCount);
            Assert.Equal(2, progress.Count(p => p.Phase == "extract"));
            Assert.Contains(progress, p => p.Phase == "download" && p.CompletedDownloadBytes == p.TotalDownloadBytes);
            Assert.Equal(new[] { "old/legacy.dat" }, second.DeletedLegacyFiles);
            Assert.False(File.Exists(Path.Combine(root, "old", "legacy.dat")));
            Assert.True(second.PendingMarkerCleared);
            // The final check against the signed client list must pass and cover every listed
            // file.
            Assert.True(second.FinalClientFilesReport.Ok);
            Assert.Equal(clientFiles.Count, second.FinalClientFilesReport.Checked);
        }

        [Fact]
        public async Task HealBringsAnInstalledClientToANewerPublishedVersionCheckedAgainstTheServedList()
        {
            string source = StandInServer.WriteClientTree(temp.Path("source"), StandInServer.RandomBytes(4000, 1));
            // The first publish only fills the served folder and leaves the list in the source
            // tree for Install; its manifest is not kept.
            await server.PublishAndFetchAsync("upgrade", source, http);
            string root = Install(source, temp.Path("client"));
            // The next version: two changed files and a new one.
            TempDir.WriteFile(source, @"data\readme.txt", Encoding.UTF8.GetBytes("version 2"));
            TempDir.WriteFile(source, @"system\game.exe", StandInServer.RandomBytes(5000, 6));
            TempDir.WriteFile(source, @"data\new.bin", StandInServer.RandomBytes(700, 7));
            // Republishing to the same folder replaces the served manifest, parts and list with
            // those of the new version.
            UpdateManifest manifest = await server.PublishAndFetchAsync("upgrade", source, http);

            // As the repair page does: the list of the manifest's version, fetched beside it.
            SignedDocument list = await http.GetSignedAsync(server.BaseUrl + "upgrade/" + ClientFilesManifest.DefaultRelativePath,
                RsaKeyDomain.FileList, ClientFilesManifest.MaxListBytes, null, CancellationToken.None);
            ClientFilesManifest clientFiles = ClientFilesManifest.VerifyAndParse(list.Data, list.Signature);
            UpdateSelfHealRunReport run = await new UpdateSelfHealer(new UpdateWorkspace(root)).HealAsync(manifest, null, http, clientFiles, CancellationToken.None);

            Assert.Equal(new[] { "data/new.bin" }, run.Scan.MissingFiles);
            // Besides the two changed files, the client list and its signature changed with the
            // version; the order of MismatchedFiles is not fixed, so it is sorted ordinally before
            // comparing.
            Assert.Equal(new[] { "data/readme.txt", "scripts/client.files", "scripts/client.files.sig", "system/game.exe" },
                run.Scan.MismatchedFiles.OrderBy(f => f, StringComparer.Ordinal));
            Assert.True(run.FinalClientFilesReport.Ok);
            // The installed list ends up identical, byte for byte, to the served one.
            Assert.Equal(list.Data, File.ReadAllBytes(Path.Combine(root, "scripts", "client.files")));
        }

        /// <summary>An installed client: the published tree with its signed list; returns its root.</summary>
        private static string Install(string source, string root)
        {
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Substring drops the source root and its separator to leave the relative path, so
                // <source>/data/big.bin becomes data/big.bin.
                TempDir.WriteFile(root, file.Substring(source.Length + 1), File.ReadAllBytes(file));
            }
            return root;
        }

        [Fact]
        public async Task HealRefusesAServedPartThatDiffersFromTheManifest()
        {
            string source = StandInServer.WriteClientTree(temp.Path("source"), StandInServer.RandomBytes(4000, 1));
            UpdateManifest manifest = await server.PublishAndFetchAsync("badpart", source, http);
            string served = Path.Combine(server.WwwDirectory, "badpart", "parts", manifest.Parts[0].FileName);
            byte[] bytes = File.ReadAllBytes(served);
            // XOR with 0xFF always changes the byte, so the served part no longer matches its
            // manifest hash.
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(served, bytes);
            var workspace = new UpdateWorkspace(temp.Path("client"));

            await Assert.ThrowsAsync<PartVerificationException>(() => new UpdateSelfHealer(workspace).HealAsync(manifest, null, http, null, CancellationToken.None));

            // A rejected part leaves nothing in the parts folder and no file extracted into the
            // client root.
            Assert.Empty(Directory.GetFiles(workspace.PartsDirectory));
            Assert.False(File.Exists(Path.Combine(workspace.ClientRoot, "peldevo.exe")));
            // The marker stays, so the next scan treats the run as interrupted.
            Assert.True(File.Exists(workspace.PendingPath));
        }

        [Fact]
        public async Task HealRefusesWhenTheDriveLacksTheSafetyMargin()
        {
            string source = StandInServer.WriteClientTree(temp.Path("source"), StandInServer.RandomBytes(4000, 1));
            UpdateManifest manifest = await server.PublishAndFetchAsync("space", source, http);
            var workspace = new UpdateWorkspace(temp.Path("client"));
            var options = new UpdateSelfHealOptions();
            // Room for the download and the staging copies, but not for the margin on top.
            options.DiskSpaceOptions.FreeSpaceProvider = path => manifest.TotalDownloadSize + manifest.TotalSize;

            await Assert.ThrowsAsync<InsufficientDiskSpaceException>(() => new UpdateSelfHealer(workspace, options).HealAsync(manifest, null, http, null, CancellationToken.None));

            // The refusal comes before any download and before the pending marker is written.
            Assert.Empty(Directory.GetFiles(workspace.PartsDirectory));
            Assert.False(File.Exists(workspace.PendingPath));
        }

        [Fact]
        public async Task SecureHttpClientFollowsNoRedirectAndRefusesPlainHttp()
        {
            TempDir.WriteFile(server.WwwDirectory, "plain.txt", new byte[] { 1 });
            RedirectForbiddenException redirect = await Assert.ThrowsAsync<RedirectForbiddenException>(
                () => http.GetBytesAsync(server.BaseUrl + "redirect/plain.txt", 1024, null, CancellationToken.None));
            Assert.Equal(302, redirect.StatusCode);
            await Assert.ThrowsAsync<HttpsRequiredException>(
                () => http.GetBytesAsync("http" + server.BaseUrl.Substring("https".Length) + "plain.txt", 1024, null, CancellationToken.None));
        }

        [Fact]
        public async Task NewsAreFetchedOverHttpsOnly()
        {
            TempDir.WriteFile(server.WwwDirectory, "news.json",
                Encoding.UTF8.GetBytes("[{\"id\":1,\"title\":\"維護公告\",\"category\":\"notice\"},{\"id\":2,\"title\":\"新活動\"}]"));

            // The second item has no category and is still parsed; the titles keep the document's
            // order.
            var news = await NewsAndReleaseNotesService.FetchNewsAsync(server.BaseUrl + "news.json");

            Assert.Equal(new[] { "維護公告", "新活動" }, news.Select(n => n.Title));
            await Assert.ThrowsAsync<HttpsRequiredException>(() => NewsAndReleaseNotesService.FetchNewsAsync("http://localhost/news.json"));
        }

        [Fact]
        public async Task PromoMediaIsDownloadedOnceThenServedFromTheCache()
        {
            // A fresh file name each run means the media cache holds no earlier copy of it.
            string name = Guid.NewGuid().ToString("N") + ".mp4";
            byte[] video = StandInServer.RandomBytes(4096, 5);
            string served = TempDir.WriteFile(server.WwwDirectory, name, video);

            string cached = await OfficialSiteService.EnsureMediaCachedAsync(server.BaseUrl + name);
            Assert.NotNull(cached);
            try
            {
                Assert.Equal(video, File.ReadAllBytes(cached));
                // With the served file deleted, the second call can succeed only from the cache,
                // so it returns the same path.
                File.Delete(served);
                Assert.Equal(cached, await OfficialSiteService.EnsureMediaCachedAsync(server.BaseUrl + name));
                // A plain-http URL yields null rather than an exception.
                Assert.Null(await OfficialSiteService.EnsureMediaCachedAsync("http://localhost/" + name));
            }
            finally
            {
                // The cached copy is removed whatever the outcome, so later runs start without it.
                File.Delete(cached);
            }
        }
    }
}
