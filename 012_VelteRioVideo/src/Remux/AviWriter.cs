using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using VelteRio.Core;

namespace VelteRio.Video.Remux;

/// <summary>
/// Wraps an H.264/H.265 elementary stream in an AVI (RIFF) file without re-encoding: every access unit is the
/// camera's own bits written through verbatim as an Annex B sample, and an idx1 index marks the keyframes.
/// </summary>
public static class AviWriter
{
    // AVI chunk sizes are 32-bit. We keep under the 4 GiB RIFF ceiling; anything larger is refused rather than
    // half-written with a wrapped, corrupt size field.
    private const long MaxFileSize = 0xFFFF0000L;

    /// <summary>
    /// Throws NotSupportedException for codecs other than H.264/H.265, InvalidDataException when no
    /// keyframe ever arrives (the partial file is deleted first), and IOException past the size
    /// ceiling; the file must not already exist.
    /// </summary>
    public static RemuxResult Write(
        string path,
        VideoCodec codec,
        IEnumerable<EsChunk> stream,
        double fps,
        int width,
        int height,
        CancellationToken ct = default)
    {
        if (codec is not (VideoCodec.H264 or VideoCodec.H265))
        {
            throw new NotSupportedException($"AVI gets re-muxed {codec}, which the container already carries and a player already opens.");
        }

        // The check also runs before the header is written, so the written rate, the frame period
        // and the reported duration all use the same value.
        if (fps is <= 0 or > 240)
        {
            fps = 25;      // implausible rates fall back to a sane default
        }

        var builder = new AccessUnitBuilder(codec);
        var index = new List<(uint Offset, uint Size, bool Key)>();
        var dropped = 0;
        var sawKeyFrame = false;
        byte[]? pendingParams = null;

        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20);

        // The header is written early with zeroed sizes and totals, then patched in place at the end once
        // both are known.
        var header = BuildHeaders(codec, fps, width, height, frames: 0, moviSize: 0);
        file.Write(header);
        var moviSizeOffset = file.Position;    // the `movi` LIST starts right after the header built above

        file.Write(Encoding.ASCII.GetBytes("LIST"));
        file.Write(new byte[4]);                    // LIST size, patched once the length of `movi` is known
        file.Write(Encoding.ASCII.GetBytes("movi"));

        foreach (var chunk in stream)
        {
            ct.ThrowIfCancellationRequested();
            builder.Push(chunk.Data, chunk.Pts);
            Drain();
        }
        builder.Finish();
        Drain();

        // With no keyframe, nothing playable exists; the file is closed before deletion since the
        // handle still holds it open.
        if (index.Count == 0)
        {
            file.Close();
            File.Delete(path);
            throw new InvalidDataException("the recording contained no complete video frame to re-mux");
        }

        var idxStart = file.Position;
        file.Write(Encoding.ASCII.GetBytes("idx1"));
        var idx = new byte[4];
        // Each idx1 entry is 16 bytes: chunk id, flags, offset, size.
        BinaryPrimitives.WriteUInt32LittleEndian(idx, (uint)(index.Count * 16));
        file.Write(idx);

