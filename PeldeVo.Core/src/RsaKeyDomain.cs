namespace PeldeVo.Core
{
    /// <summary>
    /// The publisher's signing keys. Each kind of signed document is verified only with the key of
    /// its own domain, so a signature made for one kind never passes as another.
    /// </summary>
    public enum RsaKeyDomain
    {
        FileList,
        Lines,
        Update
    }
}
