/*
 * Repairs an installed client tree against an update manifest. ScanClientTree first deletes
 * leftover staging, temp and unusable partial-download files. It then checks each manifest file by
 * existence, size, optional client.files data, the state-cache fast path or a full SHA-256, and
 * collects broken entries plus the distinct parts that hold them. HealAsync loads the state cache,
 * runs the scan, creates directories and checks disk space. It then writes the .update.pending
 * marker, downloads the parts, extracts the broken files part by part, deletes obsolete files,
 * prunes and saves the cache, and removes the marker. The single UpdateStateCache instance is
 * shared: the scan records verified hashes in it, the extractor receives it, and HealAsync prunes
 * and saves it at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeVo.Core
{
    /// <summary>
    /// Tunables for the self-heal scan/run.
    ///
    /// <para>
    /// <see cref="ForceFullHash"/> bypasses the stat-tuple fast path and hashes
    /// every on-disk file.
    /// </para>
    ///
    /// <para>
    /// <see cref="AlwaysRehashLaunchClassFiles"/> forces a re-hash of every
    /// <c>client.files</c> entry flagged <c>launchClass</c> instead of
    /// trusting the cached <c>(size, mtime)</c> tuple. Off by default.
    /// </para>
    /// </summary>
    public sealed class UpdateSelfHealOptions
    {
        public bool ForceFullHash;
        public bool AlwaysRehashLaunchClassFiles;
        /// <summary>
        /// These three option objects are handed unchanged to the downloader, extractor and
        /// disk-space precheck that HealAsync creates.
        /// </summary>
        public ResumablePartDownloadOptions DownloadOptions = new ResumablePartDownloadOptions();
        public StreamingPartExtractOptions ExtractOptions = new StreamingPartExtractOptions();
        public DiskSpacePrecheckOptions DiskSpaceOptions = new DiskSpacePrecheckOptions();
    }

    /// <summary>
    /// Aggregated outcome of <see cref="UpdateSelfHealer.ScanClientTree"/>.
    ///
    /// <para>The scan only removes stale staging/temp files and unusable
    /// partial downloads; the caller (<see cref="UpdateSelfHealer.HealAsync"/>)
    /// turns the lists into the corresponding fetch / extract steps.</para>
    ///
    /// <para>Counters:
    /// <list type="bullet">
    ///   <item><c>FastSkippedCount</c> — fast-path hit via stat tuple.</item>
    ///   <item><c>HashedOnDiskCount</c> — full SHA-256 on-disk pass.</item>
    ///   <item><c>HashedBytesOnDisk</c> — total bytes streamed through
    ///   SHA-256.</item>
    ///   <item><c>InterruptedInstallDetected</c> — pending marker existed at
    ///   scan start.</item>
    /// </list>
    /// </para>
    /// </summary>
    public sealed class UpdateSelfHealScanReport
    {
        public List<string> StaleStagingFilesCleaned = new List<string>();
        public List<string> StaleTempFilesCleaned = new List<string>();
        public List<string> CorruptOrOrphanPartialsCleaned = new List<string>();
        /// <summary>
        /// Holds partial downloads that belong to a known part, are non-empty and are no larger
        /// than the part's declared size. They are left on disk for resuming.
        /// </summary>
        public List<string> ResumablePartialsFound = new List<string>();
        /// <summary>
        /// Drift is only recorded here, and a drifted file is still judged by size and hash like
        /// any other.
        /// </summary>
        public List<string> DriftedFromStateCache = new List<string>();
        public List<string> MissingFiles = new List<string>();
        public List<string> MismatchedFiles = new List<string>();
        /// <summary>
        /// Each missing or mismatched manifest entry is added once. PartsToFetch holds one part per
        /// distinct PartId, in the order the first broken file of each part was found.
        /// </summary>
        public List<UpdateFileEntry> FilesToRepair = new List<UpdateFileEntry>();
        public List<UpdatePart> PartsToFetch = new List<UpdatePart>();
        public bool InterruptedInstallDetected;

        public int TotalManifestFiles;
        public int FastSkippedCount;
        public int HashedOnDiskCount;
        public long HashedBytesOnDisk;

        /// <summary>
        /// HealAsync skips marker writing, download and extraction when this is false. Deletions,
        /// cache pruning, saving and final verification still run.
        /// </summary>
        public bool NeedsRepair
        {
            get { return FilesToRepair.Count > 0; }
        }

        public string Summary
        {
            get
            {
                // Invariant culture keeps the number formatting the same on every machine locale.
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "files={0} fastSkipped={1} hashed={2} ({3} B) drifted={4} missing={5} mismatched={6} partsToFetch={7} stagingCleaned={8} resumablePartials={9} interruptedPending={10}",
                    TotalManifestFiles,
                    FastSkippedCount,
                    HashedOnDiskCount,
                    HashedBytesOnDisk,
                    DriftedFromStateCache.Count,
                    MissingFiles.Count,
                    MismatchedFiles.Count,
                    PartsToFetch.Count,
                    StaleStagingFilesCleaned.Count,
                    ResumablePartialsFound.Count,
                    InterruptedInstallDetected ? "yes" : "no");
            }
        }
    }

    /// <summary>
    /// Aggregated outcome of <see cref="UpdateSelfHealer.HealAsync"/>.
    /// Captures the scan plus every part-download and extraction the run
    /// performed.
    /// </summary>
    public sealed class UpdateSelfHealRunReport
    {
        public UpdateSelfHealScanReport Scan;
        public DiskSpacePrecheckResult DiskSpace;
        public List<PartDownloadReport> Downloads = new List<PartDownloadReport>();
        public List<PartExtractionReport> Extractions = new List<PartExtractionReport>();
        public List<string> DeletedLegacyFiles = new List<string>();
        public int HealedFileCount;
        public long HealedBytes;
        public long NetworkDownloadedBytes;
        /// <summary>
        /// True only when the marker existed after the heal and was gone after the delete attempt.
        /// </summary>
        public bool PendingMarkerCleared;
        public ClientFilesVerifyReport FinalClientFilesReport;
        /// <summary>
        /// Set only when HealAsync completes. A failed final verification throws before the report
        /// is returned.
        /// </summary>
        public double ElapsedMilliseconds;

        public string Summary
        {
            get
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "scan=[{0}] healedFiles={1} healedBytes={2} netBytes={3} partsDownloaded={4} deleted={5} pendingCleared={6} ms={7:0.0}",
                    Scan == null ? "<none>" : Scan.Summary,
                    HealedFileCount,
                    HealedBytes,
                    NetworkDownloadedBytes,
                    Downloads.Count,
                    DeletedLegacyFiles.Count,
                    PendingMarkerCleared ? "yes" : "no",
                    ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// Progress snapshot the self-heal run reports while it is fetching and
    /// extracting: byte-level during download, per-file during extraction.
    /// </summary>
    public sealed class UpdateHealProgress
    {
        /// <summary><c>download</c> or <c>extract</c>.</summary>
        public string Phase;
        /// <summary>Bytes finished so far across all parts (download phase).</summary>
        public long CompletedDownloadBytes;
        /// <summary>Sum of all part sizes selected for fetch.</summary>
        public long TotalDownloadBytes;
        /// <summary>Bytes received for the part currently downloading.</summary>
        public long CurrentPartBytes;
        /// <summary>
        /// Declared size of the current part, as passed to the download callback. During extraction
        /// it is the manifest part size.
        /// </summary>
        public long CurrentPartSize;
        /// <summary>
        /// 1-based position in the list of parts to fetch, and it is the same number in both
        /// phases.
        /// </summary>
        public int CurrentPartIndex;
        public int TotalParts;
        /// <summary>Average throughput since the download phase started.</summary>
        public double BytesPerSecond;

        /// <summary>Files finished in the extract phase (across all parts).</summary>
        public int ExtractedFiles;
        /// <summary>
        /// Count of every entry queued for repair, across all parts.
        /// </summary>
        public int TotalFilesToRepair;
        /// <summary>
        /// Relative path of the file just extracted. It stays null during the download phase.
        /// </summary>
        public string CurrentFile;
    }

    /// <summary>
    /// Top-level orchestrator for repairing the client tree against a
    /// manifest.
    ///
    /// Steps:
    /// <list type="number">
    ///   <item>Clean stale staging/temp files and unusable
    ///         <c>*.part.zip.partial</c> downloads.</item>
    ///   <item>Verify every manifest file: size + mtime fast path via the
    ///         state cache, full SHA-256 otherwise.</item>
    ///   <item>Download every part containing at least one missing or
    ///         mismatched file.</item>
    ///   <item>Extract the broken files from each downloaded part.</item>
    ///   <item>Delete files the manifest marks obsolete, prune the state
    ///         cache, save it, and remove the <c>.update.pending</c>
    ///         marker.</item>
    ///   <item>Verify <c>client.files</c> against disk when supplied.</item>
    /// </list>
    /// </summary>
    public sealed class UpdateSelfHealer
    {
        private readonly UpdateWorkspace workspace;
        private readonly UpdateSelfHealOptions options;

        public UpdateSelfHealer(UpdateWorkspace workspace, UpdateSelfHealOptions options = null)
        {
            if (workspace == null) throw new ArgumentNullException("workspace");
            this.workspace = workspace;
            // A null options argument means all defaults.
            this.options = options ?? new UpdateSelfHealOptions();
        }

        public UpdateWorkspace Workspace
        {
            get { return workspace; }
        }

        public UpdateSelfHealOptions Options
        {
            get { return options; }
        }

        /// <summary>
        /// Scans the client tree against the manifest and reports which files
        /// need repair and which parts must be fetched. Removes stale staging
        /// and temp files and unusable partial downloads along the way, and
        /// records freshly verified hashes in <paramref name="stateCache"/>.
        /// </summary>
        public UpdateSelfHealScanReport ScanClientTree(
            UpdateManifest manifest,
            UpdateStateCache stateCache,
            ClientFilesManifest clientFiles = null)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            // Directories are ensured before any scanning, so the Directory.Exists checks and the
            // file lookups below run against the full workspace layout.
            workspace.EnsureDirectories();
            SafePath.NoLinks(workspace.ClientRoot);

            UpdateSelfHealScanReport report = new UpdateSelfHealScanReport();
            report.TotalManifestFiles = manifest.FileCount;
            // This is read before cleanup and before HealAsync writes its own marker. A true value
            // therefore means a previous run left the marker behind.
            report.InterruptedInstallDetected = File.Exists(workspace.PendingPath);

            // Cleanup happens before the per-file checks, so leftover staging and temp files are
            // already gone when the scan reaches them.
            CleanStaleStagingAndTempFiles(report);
            InspectPartialDownloads(manifest, report);

            // This is null when clientFiles is not supplied, which turns off every client.files
            // check below.
            Dictionary<string, ClientFileEntry> clientIndex = BuildClientFilesIndex(clientFiles);

            // Tracks which part ids are already queued, so each part is added to PartsToFetch only
            // once.
            HashSet<string> neededPartIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (UpdateFileEntry entry in manifest.Files)
            {
                string target = workspace.ResolveTarget(entry.Path);
                FileInfo fi = new FileInfo(target);
                // A missing file goes straight to repair without being hashed.
                if (!fi.Exists)
                {
                    report.MissingFiles.Add(entry.Path);
                    QueueRepair(manifest, entry, neededPartIds, report);
                    continue;
                }

                long size = fi.Length;
                // The mtime is kept as UTC ticks, the same unit later stored through
                // stateCache.Set, so the fast path compares like with like.
                long mtime = fi.LastWriteTimeUtc.Ticks;

                if (stateCache != null && stateCache.IsDrifted(entry.Path, size, mtime))
                {
                    report.DriftedFromStateCache.Add(entry.Path);
                }

                // Reconcile against client.files when present — the file on
                // disk must match both the manifest and client.files.
                ClientFileEntry clientEntry = null;
                if (clientIndex != null)
                {
                    // The lookup uses the normalized path, while the index is keyed by raw
                    // client.files paths compared case-insensitively.
                    clientIndex.TryGetValue(SafePath.Normalize(entry.Path), out clientEntry);
                }

                // A size mismatch with either source needs repair without hashing. For example,
                // with a manifest size of 100, a disk size of 100 and a client.files size of 120,
                // the file counts as mismatched.
                if (size != entry.Size || (clientEntry != null && size != clientEntry.Size))
                {
                    report.MismatchedFiles.Add(entry.Path);
                    QueueRepair(manifest, entry, neededPartIds, report);
                    continue;
                }

                bool forceHash = options.ForceFullHash;
                if (clientEntry != null)
                {
                    // When the two sources disagree on the hash, a cache hit against the manifest
                    // hash alone cannot prove the client.files hash, so a full hash is forced.
                    if (!string.Equals(clientEntry.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        forceHash = true;
                    }
                    else if (options.AlwaysRehashLaunchClassFiles && clientEntry.IsLaunchClass)
                    {
                        forceHash = true;
                    }
                }

                string cachedHex = null;
                // The fast path applies only when nothing forced a hash and the cache's size,
                // mtime and expected hash all match. A hit is counted and the file is neither
                // hashed nor changed.
                if (!forceHash && stateCache != null
                    && stateCache.TrySkipHash(entry.Path, size, mtime, entry.Sha256, out cachedHex))
                {
                    report.FastSkippedCount++;
                    continue;
                }

                string onDiskHex = FenvotixHash.FileHex(target);
                report.HashedOnDiskCount++;
                report.HashedBytesOnDisk += size;

                // The comparisons ignore case, so upper- and lowercase hex digests are treated as
                // equal.
                bool manifestOk = string.Equals(onDiskHex, entry.Sha256, StringComparison.OrdinalIgnoreCase);
                // With no client.files entry, this check counts as passed.
                bool clientOk = clientEntry == null
                    || string.Equals(onDiskHex, clientEntry.Sha256, StringComparison.OrdinalIgnoreCase);
                if (!manifestOk || !clientOk)
                {
                    report.MismatchedFiles.Add(entry.Path);
                    QueueRepair(manifest, entry, neededPartIds, report);
                    continue;
                }

                // The cache is updated only after a full hash matched. Mismatched files never
                // enter it here.
                if (stateCache != null)
                {
                    stateCache.Set(entry.Path, size, mtime, onDiskHex);
                }
            }

            return report;
        }

        /// <summary>
        /// Convenience overload without a progress callback.
        /// </summary>
        public Task<UpdateSelfHealRunReport> HealAsync(
            UpdateManifest manifest,
            string manifestSha256,
            SecureHttpClient http,
            ClientFilesManifest clientFiles,
            CancellationToken cancellationToken)
        {
            // A null progress callback takes the parallel download path in the full overload.
            return HealAsync(manifest, manifestSha256, http, clientFiles, null, cancellationToken);
        }

        /// <summary>
        /// Full self-heal run; see the class XML-doc for the steps.
        /// The <c>.update.pending</c> marker is written before any repair
        /// starts, so an interrupted run is detected on the next scan.
        ///
        /// <paramref name="onProgress"/> (optional) is invoked on the worker
        /// thread with byte-level download progress (throttled to roughly
        /// every 80 ms, plus a final tick per part) and per-file extraction
        /// progress.
        /// </summary>
        public async Task<UpdateSelfHealRunReport> HealAsync(
            UpdateManifest manifest,
            string manifestSha256,
            SecureHttpClient http,
            ClientFilesManifest clientFiles,
            Action<UpdateHealProgress> onProgress,
            CancellationToken cancellationToken)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (http == null) throw new ArgumentNullException("http");

            Stopwatch sw = Stopwatch.StartNew();
            workspace.EnsureDirectories();

            // The cache is loaded before the scan, which both reads it and writes freshly verified
            // hashes into it.
            UpdateStateCache stateCache = UpdateStateCache.Load(workspace.StatePath);
            UpdateSelfHealScanReport scan = ScanClientTree(manifest, stateCache, clientFiles);

            // A full reset applies after an interrupted run or when every manifest file is
            // missing. With an empty manifest, 0 missing equals 0 files, so this is also true.
            bool fullReset = scan.InterruptedInstallDetected
                || scan.MissingFiles.Count == manifest.FileCount;

            // Create every manifest directory up-front.
            foreach (string dirRel in manifest.Dirs)
            {
                // Directories are created even when nothing needs repair, so empty manifest
                // directories exist afterwards.
                Directory.CreateDirectory(workspace.ResolveTarget(dirRel));
            }

            // The result is kept in the run report, and its RecommendedConcurrency sets the
            // parallelism of the download path without progress.
            DiskSpacePrecheckResult diskPre = DiskSpacePrecheck.EnsureSufficientSpace(
                workspace, manifest, scan.PartsToFetch, scan.FilesToRepair,
                fullReset, options.DiskSpaceOptions);

            UpdateSelfHealRunReport runReport = new UpdateSelfHealRunReport();
            runReport.Scan = scan;
            runReport.DiskSpace = diskPre;

            if (scan.NeedsRepair)
            {
                // An existing marker is left alone unless this is a full reset, in which case it
                // is rewritten. The marker holds the manifest version as UTF-8 without a BOM, and
                // a null version gives an empty file.
                if (fullReset || !File.Exists(workspace.PendingPath))
                {
                    // Write the marker FIRST so any subsequent crash sees it;
                    // it is removed only once the heal has gone through.
                    File.WriteAllBytes(workspace.PendingPath,
                        new UTF8Encoding(false).GetBytes(manifest.Version ?? string.Empty));
                }

                // Group repairs by partId so each part is fetched once and
                // then has its broken entries extracted in a single pass.
                Dictionary<string, List<UpdateFileEntry>> wantedByPart =
                    new Dictionary<string, List<UpdateFileEntry>>(StringComparer.Ordinal);
                // Each part's list keeps the scan's order of its broken entries.
                foreach (UpdateFileEntry e in scan.FilesToRepair)
                {
                    List<UpdateFileEntry> list;
                    if (!wantedByPart.TryGetValue(e.PartId, out list))
                    {
                        list = new List<UpdateFileEntry>();
                        wantedByPart.Add(e.PartId, list);
                    }
                    list.Add(e);
                }

                ResumablePartDownloader downloader = new ResumablePartDownloader(http, workspace, options.DownloadOptions);
                StreamingPartExtractor extractor = new StreamingPartExtractor(workspace, options.ExtractOptions);

                // This sums the declared part sizes, not the bytes still missing after a resumed
                // partial.
                long totalDownloadBytes = 0L;
                foreach (UpdatePart part in scan.PartsToFetch)
                {
                    totalDownloadBytes += part.Size;
                }

                List<PartDownloadReport> dlReports;
                if (onProgress == null)
                {
                    // All parts go in one call with the recommended concurrency, and no per-byte
                    // progress is reported.
                    dlReports = await downloader.DownloadPartsAsync(
                        manifest, scan.PartsToFetch, diskPre.RecommendedConcurrency,
                        null, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Parts are fetched one after another so progress can be
                    // reported in real bytes.
                    dlReports = new List<PartDownloadReport>(scan.PartsToFetch.Count);
                    long finishedBytes = 0L;
                    Stopwatch dlSw = Stopwatch.StartNew();
                    for (int pi = 0; pi < scan.PartsToFetch.Count; pi++)
                    {
                        UpdatePart part = scan.PartsToFetch[pi];
                        int partIdx = pi + 1;
                        // Starting at -1000 lets the first callback pass the throttle, because 0 -
                        // (-1000) is at least 80.
                        long lastTickMs = -1000L;
                        PartDownloadReport single = await downloader.DownloadPartAsync(
                            manifest, part,
                            delegate(long have, long total)
                            {
                                long nowMs = dlSw.ElapsedMilliseconds;
                                // A tick arriving less than 80 ms after the last reported one is
                                // dropped. The tick where have reaches total is always reported.
                                if (have < total && nowMs - lastTickMs < 80L)
                                {
                                    return; // throttle (+ final tick)
                                }
                                lastTickMs = nowMs;
                                // A floor of 0.05 s on the divisor avoids division by zero and
                                // wild rates at the start. For example, 1,000,000 bytes after 0.01
                                // s is reported as 20,000,000 B/s.
                                double secs = Math.Max(0.05, dlSw.Elapsed.TotalSeconds);
                                // finishedBytes is captured by the closure, so it reflects every
                                // part completed before this one.
                                long doneSoFar = finishedBytes + have;
                                onProgress(new UpdateHealProgress
                                {
                                    Phase = "download",
                                    CompletedDownloadBytes = doneSoFar,
                                    TotalDownloadBytes = totalDownloadBytes,
                                    CurrentPartBytes = have,
                                    CurrentPartSize = total,
                                    CurrentPartIndex = partIdx,
                                    TotalParts = scan.PartsToFetch.Count,
                                    BytesPerSecond = doneSoFar / secs,
                                    ExtractedFiles = 0,
                                    TotalFilesToRepair = scan.FilesToRepair.Count
                                });
                            },
                            cancellationToken).ConfigureAwait(false);
                        dlReports.Add(single);
                        // Advance by the manifest-declared part size.
                        finishedBytes += part.Size;
                    }
                }
                // Both download paths merge here, and the network byte totals come from each part
                // report.
                foreach (PartDownloadReport dl in dlReports)
                {
                    runReport.Downloads.Add(dl);
                    runReport.NetworkDownloadedBytes += dl.BytesDownloadedOverNetwork;
                }

                int extractedCount = 0;
                int totalToRepair = scan.FilesToRepair.Count;
                // Extraction starts only after every download has finished, and it follows the
                // PartsToFetch order.
                foreach (UpdatePart part in scan.PartsToFetch)
                {
                    List<UpdateFileEntry> wanted;
                    if (!wantedByPart.TryGetValue(part.PartId, out wanted) || wanted.Count == 0)
                    {
                        continue;
                    }
                    // 1-based, as in the download phase.
                    int partIdx = scan.PartsToFetch.IndexOf(part) + 1;
                    Action<FileExtractionRecord> perFileCb = null;
                    if (onProgress != null)
                    {
                        perFileCb = delegate(FileExtractionRecord rec)
                        {
                            // Interlocked keeps the shared count exact if callbacks overlap. The
                            // count runs across all parts, so it ends at the number of files
                            // extracted.
                            int done = Interlocked.Increment(ref extractedCount);
                            onProgress(new UpdateHealProgress
                            {
                                Phase = "extract",
                                CompletedDownloadBytes = totalDownloadBytes,
                                TotalDownloadBytes = totalDownloadBytes,
                                CurrentPartBytes = part.Size,
                                CurrentPartSize = part.Size,
                                CurrentPartIndex = partIdx,
                                TotalParts = scan.PartsToFetch.Count,
                                ExtractedFiles = done,
                                TotalFilesToRepair = totalToRepair,
                                CurrentFile = rec != null ? rec.RelativePath : null
                            });
                        };
                    }
                    // Extraction runs synchronously on the current thread and receives the shared
                    // state cache and the cancellation token.
                    PartExtractionReport pr = extractor.ExtractPart(part, wanted, stateCache, perFileCb, cancellationToken);
                    runReport.Extractions.Add(pr);
                    runReport.HealedFileCount += pr.ExtractedFileCount;
                    runReport.HealedBytes += pr.ExtractedBytes;
                }
            }

            // Remove files the manifest marks as obsolete.
            foreach (string legacy in manifest.Delete)
            {
                string abs = workspace.ResolveTarget(legacy);
                if (!File.Exists(abs))
                {
                    continue;
                }
                FileAttributes attrs = File.GetAttributes(abs);
                // A read-only attribute would make File.Delete fail, so it is cleared first.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(abs, attrs & ~FileAttributes.ReadOnly);
                }
                File.Delete(abs);
                // The cache key is the normalized path, so the deleted file's cached tuple is
                // dropped.
                stateCache.Remove(SafePath.Normalize(legacy));
                runReport.DeletedLegacyFiles.Add(legacy);
            }

            // Prune cache entries that no longer correspond to a manifest
            // entry (renames, removed libraries).
            HashSet<string> activeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The active set uses raw manifest paths compared case-insensitively, and Prune drops
            // every cache entry outside it.
            foreach (UpdateFileEntry entry in manifest.Files)
            {
                activeSet.Add(entry.Path);
            }
            stateCache.Prune(activeSet);

            // The version and manifest hash are stamped on the cache together, just before it is
            // saved.
            stateCache.Version = manifest.Version;
            if (!string.IsNullOrEmpty(manifestSha256))
            {
                stateCache.ManifestSha256 = manifestSha256;
            }
            else
            {
                // Without a caller-supplied hash, the hash of the manifest's own serialized bytes
                // is stored.
                stateCache.ManifestSha256 = FenvotixHash.BytesHex(manifest.Serialize());
            }
            // The cache is saved before the marker is removed. A crash in between leaves the
            // marker, and the next scan treats it as an interrupted install.
            stateCache.Save(workspace.StatePath);

            if (File.Exists(workspace.PendingPath))
            {
                // After the delete attempt, the file's existence is checked again to decide
                // whether the marker was cleared.
                UpdateWorkspace.DeleteQuietly(workspace.PendingPath);
                runReport.PendingMarkerCleared = !File.Exists(workspace.PendingPath);
            }

            if (clientFiles != null)
            {
                // This runs after the marker has been removed. A failure throws UpdateException,
                // so the caller gets no run report.
                ClientFilesVerifyReport finalReport = clientFiles.VerifyAgainstDisk(workspace.ClientRoot, true);
                runReport.FinalClientFilesReport = finalReport;
                if (!finalReport.Ok)
                {
                    throw new UpdateException("post-heal client.files verification failed: " + finalReport.Summary);
                }
            }

            sw.Stop();
            runReport.ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds;
            return runReport;
        }

        /// <summary>
        /// Sweeps three places: the staging directory, the top level of the data directory (temp
        /// and staging names), and every ".staging_*" file under the client root outside the data
        /// directory. Only file names are recorded, not full paths.
        /// </summary>
        private void CleanStaleStagingAndTempFiles(UpdateSelfHealScanReport scan)
        {
            if (Directory.Exists(workspace.StagingDirectory))
            {
                foreach (string f in Directory.GetFiles(workspace.StagingDirectory))
                {
                    string name = Path.GetFileName(f);
                    // Files in the staging directory that match neither staging pattern are left
                    // in place.
                    if (UpdateWorkspace.IsStagingFileName(name)
                        || name.StartsWith(".staging_", StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateWorkspace.DeleteQuietly(f);
                        scan.StaleStagingFilesCleaned.Add(name);
                    }
                }
            }
            if (Directory.Exists(workspace.DataDirectory))
            {
                foreach (string f in Directory.GetFiles(workspace.DataDirectory))
                {
                    string name = Path.GetFileName(f);
                    // A ".tmp" file is counted as temp even if its name also fits a staging
                    // pattern.
                    if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateWorkspace.DeleteQuietly(f);
                        scan.StaleTempFilesCleaned.Add(name);
                    }
                    else if (UpdateWorkspace.IsStagingFileName(name)
                        || name.StartsWith(".staging_", StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateWorkspace.DeleteQuietly(f);
                        scan.StaleStagingFilesCleaned.Add(name);
                    }
                }
            }
            if (Directory.Exists(workspace.ClientRoot))
            {
                foreach (string f in Directory.GetFiles(workspace.ClientRoot,
                    ".staging_*", SearchOption.AllDirectories))
                {
                    // Staging files outside data/ are leftovers; sweep them too.
                    if (!f.StartsWith(workspace.DataDirectory + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        string name = Path.GetFileName(f);
                        UpdateWorkspace.DeleteQuietly(f);
                        scan.StaleStagingFilesCleaned.Add(name);
                    }
                }
            }
        }

        private void InspectPartialDownloads(UpdateManifest manifest, UpdateSelfHealScanReport scan)
        {
            if (!Directory.Exists(workspace.PartsDirectory))
            {
                return;
            }
            // Only files named "<partId>" + archive suffix + partial suffix can be resumed.
            string suffix = UpdatePart.ArchiveSuffix + UpdateWorkspace.PartialSuffix;
            foreach (string f in Directory.GetFiles(workspace.PartsDirectory))
            {
                string name = Path.GetFileName(f);
                if (!UpdateWorkspace.IsPartialFileName(name))
                {
                    continue;
                }
                // A partial file without the archive suffix cannot be mapped to a part, so it is
                // deleted.
                if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateWorkspace.DeleteQuietly(f);
                    scan.CorruptOrOrphanPartialsCleaned.Add(name);
                    continue;
                }
                // The part id is lowercased before the manifest lookup.
                string partId = name.Substring(0, name.Length - suffix.Length).ToLowerInvariant();
                UpdatePart part = manifest.FindPart(partId);
                FileInfo fi = new FileInfo(f);
                // With a declared part size of 1000, a 400-byte partial is kept for resuming,
                // while a 0-byte or 1200-byte partial, or one for an unknown part, is deleted.
                if (part == null || fi.Length <= 0L || fi.Length > part.Size)
                {
                    UpdateWorkspace.DeleteQuietly(f);
                    scan.CorruptOrOrphanPartialsCleaned.Add(name);
                }
                else
                {
                    scan.ResumablePartialsFound.Add(name);
                }
            }
        }

        /// <summary>
        /// Queues the entry every time it is called, but adds its part only the first time that
        /// PartId is seen. An unknown PartId throws UpdateManifestException, which aborts the whole
        /// scan.
        /// </summary>
        private static void QueueRepair(
            UpdateManifest manifest,
            UpdateFileEntry entry,
            HashSet<string> neededPartIds,
            UpdateSelfHealScanReport scan)
        {
            scan.FilesToRepair.Add(entry);
            if (neededPartIds.Add(entry.PartId))
            {
                UpdatePart part = manifest.FindPart(entry.PartId);
                if (part == null)
                {
                    throw new UpdateManifestException(
                        "file '" + entry.Path + "' references unknown partId '" + entry.PartId + "'");
                }
                scan.PartsToFetch.Add(part);
            }
        }

        /// <summary>
        /// Returns null when no client.files data is given. When paths repeat, ignoring case, the
        /// last entry wins.
        /// </summary>
        private static Dictionary<string, ClientFileEntry> BuildClientFilesIndex(ClientFilesManifest clientFiles)
        {
            if (clientFiles == null) return null;
            Dictionary<string, ClientFileEntry> idx = new Dictionary<string, ClientFileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ClientFileEntry e in clientFiles.Entries)
            {
                idx[e.Path] = e;
            }
            return idx;
        }
    }
}
