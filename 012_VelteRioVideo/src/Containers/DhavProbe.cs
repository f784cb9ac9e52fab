using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using VelteRio.Core;
using VelteRio.Video.Codecs;

namespace VelteRio.Video.Containers;

/// <summary>One DHAV stream frame: `DHAV` + 24-byte little-endian header + payload + `dhav` + 4-byte length, with channel, sequence number and packed timestamp from the header.</summary>
public readonly record struct DhavFrame(long Offset, int Length, byte Type, int Channel, uint Sequence, DateTime? Time, int PayloadOffset, int PayloadLength)
{
    /// <summary>
    /// 0xFD is a key video frame, 0xFC a non-key video frame, 0xF0 audio; other accepted types are
    /// counted as neither.
    /// </summary>
    public bool IsVideo => Type is 0xFC or 0xFD;
    public bool IsKey => Type == 0xFD;
    public bool IsAudio => Type == 0xF0;
}

/// <summary>DH/09 stream probe. Frames are self-contained atoms (24-byte header + payload + `dhav` + 4-byte length): each starts on a plausible `DHAV` header whose type, length ≥ 32, and trailing `dhav`+length agree; desync runs resync by scanning for "DHAV" (≤256 KiB) and are recorded as damaged units. Timestamps are packed fields (6 bits s, 6 m, 5 h, 5 d, 4 month, bits 26–31 = year − 2000), giving start/end wall clock, duration, and fps; video payloads accumulate up to 2 MiB for codec detection.</summary>
public sealed class DhavProbe : IContainerProbe
{
    public const int HeaderLength = 24;
    public const int TrailerLength = 8;
    public const int MaxFrameLength = 8 * 1024 * 1024;
    public const int MaxResyncBytes = 256 * 1024;
    public const uint MaxSequenceSkip = 256;

    public ContainerKind Kind => ContainerKind.Dhav;

    public bool LooksLikeStart(ReadOnlySpan<byte> h) => TryHeader(h, out var len, out _) && len > 0;

    public static bool TryHeader(ReadOnlySpan<byte> h, out int frameLength, out byte type)
    {
        frameLength = 0; type = 0;
        if (h.Length < HeaderLength || h[0] != 'D' || h[1] != 'H' || h[2] != 'A' || h[3] != 'V') return false;
        type = h[4];
        // Only the five known frame types are accepted, which keeps random "DHAV" bytes from
        // passing as headers.
        if (type is not (0xF0 or 0xF1 or 0xFB or 0xFC or 0xFD)) return false;
        uint len = BinaryPrimitives.ReadUInt32LittleEndian(h[12..]);
        if (len < HeaderLength + TrailerLength || len > MaxFrameLength) return false;
        // Byte 22 is the extension length; header, extension and trailer must fit inside the
        // declared frame length.
        if (HeaderLength + h[22] + TrailerLength > len) return false;
        frameLength = (int)len;
        return true;
    }

    /// <summary>Packed fields: s, m, h, d, month, year−2000. Returns null when the byte pattern is not a plausible stamp.</summary>
    public static DateTime? UnpackTime(uint v)
    {
        int s = (int)(v & 0x3f), m = (int)((v >> 6) & 0x3f), h = (int)((v >> 12) & 0x1f);
        int d = (int)((v >> 17) & 0x1f), mo = (int)((v >> 22) & 0x0f), y = (int)(v >> 26) + 2000;
        // Year is 2000–2063 from 6 bits; impossible fields such as day 31 in April return null
        // instead of throwing.
        if (s > 59 || m > 59 || h > 23 || d < 1 || mo < 1 || mo > 12 || d > DateTime.DaysInMonth(y, mo)) return null;
        return new DateTime(y, mo, d, h, m, s, DateTimeKind.Unspecified);
    }

    public static DhavFrame? ReadFrame(WindowReader w, long offset)
    {
        var head = w.Get(offset, HeaderLength);
        if (!TryHeader(head, out int len, out byte type)) return null;
        int channel = head[6];
        uint seq = BinaryPrimitives.ReadUInt32LittleEndian(head[8..]);
        var t = UnpackTime(BinaryPrimitives.ReadUInt32LittleEndian(head[16..]));
        int extLen = head[22];
        // The trailer must repeat "dhav" and the same length, so a frame is accepted only when
        // both ends agree.
        var trailer = w.Get(offset + len - TrailerLength, TrailerLength);
        if (trailer.Length < TrailerLength || trailer[0] != 'd' || trailer[1] != 'h' || trailer[2] != 'a' || trailer[3] != 'v'
            || BinaryPrimitives.ReadUInt32LittleEndian(trailer[4..]) != (uint)len)
            return null;
        int pay = HeaderLength + extLen;
        return new DhavFrame(offset, len, type, channel, seq, t, pay, len - pay - TrailerLength);
    }

