namespace PeldeVo.Core
{
    /// <summary>
    /// One record of client.files: a normalized relative path pinned to its size and SHA-256.
    /// </summary>
    public sealed class ClientFileEntry
    {
        public ClientFileEntry(string path, string sha256, long size, ClientFileClass cls)
        {
            Path = path;
            Sha256 = sha256;
            Size = size;
            Class = cls;
        }

        public string Path { get; private set; }
        /// <summary>64 lowercase hex characters.</summary>
        public string Sha256 { get; private set; }
        public long Size { get; private set; }
        public ClientFileClass Class { get; private set; }

        /// <summary>True for 'H' records, the ones the pre-launch gate checks.</summary>
        public bool IsLaunchClass { get { return Class == ClientFileClass.Launch; } }
    }
}
