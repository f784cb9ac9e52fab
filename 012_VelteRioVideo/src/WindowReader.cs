/*
 * Caches one window of a byte reader so that parsers can take short spans and search for patterns
 * without a read on every call. Get reloads the window at the requested offset when the request
 * falls outside it, and Find scans forward through Get in overlapping windows. Spans point into a
 * reused buffer.
 */
namespace VelteRio.Video;

/// <summary>窗口式读取：按块缓存，请求超出当前窗口时从请求偏移重新读入。</summary>
public sealed class WindowReader
{
    private readonly IByteReader _r;
    private readonly int _chunk;
    private byte[] _buf = Array.Empty<byte>();
    private long _winOff = -1;
    private int _winLen;

    public WindowReader(IByteReader r, int chunk = 1 << 20) { _r = r; _chunk = chunk; }
    public long Length => _r.Length;

    /// <summary>取 [offset,offset+count) 的视图；不在窗口内时重新加载窗口。</summary>
    public ReadOnlySpan<byte> Get(long offset, int count)
    {
        if (offset < 0 || offset >= _r.Length) return ReadOnlySpan<byte>.Empty;
        // A request that is not wholly inside the window reloads it, and the buffer grows for
        // requests larger than the chunk size.
        if (_winOff < 0 || offset < _winOff || offset + count > _winOff + _winLen)
        {
            int cap = Math.Max(_chunk, count);
            if (_buf.Length < cap) _buf = new byte[cap];
            _winOff = offset;
            _winLen = _r.Read(offset, _buf.AsSpan(0, (int)Math.Min(cap, _r.Length - offset)));
        }
        int rel = (int)(offset - _winOff);
        // Near the end of the data the span may be shorter than count.
        return _buf.AsSpan(rel, Math.Max(0, Math.Min(count, _winLen - rel)));
    }

    /// <summary>向前搜索 pattern；返回绝对偏移，超过 limit 未命中返回 -1。</summary>
    public long Find(long offset, ReadOnlySpan<byte> pattern, long limit)
    {
        long end = Math.Min(_r.Length, offset + limit);
        while (offset < end)
        {
            int want = (int)Math.Min(_chunk, end - offset);
            // Reading pattern length minus one extra bytes lets a match that straddles a window
            // edge still be found.
            var view = Get(offset, want + pattern.Length - 1);
            int idx = view.IndexOf(pattern);
            if (idx >= 0 && offset + idx < end) return offset + idx;
            if (view.Length < pattern.Length) return -1;
            // The next window overlaps the current one by pattern length minus one bytes, and the
            // scan always advances by at least one byte.
            offset += Math.Max(1, view.Length - pattern.Length + 1);
        }
        return -1;
    }
}
