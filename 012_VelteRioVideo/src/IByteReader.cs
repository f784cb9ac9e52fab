using System;

namespace VelteRio.Video;

/// <summary>
/// Reader over a byte stream.
/// </summary>
public interface IByteReader
{
    /// <summary>Reads into <paramref name="buffer"/> from <paramref name="offset"/>; returns the count read.</summary>
    int Read(long offset, Span<byte> buffer);

    /// <summary>Total stream length in bytes.</summary>
    long Length { get; }
}
