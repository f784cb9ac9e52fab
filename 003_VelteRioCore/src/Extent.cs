namespace VelteRio.Core;

/// <summary>A run of bytes on the source: where it starts and how long it is.</summary>
public readonly record struct Extent(long Offset, long Length)
{
    /// <summary>The first byte past the run.</summary>
    public long End => Offset + Length;
}
