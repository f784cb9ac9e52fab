using System.Collections.Generic;
using VelteRio.Core;

namespace VelteRio.Video.Codecs;

/// <summary>What the Annex-B byte stream says about itself.</summary>
public sealed class EsSummary
{
    public VideoCodec Codec;
    public SequenceInfo? Sequence;
    /// <summary>Slice NALs.</summary>
    public int Slices;
    public int KeySlices;
    /// <summary>Slices that carry the first-slice-of-picture marker.</summary>
    public int AccessUnits;
    public int InvalidNals;
    public byte[]? Sps, Pps, Vps;
}

public static class AnnexB
{
    /// <summary>
    /// Split Annex-B bytes into raw NAL unit (offset,length) pairs. Handles both
    /// 3- and 4-byte start codes; trailing zeros before the next code are trimmed.
    /// Emulation-prevention bytes are NOT removed.
    /// </summary>
    public static List<(int Offset, int Length)> Split(System.ReadOnlySpan<byte> es)
    {
        var starts = new List<int>();
        int i = 0;
        while (i + 3 <= es.Length)
        {
            // The returned offsets point just past the 00 00 01.
            int startCode = es[i..].IndexOf(new byte[] { 0, 0, 1 });
            if (startCode < 0) break;
            starts.Add(i + startCode + 3);
            i += startCode + 3;
        }
        var nals = new List<(int, int)>(starts.Count);
        for (int k = 0; k < starts.Count; k++)
        {
            int s = starts[k];
            int e = k + 1 < starts.Count ? starts[k + 1] - 3 : es.Length;
            // A 4-byte start code 00 00 00 01 leaves its first zero at the end of the previous
            // NAL, and that zero is trimmed here.
            if (k + 1 < starts.Count && e > s && es[e - 1] == 0) e--;
            while (e > s && es[e - 1] == 0 && k + 1 < starts.Count) e--;
            // Trailing zeros are kept on the last NAL, and empty NALs are dropped.
            if (e > s) nals.Add((s, e - s));
        }
        return nals;
    }

    /// <summary>H.264: nal_unit_type = low 5 bits of the first header byte.</summary>
    public static int H264Type(byte b) => b & 0x1F;
    /// <summary>H.265: nal_unit_type = bits 1..6 of the first header byte.</summary>
    public static int H265Type(byte b) => (b >> 1) & 0x3F;

    /// <summary>
    /// Detect H.264 or H.265 from the first SPS in the stream that parses.
    /// </summary>
    public static VideoCodec DetectCodec(System.ReadOnlySpan<byte> es)
    {
        foreach (var (o, n) in Split(es))
        {
            var nal = es.Slice(o, n);
            // NALs shorter than 4 bytes or with forbidden_zero_bit set are skipped.
            if (nal.Length < 4 || (nal[0] & 0x80) != 0) continue;
            // Type 7 is the H.264 SPS. A type match alone is not trusted; the SPS must also parse.
            if (H264Type(nal[0]) == 7 && ParameterSets.ParseH264Sps(nal) is not null) return VideoCodec.H264;
            // H.265 has a two-byte NAL header; its second byte must be 0x01
            if (nal.Length > 1 && H265Type(nal[0]) == 33 && nal[1] == 1 && ParameterSets.ParseH265Sps(nal) is not null) return VideoCodec.H265;
        }
        return VideoCodec.Unknown;
    }

    /// <summary>
    /// Guess the codec from meaningful-looking NAL headers when no SPS could be
    /// parsed: the dominant family decides.
    /// Returns Unknown when neither family clearly dominates.
    /// </summary>
    public static VideoCodec GuessCodecFromHeaders(System.ReadOnlySpan<byte> es)
    {
        int total = 0, h264v = 0, h265v = 0;
        foreach (var (o, n) in Split(es))
        {
            if (n < 3) continue;
            byte b = es[o], b1 = es[o + 1];
            total++;
            int t264 = b & 0x1F;
            // H.264 types 1 and 5 to 9 are counted. An IDR (type 5) must also have a non-zero
            // nal_ref_idc.
            if ((b & 0x80) == 0 && (t264 is 1 or (>= 5 and <= 9)) && (t264 != 5 || (b & 0x60) != 0)) h264v++;
            int t265 = (b >> 1) & 0x3F;
            // For H.265, the forbidden bit and the top bit of the layer id must be 0 and the
            // second byte must be 1. Allowed types are VCL 0-9, IRAP 16-21 and 32-40.
            if ((b & 0x81) == 0 && b1 == 1 && (t265 <= 9 || t265 is >= 16 and <= 21 || t265 is >= 32 and <= 40)) h265v++;
        }
        // Fewer than 4 NALs give Unknown.
        if (total < 4) return VideoCodec.Unknown;
        if (total < 8)
        {
            // Too few NALs for percentage dominance: every one matching one
            // family is proof enough.
            if (h265v == total && h264v < total) return VideoCodec.H265;
            if (h264v == total && h265v == 0) return VideoCodec.H264;
            return VideoCodec.Unknown;
        }
        // One header byte can pass both tests, so the limits are uneven. With 20 NALs, H.265 needs
        // at least 18 matches and fewer than 12 H.264 matches.
        if (h265v >= total * 0.9 && h264v < total * 0.6) return VideoCodec.H265;
        if (h264v >= total * 0.9 && h265v < total * 0.1) return VideoCodec.H264;
        return VideoCodec.Unknown;
    }

