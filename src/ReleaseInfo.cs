/// <summary>
/// Groups compile-time constants for one client release: two URLs, three SHA-256 digests and two
/// byte sizes, with no logic or state.
/// </summary>
internal static class ReleaseInfo {
    public const string ArchiveUrl = "https://downloads.example/downloads/client-windows-online.zip";
    public const string PortalUrl = "https://portal.example";
    /// <summary>
    /// Each digest is 64 lowercase hex characters, which is the 32-byte SHA-256 length.
    /// </summary>
    public const string ArchiveSha256 = "2f6cb78a69cc9b48bf1295c36505d4ed8b9f58d92ef8f9e3dbfae5acedb0364a";
    public const string ExeSha256 = "ffb8f753b5c740c6ad04593f422a8445602a6848f47fbc51b8715a71e591b257";
    public const string PackSha256 = "d2177143f9c0c52f6c59c84e8b82a1efc20bb6587c03503f8a8d8dba92172286";
    /// <summary>
    /// Exact byte count of the archive; a positive long, about 1.9 GB.
    /// </summary>
    public const long ArchiveBytes = 1901985364L;
    /// <summary>
    /// At about 4.85e9 this value exceeds int.MaxValue (2,147,483,647), so it must be a long.
    /// </summary>
    public const long ExtractedBytes = 4853347158L;
}
