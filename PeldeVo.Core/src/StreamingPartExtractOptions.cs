namespace PeldeVo.Core
{
    /// <summary>Tunables for <see cref="StreamingPartExtractor"/>.</summary>
    public sealed class StreamingPartExtractOptions
    {
        /// <summary>Check the archive's size and SHA-256 against the part before opening it.</summary>
        public bool VerifyPartArchiveBeforeExtract = true;
        /// <summary>Threads extracting distinct entries of one archive at a time.</summary>
        public int MaxWorkers = 4;
        /// <summary>Read chunk and stream buffer size; at least 4096 is used.</summary>
        public int BufferSize = 81920;
        /// <summary>Give each extracted file the manifest's mtime, so the state cache matches it.</summary>
        public bool RestoreEntryMtime = true;
        /// <summary>Delete the part archive once every wanted file came out of it.</summary>
        public bool DeletePartArchiveAfterExtract = true;
    }
}
