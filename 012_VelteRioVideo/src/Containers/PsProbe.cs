/*
 * Parses a raw MPEG-1 or MPEG-2 program stream from a given offset, walking pack headers, the
 * stream map and PES packets until the data stops fitting the format, and reports how far the
 * stream validly extends. Walk does the work, and the static helpers IsPackHeader, Scr, PesPts and
 * PesPayloadOffset each decode one structure from a span; IMKH reuses them. Video payloads feed a
 * frame counter and a bounded buffer that later drives codec detection. The collected PTS values
 * give the frame step, the frame rate and the duration.
 */
using System.Buffers.Binary;
using VelteRio.Core;
using VelteRio.Video.Codecs;

namespace VelteRio.Video.Containers;

/// <summary>Walks a raw MPEG program stream (pack headers, PES packets, stream map) and samples the video payload to detect the codec.</summary>
public sealed class PsProbe : IContainerProbe
{
    /// <summary>
    /// Resync after stray bytes searches at most this many bytes for the next pack start code
    /// before giving up.
    /// </summary>
    public const int MaxResyncBytes = 64 * 1024;
    /// <summary>
    /// SCR may advance at most 10 seconds (900000 ticks of the 90 kHz clock) between consecutive
    /// packs, both normally and after a resync.
    /// </summary>
    public const long MaxClockJump90k = 10 * 90000;
    /// <summary>
    /// A regular pack may step back by up to 0.1 s (9000 ticks), while a resynced pack must
    /// strictly advance.
    /// </summary>
    public const long MaxClockStepBack90k = 90000 / 10;

    public ContainerKind Kind => ContainerKind.MpegPs;

    public bool LooksLikeStart(ReadOnlySpan<byte> h) => h.Length >= 14 && IsPackHeader(h);

    /// <summary>
    /// Besides the 00 00 01 BA start code, the marker bits of the MPEG-2 layout (top bits 01 in
    /// byte 4, 14 bytes needed) or else the MPEG-1 layout (top nibble 0010) must be set, so data
    /// matching only the start code is rejected.
    /// </summary>
    public static bool IsPackHeader(ReadOnlySpan<byte> h)
    {
        if (h.Length < 12 || h[0] != 0 || h[1] != 0 || h[2] != 1 || h[3] != 0xBA)
            return false;
        // 0xC4 keeps the '01' prefix and the marker after SCR bits 32..30; the other tests cover
        // the remaining SCR markers, the extension marker in byte 9 and the two markers ending the
        // mux rate in byte 12.
        if ((h[4] & 0xC4) == 0x44)
            return h.Length >= 14 && (h[6] & 0x04) == 0x04 && (h[8] & 0x04) == 0x04 && (h[9] & 0x01) == 0x01 && (h[12] & 0x03) == 0x03;
        return (h[4] & 0xF1) == 0x21 && (h[6] & 0x01) == 0x01 && (h[8] & 0x01) == 0x01;
    }

    /// <summary>Pack header length: 12 bytes for MPEG-1, 14 + stuffing bytes for MPEG-2.</summary>
    public static int PackHeaderLength(ReadOnlySpan<byte> h) =>
        (h[4] & 0xC0) == 0x40 ? 14 + (h[13] & 0x07) : 12;

    /// <summary>
    /// Rebuilds the 33-bit SCR base in 90 kHz ticks from fields split around marker bits, ignoring
    /// the MPEG-2 extension. For MPEG-2, bits 32..30 come from h[4] bits 5..3, bits 29..28 from
    /// h[4] bits 1..0, and so on down to bits 4..0 from the top of h[8].
    /// </summary>
    public static long Scr(ReadOnlySpan<byte> h)
    {
        // MPEG-2 starts with marker bits '01' at h[4], MPEG-1 with '0010'; the marker bits are skipped.
        return (h[4] & 0xC0) == 0x40
            ? ((long)(h[4] & 0x38) << 27) | ((long)(h[4] & 0x03) << 28)
              | ((long)h[5] << 20) | ((long)(h[6] & 0xF8) << 12) | ((long)(h[6] & 0x03) << 13)
              | ((long)h[7] << 5) | (long)(h[8] >> 3)
            : ((long)(h[4] & 0x0E) << 29) | ((long)h[5] << 22) | ((long)(h[6] & 0xFE) << 14)
              | ((long)h[7] << 7) | (long)(h[8] >> 1);
    }