        var entry = new byte[16];
        foreach (var (offset, size, key) in index)
        {
            Encoding.ASCII.GetBytes("00dc", entry);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(4), key ? 0x10u /* AVIIF_KEYFRAME */ : 0u);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(8), offset);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(12), size);
            file.Write(entry);
        }

        var end = file.Position;
        file.Position = 0;
        // Rewriting the full header is safe only because BuildHeaders always produces the same
        // length; the RIFF size is the file length minus the 8-byte RIFF id and size.
        file.Write(BuildHeaders(codec, fps, width, height, index.Count, (uint)(end - 8)));

        file.Position = moviSizeOffset + 4;
        var moviSize = new byte[4];
        // The LIST size covers `movi` and every chunk up to idx1, but not the 8-byte LIST id and
        // size field themselves.
        BinaryPrimitives.WriteUInt32LittleEndian(moviSize, (uint)(idxStart - moviSizeOffset - 8));
        file.Write(moviSize);

        return new RemuxResult(path, index.Count, index.Count(e => e.Key),
            TimeSpan.FromSeconds(index.Count / fps), width, height, dropped, builder.InvalidNals);

        // Access units before the first keyframe cannot be decoded and are dropped; their parameter sets are
        // kept and put in front of the first keyframe when it carries none of its own.
        void Drain()
        {
            while (builder.TryTake(out var au))
            {
                // Until the first keyframe is written, every non-key unit is counted as dropped;
                // after that, non-key units pass through regardless.
                if (!sawKeyFrame && !au.Key)
                {
                    ++dropped;
                    var parameters = au.Nals.Where(n => IsParameterSet(n, codec)).ToList();
                    if (parameters.Count > 0)
                    {
                        // Only the latest parameter sets seen before the keyframe are kept;
                        // earlier ones are replaced.
                        pendingParams = AnnexB(parameters);
                    }
                    continue;
                }
                sawKeyFrame = true;
                var sample = AnnexB(au.Nals);
                // Parameter sets seen before the first keyframe are prepended only to the first
                // written sample, and only when it lacks its own, so a decoder starting there can
                // configure itself.
                if (index.Count == 0 && !au.Nals.Any(n => IsParameterSet(n, codec)) && pendingParams is not null)
                {
                    sample = pendingParams.Concat(sample).ToArray();
                }
                // The 8 bytes are the chunk id and size field; the check runs before anything is
                // written, so the file never holds a size that wrapped.
                if (file.Position + sample.Length + 8 > MaxFileSize)
                {
                    throw new IOException("the recording would not fit an AVI's 4 GiB ceiling; re-mux it to MP4 or MKV instead");
                }

                // Offsets in idx1 count from the `movi` fourcc, which sits 8 bytes after
                // moviSizeOffset; a chunk written right after `movi` gets offset 4.
                var offset = (uint)(file.Position - moviSizeOffset - 8);
                file.Write(Encoding.ASCII.GetBytes("00dc"));
                var len = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(len, (uint)sample.Length);
                file.Write(len);
                file.Write(sample);
                if ((sample.Length & 1) == 1)
                {
                    file.WriteByte(0);              // RIFF chunks are word-aligned; idx1 offsets must agree
                }

                index.Add((offset, (uint)sample.Length, au.Key));
            }
        }

        static bool IsParameterSet(byte[] nal, VideoCodec c)
        {
            if (c == VideoCodec.H264)
            {
                var h264Type = nal[0] & 0x1F;
                return h264Type is 7 or 8;   // SPS, PPS
            }
            // H.265 carries the NAL type in bits 1..6 of the first header byte, H.264 in its low
            // five bits; an empty NAL would throw here.
            var h265Type = (nal[0] >> 1) & 0x3F;
            return h265Type is 32 or 33 or 34;   // VPS, SPS, PPS
        }
    }

    private static byte[] AnnexB(IEnumerable<byte[]> nals)
    {
        var ms = new MemoryStream();
        foreach (var n in nals)
        {
            // A 4-byte start code precedes every NAL, whatever prefix the source used.
            ms.Write(new byte[] { 0, 0, 0, 1 });
            ms.Write(n);
        }
        return ms.ToArray();
    }

    // The FOURCC serves both as the stream handler and as the bitmap compression tag, so a player picks its
    // H.264/H.265 decoder from it.
    //
    // idx1 offsets are relative to the `movi` id, and size lets a player slice the frame back out of the stream.
    private static byte[] BuildHeaders(VideoCodec codec, double fps, int w, int h, int frames, uint moviSize)
    {
        // At 25 fps the period is 40000 µs and the rate is 25000 over a scale of 1000.
        var period = (uint)Math.Round(1_000_000 / fps);
        var rate = (uint)Math.Round(fps * 1000);
        var fourcc = codec == VideoCodec.H264 ? "H264" : "H265";
        var b = new BStream { Ms = new MemoryStream() };

        Bytes("RIFF", ref b); U32(moviSize, ref b); Bytes("AVI ", ref b);
        // 192 and 116 are the fixed byte lengths of the hdrl and strl lists as built here;
        // changing any field count must change them too.
        Bytes("LIST", ref b); U32(192, ref b); Bytes("hdrl", ref b);
        Bytes("avih", ref b); U32(56, ref b);
        U32(period, ref b);
        U32(0, ref b);                          // guessed bytes/sec across a camera stream is fiction
        U32(0, ref b);
        U32(0x10, ref b);                       // AVIF_HASINDEX
        U32((uint)frames, ref b);
        U32(0, ref b);
        U32(1, ref b);
        U32(1 << 20, ref b);
        U32((uint)w, ref b);
        U32((uint)h, ref b);
        U32(0, ref b); U32(0, ref b); U32(0, ref b); U32(0, ref b);
        Bytes("LIST", ref b); U32(116, ref b); Bytes("strl", ref b);
        Bytes("strh", ref b); U32(56, ref b);
            Bytes("vids", ref b);
            Bytes(fourcc, ref b);
            U32(0, ref b); U16(0, ref b); U16(0, ref b); U32(0, ref b);
            U32(1000, ref b); U32(rate, ref b);          // rate/scale == frames per second
            U32(0, ref b);
            U32((uint)frames, ref b);
            U32(1 << 20, ref b);
            U32(uint.MaxValue, ref b);
            U32(0, ref b); U16(0, ref b); U16(0, ref b);   // rcFrame
            U16((ushort)w, ref b); U16((ushort)h, ref b);
        Bytes("strf", ref b); U32(40, ref b);
            U32(40, ref b); U32((uint)w, ref b); U32((uint)h, ref b); U16(1, ref b); U16(24, ref b);
            Bytes(fourcc, ref b);
            // Image size is nominal for 24-bit RGB, e.g. 1920x1080 gives 6220800.
            U32((uint)(w * h * 3), ref b);
            U32(0, ref b); U32(0, ref b); U32(0, ref b); U32(0, ref b);

        return b.Ms.ToArray();
    }

    private static void Bytes(string s, ref BStream b) => b.Ms.Write(Encoding.ASCII.GetBytes(s));

    private static void U32(uint v, ref BStream b)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, v);
        b.Ms.Write(bytes);
    }

    private static void U16(ushort v, ref BStream b)
    {
        var bytes = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, v);
        b.Ms.Write(bytes);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BStream
    {
        public MemoryStream Ms;
    }
}
