using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PeldeVo.Core
{
    /// <summary>
    /// The signed master file list (scripts/client.files). Two wire formats are understood: the
    /// KOPLIST2 text format and the JSON format. The older SKLIST1/SKLIST2 magics are still accepted.
    ///
    /// Entries are kept sorted by path in Ordinal order, so the written bytes are canonical.
    /// </summary>
    public sealed class ClientFilesManifest
    {
        /// <summary>First line of the text format.</summary>
        public const string Magic = "KOPLIST2";

        /// <summary>The older text format with a class column, still accepted.</summary>
        public const string LegacyMagic2 = "SKLIST2";

        /// <summary>The older text format without a class column.</summary>
        public const string LegacyMagic1 = "SKLIST1";

        /// <summary>Schema version of the JSON format.</summary>
        public const int Schema = 2;

        /// <summary>The only hash algorithm the JSON format may declare.</summary>
        public const string HashName = "SHA256";

        /// <summary>Default repository-relative path of the list inside a client folder.</summary>
        public const string DefaultRelativePath = "scripts/client.files";

        /// <summary>Hard cap so a hostile list cannot make the launcher allocate without bound.</summary>
        public const int MaxEntries = 150000;

        /// <summary>Hard cap on any one record's size.</summary>
        public const long MaxEntrySize = 64L * 1024 * 1024 + 80;

        /// <summary>Hard cap on the list file itself.</summary>
        public const long MaxListBytes = 24L * 1024 * 1024;

        private const string ProtectedAssetPath = "scripts/assets.skp";
        /// <summary>
        /// The list and its signature. Build skips them, and Validate refuses a record for either,
        /// because the list cannot pin the bytes it is itself made of.
        /// </summary>
        private static readonly string[] SelfReferentialPaths = new string[] { "scripts/client.files", "scripts/client.files.sig" };

        /// <summary>
        /// Used only to turn single values into escaped JSON string literals. The object layout is
        /// written by hand so the field order never changes.
        /// </summary>
        private static readonly JavaScriptSerializer Escaper = new JavaScriptSerializer();

        /// <summary>
        /// Sorted by Ordinal path in the constructor and never modified afterwards. Validate relies
        /// on that order to find duplicates among neighbours.
        /// </summary>
        private readonly List<ClientFileEntry> entries;

        /// <summary>
        /// Builds a list in memory. A signature over it cannot verify until it has been written to
        /// disk and signed.
        /// </summary>
        /// <param name="launcherFileName">
        /// The launcher's own file name. It MUST be a pinned launch-class record, or signing the list would not
        /// protect the launcher: the launcher verifies the list, but nothing else would verify the launcher.
        /// </param>
        public ClientFilesManifest(IEnumerable<ClientFileEntry> entries, ClientFilesFormat format, string generatedUtc, string launcherFileName)
        {
            if (entries == null) throw new ArgumentNullException("entries");
            this.entries = new List<ClientFileEntry>(entries);
            // Must run before Validate: the duplicate check only compares each record with the one
            // before it.
            this.entries.Sort(EntryOrder);
            Format = format;
            GeneratedUtc = generatedUtc;
            // Normalized so it compares equal to normalized record paths. Null or empty turns the
            // launcher-pin requirement off.
            LauncherFileName = string.IsNullOrEmpty(launcherFileName) ? null : SafePath.Normalize(launcherFileName);
            // Every instance, whether built, parsed or constructed directly, passes these checks
            // or the constructor throws InvalidDataException.
            Validate();
        }

        /// <summary>Convenience overload using the standard "peldevo.exe" name.</summary>
        public ClientFilesManifest(IEnumerable<ClientFileEntry> entries, ClientFilesFormat format, string generatedUtc)
            : this(entries, format, generatedUtc, "peldevo.exe")
        {
        }

        public ClientFilesFormat Format { get; private set; }

        /// <summary>Declared by the signing tool; NOT part of the canonical pinned message.</summary>
        public string GeneratedUtc { get; private set; }

        /// <summary>The launcher's own file name; it must be pinned (see Validate).</summary>
        public string LauncherFileName { get; private set; }

        /// <summary>
        /// FileList is the same key domain LoadAndVerify, VerifyAndParse and ClientProtection pass
        /// to the verifier.
        /// </summary>
        public RsaKeyDomain Domain { get { return RsaKeyDomain.FileList; } }

        public IReadOnlyList<ClientFileEntry> Entries { get { return entries; } }

        public int Count { get { return entries.Count; } }

        /// <summary>
        /// Cannot overflow within the caps: 150000 records × 67,108,944 bytes ≈ 1.0e13, far below
        /// long.MaxValue.
        /// </summary>
        public long TotalSize
        {
            get
            {
                long total = 0;
                foreach (ClientFileEntry e in entries) total += e.Size;
                return total;
            }
        }

        /// <summary>
        /// Linear scan. The argument is normalized first, so a caller may pass an unnormalized
        /// path. Returns null when no record matches.
        /// </summary>
        public ClientFileEntry Find(string normalizedPath)
        {
            string path = SafePath.Normalize(normalizedPath);
            foreach (ClientFileEntry e in entries)
            {
                if (e.Path == path) return e;
            }
            return null;
        }

        /// <summary>
        /// Builds a list by walking an on-disk client tree, for the signing tool. scripts/assets.skp,
        /// system/* and every *.exe/*.dll are launch-class; the options may add more.
        ///
        /// Excluded from the list are the .launcher/ and .peldevo/ directories, "udkop launcher.exe"
        /// and the list files themselves.
        /// </summary>
        public static ClientFilesManifest Build(string clientRoot, ClientFilesOptions options)
        {
            if (string.IsNullOrEmpty(clientRoot)) throw new ArgumentNullException("clientRoot");
            if (options == null) options = new ClientFilesOptions();

            // The trailing separator is trimmed so MakeRelative's "root + separator" prefix test
            // and Substring(root.Length + 1) line up, e.g. "C:\fenvotix\" becomes "C:\fenvotix".
            string root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("client root not found: " + root);

            var list = new List<ClientFileEntry>();
            foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // MakeRelative lower-cases the path and uses '/', so IsExcluded and Classify can
                // compare against lower-case literals.
                string relative = MakeRelative(root, file);
                if (relative == null || IsExcluded(relative)) continue;
                string normalized = SafePath.Normalize(relative);
                var info = new FileInfo(file);
                // Size is checked before hashing, so an oversized file is refused without being
                // read.
                if (info.Length > MaxEntrySize)
                    throw new InvalidDataException("file is larger than the " + MaxEntrySize + " byte limit: " + normalized);

                ClientFileClass cls = Classify(normalized, options) ? ClientFileClass.Launch : ClientFileClass.Aead;
                list.Add(new ClientFileEntry(normalized, FenvotixHash.FileHex(file), info.Length, cls));
            }
            // Validate would also reject this, but this message names the client root. The count
            // is only known once the whole tree has been walked.
            if (list.Count > MaxEntries)
                throw new InvalidDataException("client root has " + list.Count + " files, the limit is " + MaxEntries);
            // A null options.LauncherFileName means the built list does not have to pin any
            // launcher file.
            return new ClientFilesManifest(list, options.Format, NowUtc(), options.LauncherFileName);
        }

        /// <summary>Writes the list to disk in its own wire format. Sign AFTER this.</summary>
        public void Write(string listPath)
        {
            string dir = Path.GetDirectoryName(listPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // These exact bytes are what the signature must cover; any later edit to the file
            // breaks verification.
            byte[] bytes = Serialize();
            File.WriteAllBytes(listPath, bytes);
        }

        /// <summary>The list exactly as it would be written, in its own wire format.</summary>
        public byte[] Serialize()
        {
            // No BOM. With a BOM the first byte would not be '{', so Parse would send JSON to the
            // text parser, which rejects every byte above 0x7E.
            return Format == ClientFilesFormat.Json ? new UTF8Encoding(false).GetBytes(ToJson())
                                                    : new UTF8Encoding(false).GetBytes(ToText());
        }

        /// <summary>The KOPLIST2 text encoding. Entries are already in Ordinal order.</summary>
        public string ToText()
        {
            // Only a capacity estimate; the builder grows as needed.
            var sb = new StringBuilder(64 + entries.Count * 96);
            sb.Append(Magic).Append('\n');
            foreach (ClientFileEntry e in entries)
            {
                // ParseText accepts printable ASCII only, so a list it could not read back is
                // refused here, before it can be written and signed.
                foreach (char c in e.Path)
                {
                    if (c < 0x20 || c > 0x7E)
                        throw new InvalidDataException("the text format holds printable ASCII paths only, use the JSON format for: " + e.Path);
                }
                // One line per record: class, 64-hex hash, size, path, e.g. "H <hash> 1024
                // system/game.exe". The path comes last so ParseText keeps any spaces in it.
                sb.Append(e.IsLaunchClass ? 'H' : 'A').Append(' ');
                sb.Append(e.Sha256).Append(' ');
                // Invariant culture, so no group separators or locale digits appear in the size.
                sb.Append(e.Size.ToString(CultureInfo.InvariantCulture)).Append(' ');
                sb.Append(e.Path).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>The JSON encoding, entries in the same canonical order the text encoding uses.</summary>
        public string ToJson()
        {
            var sb = new StringBuilder(160 + entries.Count * 128);
            sb.Append('{');
            // Always writes KOPLIST2, even for a list that was parsed from a legacy magic.
            sb.Append("\"magic\":").Append(Escaper.Serialize(Magic)).Append(',');
            sb.Append("\"schema\":").Append(Schema.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"hashAlgorithm\":").Append(Escaper.Serialize(HashName)).Append(',');
            // A null GeneratedUtc is written as an empty string.
            sb.Append("\"generated\":").Append(Escaper.Serialize(GeneratedUtc ?? string.Empty)).Append(',');
            sb.Append("\"count\":").Append(entries.Count.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"entries\":[");
            for (int i = 0; i < entries.Count; i++)
            {
                ClientFileEntry e = entries[i];
                if (i > 0) sb.Append(',');
                // Uses the same H/A letters as the text format, so both encodings carry the same
                // class data.
                sb.Append("{\"c\":").Append(Escaper.Serialize(e.IsLaunchClass ? "H" : "A"));
                sb.Append(",\"h\":").Append(Escaper.Serialize(e.Sha256));
                sb.Append(",\"s\":").Append(e.Size.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"p\":").Append(Escaper.Serialize(e.Path));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Parses an UNSIGNED list, in whichever of the two formats it uses. This does NOT check
        /// the signature; callers must verify first or use LoadAndVerify.
        /// </summary>
        public static ClientFilesManifest Parse(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            // An empty file is rejected here, before the format is chosen.
            if (data.Length == 0) throw new InvalidDataException("client.files is empty");
            // The size cap applies before any decoding or allocation per record.
            if (data.Length > MaxListBytes)
                throw new InvalidDataException("client.files is " + data.Length + " bytes, the limit is " + MaxListBytes);

            // Only a '{' as the very first byte selects JSON. Leading whitespace or a BOM sends
            // the data to the text parser.
            return data[0] == (byte)'{' ? ParseJson(data) : ParseText(data);
        }

        public static ClientFilesManifest Parse(string text)
        {
            // The strict encoder throws on unpaired surrogates instead of replacing them.
            return Parse(new UTF8Encoding(false, true).GetBytes(text));
        }

        /// <summary>
        /// Verifies the detached signature over the list file and only then parses it.
        /// </summary>
        public static ClientFilesManifest LoadAndVerify(string listPath, string signaturePath)
        {
            // The list is read once, under the byte cap, and exactly those bytes are verified; a
            // failure throws, so Parse below only sees bytes that verified.
            byte[] data = SignatureVerifier.VerifyFileDetached(listPath, signaturePath, RsaKeyDomain.FileList, MaxListBytes);
            return Parse(data);
        }

        /// <summary>Uses the conventional sibling signature path, "&lt;listPath&gt;.sig".</summary>
        public static ClientFilesManifest LoadAndVerify(string listPath)
        {
            return LoadAndVerify(listPath, listPath + ".sig");
        }

        /// <summary>Verifies an in-memory list against its signature, then parses it.</summary>
        public static ClientFilesManifest VerifyAndParse(byte[] data, byte[] signature)
        {
            // Throws on a bad signature, so Parse only ever sees bytes that verified.
            SignatureVerifier.VerifyDetached(data, signature, RsaKeyDomain.FileList);
            return Parse(data);
        }

        /// <summary>
        /// Checks the installed files against the list.
        ///
        /// Without fullScan only LAUNCH-CLASS records are checked; with fullScan every record is.
        /// A checked file that is absent is reported missing; one whose size or SHA-256 differs, or
        /// whose path cannot be resolved under the client root, is reported mismatched.
        /// </summary>
        public ClientFilesVerifyReport VerifyAgainstDisk(string clientRoot, bool fullScan)
        {
            string root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var report = new ClientFilesVerifyReport();

            foreach (ClientFileEntry entry in entries)
            {
                if (!fullScan && !entry.IsLaunchClass) continue;
                // Counts every selected record, including ones later reported missing or
                // mismatched.
                report.Checked++;

                string full;
                // A path Resolve refuses with ArgumentException is recorded as mismatched and the
                // scan continues with the next record.
                try { full = SafePath.Resolve(root, entry.Path); }
                catch (ArgumentException) { report.Mismatched.Add(entry.Path); continue; }

                if (!File.Exists(full)) { report.Missing.Add(entry.Path); continue; }

                var info = new FileInfo(full);
                // The size is compared first, and || short-circuits, so a file of the wrong size
                // is never hashed.
                if (info.Length != entry.Size || FenvotixHash.FileHex(full) != entry.Sha256)
                    report.Mismatched.Add(entry.Path);
            }
            return report;
        }

        /// <summary>Throws with a summary unless every selected record matched.</summary>
        public ClientFilesVerifyReport VerifyAgainstDiskOrThrow(string clientRoot, bool fullScan)
        {
            ClientFilesVerifyReport report = VerifyAgainstDisk(clientRoot, fullScan);
            // At most 12 paths per category go into the message; Trim summarises the rest.
            if (!report.Ok)
                throw new InvalidDataException("client integrity check failed: " + report.Summary
                    + "; missing=[" + string.Join(",", Trim(report.Missing)) + "]; mismatched=["
                    + string.Join(",", Trim(report.Mismatched)) + "]");
            return report;
        }

        /// <summary>
        /// Caps the list for messages: 15 paths give the first 12 plus "...(3 more)".
        /// </summary>
        private static string[] Trim(List<string> paths)
        {
            if (paths.Count <= 12) return paths.ToArray();
            var list = paths.GetRange(0, 12);
            list.Add("...(" + (paths.Count - 12) + " more)");
            return list.ToArray();
        }

        private void Validate()
        {
            // An empty list is refused, so an empty client tree cannot produce a signed list.
            if (entries.Count == 0) throw new InvalidDataException("client.files has no records");
            if (entries.Count > MaxEntries)
                throw new InvalidDataException("client.files has " + entries.Count + " records, the limit is " + MaxEntries);

            string previous = null;
            string launcherPin = null;
            foreach (ClientFileEntry entry in entries)
            {
                // Ordinal equality between sorted neighbours finds every duplicate path.
                if (previous != null && string.CompareOrdinal(previous, entry.Path) == 0)
                    throw new InvalidDataException("duplicate record: " + entry.Path);
                previous = entry.Path;

                if (!FenvotixHash.IsHex64(entry.Sha256))
                    throw new InvalidDataException("record has no valid SHA-256 (64 lower-case hex): " + entry.Path);
                // The range is 0 to MaxEntrySize inclusive. The text parser accepts a sign, so
                // negative sizes are caught here.
                if (entry.Size < 0 || entry.Size > MaxEntrySize)
                    throw new InvalidDataException("record size out of range: " + entry.Path);
                // The list cannot pin itself: it is the file that is being signed.
                if (Array.IndexOf(SelfReferentialPaths, entry.Path) >= 0)
                    throw new InvalidDataException("the list may not contain a record for itself: " + entry.Path);
                // Only launch-class records under .launcher/ are refused; an 'A' record there
                // passes this check.
                if (entry.IsLaunchClass && entry.Path.StartsWith(".launcher/", StringComparison.Ordinal))
                    throw new InvalidDataException("launcher-local state must not be pinned: " + entry.Path);
                // scripts/assets.skp, every system/* file, and every executable or DLL is protected and
                // must stay launch-class.
                if (!entry.IsLaunchClass && IsProtectedBinary(entry.Path))
                    throw new InvalidDataException("asset-class ('A') record is not allowed for a protected binary: " + entry.Path);
                // Exact ordinal match against the normalized launcher name.
                if (entry.Path == LauncherFileName)
                {
                    launcherPin = entry.Path;
                    // The launcher's own file must be launch-class ('H').
                    if (!entry.IsLaunchClass)
                        throw new InvalidDataException("the launcher's own record must be launch-class ('H'): " + entry.Path);
                }
            }

            // A list that could not prove the launcher's own bytes would let a tampered launcher pass the
            // gate before anything verifies it. Refuse to build or accept one missing that pin.
            if (launcherPin == null && LauncherFileName != null)
                throw new InvalidDataException("client.files must pin the launcher itself as an 'H' record ("
                    + LauncherFileName + "); a tampered launcher could otherwise pass the gate");
        }


        /// <summary>
        /// Case-sensitive Ordinal suffix tests. Build lower-cases paths first, so "Game.EXE" still
        /// matches.
        /// </summary>
        private static bool IsProtectedBinary(string normalizedPath)
        {
            return normalizedPath == ProtectedAssetPath || normalizedPath.StartsWith("system/", StringComparison.Ordinal)
                || normalizedPath.EndsWith(".exe", StringComparison.Ordinal)
                || normalizedPath.EndsWith(".dll", StringComparison.Ordinal);
        }

        /// <summary>
        /// Any true test returns launch-class. Because IsProtectedBinary is the final fallback,
        /// options can add launch-class files but never demote a built-in one.
        /// </summary>
        private static bool Classify(string normalizedPath, ClientFilesOptions options)
        {
            // Explicit launch-class paths and prefixes are checked first.
            if (options.LaunchClassPaths != null && options.LaunchClassPaths.Contains(normalizedPath)) return true;
            if (options.LaunchClassPrefixes != null)
            {
                foreach (string prefix in options.LaunchClassPrefixes)
                {
                    if (!string.IsNullOrEmpty(prefix) && normalizedPath.StartsWith(prefix, StringComparison.Ordinal)) return true;
                }
            }
            if (options.ClassBinariesAsLaunch && (normalizedPath.EndsWith(".exe", StringComparison.Ordinal)
                || normalizedPath.EndsWith(".dll", StringComparison.Ordinal))) return true;
            // Built-ins are unconditional fallbacks: scripts/assets.skp, every system/* file and every
            // *.exe/*.dll stays launch-class.
            return IsProtectedBinary(normalizedPath);
        }

        /// <summary>
        /// Compared in lower case, matching what MakeRelative produces.
        /// </summary>
        private static bool IsExcluded(string normalizedPath)
        {
            // Per-account state and the launcher's own directories are never part of the pinned set.
            if (normalizedPath.StartsWith(".launcher/", StringComparison.Ordinal)) return true;
            if (normalizedPath.StartsWith(".peldevo/", StringComparison.Ordinal)) return true;
            if (normalizedPath == "udkop launcher.exe") return true;
            foreach (string self in SelfReferentialPaths)
            {
                if (normalizedPath == self) return true;
            }
            return false;
        }

        /// <summary>
        /// The prefix test ignores case to match Windows paths. A file that is not under root
        /// returns null and is skipped. Example: root "C:\fenvotix", file "C:\fenvotix\System\Game.exe" gives
        /// "system/game.exe".
        /// </summary>
        private static string MakeRelative(string root, string file)
        {
            string full = Path.GetFullPath(file);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            string relative = full.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            return relative.ToLowerInvariant();
        }

        private static ClientFilesManifest ParseText(byte[] data)
        {
            // Every byte must be printable ASCII or a line feed.
            foreach (byte b in data)
            {
                // Allowed bytes are 0x20–0x7E and 0x0A only. A CR, so a CRLF file, or a tab is
                // refused. After this check the UTF-8 decode cannot fail.
                if (b > 0x7E || (b < 0x20 && b != 0x0A))
                    throw new InvalidDataException("client.files must be printable ASCII with LF line endings (found byte 0x" + b.ToString("x2") + ")");
            }

            // A trailing LF leaves an empty last element, which the loop skips.
            string[] lines = new UTF8Encoding(false, true).GetString(data).Split(new[] { '\n' });
            if (lines.Length == 0) throw new InvalidDataException("client.files has no magic line");

            string magic = lines[0];
            // KOPLIST2 and SKLIST2 have 4 fields per record; SKLIST1 has 3, with no class.
            bool hasClassColumn = magic == Magic || magic == LegacyMagic2;
            if (!hasClassColumn && magic != LegacyMagic1)
                throw new InvalidDataException("unsupported client.files magic '" + Truncate(magic) + "', expected " + Magic);

            var list = new List<ClientFileEntry>();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;

                // The path is the last field, so any further spaces stay inside it.
                int fields = hasClassColumn ? 4 : 3;
                // The split limit keeps spaces inside the path: "H <hash> 10 my file.dat" gives 4
                // parts with the path "my file.dat".
                string[] parts = line.Split(new[] { ' ' }, fields);
                if (parts.Length != fields)
                    throw new InvalidDataException("record " + (i + 1) + " has " + parts.Length + " fields, expected " + fields);

                // Shifts the field indexes: hash at parts[offset], size at offset+1, path at
                // offset+2.
                int offset = hasClassColumn ? 1 : 0;
                ClientFileClass cls;
                if (!hasClassColumn)
                {
                    cls = ClientFileClass.Launch;
                }
                else if (parts[0] == "H")
                {
                    cls = ClientFileClass.Launch;
                }
                else if (parts[0] == "A")
                {
                    cls = ClientFileClass.Aead;
                }
                else
                {
                    throw new InvalidDataException("record " + (i + 1) + " has unknown class '" + Truncate(parts[0]) + "'");
                }

                long size;
                // NumberStyles.Integer allows surrounding whitespace and a leading sign; Validate
                // then rejects negative values.
                if (!long.TryParse(parts[offset + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
                    throw new InvalidDataException("record " + (i + 1) + " has a non-numeric size");

                string path = RecordPath(parts[offset + 2], i + 1);
                // The text hash is lower-cased before Validate's hex check.
                list.Add(new ClientFileEntry(path, parts[offset].ToLowerInvariant(), size, cls));
            }
            // The 3-argument overload, so every parsed list must pin "peldevo.exe" as an 'H'
            // record.
            return new ClientFilesManifest(list, ClientFilesFormat.Text, null);
        }


        private static ClientFilesManifest ParseJson(byte[] data)
        {
            string json;
            // The strict decoder throws on invalid UTF-8 instead of substituting characters.
            try { json = new UTF8Encoding(false, true).GetString(data); }
            catch (ArgumentException ex) { throw new InvalidDataException("client.files is not valid UTF-8: " + ex.Message); }

            Dictionary<string, object> root;
            // Every parser failure becomes InvalidDataException, so callers handle a single
            // exception type.
            try { root = Json.ParseObject(json); }
            catch (Exception ex) { throw new InvalidDataException("client.files is not valid JSON: " + ex.Message); }
            if (root == null) throw new InvalidDataException("client.files JSON is not an object");

            // JSON accepts any of the three magics. Only SKLIST1 changes behaviour, by allowing
            // entries with no class.
            string magic = Json.Str(root, "magic");
            if (magic != Magic && magic != LegacyMagic2 && magic != LegacyMagic1)
                throw new InvalidDataException("unsupported client.files magic '" + Truncate(magic) + "', expected " + Magic);

            // Must be exactly 2; a newer or older schema is refused.
            long schema = Json.Long(root, "schema");
            if (schema != Schema)
                throw new InvalidDataException("unsupported client.files schema, expected " + Schema);

            // Fail closed: a verifier that cannot identify the hash must not pretend the file matched.
            string hashAlgorithm = Json.Str(root, "hashAlgorithm");
            if (hashAlgorithm != HashName)
                throw new InvalidDataException("unsupported hashAlgorithm, expected " + HashName);

            List<object> rawEntries = Json.List(root, "entries");
            var list = new List<ClientFileEntry>(rawEntries.Count);
            for (int i = 0; i < rawEntries.Count; i++)
            {
                object row = rawEntries[i];
                string cls = Json.Str(row, "c");
                ClientFileClass c;
                // A missing or unknown class is rejected unless the magic is SKLIST1.
                if (cls == "H")
                {
                    c = ClientFileClass.Launch;
                }
                else if (cls == "A")
                {
                    c = ClientFileClass.Aead;
                }
                else if (cls == null && magic == LegacyMagic1)
                {
                    // SKLIST1 entries have no class column; they are all launch-class.
                    c = ClientFileClass.Launch;
                }
                else
                {
                    throw new InvalidDataException("entry " + (i + 1) + " has unknown class '" + Truncate(cls) + "'");
                }
                // Here the record number is the 1-based entry index, not a line number.
                string path = RecordPath(Json.Str(row, "p"), i + 1);
                list.Add(new ClientFileEntry(path, Json.Str(row, "h"), Json.Long(row, "s"), c));
            }
            // GeneratedUtc is taken from the file and not checked.
            return new ClientFilesManifest(list, ClientFilesFormat.Json, Json.Str(root, "generated"));
        }

        /// <summary>
        /// Turns a path SafePath refuses into InvalidDataException tagged with its record number.
        /// </summary>
        private static string RecordPath(string raw, int recordNumber)
        {
            try { return SafePath.Normalize(raw); }
            catch (ArgumentException ex) { throw new InvalidDataException("record " + recordNumber + " is rejected: " + ex.Message); }
        }

        /// <summary>
        /// Ordinal order does not depend on culture, so every machine sorts and serializes the list
        /// identically.
        /// </summary>
        private static int EntryOrder(ClientFileEntry a, ClientFileEntry b)
        {
            return string.CompareOrdinal(a.Path, b.Path);
        }

        /// <summary>
        /// Keeps untrusted input in messages to 24 characters; null prints as "&lt;null&gt;".
        /// </summary>
        private static string Truncate(string value)
        {
            if (value == null) return "<null>";
            return value.Length > 24 ? value.Substring(0, 24) + "..." : value;
        }

        private static string NowUtc()
        {
            // Second precision with a literal 'Z', formatted with the invariant culture.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
