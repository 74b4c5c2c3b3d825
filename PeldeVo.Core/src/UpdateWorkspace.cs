using System;
using System.IO;

namespace PeldeVo.Core
{
    /// <summary>
    /// The on-disk layout of an update run: the client root, and under it the launcher data
    /// directory (<see cref="UpdateManifest.DataDirectoryName"/>) holding the staging and parts
    /// directories, the state cache and the <c>.update.pending</c> marker.
    /// </summary>
    public sealed class UpdateWorkspace
    {
        /// <summary>Suffix of the extractor's staging files.</summary>
        public const string StagingSuffix = ".staging";
        /// <summary>Suffix of an unfinished part download: &lt;partId&gt;.part.zip.partial.</summary>
        public const string PartialSuffix = ".partial";

        public UpdateWorkspace(string clientRoot)
        {
            if (string.IsNullOrWhiteSpace(clientRoot)) throw new ArgumentException("clientRoot is required", "clientRoot");
            ClientRoot = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            DataDirectory = Path.Combine(ClientRoot, UpdateManifest.DataDirectoryName);
            StagingDirectory = Path.Combine(DataDirectory, "staging");
            PartsDirectory = Path.Combine(DataDirectory, "parts");
            StatePath = Path.Combine(DataDirectory, "state.json");
            PendingPath = Path.Combine(DataDirectory, ".update.pending");
        }

        public string ClientRoot { get; private set; }
        public string DataDirectory { get; private set; }
        public string StagingDirectory { get; private set; }
        public string PartsDirectory { get; private set; }
        public string StatePath { get; private set; }
        /// <summary>Written before a repair starts and removed once it went through.</summary>
        public string PendingPath { get; private set; }

        public void EnsureDirectories()
        {
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(StagingDirectory);
            Directory.CreateDirectory(PartsDirectory);
        }

        /// <summary>
        /// The full path of a manifest path under the client root. Unsafe paths, and paths into the
        /// launcher data directory, throw ArgumentException.
        /// </summary>
        public string ResolveTarget(string relative)
        {
            string canonical = SafePath.Relative(relative);
            if (canonical.StartsWith(UpdateManifest.DataDirectoryName + "/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonical, UpdateManifest.DataDirectoryName, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("target lies in the launcher data directory: " + canonical, "relative");
            return SafePath.Resolve(ClientRoot, canonical);
        }

        /// <summary>A fresh, unused staging file path in the staging directory.</summary>
        public string NewStagingFile()
        {
            Directory.CreateDirectory(StagingDirectory);
            return Path.Combine(StagingDirectory, Guid.NewGuid().ToString("N") + StagingSuffix);
        }

        public string PartArchivePath(string partId)
        {
            if (!UpdatePart.IsPartId(partId)) throw new ArgumentException("not a part id: " + partId, "partId");
            return Path.Combine(PartsDirectory, partId + UpdatePart.ArchiveSuffix);
        }

        /// <summary>Deletes a file if it exists and ignores every failure.</summary>
        public static void DeleteQuietly(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Moves <paramref name="source"/> onto <paramref name="destination"/> with one rename that
        /// replaces an existing destination, so readers see the old file or the new one, never a mix.
        /// </summary>
        public static void AtomicSwap(string source, string destination)
        {
            if (File.Exists(destination))
                File.Replace(source, destination, null, true);
            else
                File.Move(source, destination);
        }

        public static bool IsStagingFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.EndsWith(StagingSuffix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPartialFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