    /// <summary>Presentation timestamp in a PES packet (90 kHz).</summary>
    public static long? PesPts(ReadOnlySpan<byte> pes)
    {
        // Nine bytes cover the start code, length and the first header bytes that either layout
        // needs.
        if (pes.Length < 9) return null;
        int off;
        // Top bits '10' in byte 6 mark an MPEG-2 PES header; its PTS_DTS_flags in byte 7 must
        // announce a PTS, which then sits right after the header-length byte.
        if ((pes[6] & 0xC0) == 0x80)
        {
            if ((pes[7] & 0x80) == 0) return null;
            off = 9;
        }
        else
        {
            off = 6; // MPEG-1: stuffing, optional STD buffer, then the PTS marker bits '001x'
            while (off < pes.Length && off < 22 && pes[off] == 0xFF) off++;
            if (off < pes.Length && (pes[off] & 0xC0) == 0x40) off += 2;
            // '001x' accepts both PTS-only and PTS+DTS, and the PTS comes first in either.
            if (off >= pes.Length || (pes[off] & 0xE0) != 0x20) return null;
        }
        if (off + 5 > pes.Length) return null;
        var p = pes.Slice(off, 5);
        // Each of the three PTS pieces ends in a marker bit that must be set. Example: 21 00 05 BF
        // 21 gives (0x04<<14) + (0xBF<<7) + (0x21>>1) = 65536 + 24448 + 16 = 90000, one second.
        if ((p[0] & 1) == 0 || (p[2] & 1) == 0 || (p[4] & 1) == 0) return null;
        return ((long)(p[0] & 0x0E) << 29) | ((long)p[1] << 22) | ((long)(p[2] & 0xFE) << 14)
               | ((long)p[3] << 7) | (long)(p[4] >> 1);
    }

    /// <summary>Offset of the elementary-stream payload inside a PES packet.</summary>
    public static int PesPayloadOffset(ReadOnlySpan<byte> pes)
    {
        if (pes.Length < 9) return pes.Length;
        // pes[8] is the header data length, so on a damaged packet the result can exceed
        // pes.Length; Walk checks this before slicing.
        if ((pes[6] & 0xC0) == 0x80) return 9 + pes[8]; // MPEG-2: extension + header data
        int off = 6;
        while (off < pes.Length && off < 22 && pes[off] == 0xFF) off++;   // MPEG-1: stuffing ...
        if (off < pes.Length && (pes[off] & 0xC0) == 0x40) off += 2;      // ... optional STD buffer ...
        // Returning the length yields an empty payload instead of an out-of-range index.
        if (off >= pes.Length) return pes.Length;
        return (pes[off] & 0xF0) switch
        {
            0x20 => off + 5,  // PTS only
            0x30 => off + 10, // PTS + DTS
            _ => off + 1      // '0000' -> no timestamp
        };
    }

    public ProbeResult? Probe(IByteReader reader, long offset, long maxLength, CancellationToken ct = default)
        => Walk(reader, offset, maxLength, ContainerKind.MpegPs, ct);

