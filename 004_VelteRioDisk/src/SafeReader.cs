namespace VelteRio.Disk;

/// <summary>
/// Controls read-error tolerance: read block by block and see which sectors truly cannot be read;
/// on a real error retry a few times, after which skip in bulk and fill zeros, recording the range to <see cref="BadSectorMap"/>.
/// </summary>
public sealed class SafeReadOptions
{
    /// <summary>Maximum retries for the same block after a read error. 0 = don't retry, skip to the next sector.</summary>
    public int RetryCount { get; set; } = 1;
    /// <summary>Once N consecutive sectors have all failed, switch to the rest "blindly skip without retrying" (keep filling zeros), to avoid being stuck on a bad region forever.</summary>
    public int SkipAfterConsecutiveBad { get; set; } = 32;
    /// <summary>The byte used to fill unreadable sectors.Default 0,consistent with what dd/ ddrescue uses for filling sectors they can't read.</summary>
    public byte FillByte { get; set; } = 0x00;
}

/// <summary>Bad-sector map with byte precision: <c>Add</c> inserts a range into the list sorted by start offset, and automatically merges each newly inserted range with overlapping or adjacent ones into one block. Thread-safe.</summary>
public sealed class BadSectorMap
{
    private readonly object _lock = new();
    private readonly List<(long Start, long End)> _ranges = [];

    public void Add(long start, long length)
    {
        if (length <= 0) return;
        lock (_lock)
        {
            long end = start + length;
            // Find the first range with End >= start; everything before it is definitely not adjacent/overlapping.
            int i = _ranges.FindIndex(r => r.End >= start);
            // Every range ends before start, so the new range is appended at the end.
            if (i < 0) { _ranges.Add((start, end)); return; }                   // Past all ranges, end is the last one
            // Touching ranges merge (End equals start), so only a strict gap before this range
            // allows a plain insert.
            if (_ranges[i].Start > end) { _ranges.Insert(i, (start, end)); return; } // Entirely before this range, insert directly
            // Expand and merge: this range may keep merging with many later ones.
            long s0 = Math.Min(start, _ranges[i].Start), e0 = Math.Max(end, _ranges[i].End);
            _ranges.RemoveAt(i);
            // Swallows every following range that starts at or before the growing end, keeping the
            // list sorted and non-overlapping.
            while (i < _ranges.Count && _ranges[i].Start <= e0) { e0 = Math.Max(e0, _ranges[i].End); _ranges.RemoveAt(i); }
            _ranges.Insert(i, (s0, e0));
        }
    }

    /// <summary>A snapshot of all ranges, sorted by start offset.</summary>
    public IReadOnlyList<(long Start, long End)> Ranges { get { lock (_lock) return _ranges.ToArray(); } }
    public long TotalBytes { get { lock (_lock) return _ranges.Sum(r => r.End - r.Start); } }
    public int Count { get { lock (_lock) return _ranges.Count; } }

    /// <summary>Total bad bytes within the range <paramref name="start"/>..<paramref name="start"/>+<paramref name="length"/>.</summary>
    public long BadBytesIn(long start, long length)
    {
        long end = start + length, total = 0;
        lock (_lock)
            foreach (var r in _ranges)
            {
                // The list is sorted by start, so the scan stops at the first range beyond the
                // window.
                if (r.Start >= end) break;
                long s = Math.Max(start, r.Start), e = Math.Min(end, r.End);
                if (e > s) total += e - s;
            }
        return total;
    }

    public bool Contains(long offset)
    {
        lock (_lock) return _ranges.Any(r => offset >= r.Start && offset < r.End);
    }

    public void WriteCsv(string path, int sectorSize)
    {
        using var sw = new StreamWriter(path);
        sw.WriteLine("起始LBA,結束LBA,扇區數,起始位移,長度");
        foreach (var (s, e) in Ranges)
            sw.WriteLine($"{s / sectorSize},{(e - 1) / sectorSize},{(e - s + sectorSize - 1) / sectorSize},{s},{e - s}");
    }

