namespace PeldeVo.Core
{
    /// <summary>One file verified and swapped into place by the extractor.</summary>
    public sealed class FileExtractionRecord
    {
        public string PartId;
        public string RelativePath;
        public string TargetPath;
        public string StagingFileName;
        /// <summary>Size and mtime as read back from the final file.</summary>
        public long Size;
        public string Sha256;
        public long MtimeTicks;
        public bool ReplacedExistingFile;
    }
}
