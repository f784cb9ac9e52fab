namespace VelteRio.Disk;

/// <summary>Hashes of one imaged disk.</summary>
public sealed record ImageHashes(string Md5, string Sha1, string Sha256);
