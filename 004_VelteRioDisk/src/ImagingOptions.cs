namespace VelteRio.Disk;

/// <summary>How a disk is imaged.</summary>
public sealed class ImagingOptions
{
    /// <summary>Folder the image and manifest are written to. Must be on a different disk.</summary>
    public required string OutputFolder { get; init; }

    /// <summary>File name without extension.</summary>
    public required string BaseName { get; init; }

    /// <summary>0 = one single image file; N>0 = split into parts of N bytes.</summary>
    public long SplitBytes { get; init; }

    /// <summary>Read/hash/write granularity. Default 4 MiB.</summary>
    public int BlockBytes { get; init; } = 4 * 1024 * 1024;

    /// <summary>Offset to start from. 0 = start of the disk.</summary>
    public long StartOffset { get; init; }

    /// <summary>Bytes to image from <see cref="StartOffset"/>. Null = to the end of the disk.</summary>
    public long? Length { get; init; }

    /// <summary>
    /// Settings passed through to the safe reader used for the source disk.
    /// </summary>
    public SafeReadOptions Read { get; init; } = new();

    /// <summary>Re-read the finished image and re-hash it.</summary>
    public bool VerifyImage { get; init; } = true;
}
