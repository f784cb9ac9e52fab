namespace VelteRio.FileSystems;

/// <summary>
/// A parsed file record. Extents are absolute byte offsets in the source.
/// </summary>
public sealed class FsFile
{
				/// <summary>
				/// Full path built from "/"-joined names; the root directory is the empty prefix,
				/// so paths start with "/".
				/// </summary>
				public required string Path { get; init; }
				public string Name => System.IO.Path.GetFileName(Path);
				public required long Size { get; init; }
				public required IReadOnlyList<Core.Extent> Extents { get; init; }
				public bool Deleted { get; init; }
				public DateTime? Created { get; init; }
				public DateTime? Modified { get; init; }
				public string Method { get; init; } = "";
				/// <summary>Bytes in clusters that are in use again (deleted files only).</summary>
				public long ReusedBytes { get; init; }
}

public static class FileSystemReaders
{
				/// <summary>
				/// Returns null for unrecognised kinds and whenever the matching reader rejects the
				/// boot sector.
				/// </summary>
				public static IFileSystemReader? Open(Disk.IReadOnlySource src, long volumeOffset, VolumeInfo info) =>
								info.Kind switch
								{
												VolumeKind.Fat32 => Fat32Reader.TryOpen(src, volumeOffset),
												VolumeKind.ExFat => ExFatReader.TryOpen(src, volumeOffset),
												VolumeKind.Ntfs => NtfsReader.TryOpen(src, volumeOffset),
												_ => null
								};
}