    /// <summary>Walk shared by MPEG-PS and IMKH (which puts its own header in front of it).</summary>
    public static ProbeResult? Walk(IByteReader reader, long offset, long maxLength, ContainerKind kind, CancellationToken ct)
    {
        var w = new WindowReader(reader, 1_048_576);
        var end = Math.Min(reader.Length, offset + maxLength);
        // The walk must start on a valid pack header, otherwise the offset does not hold a program
        // stream.
        if (!IsPackHeader(w.Get(offset, 14))) return null;

        var res = new ProbeResult { Kind = kind };
        var es = new MemoryStream();
        byte videoType = 0;
        long? prevPts = null, firstPts = null, lastPts = null, lastScr = null;
        var packs = 0;
        var pesCount = 0;
        var frames = 0;
        var keyFrames = 0;
        var damaged = 0;
        var frameCounter = new EsFrameCounter();
        var pos = offset;
        // safe marks the end of the last fully consumed structure and becomes the reported length;
        // a packet that is only partly present never moves it.
        var safe = offset;
        var sawProgramEnd = false;
        var truncated = false;
        var allPts = new List<long>();

        while (pos + 4 <= end)
        {
            // Cancellation is polled whenever the pack count is a multiple of 256, which includes
            // every iteration before the first pack is counted.
            if ((packs & 0xFF) == 0) ct.ThrowIfCancellationRequested();
            var head = w.Get(pos, 16);
            if (head.Length < 4) break;
            if (head[0] != 0 || head[1] != 0 || head[2] != 1)
            {
                // stray bytes inside the stream -> resync on the next pack header
                var r = w.Find(pos, [0, 0, 1, 0xBA], Math.Min(MaxResyncBytes, end - pos));
                // The resync target must be a valid pack header whose SCR strictly advances by no
                // more than MaxClockJump90k; otherwise the stream is treated as ending at safe.
                if (r < 0 || !IsPackHeader(w.Get(r, 14)))
                {
                    truncated = true;
                    break;
                }
                var s = Scr(w.Get(r, 14));
                if (lastScr is { } l && (s <= l || s - l > MaxClockJump90k))
                {
                    truncated = true;
                    break;
                }
                // Each successful resync counts as a damaged unit, which also keeps Complete
                // false.
                damaged++;
                res.Notes.Add($"resynced after {r - pos} stray bytes at 0x{pos - offset:X}");
                pos = r;
                continue;
            }
            var sid = head[3];
            if (sid == 0xBA) // pack header
            {
                if (!IsPackHeader(head))
                {
                    truncated = true;
                    break;
                }
                var scr = Scr(head);
                // Example with lastScr 900000: 895000 is accepted as a small step back, 1800001 is
                // rejected as a jump of more than 10 s, and a rejection ends the walk at the
                // previous structure.
                if (lastScr is { } lscr && (scr < lscr - MaxClockStepBack90k || scr - lscr > MaxClockJump90k))
                {
                    truncated = true;
                    break;
                }
                lastScr = scr;
                packs++;
                // MPEG-2 pack headers carry 0..7 stuffing bytes, which PackHeaderLength adds.
                pos += PackHeaderLength(head);
                safe = pos;
            }
            else if (sid == 0xB9) // MPEG program end
            {
                pos += 4;
                safe = pos;
                sawProgramEnd = true;
                break;
            }
            else if (sid < 0xBB)
            {
                truncated = true;
                break;
            }
            else
            {
                // The data ends inside the packet's length field.
                if (head.Length < 6) break;
                // Every stream id from 0xBB up, including system headers and padding, is skipped
                // by its 16-bit length; total adds the 6-byte prefix.
                var plen = BinaryPrimitives.ReadUInt16BigEndian(head[4..]);
                var total = 6 + plen;
                // A packet running past end is left out without marking truncation, and safe stays
                // before it.
                if (pos + total > end) break;
                if (sid == 0xBC) // program stream map
                {
                    videoType = ReadPsm(w.Get(pos, total), res);
                }
                else if (sid is >= 0xE0 and <= 0xEF) // video PES
                {
                    var pesBytes = w.Get(pos, total);
                    var pts = PesPts(pesBytes);
                    var po = PesPayloadOffset(pesBytes);
                    // po past the packet means the header-length byte points outside it, so that
                    // payload is dropped.
                    if (po <= pesBytes.Length)
                    {
                        var payload = pesBytes[po..];
                        if (pts is { } p)
                        {
                            // A frame split over several PES packets repeats one PTS, so only its
                            // first packet counts as a new picture and is checked for a keyframe.
                            if (p != prevPts)
                            {
                                pesCount++;
                                firstPts ??= p;
                                allPts.Add(p);
                                lastPts = p;
                                prevPts = p;
                                if (StartsKeyFrame(payload)) keyFrames++;
                            }
                        }
                        frameCounter.Push(payload);
                        // Only the first 2 MiB or so of video payload is kept for codec and SPS
                        // detection. frameCounter still sees every payload.
                        if (es.Length < 2 * 1024 * 1024) es.Write(payload);
                    }
                }
                else if (sid is >= 0xC0 and <= 0xDF) // audio PES
                {
                    // Only Unknown is recorded here, so an audio codec already taken from the
                    // stream map is kept.
                    if (res.Audio == AudioCodec.None) res.Audio = AudioCodec.Unknown;
                }
                pos += total;
                safe = pos;
            }
        }

        if (packs == 0) return null;
        res.Length = safe - offset;
        res.DamagedUnits = damaged;
        res.FirstPts = firstPts;
        res.LastPts = lastPts;
        // Complete needs zero resyncs, plus one of these: the walk ended on B9, it stopped on an
        // invalid header, or it consumed the data up to end.
        res.Complete = damaged == 0 && (sawProgramEnd || truncated || safe >= end);
        if (sawProgramEnd) res.Notes.Add("program end marker (B9)");

        var data = es.ToArray();
        // stream type from the program stream map wins over detection from the data itself
        var codec = videoType switch
        {
            0x1B => VideoCodec.H264,
            0x24 => VideoCodec.H265,
            0x10 => VideoCodec.Mpeg4Part2,
            0x02 => VideoCodec.Mpeg2,
            _ => AnnexB.DetectCodec(data)
        };
        // The NAL-header guess runs only when neither the stream map nor DetectCodec identified
        // the codec, and it is noted as a guess.
        if (codec == VideoCodec.Unknown && (codec = AnnexB.GuessCodecFromHeaders(data)) != VideoCodec.Unknown)
        {
            res.Notes.Add($"codec {codec} guessed from NAL headers");
        }
        res.Codec = codec;
        if (codec is VideoCodec.H264 or VideoCodec.H265)
        {
            // For H.264/H.265 the counts from frameCounter replace the PES-based keyframe count.
            res.ApplySequence(AnnexB.Summarize(data, codec).Sequence);
            frames = frameCounter.Pictures(codec);
            keyFrames = frameCounter.Keys(codec);
        }

        // Other codecs count one picture per new PTS.
        res.FrameCount = codec is VideoCodec.H264 or VideoCodec.H265 ? frames : pesCount;
        res.KeyFrameCount = keyFrames;

        // Frame rate from the distribution of PTS deltas.
        var step = FrameStep(allPts);
        // A rate already on res is kept. Example: a median step of 3600 ticks gives 90000 / 3600 =
        // 25 fps; 3003 gives 29.97.
        if (step is > 0 && res.Fps is null) res.Fps = Math.Round(90000.0 / step.Value, 2);

        // Duration spans the PTS range plus one step for the last frame: 250 frames 3600 ticks
        // apart give (249 * 3600 + 3600) / 90000 = 10 s.
        if (allPts.Count > 0)
            res.Duration = TimeSpan.FromSeconds((allPts.Max() - allPts.Min()
                                                 + (step ?? 0)) / 90000.0);
        return res;
    }

