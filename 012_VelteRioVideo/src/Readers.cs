/*
 * Provides byte readers over an array, a file, and a list of extents joined into one logical
 * stream, plus helpers that copy or slice any reader. Every read takes an absolute offset, so no
 * reader keeps a cursor. ExtentByteReader maps logical offsets to its inner reader through the
 * start offset of each extent.
 */
namespace VelteRio.Video;

public sealed class ArrayByteReader : IByteReader
{
    private readonly byte[] _d;
    public ArrayByteReader(byte[] d) => _d = d;
    public long Length => _d.Length;
    public int Read(long offset, Span<byte> buffer)
    {
        // A read at or past the end returns 0.
        if (offset >= _d.Length) return 0;
        int n = (int)Math.Min(buffer.Length, _d.Length - offset);
        _d.AsSpan((int)offset, n).CopyTo(buffer);
        return n;
    }
}

public sealed class StreamByteReader : IByteReader, IDisposable
{
    private readonly FileStream _fs;
    private readonly object _lock = new();
    /// <summary>
    /// A buffer size of 1 turns off FileStream buffering, because reads go through RandomAccess on
    /// the handle.
    /// </summary>
    public StreamByteReader(string path) => _fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
    public long Length => _fs.Length;
    public int Read(long offset, Span<byte> buffer)
    {
        lock (_lock) return RandomAccess.Read(_fs.SafeFileHandle, buffer, offset);
    }
    public void Dispose() => _fs.Dispose();
}

public sealed class ExtentByteReader : IByteReader
{
    private readonly IByteReader _inner;
    private readonly VelteRio.Core.Extent[] _ext;
    private readonly long[] _pos;
    private readonly long _len;
    public ExtentByteReader(IByteReader inner, IReadOnlyList<VelteRio.Core.Extent> extents)
    {
        _inner = inner;
        _ext = extents.ToArray();
        _pos = new long[_ext.Length];
        long p = 0;
        // _pos holds the logical start of each extent. For lengths 10, 5 and 20, _pos is 0, 10, 15
        // and _len is 35.
        for (int i = 0; i < _ext.Length; i++) { _pos[i] = p; p += _ext[i].Length; }
        _len = p;
    }
    public long Length => _len;
    public int Read(long offset, Span<byte> buffer)
    {
        int total = 0;
        while (buffer.Length > 0 && offset < Length)
        {
            int idx = Array.BinarySearch(_pos, offset);
            // A miss gives the complement of the insertion point, and stepping back one selects
            // the extent that holds offset. With starts 0, 10 and 15, offset 12 gives idx 1 and
            // within 2.
            if (idx < 0) idx = ~idx - 1;
            long within = offset - _pos[idx];
            // A single inner read never crosses an extent boundary. The loop goes on into the next
            // extent.
            int take = (int)Math.Min(buffer.Length, _ext[idx].Length - within);
            int n = _inner.Read(_ext[idx].Offset + within, buffer[..take]);
            // A short or empty inner read ends the loop and returns what has been copied so far.
            if (n <= 0) break;
            total += n; offset += n; buffer = buffer[n..];
        }
        return total;
    }
}

public static class ReaderExtensions
{
    // ------------------------------------------------------------------
    // Assemble — a synchronous copy loop, so cancellation is checked per
    // 4 MiB chunk.
    // ------------------------------------------------------------------

    /// <summary>Copies the whole logical file to a new file, checking for cancellation per chunk.</summary>
    public static void Assemble(this IByteReader view, string path, CancellationToken ct)
    {
        var chunk = new byte[4 << 20];
        // CreateNew throws if the target exists, so an existing file is never overwritten.
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        for (long pos = 0; pos < view.Length;)
        {
            ct.ThrowIfCancellationRequested();
            var n = view.Read(pos, chunk.AsSpan(0, (int)Math.Min(chunk.Length, view.Length - pos)));
            // If the reader returns no data, the copy stops early and the file is left shorter.
            if (n <= 0) break;
            fs.Write(chunk, 0, n);
            pos += n;
        }
    }

    public static byte[] ReadBytes(this IByteReader r, long offset, int count)
    {
        if (offset < 0 || offset >= r.Length) return Array.Empty<byte>();
        // The buffer is clamped to the bytes that remain, and a short read is trimmed to a new
        // array of n bytes.
        var buf = new byte[(int)Math.Min(count, r.Length - offset)];
        int n = r.Read(offset, buf);
        return n == buf.Length ? buf : buf.AsSpan(0, n).ToArray();
    }
}
