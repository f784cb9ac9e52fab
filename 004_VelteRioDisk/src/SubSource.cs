namespace VelteRio.Disk;

/// <summary>
/// A window on an existing source (e.g. "skip 1G"), without copying any data. Read offsets are relative to the window start.
/// </summary>
public sealed class SubSource : IReadOnlySource
{
    private readonly IReadOnlySource _inner;

    public SubSource(IReadOnlySource inner, long start, long length, string? name = null)
    {
        // Rejects windows reaching past the parent, e.g. start 100 and length 50 on a 120-byte
        // parent.
        if (start < 0 || length < 0 || start + length > inner.Length)
            throw new ArgumentOutOfRangeException(nameof(start), "子來源範圍超出母來源。");
        _inner = inner;
        StartInParent = start;
        Length = length;
        DisplayName = name ?? $"{inner.DisplayName} @ {start}";
    }

    /// <summary>
    /// Appends the window start so windows on the same parent at different offsets get distinct
    /// ids.
    /// </summary>
    public string Id => $"{_inner.Id}#@{StartInParent}";
    public string DisplayName { get; }
    public long Length { get; }
    public int SectorSize => _inner.SectorSize;
    /// <summary>This window's starting byte offset within the parent source.</summary>
    public long StartInParent { get; }
    /// <summary>The source this window refers to (possibly another <see cref="SubSource"/>); use <see cref="RootOf"/> to follow multi-level nesting.</summary>
    public IReadOnlySource Parent => _inner;

    /// <summary>Follow nested SubSources to obtain the root image source.</summary>
    public static IReadOnlySource RootOf(IReadOnlySource s) => s is SubSource sub ? RootOf(sub._inner) : s;

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset >= Length) return 0;
        // Clamps the request at the window end so reads never spill into parent bytes beyond the
        // window.
        int want = (int)Math.Min(buffer.Length, Length - offset);
        return _inner.Read(StartInParent + offset, buffer[..want]);
    }

    /// <summary>
    /// Disposing a window leaves the parent open; the parent's owner disposes it.
    /// </summary>
    public void Dispose() { }
}
