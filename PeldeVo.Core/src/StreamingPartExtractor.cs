using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeVo.Core
{
    /// <summary>
    /// Streaming part-archive extractor. It extracts the declared file subset of a .part.zip
    /// into the install tree with bounded memory.
    ///
    /// - When VerifyPartArchiveBeforeExtract is set, the archive's size and SHA-256 are checked
    ///   against the part before anything is opened.
    /// - Every zip entry name in the archive is validated by SafePath.Relative before any entry
    ///   is extracted. This includes entries outside the subset. Entries targeting the
    ///   protected ".peldevo" directory are rejected.
    /// - Every target resolves through UpdateWorkspace.ResolveTarget before any write.
    /// - Each file is decompressed into a staging file with a strict byte-count bound (the
    ///   manifest size, never entry.Length). It is then verified against its SHA-256 and
    ///   atomically swapped onto the final path.
    ///
    /// Parallelism: up to MaxWorkers threads (at most one per file) extract distinct entries.
    /// Each thread reads through its own FileStream and ZipArchive over the same archive.
    /// The first worker failure cancels the others and is rethrown to the caller. Files that
    /// were already swapped into place stay there.
    /// </summary>
    public sealed class StreamingPartExtractor
    {
        private readonly UpdateWorkspace workspace;
        private readonly StreamingPartExtractOptions options;

        public StreamingPartExtractor(UpdateWorkspace workspace, StreamingPartExtractOptions options = null)
        {
            if (workspace == null) throw new ArgumentNullException("workspace");
            this.workspace = workspace;
            // A null options argument means defaults, so Options is never null.
            this.options = options ?? new StreamingPartExtractOptions();
        }

        public UpdateWorkspace Workspace { get { return workspace; } }
        public StreamingPartExtractOptions Options { get { return options; } }

        /// <summary>
        /// Extract every file the manifest assigns to the part from its archive at
        /// Workspace.PartArchivePath(part.PartId).
        /// </summary>
        public PartExtractionReport ExtractPart(UpdateManifest manifest, UpdatePart part, UpdateStateCache stateCache,
            Action<FileExtractionRecord> onFileExtracted, CancellationToken cancellationToken)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (part == null) throw new ArgumentNullException("part");
            return ExtractPart(part, manifest.FilesInPart(part.PartId), stateCache, onFileExtracted, cancellationToken);
        }

        /// <summary>
        /// Extract a caller-chosen subset of file entries from the part's archive at
        /// Workspace.PartArchivePath(part.PartId).
        /// </summary>
        public PartExtractionReport ExtractPart(UpdatePart part, IEnumerable<UpdateFileEntry> entriesToExtract,
            UpdateStateCache stateCache, Action<FileExtractionRecord> onFileExtracted, CancellationToken cancellationToken)
        {
            if (part == null) throw new ArgumentNullException("part");
            string archivePath = workspace.PartArchivePath(part.PartId);
            return ExtractPartFromArchive(archivePath, part, entriesToExtract, stateCache, onFileExtracted, cancellationToken);
        }

        /// <summary>
        /// Same as ExtractPart but for an arbitrary archive path. The part may be null. In that
        /// case the archive's file name labels the part and the archive itself is not verified.
        /// </summary>
        public PartExtractionReport ExtractPartFromArchive(string archivePath, UpdatePart part,
            IEnumerable<UpdateFileEntry> entriesToExtract, UpdateStateCache stateCache,
            Action<FileExtractionRecord> onFileExtracted, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(archivePath)) throw new ArgumentNullException("archivePath");
            if (entriesToExtract == null) throw new ArgumentNullException("entriesToExtract");
            // Without a part, the archive file name labels reports and exceptions, and no expected
            // size or hash exists, so the archive check below is skipped.
            string partId = part != null ? part.PartId : Path.GetFileName(archivePath);

            workspace.EnsureDirectories();
            SafePath.NoLinks(archivePath);
            // A missing archive is reported as a PartVerificationException, the same type as every
            // other part failure here.
            if (!File.Exists(archivePath)) throw new PartVerificationException(partId, "part archive does not exist on disk: " + archivePath);

            if (options.VerifyPartArchiveBeforeExtract && part != null)
            {
                var archiveInfo = new FileInfo(archivePath);
                // Size is checked first, so an archive of the wrong length fails without being
                // hashed in full.
                if (archiveInfo.Length != part.Size)
                    throw new PartVerificationException(partId, string.Format(CultureInfo.InvariantCulture,
                        "archive size mismatch: expected {0} bytes, found {1} bytes", part.Size, archiveInfo.Length));
                string actualSha = FenvotixHash.FileHex(archivePath);
                // Hex case is ignored, so upper- and lowercase digests both match.
                if (!string.Equals(actualSha, part.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new PartVerificationException(partId, string.Format(CultureInfo.InvariantCulture,
                        "archive SHA-256 mismatch: expected {0}, found {1}", part.Sha256, actualSha));
            }

            // Reject unsafe zip entry names anywhere in the archive, even entries outside the
            // subset, before anything is decompressed.
            ValidateAllArchiveEntryNames(archivePath, partId);

            // Copied once, so the caller's sequence is enumerated a single time and workers index
            // into a stable list.
            var queue = new List<UpdateFileEntry>(entriesToExtract);
            foreach (var entry in queue)
            {
                // One null entry rejects the whole list before any file is touched.
                if (entry == null) throw new PartVerificationException(partId, "null file entry in extraction list");
                // Pre-resolve to reject unsafe/escaping/protected targets before any
                // decompression; each entry is resolved again when it is extracted.
                workspace.ResolveTarget(entry.Path);
            }

            var sw = Stopwatch.StartNew();
            var report = new PartExtractionReport { PartId = partId, ArchivePath = archivePath };

            // An empty list still gets the archive checks above. It then returns with WorkersUsed
            // 0, and the archive is never deleted on this path.
            if (queue.Count == 0)
            {
                sw.Stop();
                report.ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds;
                return report;
            }

            // Clamped to the file count and to at least 1. Example: MaxWorkers 8 with 3 files
            // gives 3, and MaxWorkers 0 or negative gives 1.
            int workersUsed = Math.Max(1, Math.Min(options.MaxWorkers, queue.Count));
            report.WorkersUsed = workersUsed;

            var records = new FileExtractionRecord[queue.Count];
            object stateLock = new object();
            // Starts at -1 so the first Interlocked.Increment hands out index 0. Each index is
            // claimed by exactly one worker.
            int nextIndex = -1;
            Exception firstError = null;

            using (var stopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                Action<int> workerBody = workerId =>
                {
                    try
                    {
                        // At least 4096 bytes. The same buffer is the read chunk, the archive
                        // FileStream buffer size and the staging stream buffer size.
                        var buffer = new byte[Math.Max(4096, options.BufferSize)];
                        // Independent per-worker physical stream + ZipArchive.
                        using (var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                            buffer.Length, FileOptions.SequentialScan))
                        using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
                        {
                            // Every worker builds its own index, since ZipArchiveEntry objects
                            // belong to the ZipArchive that produced them.
                            var index = BuildArchiveIndex(archive, partId);
                            while (true)
                            {
                                int started = Interlocked.Increment(ref nextIndex);
                                if (started >= queue.Count) break;
                                // Checked after claiming, so once another worker fails, each
                                // remaining worker stops at its next claim.
                                stopCts.Token.ThrowIfCancellationRequested();

                                var wanted = queue[started];
                                ZipArchiveEntry zipEntry;
                                if (!index.TryGetValue(wanted.Path, out zipEntry))
                                    throw new PartVerificationException(partId, "part archive is missing manifest entry '" + wanted.Path + "'");

                                var record = ExtractSingleEntry(partId, zipEntry, wanted, buffer, stopCts.Token);
                                // Stored by queue position, not completion order. Each slot is
                                // written by one worker only.
                                records[started] = record;
                                if (stateCache != null)
                                {
                                    // The cache is shared by all workers, so writes are serialized
                                    // under stateLock.
                                    lock (stateLock) stateCache.Set(wanted.Path, record.Size, record.MtimeTicks, record.Sha256);
                                }
                                // The callback runs on worker threads, possibly concurrently and
                                // outside stateLock. An exception from it fails the whole
                                // extraction.
                                if (onFileExtracted != null) onFileExtracted(record);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the first exception is kept. Later ones, including the
                        // cancellations this triggers, are dropped.
                        if (Interlocked.CompareExchange(ref firstError, ex, null) == null) stopCts.Cancel();
                    }
                };

                if (workersUsed == 1)
                {
                    // A single worker runs on the caller's thread.
                    workerBody(0);
                }
                else
                {
                    var tasks = new Task[workersUsed];
                    for (int w = 0; w < workersUsed; w++)
                    {
                        int capturedId = w;
                        // Tasks start with CancellationToken.None so every body runs. workerBody
                        // catches everything itself, so WaitAll does not throw.
                        tasks[w] = Task.Factory.StartNew(
                            () => workerBody(capturedId),
                            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                    Task.WaitAll(tasks);
                }
            }

            // Rethrows the original exception with its stack trace instead of an
            // AggregateException.
            if (firstError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstError).Throw();
            // Covers a caller cancellation that arrived after the last file was claimed. The
            // report is then discarded.
            cancellationToken.ThrowIfCancellationRequested();

            // Aggregate in queue order so the report order matches the caller's
            // entriesToExtract list, independent of worker scheduling.
            for (int i = 0; i < records.Length; i++)
            {
                var r = records[i];
                if (r == null) continue;
                report.Files.Add(r);
                report.ExtractedFileCount++;
                report.ExtractedBytes += r.Size;
                if (r.ReplacedExistingFile) report.ReplacedExistingCount++; else report.CreatedNewCount++;
            }

            // Reached only when every file succeeded, so a failed run leaves the archive in place
            // for another attempt.
            if (options.DeletePartArchiveAfterExtract)
            {
                UpdateWorkspace.DeleteQuietly(archivePath);
            }

            sw.Stop();
            report.ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds;
            return report;
        }

        private FileExtractionRecord ExtractSingleEntry(string partId, ZipArchiveEntry zipEntry, UpdateFileEntry wanted,
            byte[] buffer, CancellationToken cancellationToken)
        {
            // Resolved again here rather than reusing the pre-check result.
            var finalTarget = workspace.ResolveTarget(wanted.Path);

            // Always extract into a staging file first, then swap it into place.
            var stagingPath = workspace.NewStagingFile();
            string stagingName = Path.GetFileName(stagingPath);
            try
            {
                SafePath.NoLinks(stagingPath);
                SafePath.NoLinks(finalTarget);
                string parent = Path.GetDirectoryName(finalTarget);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                    // The parent is checked again after CreateDirectory, before anything is
                    // written beneath it.
                    SafePath.NoLinks(parent);
                }

                // Bounded read: never trust entry.Length to bound the read loop. A hostile
                // entry could decompress far more bytes than declared (zip bomb). The bound
                // is wanted.Size, the manifest's file size.
                string actualSha256Hex;
                using (var sha = FenvotixHash.NewSha256())
                {
                    using (var src = zipEntry.Open())
                    using (var dst = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length))
                    {
                        CopyBoundedAndHash(partId, wanted.Path, src, dst, wanted.Size, sha, buffer, cancellationToken);
                        // Flushed to disk before the hash check and the swap, so the swapped
                        // file's content has been written through.
                        dst.Flush(flushToDisk: true);
                    }
                    // sha.Hash is only available after CopyBoundedAndHash has called
                    // TransformFinalBlock.
                    actualSha256Hex = FenvotixHash.Hex(sha.Hash);
                }
                // A mismatch throws before the swap, leaving the final target untouched. The
                // finally block removes the staging file.
                if (!string.Equals(actualSha256Hex, wanted.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new PartVerificationException(partId, string.Format(CultureInfo.InvariantCulture,
                        "extracted entry '{0}' failed SHA-256 verification (expected {1}, got {2})", wanted.Path, wanted.Sha256, actualSha256Hex));

                // An Mtime of 0 or below counts as unset, and the staging file keeps its own write
                // time.
                if (options.RestoreEntryMtime && wanted.Mtime > 0)
                {
                    // wanted.Mtime holds UTC ticks.
                    var stagedDate = new DateTime(wanted.Mtime, DateTimeKind.Utc);
                    File.SetLastWriteTimeUtc(stagingPath, stagedDate);
                }

                // Taken before the swap, because after it the target exists either way.
                bool replaced = File.Exists(finalTarget);
                UpdateWorkspace.AtomicSwap(stagingPath, finalTarget);

                // Size and mtime are read back from the final file so the state cache records what
                // is actually on disk.
                var finalInfo = new FileInfo(finalTarget);
                return new FileExtractionRecord
                {
                    PartId = partId,
                    RelativePath = wanted.Path,
                    TargetPath = finalTarget,
                    StagingFileName = stagingName,
                    Size = finalInfo.Length,
                    Sha256 = actualSha256Hex,
                    MtimeTicks = finalInfo.LastWriteTimeUtc.Ticks,
                    ReplacedExistingFile = replaced,
                };
            }
            finally
            {
                // Remove any staging leftover, whether or not the swap consumed it.
                UpdateWorkspace.DeleteQuietly(stagingPath);
            }
        }

        /// <summary>
        /// Copies at most expectedSize bytes from source to sink, hashing as it goes.
        /// Throws PartVerificationException if the entry decompresses to more than
        /// expectedSize (zip bomb guard, never trusts entry.Length) or fewer bytes than
        /// expectedSize (truncated entry).
        /// </summary>
        private static void CopyBoundedAndHash(string partId, string entryPath, Stream source, Stream sink, long expectedSize,
            HashAlgorithm sha, byte[] buffer, CancellationToken cancellationToken)
        {
            long total = 0;
            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                cancellationToken.ThrowIfCancellationRequested();
                // Written as a subtraction so total + read is never formed. Example: expectedSize
                // 10000, total 8192, read 4096 gives 4096 > 1808, which throws before those bytes
                // are hashed or written. With expectedSize 0, any byte throws.
                if (read > expectedSize - total)
                    throw new PartVerificationException(partId, string.Format(CultureInfo.InvariantCulture,
                        "zip entry '{0}' exceeded declared size of {1} bytes", entryPath, expectedSize));
                sha.TransformBlock(buffer, 0, read, null, 0);
                sink.Write(buffer, 0, read);
                total += read;
            }
            // An entry with fewer bytes than declared is rejected too, before its hash is
            // finalized.
            if (total != expectedSize)
                throw new PartVerificationException(partId, string.Format(CultureInfo.InvariantCulture,
                    "zip entry '{0}' truncated: decompressed {1} of {2} bytes", entryPath, total, expectedSize));
            // A zero-length final block completes the hash over the bytes passed to
            // TransformBlock.
            sha.TransformFinalBlock(buffer, 0, 0);
        }

        private static void ValidateAllArchiveEntryNames(string archivePath, string partId)
        {
            try
            {
                // Opened separately from the worker streams. A corrupt central directory surfaces
                // here as InvalidDataException before any worker starts.
                using (var za = ZipFile.OpenRead(archivePath))
                {
                    foreach (var e in za.Entries)
                    {
                        string name = e.FullName;
                        if (string.IsNullOrEmpty(name)) throw new PartVerificationException(partId, "zip archive contains an empty entry name");
                        if (name.EndsWith("/", StringComparison.Ordinal))
                        {
                            // Directory entries: allowed (no content); still go through validation.
                            name = name.TrimEnd('/');
                            if (name.Length == 0) continue;
                        }
                        SafePath.Relative(name);
                        // Never allow an archive entry to target the launcher's own protected
                        // data directory.
                        if (name.StartsWith(UpdateManifest.DataDirectoryName + "/", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(name, UpdateManifest.DataDirectoryName, StringComparison.OrdinalIgnoreCase))
                            throw new PartVerificationException(partId, "zip archive entry targets protected data directory '.peldevo': " + name);
                    }
                }
            }
            catch (PartVerificationException)
            {
                // Listed first so this method's own exceptions pass through unchanged instead of
                // reaching the handlers below.
                throw;
            }
            catch (ArgumentException ex)
            {
                throw new PartVerificationException(partId, "zip archive contains unsafe entry path: " + ex.Message);
            }
            catch (InvalidDataException ex)
            {
                throw new PartVerificationException(partId, "corrupt zip archive structure: " + ex.Message);
            }
        }

        private static Dictionary<string, ZipArchiveEntry> BuildArchiveIndex(ZipArchive archive, string partId)
        {
            // Keys compare ignoring case, so two entries differing only in case count as
            // duplicates, e.g. "Data/a.bin" and "data/A.bin".
            var index = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in archive.Entries)
            {
                if (e.FullName.EndsWith("/", StringComparison.Ordinal)) continue; // directory entries carry no content
                // Keyed by SafePath.Relative's result, not the raw entry name.
                string rel = SafePath.Relative(e.FullName);
                if (index.ContainsKey(rel)) throw new PartVerificationException(partId, "duplicate entry in part archive: " + rel);
                index.Add(rel, e);
            }
            return index;
        }
    }
}