    public static EsSummary Summarize(System.ReadOnlySpan<byte> es, VideoCodec codec)
    {
        var sum = new EsSummary { Codec = codec };
        foreach (var (o, n) in Split(es))
        {
            var nal = es.Slice(o, n);
            if (nal.Length == 0 || (nal[0] & 0x80) != 0) { sum.InvalidNals++; continue; }
            if (codec == VideoCodec.H264)
            {
                int t = H264Type(nal[0]);
                switch (t)
                {
                    // Only the first SPS and PPS are kept.
                    case 7: sum.Sps ??= nal.ToArray(); sum.Sequence ??= ParameterSets.ParseH264Sps(nal); break;
                    case 8: sum.Pps ??= nal.ToArray(); break;
                    case 1 or 5:
                        sum.Slices++;
                        if (t == 5) sum.KeySlices++;
                        // first_mb_in_slice is ue(v) coded, so a value of 0 is the single bit 1. A
                        // set MSB therefore marks the first slice of a picture.
                        if (nal.Length > 1 && (nal[1] & 0x80) != 0) sum.AccessUnits++;
                        break;
                    // Types 0 and 24-31 are not defined for H.264 here and count as invalid.
                    case 0 or >= 24 and <= 31: sum.InvalidNals++; break;
                }
            }
            else if (codec == VideoCodec.H265)
            {
                if (nal.Length < 2) { sum.InvalidNals++; continue; }
                int t = H265Type(nal[0]);
                if (t == 32) sum.Vps ??= nal.ToArray();
                else if (t == 33) { sum.Sps ??= nal.ToArray(); sum.Sequence ??= ParameterSets.ParseH265Sps(nal); }
                else if (t == 34) sum.Pps ??= nal.ToArray();
                else if (t is <= 21 and (>= 0 and <= 9 or >= 16 and <= 21))
                {
                    sum.Slices++;
                    // IRAP types 16-21 count as key slices.
                    if (t is >= 16 and <= 21) sum.KeySlices++;
                    // first_slice_segment_in_pic_flag is the MSB of the byte after the two-byte header
                    if (nal.Length > 2 && (nal[2] & 0x80) != 0) sum.AccessUnits++;
                }
                else if (t is >= 41 and <= 47) sum.InvalidNals++;
            }
        }
        return sum;
    }
}

/// <summary>
/// Count H.264/H.265 first-slice NALs as bytes stream in; unlike
/// <see cref="AnnexB.Summarize"/> this runs in constant memory.
/// </summary>
public sealed class EsFrameCounter
{
    /// <summary>
    /// State is kept between Push calls, so a start code or header split across TS packets is still
    /// found.
    /// </summary>
    private readonly byte[] _hdr = new byte[3];
    private int _zeros, _need;
    public int H264Pictures { get; private set; }
    public int H264Keys { get; private set; }
    public int H265Pictures { get; private set; }
    public int H265Keys { get; private set; }

    /// <summary>Pictures counted for the given codec (H.265, otherwise H.264).</summary>
    public int Pictures(VideoCodec c) => c == VideoCodec.H265 ? H265Pictures : H264Pictures;
    public int Keys(VideoCodec c) => c == VideoCodec.H265 ? H265Keys : H264Keys;

    public void Push(System.ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
        {
            if (_need > 0)
            {
                // The three bytes that follow a start code are collected.
                _hdr[3 - _need] = b;
                if (--_need == 0) Check();
            }
            if (b == 0) _zeros++;
            else
            {
                // Two or more zeros followed by 01 start a NAL. This matches both 3-byte and
                // 4-byte start codes.
                if (b == 1 && _zeros >= 2) { _need = 3; }
                _zeros = 0;
            }
        }
    }

    /// <summary>
    /// Every NAL is tested as both H.264 and H.265, and the caller chooses one codec through
    /// Pictures/Keys.
    /// </summary>
    private void Check()
    {
        byte b = _hdr[0];
        if ((b & 0x80) != 0) return;            // forbidden_zero_bit
        int t = b & 0x1F;
        // For H.264, the MSB of the second byte marks first_mb_in_slice == 0. For H.265, the
        // marker is the MSB of the third byte, after the two-byte header.
        if ((t == 1 || t == 5) && (_hdr[1] & 0x80) != 0) { H264Pictures++; if (t == 5) H264Keys++; }
        int t265 = (b >> 1) & 0x3F;
        if (t265 is <= 21 and (>= 0 and <= 9 or >= 16 and <= 21) && (_hdr[2] & 0x80) != 0)
        { H265Pictures++; if (t265 >= 16) H265Keys++; }
    }
}
