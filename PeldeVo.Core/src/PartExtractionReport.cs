using System.Collections.Generic;

namespace PeldeVo.Core
{
    /// <summary>What one <see cref="StreamingPartExtractor"/> run extracted from a part archive.</summary>
    public sealed class PartExtractionReport
    {
        public string PartId;
        public string ArchivePath;
        /// <summary>In the order of the requested entries.</summary>
        public List<FileExtractionRecord> Files = new List<FileExtractionRecord>();
        public int ExtractedFileCount;
        public long ExtractedBytes;
        public int ReplacedExistingCount;
        public int CreatedNewCount;
        public int WorkersUsed;
        public double ElapsedMilliseconds;
    }
}
