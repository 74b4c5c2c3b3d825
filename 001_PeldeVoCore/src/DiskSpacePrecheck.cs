using System;
using System.Globalization;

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
}
