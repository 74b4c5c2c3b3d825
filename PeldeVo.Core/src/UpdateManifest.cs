/*
 * Models the signed update manifest: it parses and strictly validates manifest JSON, writes it
 * back as canonical text, and builds part archives plus a matching manifest from a client
 * directory tree. Parse, Build and direct callers all end in the constructor, which copies the
 * inputs and runs Validate, so any instance that exists has passed every check and has its
 * partsById index filled. Build walks the tree, sorts files by ordinal path, packs consecutive
 * files into chunks, zips each chunk in memory and names it after the archive's own SHA-256. On
 * the loading side, the detached signature is verified before Parse ever sees the bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PeldeVo.Core
{
    /// <summary>
    /// The signed update manifest (<c>schema</c> 2, <c>update_manifest.json</c>).
    ///
    /// Every file is stored once inside a content-addressed part archive, and the manifest
    /// carries a file index that names the part holding each file.
    ///
    /// This class is the shared manifest model: launcher and builder both use it. It reads and
    /// writes the manifest text itself with a strict reader and a deterministic serializer
    /// (sorted keys, UTF-8 without BOM, trailing newline).
    ///
    /// Build(clientRoot, partsOutputDir, options) creates the part archives and the matching
    /// manifest. Part archives are deterministic: entries in ordinal relative-path order and a
    /// fixed entry timestamp.
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>
        /// Parse rejects any other value before it reads anything else, and ToText always writes
        /// this value.
        /// </summary>
        public const int Schema = 2;

        /// <summary>
        /// The only accepted hashAlgorithm. Parse compares it ordinally, so "sha256" in lower case
        /// is rejected.
        /// </summary>
        public const string HashName = "SHA256";

        public const string DefaultFileName = "update_manifest.json";

        public const string DefaultPartsPrefix = "parts/";

        /// <summary>
        /// Validate throws when the file list is longer than this. An empty list is rejected as
        /// well.
        /// </summary>
        public const int MaxFiles = 200000;

        /// <summary>
        /// Validate throws when the part list is longer than this. An empty list is rejected as
        /// well.
        /// </summary>
        public const int MaxParts = 20000;

        /// <summary>
        /// Validate rejects files, delete and dirs paths under this name, ignoring case.
        /// CollectCandidateFiles skips it, and StreamingPartExtractor refuses archive entries that
        /// target it.
        /// </summary>
        public const string DataDirectoryName = ".peldevo";

        public string Version { get; private set; }

        public string Generated { get; private set; }

        public string BaseUrl { get; private set; }

        /// <summary>
        /// Kept in input order. ToText writes parts in this order and does not sort them.
        /// </summary>
        private readonly List<UpdatePart> parts;

        /// <summary>
        /// Kept in input order. FilesInPart returns matches in this order, and
        /// StreamingPartExtractor reports files in the order it is given.
        /// </summary>
        private readonly List<UpdateFileEntry> files;

        public UpdateLauncherEntry Launcher { get; private set; }

        private readonly List<string> delete;

        private readonly List<string> dirs;

        /// <summary>
        /// Ordinal partId lookup for FindPart. Validate fills it while checking for duplicate part
        /// ids, so it is only complete once the constructor returns.
        /// </summary>
        private readonly Dictionary<string, UpdatePart> partsById;

        public IReadOnlyList<UpdatePart> Parts
        {
            get
            {
                return parts;
            }
        }

        public IReadOnlyList<UpdateFileEntry> Files
        {
            get
            {
                return files;
            }
        }

        public IReadOnlyList<string> Delete
        {
            get
            {
                return delete;
            }
        }

        public IReadOnlyList<string> Dirs
        {
            get
            {
                return dirs;
            }
        }

        public int PartCount
        {
            get
            {
                return parts.Count;
            }
        }

        public int FileCount
        {
            get
            {
                return files.Count;
            }
        }

        /// <summary>
        /// Recomputed on every call by summing all file sizes. Validate has already rejected
        /// negative sizes.
        /// </summary>
        public long TotalSize
        {
            get
            {
                long total = 0L;
                foreach (UpdateFileEntry entry in files)
                {
                    total += entry.Size;
                }
                return total;
            }
        }

        /// <summary>
        /// Sum of the compressed archive sizes, i.e. the bytes downloaded if every part is fetched.
        /// Like TotalSize, it is written into ToText output but never read back by Parse.
        /// </summary>
        public long TotalDownloadSize
        {
            get
            {
                long total = 0L;
                foreach (UpdatePart part in parts)
                {
                    total += part.Size;
                }
                return total;
            }
        }

        /// <summary>
        /// Read cap that LoadAndVerify passes to SignatureVerifier.VerifyFileDetached for the
        /// manifest file.
        /// </summary>
        public const long MaxManifestBytes = 67108864L;

        /// <summary>
        /// Null sequences become empty lists. For parts and files this only moves the failure into
        /// Validate, which rejects an empty list. Every sequence is copied into a new list, so
        /// changes the caller makes to its own collection afterwards cannot reach this instance.
        /// </summary>
        public UpdateManifest(string version, string generated, string baseUrl, IEnumerable<UpdatePart> parts, IEnumerable<UpdateFileEntry> files, UpdateLauncherEntry launcher, IEnumerable<string> delete, IEnumerable<string> dirs)
        {
            Version = version;
            Generated = generated;
            BaseUrl = baseUrl;
            Launcher = launcher;
            this.parts = new List<UpdatePart>(parts ?? new UpdatePart[0]);
            this.files = new List<UpdateFileEntry>(files ?? new UpdateFileEntry[0]);
            this.delete = new List<string>(delete ?? new string[0]);
            this.dirs = new List<string>(dirs ?? new string[0]);
            partsById = new Dictionary<string, UpdatePart>(StringComparer.Ordinal);
            // Any invalid input throws here, so no half-valid manifest object is ever returned.
            Validate(partsById);
        }

        public UpdatePart FindPart(string partId)
        {
            UpdatePart part;
            // A null id is looked up as the empty string. No part id can be empty (IsPartId
            // requires 16 characters), so this returns null instead of letting the dictionary
            // throw on a null key.
            if (!partsById.TryGetValue(partId ?? string.Empty, out part))
            {
                return null;
            }
            return part;
        }

        /// <summary>
        /// Linear scan over all files with an ordinal id match, keeping manifest order. An unknown
        /// or null id yields an empty list. StreamingPartExtractor uses this list as the subset to
        /// extract from one part.
        /// </summary>
        public List<UpdateFileEntry> FilesInPart(string partId)
        {
            List<UpdateFileEntry> result = new List<UpdateFileEntry>();
            foreach (UpdateFileEntry entry in files)
            {
                if (string.Equals(entry.PartId, partId, StringComparison.Ordinal))
                {
                    result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>
        /// Throws UpdateManifestException through CombineUrl when the manifest has no baseUrl.
        /// </summary>
        public string PartUrl(UpdatePart part)
        {
            if (part == null)
            {
                throw new ArgumentNullException("part");
            }
            return CombineUrl(BaseUrl, part.Url);
        }

        public string LauncherUrl()
        {
            // Returns null when the manifest carries no launcher section, rather than throwing.
            if (Launcher != null)
            {
                return CombineUrl(BaseUrl, Launcher.Url);
            }
            return null;
        }

        public static string CombineUrl(string baseUrl, string relativePath)
        {
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new UpdateManifestException("the manifest has no baseUrl");
            }
            StringBuilder builder = new StringBuilder(baseUrl.TrimEnd('/') + "/");
            string[] segments = relativePath.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append('/');
                }
                builder.Append(Uri.EscapeDataString(segments[i]));
            }
            return builder.ToString();
        }

        /// <summary>Build manifest and part archives from a client tree.</summary>
        public static UpdateManifest Build(string clientRoot, string partsOutputDirectory, UpdateManifestBuildOptions options)
        {
            if (string.IsNullOrWhiteSpace(clientRoot))
            {
                throw new ArgumentException("clientRoot is required", "clientRoot");
            }
            if (string.IsNullOrWhiteSpace(partsOutputDirectory))
            {
                throw new ArgumentException("partsOutputDirectory is required", "partsOutputDirectory");
            }
            // A null options object means all defaults. A non-positive part byte limit is refused
            // because PackChunks relies on it to split files.
            options = options ?? new UpdateManifestBuildOptions();
            if (options.MaxPartUncompressedBytes <= 0L)
            {
                throw new ArgumentException("MaxPartUncompressedBytes must be positive", "options");
            }
            // The trailing separator is trimmed so that CollectCandidateFiles can add exactly one
            // when it cuts relative paths. For example "C:\client\" becomes "C:\client".
            string rootFull = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(rootFull))
            {
                throw new DirectoryNotFoundException("clientRoot does not exist: " + rootFull);
            }
            SafePath.NoLinks(rootFull);
            // The output directory is created up front. A part file with the same name is
            // overwritten later by File.WriteAllBytes.
            Directory.CreateDirectory(partsOutputDirectory);

            List<CandidateFile> candidates = CollectCandidateFiles(rootFull, options);
            // Validate would reject a manifest with no files anyway. Failing here does so before
            // any archive is written.
            if (candidates.Count == 0)
            {
                throw new UpdateManifestException("cannot build a manifest from an empty client tree: " + rootFull);
            }
            // Candidates arrive sorted by ordinal path, so each chunk is a contiguous run of that
            // order.
            List<List<CandidateFile>> chunks = PackChunks(candidates, options.MaxPartUncompressedBytes, options.MaxFilesPerPart);

            // Normalizes the prefix to forward slashes with no leading slash and one trailing
            // slash. For example "\cdn\parts" becomes "cdn/parts/", and an empty or null prefix
            // stays empty.
            string urlPrefix = string.IsNullOrEmpty(options.PartsUrlPrefix) ? string.Empty : options.PartsUrlPrefix.Replace('\\', '/').TrimStart('/');
            if (urlPrefix.Length > 0 && !urlPrefix.EndsWith("/", StringComparison.Ordinal))
            {
                urlPrefix += "/";
            }

            List<UpdatePart> builtParts = new List<UpdatePart>(chunks.Count);
            List<UpdateFileEntry> builtFiles = new List<UpdateFileEntry>(candidates.Count);
            foreach (List<CandidateFile> chunk in chunks)
            {
                // The whole archive is built in memory. Its hash becomes the partId and the file
                // name, so identical archive bytes always get the same name.
                byte[] archive = BuildDeterministicPartZip(chunk, options.CompressionLevel);
                string sha256 = FenvotixHash.BytesHex(archive);
                string partId = UpdatePart.PartIdOf(sha256);
                string fileName = partId + UpdatePart.ArchiveSuffix;
                // Parts are written to disk before the manifest is validated. A later validation
                // failure in the constructor leaves these files in place.
                File.WriteAllBytes(Path.Combine(partsOutputDirectory, fileName), archive);
                long uncompressedSize = 0L;
                foreach (CandidateFile candidate in chunk)
                {
                    uncompressedSize += candidate.Size;
                    // Every file records the id of the part it was packed into, and its mtime is
                    // the source file's UTC last-write ticks.
                    builtFiles.Add(new UpdateFileEntry(candidate.RelativePath, candidate.Size, candidate.Sha256, candidate.MtimeTicks, partId));
                }
                // entryCount is the chunk size, which satisfies Validate's check that exactly that
                // many files point at this part.
                builtParts.Add(new UpdatePart(partId, urlPrefix + fileName, archive.Length, sha256, chunk.Count, uncompressedSize));
            }

            UpdateLauncherEntry launcher = null;
            if (!string.IsNullOrWhiteSpace(options.LauncherSourcePath))
            {
                string launcherPath = Path.GetFullPath(options.LauncherSourcePath);
                FileInfo launcherInfo = new FileInfo(launcherPath);
                if (!launcherInfo.Exists)
                {
                    throw new FileNotFoundException("launcher binary not found: " + launcherPath, launcherPath);
                }
                string launcherVersion = options.LauncherVersion;
                if (string.IsNullOrWhiteSpace(launcherVersion))
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(launcherPath);
                    launcherVersion = string.IsNullOrWhiteSpace(versionInfo.FileVersion) ? "2.0.0.0" : versionInfo.FileVersion;
                }
                launcher = new UpdateLauncherEntry(
                    string.IsNullOrWhiteSpace(options.LauncherTargetPath) ? "PeldeVo.exe" : options.LauncherTargetPath,
                    string.IsNullOrWhiteSpace(options.LauncherRelativeUrl) ? "PeldeVo.exe" : options.LauncherRelativeUrl,
                    launcherInfo.Length,
                    FenvotixHash.FileHex(launcherPath),
                    launcherVersion);
            }

            // Options such as Version, BaseUrl, Delete and Dirs are first checked here, by the
            // constructor's Validate.
            return new UpdateManifest(options.Version, options.Generated, options.BaseUrl, builtParts, builtFiles, launcher, options.Delete, options.Dirs);
        }

        /// <summary>
        /// Each file is hashed here and read again when it is zipped, so a client tree file that
        /// changes between the two reads would not match its recorded hash.
        /// </summary>
        private static List<CandidateFile> CollectCandidateFiles(string rootFull, UpdateManifestBuildOptions options)
        {
            List<CandidateFile> result = new List<CandidateFile>();
            string rootPrefix = rootFull + Path.DirectorySeparatorChar.ToString();
            foreach (string fullPath in Directory.GetFiles(rootFull, "*", SearchOption.AllDirectories))
            {
                SafePath.NoLinks(fullPath);
                // Cuts the root prefix and switches to '/' separators. For example
                // "C:\client\bin\a.dll" becomes "bin/a.dll".
                string relative = fullPath.Substring(rootPrefix.Length).Replace(Path.DirectorySeparatorChar, '/');
                // This uses the same rule as RejectDataDirectory, so a built manifest never lists
                // files the validator would refuse.
                if (relative.StartsWith(DataDirectoryName + "/", StringComparison.OrdinalIgnoreCase) || string.Equals(relative, DataDirectoryName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Signature files are left out, except "scripts/client.files.sig", which is
                // shipped as a regular file.
                if (relative.EndsWith(".sig", StringComparison.OrdinalIgnoreCase) && !string.Equals(relative, "scripts/client.files.sig", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string normalized = SafePath.Normalize(relative);
                // Matching uses the normalized path and the set's own comparer. The default set
                // ignores case.
                if (options.ExcludePaths != null && options.ExcludePaths.Contains(normalized))
                {
                    continue;
                }
                FileInfo info = new FileInfo(fullPath);
                result.Add(new CandidateFile
                {
                    FullPath = fullPath,
                    RelativePath = normalized,
                    Size = info.Length,
                    MtimeTicks = info.LastWriteTimeUtc.Ticks,
                    Sha256 = FenvotixHash.FileHex(fullPath)
                });
            }
            // The ordinal sort fixes chunk membership and entry order, whatever order the file
            // system enumerates in.
            result.Sort((left, right) => string.CompareOrdinal(left.RelativePath, right.RelativePath));
            return result;
        }

        /// <summary>
        /// Greedy packing in sorted order: a chunk is closed when the next file would push it past
        /// maxPartBytes or when it already holds maxFilesPerPart files. A non-positive
        /// maxFilesPerPart means no count limit. Example with maxPartBytes 100 and sizes 60, 50,
        /// 30, 120: 60 opens a chunk; 50 would make 110, so [60] closes; 30 brings the new chunk to
        /// 80; 120 would make 200, so [50,30] closes; the result is [60], [50,30], [120].
        /// </summary>
        private static List<List<CandidateFile>> PackChunks(List<CandidateFile> files, long maxPartBytes, int maxFilesPerPart)
        {
            List<List<CandidateFile>> chunks = new List<List<CandidateFile>>();
            List<CandidateFile> current = new List<CandidateFile>();
            long currentBytes = 0L;
            foreach (CandidateFile file in files)
            {
                // The non-empty guard lets a single file larger than the limit form a chunk of its
                // own, instead of emitting an empty chunk first.
                bool tooLarge = current.Count > 0 && currentBytes + file.Size > maxPartBytes;
                bool tooMany = maxFilesPerPart > 0 && current.Count >= maxFilesPerPart;
                if (tooLarge || tooMany)
                {
                    chunks.Add(current);
                    current = new List<CandidateFile>();
                    currentBytes = 0L;
                }
                current.Add(file);
                currentBytes += file.Size;
            }
            if (current.Count > 0)
            {
                chunks.Add(current);
            }
            return chunks;
        }

        private static byte[] BuildDeterministicPartZip(List<CandidateFile> chunk, CompressionLevel compressionLevel)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                // The stream is left open so it can still be read after the archive is disposed.
                // Disposing the archive is what writes the zip central directory.
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (CandidateFile file in chunk)
                    {
                        ZipArchiveEntry entry = archive.CreateEntry(file.RelativePath, compressionLevel);
                        // The fixed timestamp replaces the source file's time, keeping archive
                        // bytes and thus the partId independent of when the files were touched.
                        entry.LastWriteTime = UpdateManifestBuildOptions.DeterministicZipEntryTimestamp;
                        using (Stream target = entry.Open())
                        using (FileStream source = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                        {
                            source.CopyTo(target, 65536);
                        }
                    }
                }
                // This runs after the inner using block has closed the archive, so the returned
                // bytes include the complete central directory.
                return buffer.ToArray();
            }
        }

        public static UpdateManifest Parse(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            string text;
            try
            {
                // The decoder is created with throwOnInvalid set, so malformed byte sequences
                // throw instead of being silently replaced.
                text = new UTF8Encoding(false, true).GetString(data);
            }
            catch (DecoderFallbackException ex)
            {
                throw new UpdateManifestException("the document is not valid UTF-8: " + ex.Message);
            }
            return Parse(text);
        }

        public static UpdateManifest Parse(string text)
        {
            Dictionary<string, object> root;
            try
            {
                // Parser argument errors are rethrown as UpdateManifestException, so callers
                // handle one exception type for bad manifests.
                root = Json.ParseObject(text);
            }
            catch (ArgumentException ex)
            {
                throw new UpdateManifestException("not a JSON object: " + ex.Message);
            }
            if (root == null)
            {
                throw new UpdateManifestException("the document is empty or not a JSON object");
            }

            Reader reader = new Reader(root, string.Empty);
            // The schema is checked before any other field, so a manifest of another schema fails
            // with a schema message and not with a missing-field message.
            int schema = (int)reader.Long("schema");
            if (schema != Schema)
            {
                throw new UpdateManifestException("schema is " + schema.ToString() + ", this launcher reads schema " + Schema.ToString());
            }
            string hashAlgorithm = reader.Str("hashAlgorithm");
            if (!string.Equals(hashAlgorithm, HashName, StringComparison.Ordinal))
            {
                throw new UpdateManifestException("hashAlgorithm is '" + hashAlgorithm + "', only 'SHA256' is supported");
            }
            string version = reader.Str("version");
            // generated and baseUrl are optional and may be null here. Validate skips the URL
            // check when baseUrl is null, and CombineUrl later throws if a URL is needed.
            string generated = reader.StrOpt("generated");
            string baseUrl = reader.StrOpt("baseUrl");

            List<UpdatePart> parsedParts = new List<UpdatePart>();
            foreach (Dictionary<string, object> node in reader.Arr("parts"))
            {
                // The count of parts read so far equals this element's index, so errors name the
                // element, e.g. "parts[3]".
                Reader partReader = new Reader(node, "parts[" + parsedParts.Count.ToString() + "]");
                string sha256 = partReader.Str("sha256");
                // uncompressedSize is optional and reads as 0 when absent. Every other part field
                // is required.
                parsedParts.Add(new UpdatePart(partReader.Str("partId"), partReader.Str("url"), partReader.Long("size"), sha256, (int)partReader.Long("entryCount"), partReader.LongOpt("uncompressedSize")));
            }

            List<UpdateFileEntry> parsedFiles = new List<UpdateFileEntry>();
            foreach (Dictionary<string, object> node in reader.Arr("files"))
            {
                Reader fileReader = new Reader(node, "files[" + parsedFiles.Count.ToString() + "]");
                // Every file field, including mtime, is required. Range and format checks happen
                // in ValidateFile.
                parsedFiles.Add(new UpdateFileEntry(fileReader.Str("path"), fileReader.Long("size"), fileReader.Str("sha256"), fileReader.Long("mtime"), fileReader.Str("partId")));
            }

            UpdateLauncherEntry launcher = null;
            // The launcher section is optional. When present, all fields except version are
            // required.
            Dictionary<string, object> launcherNode = reader.ObjOpt("launcher");
            if (launcherNode != null)
            {
                Reader launcherReader = new Reader(launcherNode, "launcher");
                launcher = new UpdateLauncherEntry(launcherReader.Str("path"), launcherReader.Str("url"), launcherReader.Long("size"), launcherReader.Str("sha256"), launcherReader.StrOpt("version"));
            }

            List<string> parsedDelete = new List<string>();
            // Elements are converted to text without a type check: a number 5 becomes "5", which
            // SafePath.Relative then judges in Validate.
            foreach (object item in reader.ArrRawOpt("delete"))
            {
                parsedDelete.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }
            List<string> parsedDirs = new List<string>();
            foreach (object item in reader.ArrRawOpt("dirs"))
            {
                parsedDirs.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }

            // Cross-reference checks such as unknown part ids and entryCount mismatches happen in
            // this constructor.
            return new UpdateManifest(version, generated, baseUrl, parsedParts, parsedFiles, launcher, parsedDelete, parsedDirs);
        }

        /// <summary>Verify the detached signature, then parse. A manifest the signer rejects is never parsed for use.</summary>
        public static UpdateManifest VerifyAndParse(byte[] data, byte[] signature)
        {
            // The signature check throws before Parse runs, so bytes that fail verification are
            // never parsed.
            SignatureVerifier.VerifyDetached(data, signature, RsaKeyDomain.Update);
            return Parse(data);
        }

        public static UpdateManifest LoadAndVerify(string path)
        {
            // The signature path is the manifest path plus ".sig", e.g.
            // "update_manifest.json.sig".
            return LoadAndVerify(path, path + ".sig");
        }

        public static UpdateManifest LoadAndVerify(string path, string signaturePath)
        {
            // The manifest is read once under MaxManifestBytes, its signature under the 768-byte
            // cap, and exactly the bytes that verified are parsed.
            return Parse(SignatureVerifier.VerifyFileDetached(path, signaturePath, RsaKeyDomain.Update, MaxManifestBytes));
        }

        /// <summary>
        /// Checks the signature only, without parsing or validating the manifest content.
        /// </summary>
        public static void VerifySignature(byte[] data, byte[] signature)
        {
            SignatureVerifier.VerifyDetached(data, signature, RsaKeyDomain.Update);
        }

        public string ToText()
        {
            // SortedDictionary with an ordinal comparer makes key order fixed for the same
            // manifest. The totals and counts are written for readers of the file; Parse does not
            // read them back.
            SortedDictionary<string, object> root = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                { "schema", (long)Schema },
                { "hashAlgorithm", HashName },
                { "version", Version },
                { "generated", Generated },
                { "baseUrl", BaseUrl },
                { "totalSize", TotalSize },
                { "totalDownloadSize", TotalDownloadSize },
                { "partCount", (long)parts.Count },
                { "fileCount", (long)files.Count }
            };

            List<object> partNodes = new List<object>();
            foreach (UpdatePart part in parts)
            {
                partNodes.Add(new SortedDictionary<string, object>(StringComparer.Ordinal)
                {
                    { "partId", part.PartId },
                    { "url", part.Url },
                    { "size", part.Size },
                    { "sha256", part.Sha256 },
                    { "entryCount", (long)part.EntryCount },
                    { "uncompressedSize", part.UncompressedSize }
                });
            }

            List<object> fileNodes = new List<object>();
            foreach (UpdateFileEntry entry in files)
            {
                fileNodes.Add(new SortedDictionary<string, object>(StringComparer.Ordinal)
                {
                    { "path", entry.Path },
                    { "size", entry.Size },
                    { "sha256", entry.Sha256 },
                    { "mtime", entry.Mtime },
                    { "partId", entry.PartId }
                });
            }

            // Array elements keep list order. Only object keys are sorted.
            root.Add("parts", partNodes);
            root.Add("files", fileNodes);
            root.Add("delete", new List<object>(delete));
            root.Add("dirs", new List<object>(dirs));
            // The launcher key is omitted entirely when there is no launcher, which Parse reads
            // back as null through ObjOpt.
            if (Launcher != null)
            {
                root.Add("launcher", new SortedDictionary<string, object>(StringComparer.Ordinal)
                {
                    { "path", Launcher.Path },
                    { "url", Launcher.Url },
                    { "size", Launcher.Size },
                    { "sha256", Launcher.Sha256 },
                    { "version", Launcher.Version }
                });
            }

            StringBuilder builder = new StringBuilder();
            CanonicalJson.Write(root, builder, 0);
            // The trailing newline is part of the serialized bytes, and those bytes are what gets
            // signed.
            builder.Append('\n');
            return builder.ToString();
        }

        public byte[] Serialize()
        {
            // UTF-8 without a byte order mark.
            return new UTF8Encoding(false).GetBytes(ToText());
        }

        /// <summary>
        /// Creates the parent directory when missing. An existing file at the path is overwritten.
        /// </summary>
        public void Write(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllBytes(path, Serialize());
        }

        /// <summary>
        /// Checks run in a fixed order: version text, baseUrl, list sizes, each part, each file,
        /// per-part file counts, delete and dirs, then launcher. The first failure throws. The
        /// index argument is partsById, filled as parts pass.
        /// </summary>
        private void Validate(Dictionary<string, UpdatePart> index)
        {
            if (string.IsNullOrEmpty(Version) || Version.Length > 64)
            {
                throw new UpdateManifestException("version must be 1-64 characters");
            }
            RequireAscii("version", Version);
            RequireAscii("generated", Generated);

            if (!string.IsNullOrEmpty(BaseUrl))
            {
                Uri baseUri = SecureHttpClient.RequireHttps(BaseUrl);
                if (!baseUri.AbsolutePath.EndsWith("/", StringComparison.Ordinal) || baseUri.Query.Length != 0)
                {
                    throw new UpdateManifestException("baseUrl must end in '/' and carry no query: " + BaseUrl);
                }
            }

            if (parts.Count == 0)
            {
                throw new UpdateManifestException("the manifest has no parts");
            }
            if (parts.Count > MaxParts)
            {
                throw new UpdateManifestException("the manifest has " + parts.Count.ToString() + " parts, the limit is " + MaxParts.ToString());
            }
            if (files.Count == 0)
            {
                throw new UpdateManifestException("the manifest has no files");
            }
            if (files.Count > MaxFiles)
            {
                throw new UpdateManifestException("the manifest has " + files.Count.ToString() + " files, the limit is " + MaxFiles.ToString());
            }

            // Starts every part at zero so that an unreferenced part is caught by the entryCount
            // comparison below.
            Dictionary<string, int> filesPerPart = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (UpdatePart part in parts)
            {
                ValidatePart(part);
                if (index.ContainsKey(part.PartId))
                {
                    throw new UpdateManifestException("duplicate partId " + part.PartId);
                }
                index.Add(part.PartId, part);
                filesPerPart.Add(part.PartId, 0);
            }

            // Duplicates are detected ignoring case, so "Bin/a.dll" and "bin/a.dll" clash. This
            // matches the case-insensitive archive index StreamingPartExtractor builds.
            HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UpdateFileEntry entry in files)
            {
                ValidateFile(entry);
                if (!seenPaths.Add(entry.Path))
                {
                    throw new UpdateManifestException("duplicate file path " + entry.Path);
                }
                if (!filesPerPart.ContainsKey(entry.PartId))
                {
                    throw new UpdateManifestException("file " + entry.Path + " points at unknown partId " + entry.PartId);
                }
                filesPerPart[entry.PartId] = filesPerPart[entry.PartId] + 1;
            }

            // Each part must be referenced by exactly its declared entryCount. Combined with
            // EntryCount > 0, every part holds at least one listed file.
            foreach (UpdatePart part in parts)
            {
                if (filesPerPart[part.PartId] != part.EntryCount)
                {
                    throw new UpdateManifestException("part " + part.PartId + " declares entryCount " + part.EntryCount.ToString() + " but " + filesPerPart[part.PartId].ToString() + " files point at it");
                }
            }

            foreach (string path in delete)
            {
                SafePath.Relative(path);
                RejectDataDirectory("delete", path);
            }
            foreach (string path in dirs)
            {
                SafePath.Relative(path);
                RejectDataDirectory("dirs", path);
            }
            if (Launcher != null)
            {
                ValidateLauncher(Launcher);
            }
        }

        private static void ValidatePart(UpdatePart part)
        {
            if (part == null)
            {
                throw new UpdateManifestException("a part entry is null");
            }
            if (!UpdatePart.IsPartId(part.PartId))
            {
                throw new UpdateManifestException("partId must be 16 lower-case hex characters, got '" + part.PartId + "'");
            }
            if (!FenvotixHash.IsHex64(part.Sha256))
            {
                throw new UpdateManifestException("part " + part.PartId + " has no valid SHA-256");
            }
            // The partId must equal the first 16 characters of the sha256, compared ordinally, so
            // the digest prefix must match the lower-case id exactly.
            if (!string.Equals(part.PartId, UpdatePart.PartIdOf(part.Sha256), StringComparison.Ordinal))
            {
                throw new UpdateManifestException("part " + part.PartId + " is not content-addressed: its sha256 starts with " + UpdatePart.PartIdOf(part.Sha256));
            }
            if (part.Size < 0L)
            {
                throw new UpdateManifestException("part " + part.PartId + " has a negative size");
            }
            if (part.EntryCount <= 0)
            {
                throw new UpdateManifestException("part " + part.PartId + " carries no files");
            }
            if (part.UncompressedSize < 0L)
            {
                throw new UpdateManifestException("part " + part.PartId + " has a negative uncompressedSize");
            }
            // The part URL must be a safe relative path and is joined to baseUrl by CombineUrl.
            // Only ASCII characters are allowed.
            SafePath.Relative(part.Url);
            if (!part.Url.EndsWith(UpdatePart.ArchiveSuffix, StringComparison.Ordinal))
            {
                throw new UpdateManifestException("part " + part.PartId + " url must end in '.part.zip': " + part.Url);
            }
            RequireAscii("part url " + part.Url, part.Url);
        }

        /// <summary>
        /// A size of zero is allowed, for empty files. An mtime of zero is allowed too;
        /// StreamingPartExtractor only restores mtimes greater than zero.
        /// </summary>
        private static void ValidateFile(UpdateFileEntry entry)
        {
            if (entry == null)
            {
                throw new UpdateManifestException("a file entry is null");
            }
            SafePath.Relative(entry.Path);
            RejectDataDirectory("files", entry.Path);
            RequireAscii("file path " + entry.Path, entry.Path);
            if (!FenvotixHash.IsHex64(entry.Sha256))
            {
                throw new UpdateManifestException("file " + entry.Path + " has no valid SHA-256");
            }
            if (entry.Size < 0L)
            {
                throw new UpdateManifestException("file " + entry.Path + " has a negative size");
            }
            if (entry.Mtime < 0L)
            {
                throw new UpdateManifestException("file " + entry.Path + " has a negative mtime");
            }
        }

        /// <summary>
        /// Unlike file entries, the launcher must have a positive size. The ASCII check covers the
        /// path only.
        /// </summary>
        private static void ValidateLauncher(UpdateLauncherEntry launcher)
        {
            SafePath.Relative(launcher.Path);
            SafePath.Relative(launcher.Url);
            RequireAscii("launcher path", launcher.Path);
            if (!FenvotixHash.IsHex64(launcher.Sha256))
            {
                throw new UpdateManifestException("the launcher entry has no valid SHA-256");
            }
            if (launcher.Size <= 0L)
            {
                throw new UpdateManifestException("the launcher entry has a non-positive size");
            }
        }

        private static void RejectDataDirectory(string where, string path)
        {
            // The match ignores case, so ".Peldevo/x" is rejected as well.
            if (path.StartsWith(DataDirectoryName + "/", StringComparison.OrdinalIgnoreCase) || string.Equals(path, DataDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateManifestException(where + " may not target the launcher data directory '.peldevo': " + path);
            }
        }

        /// <summary>
        /// Allows only characters from space through '~', so tabs, newlines and non-ASCII letters
        /// throw. Null passes, which lets the optional generated field be absent.
        /// </summary>
        private static void RequireAscii(string what, string value)
        {
            if (value == null)
            {
                return;
            }
            foreach (char c in value)
            {
                if (c < ' ' || c > '~')
                {
                    throw new UpdateManifestException(what + " must be printable ASCII");
                }
            }
        }

        /// <summary>
        /// Per-file data gathered once by CollectCandidateFiles and reused for packing, zipping and
        /// the manifest entries.
        /// </summary>
        private sealed class CandidateFile
        {
            public string FullPath;

            public string RelativePath;

            public long Size;

            public long MtimeTicks;

            public string Sha256;
        }

        /// <summary>Reads the strict manifest shape and reports missing fields against the nearest enclosing object, the way the operator sees them.</summary>
        private sealed class Reader
        {
            private readonly Dictionary<string, object> node;

            /// <summary>
            /// Location label used in error messages: empty for the root object, e.g. "parts[2]" or
            /// "launcher" for nested ones.
            /// </summary>
            private readonly string where;

            public Reader(Dictionary<string, object> node, string where)
            {
                this.node = node;
                this.where = where;
            }

            private object Raw(string key)
            {
                object value;
                // A missing key and an explicit JSON null are treated alike as missing.
                if (!node.TryGetValue(key, out value) || value == null)
                {
                    throw new UpdateManifestException(Missing(key));
                }
                return value;
            }

            public string Str(string key)
            {
                string value = Raw(key) as string;
                if (value == null)
                {
                    throw new UpdateManifestException(Missing(key) + " (not a string)");
                }
                return value;
            }

            public string StrOpt(string key)
            {
                // Absent or null gives null, but a present value of the wrong type still throws.
                object value;
                if (!node.TryGetValue(key, out value) || value == null)
                {
                    return null;
                }
                string text = value as string;
                if (text == null)
                {
                    throw new UpdateManifestException(Missing(key) + " (not a string)");
                }
                return text;
            }

            public long Long(string key)
            {
                object value = Raw(key);
                try
                {
                    // Any value Convert.ToInt64 accepts is taken. A failed conversion is reported
                    // with the key and location.
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    throw new UpdateManifestException(Missing(key) + " (not an integer: " + ex.Message + ")");
                }
            }

            /// <summary>
            /// Absent or null gives 0 instead of throwing; Parse uses this only for
            /// uncompressedSize.
            /// </summary>
            public long LongOpt(string key)
            {
                object value;
                if (!node.TryGetValue(key, out value) || value == null)
                {
                    return 0L;
                }
                try
                {
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    throw new UpdateManifestException(Missing(key) + " (not an integer: " + ex.Message + ")");
                }
            }

            /// <summary>
            /// Every element must be a JSON object. One non-object element fails the whole array.
            /// </summary>
            public List<Dictionary<string, object>> Arr(string key)
            {
                List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
                foreach (object item in ArrRaw(key))
                {
                    Dictionary<string, object> obj = item as Dictionary<string, object>;
                    if (obj == null)
                    {
                        throw new UpdateManifestException(Missing(key) + " (an element is not an object)");
                    }
                    result.Add(obj);
                }
                return result;
            }

            public Dictionary<string, object> ObjOpt(string key)
            {
                object value;
                if (!node.TryGetValue(key, out value) || value == null)
                {
                    return null;
                }
                Dictionary<string, object> obj = value as Dictionary<string, object>;
                if (obj == null)
                {
                    throw new UpdateManifestException(Missing(key) + " (not an object)");
                }
                return obj;
            }

            /// <summary>Non-strict read of string entries: malformed elements are left to the validator to flag.</summary>
            public List<object> ArrRawOpt(string key)
            {
                object value;
                if (!node.TryGetValue(key, out value) || value == null)
                {
                    return new List<object>();
                }
                return ArrRawCore(key, value);
            }

            private List<object> ArrRaw(string key)
            {
                return ArrRawCore(key, Raw(key));
            }

            private List<object> ArrRawCore(string key, object value)
            {
                List<object> result = new List<object>();
                IEnumerable items = value as IEnumerable;
                // A string is itself enumerable (as characters), so it is excluded explicitly;
                // otherwise "abc" would pass as a three-element array.
                if (items == null || value is string)
                {
                    throw new UpdateManifestException(Missing(key) + " (not an array)");
                }
                foreach (object item in items)
                {
                    result.Add(item);
                }
                return result;
            }

            /// <summary>
            /// Example message: "missing or malformed 'size' in parts[2]", or without the "in" part
            /// at the root.
            /// </summary>
            private string Missing(string key)
            {
                if (where.Length != 0)
                {
                    return "missing or malformed '" + key + "' in " + where;
                }
                return "missing or malformed '" + key + "'";
            }
        }
    }
}
