/*
 * Follows an Annex B H.264 or H.265 stream one NAL unit at a time from a given offset, and
 * requires it to open with a four-byte start code and an SPS or VPS header. Each step checks the
 * start code and NAL header, finds the next start code within MaxNalBytes, parses the first SPS
 * into the result and counts pictures by their first-slice bit. safe tracks the end of the last
 * whole unit. Trailing zero bytes are trimmed from it, and Finish turns the counts into the
 * result, rejecting the stream if no sequence was set.
 */
using VelteRio.Core;
using VelteRio.Video.Codecs;

namespace VelteRio.Video.Containers;

/// <summary>Raw elementary stream H.264/H.265 in Annex B format, a file cut straight through the NAL units.</summary>
public sealed class RawEsProbe(VideoCodec codec) : IContainerProbe
{
    /// <summary>Upper limit on a single NAL unit — anything bigger is a broken file.</summary>
    public const int MaxNalBytes = 4 * 1024 * 1024;

    public ContainerKind Kind => codec == VideoCodec.H265
        ? ContainerKind.RawH265 : ContainerKind.RawH264;

    public bool LooksLikeStart(ReadOnlySpan<byte> h)
    {
        // Only a four-byte start code is accepted at the start, while the loop also takes
        // three-byte ones; six bytes cover the code and two header bytes.
        var startCodeLength = h.Length >= 6 && h[0] == 0 && h[1] == 0 && h[2] == 0 && h[3] == 1 ? 4 : 0;
        if (startCodeLength == 0) return false;
        if (codec == VideoCodec.H264)
            // SPS NAL header followed by a known profile_idc
            return h[startCodeLength] is 0x67 or 0x47 or 0x27 && h[startCodeLength + 1] is 0x42 or 0x4D or 0x58 or 0x64 or 0x6E or 0x7A or 0xF4;
        return h[startCodeLength] == 0x40 && h[startCodeLength + 1] == 0x01; // H.265: VPS, zero layer id
    }

    public ProbeResult? Probe(IByteReader reader, long offset, long maxLength, CancellationToken ct = default)
    {
        var w = new WindowReader(reader, MaxNalBytes);
        var end = Math.Min(reader.Length, offset + maxLength);
        if (!LooksLikeStart(w.Get(offset, 8))) return null;

        var res = new ProbeResult { Kind = Kind, Codec = codec };
        var pos = offset;
        var safe = offset;
        var frames = 0;
        var keyFrames = 0;
        var damaged = 0;
        var sawEnd = false;
        var polled = 0;
        while (pos < end)
        {
            if ((++polled & 0x3FF) == 0) ct.ThrowIfCancellationRequested();

            var start = w.Get(pos, 8);
            // Each form needs one byte past the start code for the NAL header.
            var startCodeLength = start.Length >= 4 && start[0] == 0 && start[1] == 0 && start[2] == 1 ? 3
                : start.Length >= 5 && start[0] == 0 && start[1] == 0 && start[2] == 0 && start[3] == 1 ? 4 : 0;
            if (startCodeLength == 0)
            {
                // sawEnd is set here, so a stream ending in non-start-code bytes can still count
                // as complete.
                sawEnd = true; // garbage -> stop, but keep the valid prefix
                break;
            }
            if (!PlausibleNal(w.Get(pos + startCodeLength, 2)))
            {
                damaged++;
                break;
            }
            var nalHeader = start[startCodeLength];
            // The search for the next start code is capped at MaxNalBytes past this header.
            var bodyEnd = FindNextStart(w, pos + startCodeLength, Math.Min(end, pos + startCodeLength + MaxNalBytes));
            bool truncated = false;
            long next = -1;
            if (bodyEnd < 0)
            {
                // If no start code is found and more than MaxNalBytes remain, this unit is treated
                // as oversized and not claimed. Otherwise it runs to end as the final unit.
                if (end - pos > MaxNalBytes) { sawEnd = true; break; }
                bodyEnd = end;
                truncated = true;
            }
            else
            {
                // zeros after the body; followed by 01 they end in the next start code
                var z = bodyEnd;
                while (z < end && z - bodyEnd < 65536)
                {
                    var zb = w.Get(z, 1);
                    if (zb.Length != 1 || zb[0] != 0) break;
                    z++;
                }
                // Example: a body followed by 00 00 00 01 gives z = bodyEnd + 3 and next = bodyEnd
                // + 1, a three-byte start code. Zeros not followed by 01 end the walk after this
                // unit.
                if (z - bodyEnd >= 2 && z < end && w.Get(z, 1)[0] == 1)
                    next = z - 2;
                else
                    truncated = true;
            }

            if (codec == VideoCodec.H264)
            {
                var type = nalHeader & 0x1F;
                var isVcl = type is 1 or 5;
                var isIdr = type == 5;
                // Only the first SPS is parsed, from at most 256 bytes of its body.
                if (type == 7 && res.Sequence is null)
                    res.ApplySequence(ParameterSets.ParseH264Sps(w.Get(pos + startCodeLength,
                        (int)Math.Min(256, bodyEnd - pos - startCodeLength))));
                var first = w.Get(pos + startCodeLength, 3);
                // Counting only slices that open a picture counts each picture once, however many
                // slices it has.
                if (isVcl && first.Length > 1 && (first[1] & 0x80) != 0) // first_mb_in_slice == 0
                {
                    frames++;
                    if (isIdr) keyFrames++;
                }
            }
            else
            {
                var type = (nalHeader >> 1) & 0x3F;
                // Types 0..21 form the VCL range, and IRAP types 16..21 count as keyframes.
                var isVcl = type <= 21;
                var isIrap = type is >= 16 and <= 21; // BLA/IDR/CRA
                if (type == 33 && res.Sequence is null)
                    res.ApplySequence(ParameterSets.ParseH265Sps(w.Get(pos + startCodeLength,
                        (int)Math.Min(256, bodyEnd - pos - startCodeLength))));
                var first = w.Get(pos + startCodeLength, 3);
                // The first bit after the two-byte header is first_slice_segment_in_pic_flag.
                if (isVcl && first.Length > 2 && (first[2] & 0x80) != 0)
                {
                    frames++;
                    if (isIrap) keyFrames++;
                }
            }

            // safe excludes the zeros between units, and a truncated final unit counts up to
            // bodyEnd.
            safe = bodyEnd;
            if (truncated)
            {
                sawEnd = true;
                break;
            }
            pos = next;
        }

        // Zero padding before the stopping point is left out of the length.
        safe -= TrailingZeros(w, offset, safe);
        return Finish(res, offset, safe, frames, keyFrames, damaged, sawEnd);
    }

