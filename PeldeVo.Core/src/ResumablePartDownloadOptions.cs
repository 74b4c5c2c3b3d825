namespace PeldeVo.Core
{
    /// <summary>Tunables for <see cref="ResumablePartDownloader"/>.</summary>
    public sealed class ResumablePartDownloadOptions
    {
        /// <summary>
        /// Tries per part. A broken transfer is resumed from the bytes already in the .partial file.
        /// </summary>
        public int MaxAttempts = 3;
    }
}
