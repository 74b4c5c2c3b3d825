namespace PeldeVo.Core
{
    /// <summary>
    /// Per-entry cache record: (size, mtime, sha256).
    ///
    /// <para>The launcher uses <c>(Size, Mtime, Sha256)</c> as a fast-path
    /// proof of "this file is unchanged": if both stat fields still match
    /// the cached entry, the cached SHA-256 is trusted without rehashing.</para>
    /// </summary>
    public sealed class UpdateStateEntry
    {
        public UpdateStateEntry(long size, long mtime, string sha256)
        {
            Size = size;
            Mtime = mtime;
            Sha256 = sha256;
        }

        public long Size { get; private set; }
        public long Mtime { get; private set; }
        public string Sha256 { get; private set; }

        /// <summary>
        /// Both fields must match exactly. Any mtime change, even with identical content, fails the
        /// match and forces a rehash.
        /// </summary>
        public bool Matches(long size, long mtime)
        {
            return Size == size && Mtime == mtime;
        }
    }
}
