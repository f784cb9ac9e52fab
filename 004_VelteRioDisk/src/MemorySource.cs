/*
 * Serves reads from a caller-supplied byte array, copying out whatever part of a request lies
 * inside the array.
 */
namespace VelteRio.Disk;

/// <summary>
/// An in-memory source, mainly for testing.
/// </summary>
public sealed class MemorySource : IReadOnlySource
{
    /// <summary>
    /// Only the reference is stored, so later changes the caller makes to the array show up in
    /// reads.
    /// </summary>
    private readonly byte[] _data;

    public MemorySource(byte[] data, string name = "memory", int sectorSize = 512)
    {
        _data = data;
        DisplayName = name;
        SectorSize = sectorSize;
    }

    public string Id => DisplayName;
    public string DisplayName { get; }
    public long Length => _data.Length;
    public int SectorSize { get; }

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset >= _data.Length) return 0;
        // Clamps the read to the array's end: with 10 bytes, offset 8 and a 4-byte buffer, 2 bytes
        // are copied.
        int n = (int)Math.Min(buffer.Length, _data.Length - offset);
        _data.AsSpan((int)offset, n).CopyTo(buffer);
        return n;
    }

    public void Dispose() { }
}
