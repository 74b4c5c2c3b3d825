using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace PeldeVo.Core
{
    /// <summary>
    /// One .part.zip in the manifest's part catalog: the verified storage unit that contains
    /// one or more file entries. The partId is the first 16 hex chars of the archive's own
    /// SHA-256 (not of the files inside it).
    /// </summary>
    public sealed class UpdatePart
    {
        /// <summary>Suffix used on disk and for CDN object names: partId + ".part.zip".</summary>
        public const string ArchiveSuffix = ".part.zip";
        /// <summary>
        /// 16 hex chars carry 64 bits of the archive's SHA-256.
        /// </summary>
        public const int PartIdLength = 16;

        public UpdatePart(string partId, string url, long size, string sha256, int entryCount, long uncompressedSize)
        {
            PartId = partId;
            Url = url;
            Size = size;
            Sha256 = sha256;
            EntryCount = entryCount;
            UncompressedSize = uncompressedSize;
        }

        /// <summary>16 lowercase hex chars of the part archive's own SHA-256.</summary>
        public string PartId { get; private set; }
        public string Url { get; private set; }
        /// <summary>Expected compressed archive size in bytes.</summary>
        public long Size { get; private set; }
        /// <summary>
        /// Hex SHA-256 of the archive. The extractor compares it ignoring case.
        /// </summary>
        public string Sha256 { get; private set; }
        public int EntryCount { get; private set; }
        /// <summary>Sum of the uncompressed file sizes inside this part.</summary>
        public long UncompressedSize { get; private set; }

        /// <summary>PartId + ArchiveSuffix, the on-disk/CDN file name for this part.</summary>
        public string FileName { get { return PartId + ArchiveSuffix; } }

        /// <summary>The partId for an archive: the first <see cref="PartIdLength"/> hex chars
        /// of the archive's own SHA-256. Throws ArgumentException if
        /// <paramref name="archiveSha256"/> is not a SHA-256 hex digest.</summary>
        public static string PartIdOf(string archiveSha256)
        {
            if (!FenvotixHash.IsHex64(archiveSha256))
                throw new ArgumentException("not a SHA-256 hex digest: " + archiveSha256, "archiveSha256");
            // Keeps the digest's case. IsPartId accepts only lowercase a-f.
            return archiveSha256.Substring(0, PartIdLength);
        }

        public static bool IsPartId(string value)
        {
            if (value == null || value.Length != PartIdLength) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Uppercase hex is rejected, so only lowercase part ids pass.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A single logical file inside a part archive. Path is the file's relative path.
    /// </summary>
    public sealed class UpdateFileEntry
    {
        public UpdateFileEntry(string path, long size, string sha256, long mtime, string partId)
        {
            Path = path;
            Size = size;
            Sha256 = sha256;
            Mtime = mtime;
            PartId = partId;
        }

        public string Path { get; private set; }
        /// <summary>
        /// Exact decompressed byte count. The extractor rejects an entry that yields more or fewer
        /// bytes.
        /// </summary>
        public long Size { get; private set; }
        public string Sha256 { get; private set; }
        /// <summary>
        /// UTC ticks. The extractor restores it only when it is above 0.
        /// </summary>
        public long Mtime { get; private set; }
        /// <summary>Owning part's partId.</summary>
        public string PartId { get; private set; }
    }

    /// <summary>
    /// Options for building a part-based per-version manifest.
    /// </summary>
    public sealed class UpdateManifestBuildOptions
    {
        /// <summary>
        /// 64 * 1024 * 1024 bytes.
        /// </summary>
        public const long DefaultMaxPartUncompressedBytes = 67108864L;
        public string Version = "2.0.0.0";
        /// <summary>
        /// Evaluated when the options object is created. The fixed "+00:00" suffix holds because
        /// the time is UTC.
        /// </summary>
        public string Generated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss+00:00", CultureInfo.InvariantCulture);
        public string BaseUrl = "https://updates.example/files/";
        /// <summary>CDN prefix for part objects.</summary>
        public string PartsUrlPrefix = "parts/";
        public int MaxFilesPerPart;
        public long MaxPartUncompressedBytes = DefaultMaxPartUncompressedBytes;
        /// <summary>
        /// Defaults to CompressionLevel.Optimal, the enum's zero value.
        /// </summary>
        public CompressionLevel CompressionLevel;
        /// <summary>Fixed UTC timestamp for zip entries, keeping part archives deterministic.</summary>
        public static readonly DateTimeOffset DeterministicZipEntryTimestamp = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public List<string> Delete = new List<string>();
        public List<string> Dirs = new List<string>();
        /// <summary>
        /// Paths match ignoring case.
        /// </summary>
        public HashSet<string> ExcludePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string LauncherSourcePath;
        public string LauncherVersion;
        public string LauncherTargetPath = "PeldeVo.exe";
        public string LauncherRelativeUrl = "PeldeVo.exe";
    }

    /// <summary>
    /// Optional manifest "launcher" section for launcher self-update distribution.
    /// </summary>
    public sealed class UpdateLauncherEntry
    {
        public UpdateLauncherEntry(string path, string url, long size, string sha256, string version)
        {
            Path = path;
            Url = url;
            Size = size;
            Sha256 = sha256;
            Version = version;
        }

        /// <summary>Relative path inside the install root (normally "PeldeVo.exe").</summary>
        public string Path { get; private set; }
        public string Url { get; private set; }
        public long Size { get; private set; }
        public string Sha256 { get; private set; }
        public string Version { get; private set; }
    }
}
