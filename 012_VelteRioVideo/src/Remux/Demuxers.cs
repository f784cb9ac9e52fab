/*
 * Turns a recording into a lazy sequence of video elementary-stream chunks. Video picks a demuxer
 * by container kind, and Walk keeps calling its TryNext, yielding each non-null chunk until
 * TryNext returns false, plus any last chunk handed back with that false. Each demuxer owns its
 * read position and moves it forward on every call, so one instance walks one stream from start to
 * end. Damaged units are stepped past or rescanned for the next sync pattern; a failed rescan or a
 * truncated unit ends the walk.
 */
using System.Buffers.Binary;
using VelteRio.Core;
using VelteRio.Video.Containers;

namespace VelteRio.Video.Remux;

/// <summary>A chunk of video elementary stream, with the presentation timestamp when the container states one.</summary>
public readonly record struct EsChunk(byte[] Data, long? Pts);

/// <summary>
/// Walks a recording's video elementary stream without a single transcode, resynchronising on the next
/// container unit when one is structurally impossible — a multi-hour recording should not stall on one
/// corrupt packet.
/// </summary>
public static class Demuxers
{
    /// <summary>
    /// Lists exactly the kinds Video dispatches on; any other kind makes Video throw, so the two
    /// must stay in step.
    /// </summary>
    public static bool CanDemux(ContainerKind k) => k is
        ContainerKind.MpegPs or ContainerKind.ImkhPs or ContainerKind.MpegTs
            or ContainerKind.Dhav or ContainerKind.RawH264 or ContainerKind.RawH265;

    /// <summary>
    /// The demuxer is constructed when Video is called, but Walk is an iterator, so the stream is
    /// only read while the caller enumerates.
    /// </summary>
    public static IEnumerable<EsChunk> Video(ContainerKind kind, IByteReader r, CancellationToken ct = default) => kind switch
    {
        ContainerKind.MpegPs => Walk(new Ps(r, 0), ct),
        ContainerKind.ImkhPs => Walk(new Ps(r, ImkhProbe.HeaderLength), ct),
        ContainerKind.MpegTs => Walk(new Ts(r), ct),
        ContainerKind.Dhav => Walk(new Dhav(r), ct),
        ContainerKind.RawH264 or ContainerKind.RawH265 => Walk(new RawEs(r), ct),
        _ => throw new NotSupportedException($"{kind} does not carry re-muxable video (only DAV/MP4/MOV are accepted here)"),
    };

    /// <summary>
    /// TryNext returning true with a null chunk means a unit was skipped and the walk goes on;
    /// false means the end.
    /// </summary>
    private static IEnumerable<EsChunk> Walk(IDemuxer d, CancellationToken ct)
    {
        long n = 0;
        while (true)
        {
            // Cancellation is checked once every 256 units: n reaches 256, 512, and so on, where
            // the low eight bits are zero.
            if ((++n & 0xFF) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }
            if (!d.TryNext(out var e))
            {
                // Ts hands back its buffered final PES together with false; skipping this would
                // lose the last frame.
                if (e is { } last)
                {
                    yield return last;
                }
                yield break;
            }
            if (e is { } c)
            {
                yield return c;
            }
        }
    }

    // MPEG program stream, optionally behind a fixed-length file header; only video PES are passed on.
    private sealed class Ps : IDemuxer
    {
        /// <summary>
        /// Bounds the search for the next pack start code to 64 KiB.
        /// </summary>
        private const long ScanWindow = 1 << 16;
        private readonly WindowReader r;
        private readonly long len;
        private long pos;

        public Ps(IByteReader input, long start) { r = new WindowReader(input, 4 << 20); len = input.Length; pos = start; }

