using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PeldeVo.Core
{
    public sealed class DiskSpacePrecheckOptions
    {
        /// <summary>
        /// 512 MiB = 536,870,912 bytes.
        /// </summary>
        public const long DefaultFreshInstallMarginBytes = 512L * 1024 * 1024;
        /// <summary>
        /// 256 MiB = 268,435,456 bytes.
        /// </summary>
        public const long DefaultRepairMarginBytes = 256L * 1024 * 1024;

        public long FreshInstallSafetyMarginBytes = DefaultFreshInstallMarginBytes;
        public long RepairSafetyMarginBytes = DefaultRepairMarginBytes;
        public int MaxConcurrentPartDownloads = 3;
        /// <summary>
        /// Can be replaced, so the check can run without querying a real drive.
        /// </summary>
        public Func<string, long> FreeSpaceProvider = DiskSpacePrecheck.QueryDriveAvailableFreeSpace;
    }

    public sealed class DiskSpacePrecheckResult
    {
        public string DriveRoot;
        public string Purpose;
        public long DownloadBytes;
        public long ExtractionStagingBytes;
        public long SafetyMarginBytes;
        public long RequiredBytes;
        public long AvailableBytes;
        public int RecommendedConcurrency;

        /// <summary>
        /// Available space exactly equal to the required amount counts as sufficient.
        /// </summary>
        public bool Sufficient { get { return AvailableBytes >= RequiredBytes; } }

        public string Summary
        {
            get
            {
                // Invariant culture, with each size shown both in human form and as raw bytes.
                return string.Format(CultureInfo.InvariantCulture,
                    "drive={0} purpose=\"{1}\" download={2} ({3} B) staging={4} ({5} B) margin={6} ({7} B) required={8} ({9} B) available={10} ({11} B) concurrency={12} result={13}",
                    DriveRoot, Purpose,
                    UpdateSizes.Human(DownloadBytes), DownloadBytes,
                    UpdateSizes.Human(ExtractionStagingBytes), ExtractionStagingBytes,
                    UpdateSizes.Human(SafetyMarginBytes), SafetyMarginBytes,
                    UpdateSizes.Human(RequiredBytes), RequiredBytes,
                    UpdateSizes.Human(AvailableBytes), AvailableBytes,
                    RecommendedConcurrency, Sufficient ? "PASS" : "INSUFFICIENT");
            }
        }
    }

    /// <summary>
    /// Checks, before anything is fetched, that the client's drive can hold the part downloads,
    /// the extraction staging copies and a safety margin.
    /// </summary>
    public static class DiskSpacePrecheck
    {
        /// <summary>
        /// Free bytes available to the current user on the drive (mount) holding
        /// <paramref name="path"/>: the drive whose root is the longest prefix of the full path.
        /// </summary>
        public static long QueryDriveAvailableFreeSpace(string path)
        {
            return FindDrive(path).AvailableFreeSpace;
        }

        /// <summary>
        /// Fills the result and throws InsufficientDiskSpaceException when the available space is
        /// below download + extraction staging + margin. The margin is the fresh-install one for a
        /// full reset and the repair one otherwise, and applies only when there is something to
        /// write.
        /// </summary>
        public static DiskSpacePrecheckResult EnsureSufficientSpace(UpdateWorkspace workspace, UpdateManifest manifest,
            IEnumerable<UpdatePart> partsToFetch, IEnumerable<UpdateFileEntry> filesToRepair, bool fullReset,
            DiskSpacePrecheckOptions options)
        {
            if (workspace == null) throw new ArgumentNullException("workspace");
            if (manifest == null) throw new ArgumentNullException("manifest");
            options = options ?? new DiskSpacePrecheckOptions();

            var result = new DiskSpacePrecheckResult();
            result.Purpose = fullReset ? "fresh install of version " + manifest.Version : "repair of version " + manifest.Version;
            try { result.DriveRoot = FindDrive(workspace.ClientRoot).Name; }
            catch (Exception) { result.DriveRoot = Path.GetPathRoot(workspace.ClientRoot); }

            int partCount = 0;
            if (partsToFetch != null)
            {
                foreach (UpdatePart part in partsToFetch)
                {
                    result.DownloadBytes += part.Size;
                    partCount++;
                }
            }
            if (filesToRepair != null)
            {
                foreach (UpdateFileEntry file in filesToRepair) result.ExtractionStagingBytes += file.Size;
            }
            bool anythingToWrite = result.DownloadBytes + result.ExtractionStagingBytes > 0L;
            result.SafetyMarginBytes = !anythingToWrite ? 0L
                : fullReset ? options.FreshInstallSafetyMarginBytes : options.RepairSafetyMarginBytes;
            result.RequiredBytes = result.DownloadBytes + result.ExtractionStagingBytes + result.SafetyMarginBytes;
            result.AvailableBytes = options.FreeSpaceProvider(workspace.ClientRoot);
            // One download at a time when there is at most one part; never more than the option.
            result.RecommendedConcurrency = Math.Max(1, Math.Min(options.MaxConcurrentPartDownloads, partCount));

            if (!result.Sufficient)
                throw new InsufficientDiskSpaceException(result.DriveRoot, result.RequiredBytes, result.AvailableBytes,
                    result.SafetyMarginBytes, result.Purpose);
            return result;
        }

        private static DriveInfo FindDrive(string path)
        {
            string full = Path.GetFullPath(path);
            DriveInfo best = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName;
                bool under = full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && (full.Length == root.Length || root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                        || full[root.Length] == Path.DirectorySeparatorChar);
                if (under && (best == null || root.Length > best.RootDirectory.FullName.Length)) best = drive;
            }
            if (best == null) throw new DriveNotFoundException("no drive holds " + full);
            return best;
        }
    }
}
