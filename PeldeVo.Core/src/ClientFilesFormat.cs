namespace PeldeVo.Core
{
    /// <summary>The wire format a client.files list is written in.</summary>
    public enum ClientFilesFormat
    {
        Text,
        Json
    }
}
