using Microsoft.Win32.SafeHandles;

namespace VelteRio.Disk;

/// <summary>
/// Image file source. Besides a normal single file, when the path ends with .000 / .001,
/// consecutive numbered parts are automatically stitched into one source. Reads go through
/// RandomAccess, which doesn't move the file offset and is thread-safe, so several threads
/// may read from the same source concurrently.
/// </summary>
public sealed class ImageFileSource : IReadOnlySource
{
    /// <summary>
    /// Each part keeps its absolute start in the stitched stream; parts are in order and
    /// contiguous, so Start of one equals Start plus Length of the previous.
    /// </summary>
    private readonly (SafeFileHandle Handle, long Start, long Length, string Path)[] _parts;

    public ImageFileSource(string path, int sectorSize = 512)
    {
        var paths = SplitParts(path);
        var opened = new List<(SafeFileHandle Handle, long Start, long Length, string Path)>();
        long total = 0;
        try
        {
            foreach (var p in paths)
            {
                var h = File.OpenHandle(p, FileMode.Open, FileAccess.Read, FileShare.Read);
                var len = RandomAccess.GetLength(h);
                opened.Add((h, total, len, p));
                total += len;
            }
        }
        catch
        {
            // Any failure while opening a later part closes the handles already opened, so a
            // half-built source never leaks them.
            foreach (var o in opened) o.Handle.Dispose();
            throw;
        }
        _parts = opened.ToArray();
        Length = total;
        SectorSize = sectorSize;
        Id = Path.GetFullPath(paths[0]);
        // A single part shows just its file name; several show the first name plus the count of
        // extra parts, e.g. three parts give "(+2 分片)".
        DisplayName = paths.Count > 1 ? $"{Path.GetFileName(paths[0])} (+{paths.Count - 1} 分片)" : Path.GetFileName(paths[0]);
    }

    public string Id { get; }
    public string DisplayName { get; }
    public long Length { get; }
    public int SectorSize { get; }

    /// <summary>All actually opened part files (in order).</summary>
    public IReadOnlyList<string> PartPaths => _parts.Select(p => p.Path).ToArray();

    /// <summary>Split according to the .000 / .001 naming style; if consecutive parts exist with "same name +3 digits", merge into a multi-source; otherwise give back the full path.</summary>
    public static List<string> SplitParts(string path)
    {
        var full = Path.GetFullPath(path);
        var ext = Path.GetExtension(full);
        // A three-digit extension starting at 000 or 001: collect the consecutive parts that follow.
        if (ext.Length == 4 && int.TryParse(ext.AsSpan(1), out int first) && first is 0 or 1)
        {
            // Drops the dot and three digits, so "disk.001" gives the base "disk" and parts are
            // rebuilt as "disk.001", "disk.002" and so on.
            string baseName = full[..^4];
            var parts = new List<string>();
            for (int i = first; ; i++)
            {
                // Numbering stops at the first missing file, so a gap ends the set even if later
                // numbers exist.
                string cand = $"{baseName}{ext[0]}{i:D3}";
                if (!File.Exists(cand)) break;
                parts.Add(cand);
            }
            // A numbered extension with no matching file falls through to the plain-file check,
            // which throws when the path does not exist.
            if (parts.Count > 0) return parts;
        }
        if (!File.Exists(full)) throw new FileNotFoundException("檔案不存在。", full);
        return new List<string> { full };
    }

    public int Read(long offset, Span<byte> buffer)
    {
        int done = 0;
        while (buffer.Length > 0 && offset < Length)
        {
            var part = FindPart(offset);
            long inPart = offset - part.Start;
            // A read never crosses a part boundary in one call; the loop moves on to the next part
            // for the rest of the buffer.
            int want = (int)Math.Min(buffer.Length, part.Length - inPart);
            int n = RandomAccess.Read(part.Handle, buffer[..want], inPart);
            // A short or zero read ends the loop, so the return value can be less than requested;
            // callers must check it.
            if (n <= 0) break;
            done += n;
            offset += n;
            buffer = buffer[n..];
        }
        return done;
    }

    private (SafeFileHandle Handle, long Start, long Length, string Path) FindPart(long offset)
    {
        foreach (var p in _parts)
            if (offset < p.Start + p.Length) return p;
        // Only reached when offset lies past every part, which the Length check in Read prevents.
        return _parts[^1];
    }

    public void Dispose()
    {
        foreach (var p in _parts) p.Handle.Dispose();
    }
}
