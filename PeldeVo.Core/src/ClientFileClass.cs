namespace PeldeVo.Core
{
    /// <summary>
    /// The record class in client.files: 'H' records are checked before every launch, 'A' records
    /// only by a full scan.
    /// </summary>
    public enum ClientFileClass
    {
        Launch,
        Aead
    }
}