        public bool TryNext(out EsChunk? chunk)
        {
            chunk = null;
            // Fewer than four bytes left cannot hold a start code and stream id.
            if (pos + 4 > len)
            {
                return false;
            }
            var h = r.Get(pos, 16);
            if (h.Length < 4)
            {
                return false;
            }
            // Without a start code, jump to the next pack header 00 00 01 BA; returning true with
            // no chunk lets Walk call again from there.
            if (h[0] != 0 || h[1] != 0 || h[2] != 1)
            {
                var at = r.Find(pos, [0, 0, 1, 0xBA], ScanWindow);
                if (at < 0)
                {
                    return false;
                }
                pos = at;
                return true;
            }
            var id = h[3];

            if (id == 0xBA)
            {
                // A pack header PsProbe does not recognise steps only past its 4-byte start code,
                // so the next call rescans.
                pos += PsProbe.IsPackHeader(h) ? PsProbe.PackHeaderLength(h) : 4;
                return true;
            }
            // 0xB9 is the program end code and ends the stream.
            if (id == 0xB9)
            {
                return false;
            }
            // Ids below 0xBB carry no length field to skip by, and a short read has none either,
            // so only the start code is stepped past.
            if (id < 0xBB || h.Length < 6)
            {
                pos += 4;
                return true;
            }

            // The PES length counts the bytes after the 6-byte header: a length of 1000 spans 1006
            // bytes.
            var plen = BinaryPrimitives.ReadUInt16BigEndian(h[4..]);
            // Only video stream ids E0 to EF are extracted; audio, private and padding packets are
            // stepped past by their length.
            if (id is >= 0xE0 and <= 0xEF)
            {
                var raw = r.Get(pos, 6 + plen);
                // A packet cut off at the end of the file ends the walk.
                if (raw.Length < 6 + plen)
                {
                    return false;
                }
                var po = PsProbe.PesPayloadOffset(raw);
                // A payload offset at or past the end means a header-only PES.
                if (po < raw.Length)
                {
                    chunk = new EsChunk(raw[po..].ToArray(), PsProbe.PesPts(raw));
                }
            }

            pos += 6 + plen;
            return true;
        }
    }

    // MPEG transport stream: only the elementary stream the PMT names as H.264/H.265, and only its PES.
    private sealed class Ts : IDemuxer
    {
        private readonly WindowReader r;
        private readonly long len;
        private readonly int pktSize;
        private readonly int off;
        private long pos;
        /// <summary>
        /// Both PIDs stay -1 until the PAT, then the PMT, has been seen; elementary packets before
        /// that are ignored.
        /// </summary>
        private int pmt = -1;
        private int elementary = -1;
        private readonly MemoryStream pes = new();

        public Ts(IByteReader input)
        {
            r = new WindowReader(input, 4 << 20);
            len = input.Length;
            pktSize = TsProbe.PacketSize(r.Get(0, 192 * 6));
            // 192-byte packets carry a 4-byte prefix before the 0x47 sync byte.
            off = pktSize == 192 ? 4 : 0;
        }

        public bool TryNext(out EsChunk? chunk)
        {
            chunk = null;
            // A zero packet size from TsProbe ends the walk on the first call.
            if (pktSize == 0)
            {
                return false;
            }
            if (pos + pktSize > len)
            {
                if (pes.Length > 0)
                {
                    chunk = Flush(pes.ToArray());
                    pes.SetLength(0);
                }
                return false;
            }
            var p = r.Get(pos, pktSize);
            pos += pktSize;
            // Packets have a fixed size, so a bad one is dropped whole and the next read stays
            // aligned.
            if (p.Length < pktSize || p[off] != 0x47)
            {
                return true;
            }
            var tp = p.Slice(off, 188);
            var pusi = (tp[1] & 0x40) != 0;
            var pid = ((tp[1] & 0x1F) << 8) | tp[2];
            // Control 1 is payload only, 2 adaptation field only, 3 both; with a field of length 7
            // the payload starts at 4 + 1 + 7 = 12.
            var ctrl = (tp[3] >> 4) & 3;
            var payOff = 4;
            if (ctrl is 2 or 3)
            {
                payOff += 1 + tp[4];
            }
            if (ctrl == 0 || ctrl == 2 || payOff >= 188)
            {
                return true;
            }
            var pl = tp[payOff..];

            if (pid == 0 && pusi && pmt < 0)
            {
                // The pointer field pl[0] is skipped; the PMT PID is taken from the first program
                // entry, bytes 10 and 11 of the section.
                var pat = pl[Math.Min(pl.Length, 1 + pl[0])..];
                if (pat.Length >= 12 && pat[0] == 0)
                {
                    pmt = ((pat[10] & 0x1F) << 8) | pat[11];
                }
            } else if (pid == pmt && pusi && elementary < 0)
            {
                var sl = pl[Math.Min(pl.Length, 1 + pl[0])..];
                if (sl.Length < 16 || sl[0] != 0x02)
                {
                    return true;
                }
                // The ES loop starts after the 12 fixed bytes plus program_info_length; each entry
                // is 5 bytes plus its ES_info_length.
                var pi = 12 + (((sl[10] & 0x0F) << 8) | sl[11]);
                while (pi + 5 <= sl.Length)
                {
                    var st = sl[pi];
                    // Stream types 0x1B (H.264) and 0x24 (H.265); the first match is chosen.
                    if (st is 0x1B or 0x24)
                    {
                        elementary = ((sl[pi + 1] & 0x1F) << 8) | sl[pi + 2];
                        break;
                    }
                    pi += 5 + (((sl[pi + 3] & 0x0F) << 8) | sl[pi + 4]);
                }
            } else if (pid == elementary)
            {
                // A unit start on the elementary PID means the buffered PES is complete.
                if (pusi && pes.Length > 0)
                {
                    chunk = Flush(pes.ToArray());
                    pes.SetLength(0);
                }
                pes.Write(pl);
            }
            return true;
        }

