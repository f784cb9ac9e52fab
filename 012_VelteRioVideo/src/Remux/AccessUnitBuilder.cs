/*
 * Turns an Annex B byte stream, pushed in chunks of any size with optional timestamps, into access
 * units. Push appends each chunk to a tail buffer and records where it starts. Drain cuts out the
 * NALs that are complete at start codes, and EmitNal sorts each one by its H.264 or HEVC type,
 * keeps the first parameter sets it sees, and closes the current unit when a new one begins.
 * Finished units wait in a queue for TryTake, and Finish flushes the last NAL and the last unit.
 */
using VelteRio.Core;

namespace VelteRio.Video.Remux;

/// <summary>流式 NAL→AU：增量输入 Annex B 字节流，按起始码切分 NAL 并组装成帧。</summary>
public sealed class AccessUnitBuilder
{
    private readonly VideoCodec _codec;
    private readonly List<byte> _tail = new();      // 跨调用的未定界尾巴
    /// <summary>
    /// Pairs the start position of each chunk in _tail with that chunk's PTS. The positions are
    /// rebased after every drain.
    /// </summary>
    private readonly List<(int rel, long? pts)> _stamps = new();
    private readonly Queue<AccessUnit> _out = new();
    private AccessUnit _au = new();

    public byte[]? Sps { get; private set; }
    public byte[]? Pps { get; private set; }
    public byte[]? Vps { get; private set; }
    public int InvalidNals { get; private set; }

    public AccessUnitBuilder(VideoCodec codec) => _codec = codec;

    public void Push(ReadOnlySpan<byte> chunk, long? pts)
    {
        _stamps.Add((_tail.Count, pts));
        _tail.AddRange(chunk);
        Drain(false);
    }

    /// <summary>
    /// A trailing unit that has no slice is dropped.
    /// </summary>
    public void Finish() { Drain(true); if (_au.HasSlice) _out.Enqueue(_au); _au = new(); }

    public bool TryTake(out AccessUnit au) => _out.TryDequeue(out au!);

    // 0x000001 起始码定界；最后一个未定界的 NAL 留到下轮。
    private void Drain(bool final)
    {
        var s = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_tail);
        int start = NextStart(s, 0);
        // If there is no start code, the bytes stay for the next push unless this is the final
        // flush.
        if (start < 0) { if (final) { _tail.Clear(); _stamps.Clear(); } return; }
        int consumed = start;
        while (true)
        {
            int next = NextStart(s, start + 3);
            if (next < 0)
            {
                // With no following start code, the NAL may still be growing, so it stays in the
                // tail.
                if (!final) break;
                EmitNal(Trim(s[(start + 3)..]), StampIndex(start));
                consumed = s.Length;
                break;
            }
            EmitNal(Trim(s[(start + 3)..next]), StampIndex(start));
            start = next; consumed = next;
        }
        if (consumed == 0) return;
        _tail.RemoveRange(0, consumed);
        long? tailPts = null;
        var rest = new List<(int rel, long? pts)>();
        // Stamps at or before the cut collapse into one stamp at position 0 that carries the
        // latest such PTS. Later stamps shift left by consumed. For example, (0,a), (100,b),
        // (300,c) with consumed 250 become (0,b), (50,c).
        foreach (var st in _stamps) { if (st.rel <= consumed) tailPts = st.pts; else rest.Add((st.rel - consumed, st.pts)); }
        _stamps.Clear(); _stamps.Add((0, tailPts)); _stamps.AddRange(rest);
    }

    /// <summary>去掉起始码前的补零（0x000000 01 形式）。</summary>
    private static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> b)
    {
        int n = b.Length;
        while (n > 0 && b[n - 1] == 0) n--;
        return b[..n];
    }

    private static int NextStart(ReadOnlySpan<byte> b, int from)
    {
        if (from >= b.Length) return -1;
        int rel = b[from..].IndexOf(new byte[] { 0, 0, 1 });
        return rel < 0 ? -1 : from + rel;
    }

    private int StampIndex(int rel)
    {
        int idx = -1;
        // Picks the last stamp positioned at or before rel, which is the chunk that holds the
        // start code. Returns -1 if there is none.
        for (int i = 0; i < _stamps.Count; i++) { if (_stamps[i].rel > rel) break; idx = i; }
        return idx;
    }

    private long? TakeStamp(int idx)
    {
        if (idx < 0) return null;
        var (rel, pts) = _stamps[idx];
        // The PTS is cleared after use, so it goes to only one unit.
        _stamps[idx] = (rel, null);
        return pts;
    }

    private void EmitNal(ReadOnlySpan<byte> b, int stamp)
    {
        if (b.Length == 0) return;
        // A set forbidden_zero_bit marks the NAL invalid; it is counted and skipped.
        if ((b[0] & 0x80) != 0) { InvalidNals++; return; }
        bool slice, idr, aud, param; int t;
        if (_codec == VideoCodec.H264)
        {
            t = b[0] & 0x1F;
            slice = t is 1 or 5; idr = t == 5;
            aud = t == 9;
            param = t is 6 or 7 or 8;
            if (t == 7) Sps ??= b.ToArray();
            if (t == 8) Pps ??= b.ToArray();
        }
        else
        {
            if (b.Length < 2) { InvalidNals++; return; }
            t = (b[0] >> 1) & 0x3F;
            // HEVC types 0–9 and 16–21 are treated as slices, and types 16–21 mark the unit as a
            // keyframe.
            slice = t <= 21 && (t <= 9 || t >= 16); idr = t is >= 16 and <= 21;
            aud = t == 35;
            param = t is >= 32 and <= 34 or 39;
            if (t == 32) Vps ??= b.ToArray();
            if (t == 33) Sps ??= b.ToArray();
            if (t == 34) Pps ??= b.ToArray();
        }
        // 新 AU 开始：遇到新帧首个切片、AUD 或参数集，且当前 AU 已有切片
        bool firstSlice = slice && (b.Length > (_codec == VideoCodec.H264 ? 1 : 2)) && ((b[_codec == VideoCodec.H264 ? 1 : 2] & 0x80) != 0);
        // firstSlice tests the top bit after the NAL header. In H.264 a set bit means
        // first_mb_in_slice is 0, and in HEVC it is first_slice_segment_in_pic_flag.
        if (_au.HasSlice && (aud || param || firstSlice))
        { _out.Enqueue(_au); _au = new(); }
        if (aud) return;                 // AUD 不进 AU
        // Every NAL up to and including the first slice may supply the PTS, and the first non-null
        // stamp wins.
        if (_au.Pts == null && !_au.HasSlice) _au.Pts = TakeStamp(stamp);
        if (slice) { _au.HasSlice = true; if (idr) _au.Key = true; }
        _au.Nals.Add(b.ToArray());
    }
}
