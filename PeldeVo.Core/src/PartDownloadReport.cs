namespace PeldeVo.Core
{
    /// <summary>Outcome of fetching one part archive.</summary>
    public sealed class PartDownloadReport
    {
        public string PartId;
        public string ArchivePath;
        public long Size;
        /// <summary>Bytes a leftover .partial file already held when the download began.</summary>
        public long ResumedFromBytes;
        public long BytesDownloadedOverNetwork;
        /// <summary>A complete, matching archive was already on disk, so nothing was fetched.</summary>
        public bool AlreadyPresent;
    }
}