        // A PES without a start code or without payload yields nothing.
        private static EsChunk? Flush(byte[] pesBytes)
        {
            // Nine bytes is the smallest PES header: start code, id, length, two flag bytes and
            // header length.
            if (pesBytes.Length < 9 || pesBytes[0] != 0 || pesBytes[1] != 0 || pesBytes[2] != 1)
            {
                return null;
            }
            var po = PsProbe.PesPayloadOffset(pesBytes);
            if (po >= pesBytes.Length)
            {
                return null;
            }
            return new EsChunk(pesBytes[po..], PsProbe.PesPts(pesBytes));
        }
    }

    // DHAV frames: the channel is locked on the first frame, and frames of other channels or without video are
    // walked past by their length.
    private sealed class Dhav : IDemuxer
    {
        private readonly WindowReader r;
        private readonly long len;
        private long pos;
        /// <summary>
        /// Set from the first frame read, whether or not it is video.
        /// </summary>
        private int? channel;

        public Dhav(IByteReader input) { r = new WindowReader(input, 4 << 20); len = input.Length; }

        public bool TryNext(out EsChunk? chunk)
        {
            chunk = null;
            if (pos >= len)
            {
                return false;
            }
            var f = DhavProbe.ReadFrame(r, pos);
            if (f is null)
            {
                // Searching from pos + 1 avoids finding the same unreadable frame again.
                var at = r.Find(pos + 1, "DHAV"u8, DhavProbe.MaxResyncBytes);
                if (at < 0)
                {
                    return false;
                }
                pos = at;
                return true;
            }
            var fr = f.Value;
            channel ??= fr.Channel;
            if (fr.IsVideo && fr.Channel == channel.Value)
            {
                chunk = new EsChunk(r.Get(fr.Offset + fr.PayloadOffset, fr.PayloadLength).ToArray(), null);
            }
            pos += fr.Length;
            return true;
        }
    }

    // Raw elementary stream: read through in pieces of up to 1 MiB, without timestamps.
    private sealed class RawEs : IDemuxer
    {
        private readonly IByteReader r;
        /// <summary>
        /// The buffer is reused, so each chunk gets its own copy via ToArray.
        /// </summary>
        private readonly byte[] buf = new byte[1 << 20];
        private long pos;

        public RawEs(IByteReader input) => r = input;

        public bool TryNext(out EsChunk? chunk)
        {
            chunk = null;
            if (pos >= r.Length)
            {
                return false;
            }
            // A short read advances pos only by the bytes returned; zero or less ends the walk.
            var n = r.Read(pos, buf);
            if (n <= 0)
            {
                return false;
            }
            chunk = new EsChunk(buf.AsSpan(0, n).ToArray(), null);
            pos += n;
            return true;
        }
    }

    private interface IDemuxer
    {
        bool TryNext(out EsChunk? chunk);
    }
}