    /// <summary>Checks that the NAL unit header is valid for the codec.</summary>
    private bool PlausibleNal(ReadOnlySpan<byte> payload)
    {
        // forbidden_zero_bit must be clear; an H.264 header is one byte, an H.265 one two
        if (payload.Length < (codec == VideoCodec.H264 ? 1 : 2) || (payload[0] & 0x80) != 0) return false;
        // H.264 types 1..15, 19 and 20 pass; an H.265 header also needs a zero layer id and a
        // nonzero temporal id field.
        if (codec == VideoCodec.H264)
        {
            var type = payload[0] & 0x1F;
            return type >= 1 && type <= 15 || type is 19 or 20;
        }
        var h265 = (payload[0] >> 1) & 0x3F;
        return (h265 is >= 0 and <= 9 or >= 16 and <= 21 or >= 32 and <= 40)
               && (payload[1] & 0x07) != 0 && (payload[0] & 0x01) == 0 && (payload[1] & 0xF8) == 0;
    }

    /// <summary>Offset of the next 00 00 01 (or 00 00 00 01) start code.</summary>
    private static long FindNextStart(WindowReader w, long from, long until)
    {
        var pos = from;
        while (pos < until)
        {
            var r = w.Find(pos, [0, 0], until - pos);
            if (r < 0) return -1;
            var b = w.Get(r, 3);
            // A short read at the data end, 00 00 01 and 00 00 00 all return here. 00 00 followed
            // by a larger byte, such as 03 for emulation prevention, moves the scan on by one
            // byte.
            if (b.Length < 3 || b[2] <= 1) return r; // 00 00 01 directly, or 00 00 00 ... inside data
            pos = r + 1; // 00 00 then a byte greater than one -> emulation prevention, keep scanning
        }
        return -1;
    }

    private static long TrailingZeros(WindowReader w, long from, long to)
    {
        long n = 0;
        while (to - n > from)
        {
            // Scans backwards in blocks of up to 64 KiB, stopping at the first nonzero byte or at
            // from.
            var l = (int)Math.Min(65536, to - n - from);
            var s = w.Get(to - n - l, l);
            var i = s.Length - 1;
            while (i >= 0 && s[i] == 0) i--;
            n += s.Length - 1 - i;
            if (i >= 0 || s.Length == 0) break;
        }
        return n;
    }

    private static ProbeResult? Finish(ProbeResult res, long offset, long safe, int frames, int keyFrames, int damaged, bool sawEnd)
    {
        res.Length = safe - offset;
        res.FrameCount = frames;
        res.KeyFrameCount = keyFrames;
        res.DamagedUnits = damaged;
        // Complete needs an orderly stop and no rejected NAL header.
        res.Complete = sawEnd && damaged == 0;
        // Duration needs a frame rate already on res: 250 frames at 25 fps give 10 s.
        if (res.Fps is > 0 && frames > 0)
            res.Duration = TimeSpan.FromSeconds(frames / res.Fps.Value);
        // A stream where no sequence was applied is rejected even if frames were counted.
        return res.Sequence is null ? null : res;
    }
}
