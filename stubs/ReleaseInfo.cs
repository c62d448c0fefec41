// Stand-in for src/ReleaseInfo.cs: the same class and members, describing the stand-in archive
// downloads/client-windows-online.zip (made as game/POWDER.cs says) served from 127.0.0.1:8765.
internal static class ReleaseInfo {
    public const string ArchiveUrl = "http://127.0.0.1:8765/downloads/client-windows-online.zip";
    public const string PortalUrl = "https://portal.example";
    public const string ArchiveSha256 = "2f27e7595bf71d06041f4024e2dd17488d7f4e346dca803d4821bcc04aadfdbc";
    public const string ExeSha256 = "e1fa996f04a7340e21eadb4d795cd03ff20d6fa8534cbf3417586208c85eded3";
    public const string PackSha256 = "2f73349cfc4630255319c6c8dfc1b46a8996ace9d14d8e07563b165915918ec2";
    public const long ArchiveBytes = 1241L;
    // POWDER.exe and POWDER.pck unpacked: 3072 + 12 bytes.
    public const long ExtractedBytes = 3084L;
}
