/*
 * Downloads part archives and checks them before they are used. DownloadPartAsync skips an archive
 * that already matches the manifest. Otherwise it appends to a .partial file, resuming from the
 * bytes already on disk and retrying up to the configured number of attempts. It then checks the
 * size and SHA-256 and swaps the file into place. DownloadPartsAsync runs several such downloads
 * behind a semaphore, and every task calls the same progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeVo.Core
{
    /// <summary>
    /// Fetches part archives into the workspace's parts directory. Bytes go to
    /// &lt;partId&gt;.part.zip.partial, which a later try resumes with a Range request; only an
    /// archive whose size and SHA-256 match the manifest is moved to
    /// <see cref="UpdateWorkspace.PartArchivePath"/>.
    /// </summary>
    public sealed class ResumablePartDownloader
    {
        private readonly SecureHttpClient http;
        private readonly UpdateWorkspace workspace;
        private readonly ResumablePartDownloadOptions options;

        public ResumablePartDownloader(SecureHttpClient http, UpdateWorkspace workspace, ResumablePartDownloadOptions options = null)
        {
            if (http == null) throw new ArgumentNullException("http");
            if (workspace == null) throw new ArgumentNullException("workspace");
            this.http = http;
            this.workspace = workspace;
            // Without options, each part gets up to three attempts.
            this.options = options ?? new ResumablePartDownloadOptions();
        }

        public async Task<PartDownloadReport> DownloadPartAsync(UpdateManifest manifest, UpdatePart part,
            Action<long, long> progress, CancellationToken cancellationToken)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (part == null) throw new ArgumentNullException("part");
            workspace.EnsureDirectories();
            string archive = workspace.PartArchivePath(part.PartId);
            string partial = archive + UpdateWorkspace.PartialSuffix;
            // Both the final and the staging path are checked before either is read or written.
            SafePath.NoLinks(archive);
            SafePath.NoLinks(partial);
            var report = new PartDownloadReport { PartId = part.PartId, ArchivePath = archive, Size = part.Size };

            // When the archive already matches, nothing is fetched, and progress is still reported
            // as complete so callers' totals add up.
            if (Matches(archive, part))
            {
                report.AlreadyPresent = true;
                if (progress != null) progress(part.Size, part.Size);
                return report;
            }
            // A mismatching archive is removed, so the final path only ever receives a verified
            // file through the swap below.
            UpdateWorkspace.DeleteQuietly(archive);

            string url = manifest.PartUrl(part);
            for (int attempt = 1; ; attempt++)
            {
                // A .partial file longer than the part cannot be a prefix of it. For example, 1200
                // bytes against a 1000-byte part is deleted, and the download restarts at 0.
                long have = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
                if (have > part.Size)
                {
                    UpdateWorkspace.DeleteQuietly(partial);
                    have = 0L;
                }
                // Only the first attempt records resumed bytes; later attempts resume from what
                // this run wrote.
                if (attempt == 1) report.ResumedFromBytes = have;
                // The filter swallows a failure only while attempts remain, no cancellation is
                // pending, and it is not a redirect or HTTPS error. With three attempts, failures
                // 1 and 2 retry and the third is thrown.
                try
                {
                    // A .partial file that already holds exactly part.Size bytes is not requested
                    // again; the check below decides whether it is kept.
                    if (have < part.Size)
                        report.BytesDownloadedOverNetwork += await http.DownloadToFileAsync(url, partial, have, part.Size, progress, cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (attempt < options.MaxAttempts && !cancellationToken.IsCancellationRequested
                    && !(ex is RedirectForbiddenException) && !(ex is HttpsRequiredException))
                {
                    // The bytes that did arrive stay in the .partial file and the next try resumes.
                }
            }

            if (!Matches(partial, part))
            {
                // A complete but wrong file cannot be resumed, so it is not kept.
                UpdateWorkspace.DeleteQuietly(partial);
                throw new PartVerificationException(part.PartId, "downloaded archive does not match the manifest's size and SHA-256");
            }
            UpdateWorkspace.AtomicSwap(partial, archive);
            return report;
        }

        /// <summary>
        /// Fetches <paramref name="parts"/> with at most <paramref name="concurrency"/> downloads at
        /// a time. Reports come back in the order of <paramref name="parts"/>; the first failure is
        /// rethrown once the others have ended.
        /// </summary>
        public async Task<List<PartDownloadReport>> DownloadPartsAsync(UpdateManifest manifest, IEnumerable<UpdatePart> parts,
            int concurrency, Action<long, long> progress, CancellationToken cancellationToken)
        {
            if (parts == null) throw new ArgumentNullException("parts");
            var tasks = new List<Task<PartDownloadReport>>();
            // A concurrency of 0 or less runs one download at a time.
            using (var gate = new SemaphoreSlim(Math.Max(1, concurrency)))
            {
                foreach (UpdatePart part in parts)
                {
                    UpdatePart current = part;
                    tasks.Add(Task.Run(async () =>
                    {
                        // The wait can throw on cancellation before the try block, so Release runs
                        // only for a slot that was actually taken.
                        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            return await DownloadPartAsync(manifest, current, progress, cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            gate.Release();
                        }
                    }));
                }
                // This is awaited inside the using block so the semaphore outlives every task.
                // WhenAll returns results in the order of the parts list.
                return new List<PartDownloadReport>(await Task.WhenAll(tasks).ConfigureAwait(false));
            }
        }

        private static bool Matches(string path, UpdatePart part)
        {
            // The size is compared first, so the file is hashed only when the length already
            // matches.
            if (!File.Exists(path) || new FileInfo(path).Length != part.Size) return false;
            return string.Equals(FenvotixHash.FileHex(path), part.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
