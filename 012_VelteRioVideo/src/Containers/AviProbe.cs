/*
 * Reads an AVI file's headers at a given offset to report its length, geometry, timing, codecs and
 * key-frame count without decoding video. Probe checks the signature and compares the declared
 * RIFF size with the available extent. It then passes up to 1 MiB of the RIFF body to ParseList.
 * ParseList walks chunks in order. On reaching LIST movi it calls ScanMoviForVideo and ScanIdx1,
 * which read from the reader directly because movi and idx1 can lie beyond that buffer. The movi
 * sample runs only if a video strf seen earlier set the codec to H.264 or HEVC.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using VelteRio.Core;
using VelteRio.Video.Codecs;

namespace VelteRio.Video.Containers;

/// <summary>RIFF/AVI probe. Walks LIST hdrl → avih/strh/strf for geometry, timing and codec FourCC, and idx1 for key-frame counts. Samples bounded `##dc` chunks from LIST movi to read H.264/HEVC parameter sets without decoding.</summary>
public sealed class AviProbe : IContainerProbe
{
    public ContainerKind Kind => ContainerKind.Avi;

    /// <summary>
    /// Bytes 4–7, the RIFF size, are not checked here. Only the tags around them are.
    /// </summary>
    public bool LooksLikeStart(ReadOnlySpan<byte> h) =>
        h.Length >= 16 &&
        h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F' && h[8] == 'A' && h[9] == 'V' && h[10] == 'I' && h[11] == ' ' &&
        h[12] == 'L' && h[13] == 'I' && h[14] == 'S' && h[15] == 'T';

    public ProbeResult? Probe(IByteReader reader, long offset, long maxLength, CancellationToken ct = default)
    {
        // The probed extent is clamped to the reader's length, so a large maxLength cannot reach
        // past the data.
        var end = Math.Min(reader.Length, offset + maxLength);
        var riff = reader.ReadBytes(offset, 16);
        if (!LooksLikeStart(riff)) return null;

        // The size field excludes the 8-byte tag and size header. For example, a field of 1000
        // means the chunk spans 1008 bytes.
        long size = 8 + BinaryPrimitives.ReadUInt32LittleEndian(riff.AsSpan(4));
        var result = new ProbeResult { Kind = ContainerKind.Avi };
        var avail = end - offset;

        // If the declared RIFF does not fit, Length is clipped to the bytes available and the note
        // keeps both figures.
        result.Complete = size <= avail;
        result.Length = Math.Min(size, avail);
        if (!result.Complete) result.Notes.Add($"RIFF claims {size} bytes; extent has {avail}");

        // Parsing starts after the 12-byte "RIFF, size, AVI " preamble. baseOffset lets ParseList
        // turn buffer positions into absolute offsets for the movi and idx1 reads.
        ParseList(reader.ReadBytes(offset + 12, (int)Math.Min(1024 * 1024, result.Length - 12)), result, reader, offset + 12);

        // RIFF chunks are padded to an even length, so an odd size adds one byte.
        var consumed = offset + size + (size & 1);
        // Optional trailing LISTs.
        while (result.Complete && consumed + 12 <= end)
        {
            var hdr = reader.ReadBytes(consumed, 12);
            if (hdr.Length < 12 || Encoding.ASCII.GetString(hdr, 0, 4) != "LIST" || Encoding.ASCII.GetString(hdr, 8, 4) != "movi")
                break;
            long clen = 8 + BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4));
            // A truncated trailing chunk is clipped to the end and marks the result incomplete.
            // The loop then stops because consumed reaches end.
            if (consumed + clen > end) { result.Complete = false; result.Notes.Add("trailing LIST truncated"); clen = end - consumed; }
            consumed += clen + (clen & 1);
            result.Length = consumed - offset;
        }
        return result;
    }

    /// <summary>
    /// Only the 12-byte headers of hdrl and strl are skipped, so their children are walked as if
    /// they were siblings. lastStrh carries the stream type from each strh to the strf that follows
    /// it.
    /// </summary>
    private static void ParseList(byte[] data, ProbeResult res, IByteReader reader, long baseOffset)
    {
        int pos = 0;
        string lastStrh = "";
        while (pos + 8 <= data.Length)
        {
            var tag = Encoding.ASCII.GetString(data, pos, 4);
            int clen = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4)));

            if (tag == "LIST" && pos + 12 <= data.Length)
            {
                var listType = Encoding.ASCII.GetString(data, pos + 8, 4);
                if (listType == "hdrl" || listType == "strl") { pos += 12; continue; }
                if (listType == "movi")
                {
                    // Sample a few video chunks (bounded).
                    ScanMoviForVideo(reader, baseOffset + pos + 12, Math.Max(0, clen - 4), res);
                    // Move past the physical size declared at pos (which may exceed `data` length when video frames are truncated).
                    var next = baseOffset + pos + 8 + clen + (clen & 1);
                    // Computed from the declared movi size rather than the buffer, so idx1 is
                    // found even when movi extends past the 1 MiB read.
                    ScanIdx1(reader, next, res); // idx1 index (maybe truncated)
                    return;
                }
            }

            // A non-LIST chunk that overruns the buffer ends the walk. Other LIST types continue
            // with a clipped payload.
            if ((long)pos + 8 + clen > data.Length && tag != "LIST") break;
            var payload = data.AsSpan(pos + 8, Math.Min(clen, data.Length - pos - 8));

            if (tag == "avih" && payload.Length >= 40)
            {
                // avih layout: microseconds per frame at offset 0, total frames at 16, width at
                // 32, height at 36.
                var usPerFrame = BinaryPrimitives.ReadUInt32LittleEndian(payload);
                res.FrameCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload[16..]);
                res.Width = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload[32..]);
                res.Height = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload[36..]);
                if (usPerFrame > 0)
                {
                    // For example, 40000 µs per frame gives 25 fps. With 250 frames that is 10
                    // seconds.
                    res.Fps = Math.Round(1_000_000.0 / usPerFrame, 2);
                    res.Duration = TimeSpan.FromSeconds(res.FrameCount * (long)usPerFrame / 1e6);
                }
            }
            else if (tag == "strh" && payload.Length >= 8)
            {
                lastStrh = Encoding.ASCII.GetString(payload[..4]);
                // Audio is marked Unknown until the matching strf names a format.
                if (lastStrh == "auds" && res.Audio == AudioCodec.None) res.Audio = AudioCodec.Unknown;
            }
            else if (tag == "strf" && lastStrh == "vids" && payload.Length >= 20)
            {
                // This is the compression FourCC at offset 16 of the bitmap header. Upper-casing
                // lets "h264" match, and an unlisted code keeps the previous codec.
                var fourCc = Encoding.ASCII.GetString(payload.Slice(16, 4)).ToUpperInvariant();
                res.Codec = fourCc switch
                {
                    "H264" or "X264" or "AVC1" => VideoCodec.H264,
                    "HEVC" or "H265" or "DXHE" => VideoCodec.H265,
                    "MJPG" => VideoCodec.Mjpeg,
                    "DIV3" or "M4S2" or "MP4V" => VideoCodec.Mpeg4Part2,
                    _ => res.Codec,
                };
            }
            else if (tag == "strf" && lastStrh == "auds" && payload.Length >= 2)
            {
                // The first 16 bits of an audio strf are the format tag.
                res.Audio = BinaryPrimitives.ReadUInt16LittleEndian(payload) switch
                {
                    0x0001 => AudioCodec.Pcm,
                    0x0006 => AudioCodec.G711A,
                    0x0007 => AudioCodec.G711U,
                    0x0045 => AudioCodec.Adpcm,
                    0x00FF => AudioCodec.Aac,
                    _ => AudioCodec.Unknown,
                };
            }
            // Adds padding. The walk stops once the next chunk would start past the buffer.
            long nextPos = (long)pos + 8 + clen + (clen & 1);
            if (nextPos > data.Length) break;
            pos = (int)nextPos;
        }
    }

    private static void ScanMoviForVideo(IByteReader reader, long at, long length, ProbeResult res)
    {
        // A codec other than H.264 or HEVC skips sampling, so ParseList must have seen the video
        // strf first.
        if (res.Codec is not (VideoCodec.H264 or VideoCodec.H265)) return;
        // `##dc`: sample the first ~1 MiB of movi to extract parameter sets.
        var data = reader.ReadBytes(at, (int)Math.Min(length, 1024 * 1024));
        var scratch = new MemoryStream();
        int pos = 0;
        // At most 1 MiB of movi is read and at most 512 KiB of payload is kept.
        while (pos + 8 <= data.Length && scratch.Length < 512 * 1024)
        {
            var tag = Encoding.ASCII.GetString(data, pos, 4);
            int clen = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4));
            // clen is negative when the size field is 2^31 or more. The walk ends at the first
            // chunk that does not fit in the sample.
            if (clen < 0 || (long)pos + 8 + clen > data.Length) break;
            // Payloads of chunks with ids ending in "dc" are concatenated so Summarize can scan
            // them as one byte stream.
            if (tag.EndsWith("dc") || tag.EndsWith("Dc"))
                scratch.Write(data, pos + 8, clen);
            long nextPos = (long)pos + 8 + clen + (clen & 1);
            if (nextPos > data.Length) break;
            pos = (int)nextPos;
        }
        var summary = AnnexB.Summarize(scratch.ToArray(), res.Codec);
        res.ApplySequence(summary.Sequence);
    }

    /// <summary>Approximate key-frame count from idx1 flags (0x10) when present: sample only (bounded at 64 MiB of index).</summary>
    private static void ScanIdx1(IByteReader reader, long at, ProbeResult res)
    {
        var hdr = reader.ReadBytes(at, 8);
        // If no idx1 header is found at that offset, the key-frame count is set to zero.
        if (hdr.Length < 8 || Encoding.ASCII.GetString(hdr, 0, 4) != "idx1") { res.KeyFrameCount = 0; return; }
        // The index read is capped at 64 MiB, so the count covers only the entries read.
        int len = (int)Math.Min(64 * 1024 * 1024u, BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4)));
        var data = reader.ReadBytes(at + 8, len);
        int keys = 0;
        // Each idx1 entry is 16 bytes: chunk id, flags, offset, size. A trailing partial entry is
        // ignored.
        for (int i = 0; i + 16 <= data.Length; i += 16)
        {
            // chunk id "##dc"/"##db" + flags dword
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i + 4));
            // The third id byte being 'd' selects video entries. For example, "00dc" with flags
            // 0x10 counts, but "01wb" does not.
            if (data[i + 2] == 'd' && (flags & 0x10) != 0) keys++;
        }
        res.KeyFrameCount = keys;
    }
}