    public ProbeResult? Probe(IByteReader reader, long offset, long maxLength, CancellationToken ct = default)
    {
        // One windowed reader serves header, trailer and payload reads, which lie close together
        // within a frame.
        var w = new WindowReader(reader, 1024 * 1024);
        long end = Math.Min(reader.Length, offset + maxLength);
        var first = ReadFrame(w, offset);
        if (first is null) return null;

        var res = new ProbeResult { Kind = ContainerKind.Dhav, Channel = first.Value.Channel, Vendor = "DH/09" };
        var video = new MemoryStream();
        long p = offset, consumedEnd = offset;
        int videoFrames = 0, keyFrames = 0, damaged = 0, loops = 0;
        DateTime? firstTime = null, lastTime = null;
        uint? lastSeq = null;
        bool aligned = false;

        while (p < end)
        {
            if ((++loops & 255) == 0) ct.ThrowIfCancellationRequested();
            var frame = ReadFrame(w, p);
            if (frame is null)
            {
                // Desync: look for the next header before the missing tail.
                var scan = w.Find(p + 1, "DHAV"u8, Math.Min(MaxResyncBytes, end - p - 1));
                DhavFrame? cand = scan >= 0 ? ReadFrame(w, scan) : null;
                // A resync target is accepted only on the same channel with a sequence strictly
                // after the last one and at most 256 ahead; otherwise the stream is taken to end
                // here.
                if (cand is not null && cand.Value.Channel == res.Channel && (lastSeq is null || (cand.Value.Sequence > lastSeq && cand.Value.Sequence - lastSeq <= MaxSequenceSkip)))
                {
                    damaged++;
                    res.Notes.Add($"resync {scan - p} bytes at 0x{p - offset:X}");
                    p = scan;
                    continue;
                }
                // aligned means the walk stopped on a clean boundary or at a foreign frame, not
                // inside a broken one: a valid header whose frame does not close is broken.
                aligned = !TryHeader(w.Get(p, HeaderLength), out _, out _);
                break;
            }

            var f = frame.Value;
            // A frame whose body runs past the probed extent is left out.
            if (p + f.Length > end) break;
            if (f.Channel != res.Channel) { aligned = true; break; }
            if (f.Time is { } tt)
            {
                // A time step back over 2 s or forward over 30 s marks the start of another
                // recording and ends this one.
                if (lastTime is { } lt && (tt < lt.AddSeconds(-2) || tt > lt.AddSeconds(30))) { aligned = true; break; }
                firstTime ??= tt; lastTime = tt;
            }

            // Sequence must be the next number or a forward skip of at most 256; a wrap or
            // backwards jump ends the stream.
            if (lastSeq is uint ls && f.Sequence != ls + 1 && (f.Sequence <= ls || f.Sequence - ls > MaxSequenceSkip)) { aligned = true; break; }
            lastSeq = f.Sequence;
            res.FirstSequence ??= f.Sequence;
            res.LastSequence = f.Sequence;

            if (f.IsVideo)
            {
                videoFrames++;
                if (f.IsKey) keyFrames++;
                // The check is before the write, so the sample may end somewhat over 2 MiB.
                if (video.Length < 2 * 1024 * 1024)
                    video.Write(w.Get(f.Offset + f.PayloadOffset, f.PayloadLength));
            }
            else if (f.IsAudio && res.Audio == AudioCodec.None) res.Audio = AudioCodec.Unknown;

            p += f.Length;
            // Only fully read frames extend the length, so a damaged tail is not counted.
            consumedEnd = p;
        }

        res.Length = consumedEnd - offset;
        res.FrameCount = videoFrames;
        res.KeyFrameCount = keyFrames;
        res.DamagedUnits = damaged;
        // Reaching the extent end without a clean stop leaves aligned false, so the stream is
        // reported incomplete.
        res.Complete = aligned && damaged == 0;
        if (firstTime is { } a && lastTime is { } bt)
        {
            res.Start = a; res.End = bt; res.TimeSource = TimeSource.FrameHeaders;
            // Stamps have one-second resolution, so one second is added: stamps 10:00:00 to
            // 10:00:09 give 10 s, and 250 video frames give 25.0 fps.
            res.Duration = bt - a + TimeSpan.FromSeconds(1);
            if (videoFrames > 1) res.Fps = Math.Round(videoFrames / res.Duration.Value.TotalSeconds, 1);
        }

        var bytes = video.ToArray();
        res.Codec = AnnexB.DetectCodec(bytes);
        if (res.Codec == VideoCodec.Unknown && (res.Codec = AnnexB.GuessCodecFromHeaders(bytes)) != VideoCodec.Unknown)
            res.Notes.Add($"codec {res.Codec} inferred from oversized-header ambiguity");
        if (res.Codec != VideoCodec.Unknown)
        {
            var summary = AnnexB.Summarize(bytes, res.Codec);
            // A frame rate from the parameter sets replaces the rate estimated from the
            // timestamps.
            if (summary.Sequence?.Fps is { } sfps) res.Fps = sfps;
            res.ApplySequence(summary.Sequence);
        }
        return res;
    }
}