    /// <summary>
    /// Skips the program info by its length at byte 8, then walks elementary-stream entries of 4
    /// bytes plus their own info length. It returns the first video entry's stream type, or 0 if
    /// there is none or the map is too short. Each audio entry overwrites res.Audio, so the last
    /// one wins.
    /// </summary>
    private static byte ReadPsm(ReadOnlySpan<byte> psm, ProbeResult res)
    {
        if (psm.Length < 12) return 0;
        var progLen = BinaryPrimitives.ReadUInt16BigEndian(psm[8..]);
        var off = 10 + progLen;
        if (off + 2 > psm.Length) return 0;
        var esLen = BinaryPrimitives.ReadUInt16BigEndian(psm[off..]);
        off += 2;
        // The entry loop is bounded by both the map's own length and the packet size.
        var end = Math.Min(psm.Length, off + esLen);
        byte video = 0;
        while (off + 4 <= end)
        {
            var st = psm[off];
            var id = psm[off + 1];
            var len = BinaryPrimitives.ReadUInt16BigEndian(psm[(off + 2)..]);
            if (id is >= 0xE0 and <= 0xEF && video == 0) video = st;
            if (id is >= 0xC0 and <= 0xDF)
            {
                res.Audio = st switch
                {
                    0x04 or 0x03 => AudioCodec.Mp2,
                    0x90 => AudioCodec.G711U,
                    0x91 => AudioCodec.G711A,
                    0x92 => AudioCodec.G726,
                    0x0F => AudioCodec.Aac,
                    _ => AudioCodec.Unknown
                };
            }
            off += 4 + len;
        }
        return video;
    }

    /// <summary>The payload starts a keyframe: an H.264 IDR slice or SPS, or an H.265 IRAP slice, VPS or SPS.</summary>
    public static bool StartsKeyFrame(ReadOnlySpan<byte> payload)
    {
        // Only the first 512 bytes are scanned, so NAL units starting later are not seen.
        var scan = payload[..Math.Min(payload.Length, 512)];
        foreach (var (nalStart, nalLength) in AnnexB.Split(scan))
        {
            var b = scan[nalStart];
            // The codec is not known here, so each header byte is read both as H.264 and as H.265,
            // and an H.264 IDR or SPS type is tested first.
            var avc = b & 0x1F;
            var hevc = (b >> 1) & 0x3F;
            bool isIdrOrSps = avc == 5 || avc == 7;
            if (isIdrOrSps) return true;
            bool isSlice = (hevc >= 16 && hevc <= 21) || hevc == 32 || hevc == 33;
            if (isSlice && nalLength > 1 && scan[nalStart + 1] == 1) return true; // H.265 header: layer 0, temporal id 1
            // The scan stops at the first H.264 non-IDR slice.
            if (avc == 1) return false; // non-IDR slice -> P/B frame
        }
        return false;
    }

    public static double? FrameStep(List<long> pts)
    {
        if (pts.Count < 2) return null;
        // Sorting first makes the deltas independent of packet order, for example when PTS values
        // arrive out of presentation order.
        var v = pts.OrderBy(x => x).ToList();
        var deltas = new List<long>();
        for (var k = 1; k < v.Count; k++)
        {
            var d = v[k] - v[k - 1];
            // Only positive deltas under one second are kept, dropping repeats and gaps of a
            // second or more.
            if (d > 0 && d < 90000) deltas.Add(d);
        }
        return Median(deltas);
    }

    public static double? Median(List<long> v)
    {
        if (v.Count == 0) return null;
        // Sorts the caller's list in place and, for an even count, returns the upper middle value:
        // 3000, 3600, 3600, 4000 gives 3600.
        v.Sort();
        return v[v.Count / 2];
    }
}