    public static BadSectorMap ReadCsv(string path)
    {
        var map = new BadSectorMap();
        // Skips the header and rebuilds from the byte offset and length columns only; lines that
        // do not parse are ignored.
        foreach (var line in File.ReadLines(path).Skip(1))
        {
            var p = line.Split(',');
            if (p.Length >= 5 && long.TryParse(p[3], out long s) && long.TryParse(p[4], out long len))
                map.Add(s, len);
        }
        return map;
    }
}

/// <summary>
/// Keeps a single device read from aborting after a read error: read block by block, retry on error, and once the retries are exhausted skip in bulk and fill zeros.
/// Bad sectors already known (e.g. loaded with <see cref="BadSectorMap.ReadCsv"/>) can be passed in as the map,
/// letting the scan skip them entirely from the start.
/// </summary>
public sealed class SafeReader
{
    public SafeReader(IReadOnlySource source, SafeReadOptions? options = null, BadSectorMap? map = null)
    {
        Source = source;
        Options = options ?? new SafeReadOptions();
        BadSectors = map ?? new BadSectorMap();
    }

    public IReadOnlySource Source { get; }
    public SafeReadOptions Options { get; }
    public BadSectorMap BadSectors { get; }
    public long Length => Source.Length;

    /// <summary>Triggered each time a sector is skipped as bad, used to display and count the number of bad sectors.</summary>
    public event Action<long, long>? BadRangeFound; // (offset, length)

    /// <summary>Read yields (bytes actually read, number of bytes filled with zeros due to bad regions); <paramref name="buffer"/>'s length is valid to read/write at most.</summary>
    public (int Live, long Skipped) Read(long offset, Span<byte> buffer)
    {
        if (offset >= Source.Length) return (0, 0);
        // The returned Live count may be below buffer.Length near the end of the source; bytes
        // past want are untouched.
        int want = (int)Math.Min(buffer.Length, Source.Length - offset);
        buffer = buffer[..want];

        // If this block doesn't touch known bad regions, try reading the whole block in one go first;
        // On failure, degrade to block-by-block and tolerate precisely.
        if (BadSectors.BadBytesIn(offset, want) == 0)
        {
            // Only the first failure in a whole-block read drops to per-sector mode; a short read
            // is returned as is.
            try { return (Source.Read(offset, buffer), 0); }
            catch (IOException) { /* fall through: 逐塊 mode */ }
        }
        // In per-sector mode every byte is either read or filled, so Live is always want here.
        return (want, ReadSectorBySector(offset, buffer));
    }

    private long ReadSectorBySector(long offset, Span<byte> buffer)
    {
        int sector = Source.SectorSize;
        long skipped = 0;
        int consecutiveBad = 0;
        int pos = 0;
        while (pos < buffer.Length)
        {
            long cur = offset + pos;
            // The first chunk runs only up to the next sector boundary, so each later chunk covers
            // exactly one sector.
            int chunk = (int)Math.Min(sector - cur % sector, buffer.Length - pos);
            var view = buffer.Slice(pos, chunk);
            bool ok = false;
            // Known bad sectors and those past the consecutive-failure limit are filled without
            // any read attempt.
            if (!BadSectors.Contains(cur) && consecutiveBad < Options.SkipAfterConsecutiveBad)
                for (int attempt = 0; attempt <= Options.RetryCount && !ok; attempt++)
                {
                    // RetryCount 1 means up to two attempts in all.
                    try { Source.Read(cur, view); ok = true; }
                    catch (IOException) { }
                }

            if (ok) { consecutiveBad = 0; }
            else
            {
                consecutiveBad++;
                view.Fill(Options.FillByte);
                skipped += chunk;
                // Records the whole sector, not just the chunk, so a partial first chunk still
                // marks the full sector bad.
                long es = cur - cur % sector, ee = es + sector;
                BadSectors.Add(es, ee - es);
                BadRangeFound?.Invoke(es, ee - es);
            }
            pos += chunk;
        }
        return skipped;
    }
}
