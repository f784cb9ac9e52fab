/*
 * Works out whether a byte range holds an MP4 or QuickTime file and what it contains, by walking
 * ISO-BMFF boxes. Probe checks the leading ftyp, then steps through top-level boxes until the
 * window ends, an unlisted box type appears, or a box runs to the end. It keeps the moov body and
 * the mdat position as it goes. ReadMoov then reads the movie header and hands each trak to
 * ReadTrak, which fills codec, size, frame and timing fields on the shared ProbeResult. When no
 * moov was read, ReadFirstPacket looks for an SPS in the start of mdat instead.
 */
using System.Buffers.Binary;
using System.Text;
using VelteRio.Core;
using VelteRio.Video.Codecs;

namespace VelteRio.Video.Containers;

/// <summary>MP4/MOV ISO‑BMFF: read boxes (ftyp, moov/mvhd+trak, moof, mdat).</summary>
public sealed class Mp4Probe : IContainerProbe {
    // Only accept a moov that is roughly faststart-sized. A bogus box size on fragmented MP4 can
    // otherwise trigger a huge read and make detection look like it is hanging on mobile footage.
    private const int MaxBoxReadBytes = 64 * 1024 * 1024;

    public ContainerKind Kind => ContainerKind.Mp4;

    /// <summary>
    /// Passes only when at least 16 bytes are present and the first box is an ftyp of 16 to 256
    /// bytes whose major brand is printable ASCII; for example, size 0x18 then "ftyp" then "isom"
    /// is accepted.
    /// </summary>
    public bool LooksLikeStart(ReadOnlySpan<byte> h) {
        if (h.Length < 16) return false;
        // box size(4) + type(4); ftyp must start the file
        uint size = BinaryPrimitives.ReadUInt32BigEndian(h);
        return h[4] == 'f' && h[5] == 't' && h[6] == 'y' && h[7] == 'p'
            && size >= 16 && size <= 256 && LooksLikeBrand(h.Slice(8, 4));
    }

    /// <summary>
    /// Accepts only bytes 0x20 to 0x7E, so a four-character code made of spaces still passes.
    /// </summary>
    private static bool LooksLikeBrand(ReadOnlySpan<byte> b) {
        foreach (byte c in b) if (c < 0x20 || c > 0x7E) return false;
        return true;
    }

    /// <summary>
    /// Top-level box types the walk in Probe accepts; the first type outside this set ends the
    /// walk.
    /// </summary>
    private static readonly HashSet<string> Boxes = new() { "ftyp", "moov", "mdat", "moof", "wide", "free", "skip", "mvhd", "trak", "mdia", "minf", "stbl", "stsd", "mvex", "edts", "uuid", "sidx", "mfra" };

    public ProbeResult? Probe(IByteReader r, long offset, long maxLength, CancellationToken ct = default) {
        // The window ends at whichever comes first: the end of the reader or offset + maxLength.
        long end = Math.Min(r.Length, offset + maxLength);

        byte[] head = r.ReadBytes(offset, 16);
        if (!LooksLikeStart(head)) return null;

        string brand = Encoding.ASCII.GetString(head, 8, 4);
        // A major brand of "qt  " (with two trailing spaces) marks a QuickTime file; every other
        // brand is reported as MP4.
        var res = new ProbeResult { Kind = brand == "qt  " ? ContainerKind.Mov : ContainerKind.Mp4 };
        long pos = offset;
        bool sawMoov = false, sawMdat = false, sawMoof = false, unknownSize = false;
        long mdatBodyOffset = 0, mdatLength = 0;
        byte[]? moovBytes = null;

        int guard = 0;
        // The guard caps the walk at 100,000 boxes. Up to 16 bytes are read at each position so
        // that a 64-bit size can be seen.
        while (pos + 8 <= end && guard++ < 100_000) {
            ct.ThrowIfCancellationRequested();
            byte[] box = r.ReadBytes(pos, 16);
            if (box.Length < 8) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(box);
            string type = Encoding.ASCII.GetString(box, 4, 4);
            if (!Boxes.Contains(type)) break; // not an MP4 container box → stop (likely truncated tail)

            int headerLen = 8;
            // A 32-bit size of 1 means the real size follows as a 64-bit value after the type, so
            // the header grows to 16 bytes.
            if (size == 1) { // 64‑bit size
                if (box.Length < 16) break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(box.AsSpan(8));
                headerLen = 16;
            } else if (size == 0) {
                size = end - pos; // extends to end
                unknownSize = true;
            }
            // A size smaller than its own header is invalid and would make pos stop advancing or
            // move backward, so the walk stops there.
            if (size < headerLen) break;
            // Truncated export: box claims more bytes than the stream has. Clamp to what is actually
            // available so we can still name the codec / dimensions / time range from what we have.
            if (pos + size > end) {
                res.Notes.Add($"'{type}' box claims {size} bytes but only {end - pos} remain — truncated stream, analysing available portion");
                size = end - pos;
                unknownSize = true;
            }

            // ftyp already handled. moov holds everything we need.
            if (type == "moov" && size <= MaxBoxReadBytes) {
                // Only a moov of at most MaxBoxReadBytes is read, and the cast to int is safe for
                // that size. A larger moov is left unread and counts as not seen, so the "moov box
                // not found" note is added.
                moovBytes = r.ReadBytes(pos + headerLen, (int)(size - headerLen));
                sawMoov = true;
            }
            // The mdat body position is kept so that ReadFirstPacket can look for an SPS later if
            // there is no moov.
            if (type == "mdat") { sawMdat = true; mdatBodyOffset = pos + headerLen; mdatLength = size - headerLen; }
            if (type == "moof") sawMoof = true;

            pos += size;
            // After a size-0 box or a clamped box, pos is at the end of the window, so there is
            // nothing further to walk.
            if (unknownSize) break;
        }
        // Length covers only the boxes that were accepted. A stream with nothing after a 16-byte
        // ftyp gives a Length of 16 and is rejected.
        res.Length = pos - offset;
        if (res.Length <= 16) return null;
        // Complete needs a moov, some media (mdat or moof), and no box that was open-ended or cut
        // short.
        res.Complete = sawMoov && (sawMdat || sawMoof) && !unknownSize;

        if (moovBytes != null) ReadMoov(moovBytes, res, offset, res.Length);
        if (!sawMoov) {
            res.Notes.Add("moov box not found inside scanned window (tail‑only or truncated) — partial inspect");
            if (sawMdat) ReadFirstPacket(r, mdatBodyOffset, mdatLength, res);
        }
        return res;
    }

    /// <summary>
    /// Best‑effort SPS scan inside the mdat body, used only when 'moov' was missing (tail‑only
    /// scenario). Walks length‑prefixed NALs in the first 4 MiB without walking the whole GB.
    /// </summary>
    private static void ReadFirstPacket(IByteReader r, long start, long length, ProbeResult res) {
        // At most 4 MiB of the mdat body is read. The scan assumes 4-byte big-endian length
        // prefixes before each NAL.
        byte[] buf = r.ReadBytes(start, (int)Math.Min(length, 4 * 1024 * 1024));
        int p = 0, g = 0;
        while (p + 5 <= buf.Length && g++ < 2000) {
            int n = (int)BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(p));
            // A length of 0x80000000 or more becomes negative after the int cast, so it stops the
            // scan, as does a NAL that overruns the buffer.
            if (n <= 0 || p + 4 + n > buf.Length) break;
            var nal = buf.AsSpan(p + 4, n);
            if ((nal[0] & 0x80) != 0) break; // forbidden bit set → not real AVCC start
            // Type 7 is the H.264 SPS and type 33 is the H.265 SPS. Because of the else-if, an
            // H.264 match is taken first for the same byte.
            if (AnnexB.H264Type(nal[0]) == 7) res.ApplySequence(ParameterSets.ParseH264Sps(nal));
            else if (AnnexB.H265Type(nal[0]) == 33) res.ApplySequence(ParameterSets.ParseH265Sps(nal));
            p += 4 + n;
        }
    }

    /// <summary>ISO‑BMFF date mvhd.creation_time &amp; timescale + trak boxes to infer codec / resolution.</summary>
    private static void ReadMoov(byte[] bytes, ProbeResult res, long moovOffset, long moovLength) {
        // The single-argument EnumerateBoxes lists only the direct children of moov, such as mvhd
        // and trak.
        foreach (var (boxType, body) in EnumerateBoxes(bytes)) {
            if (boxType == "mvhd" && body.Length >= 20) {
                int v = body[0];
                // Version 1 uses 64-bit creation and modification times, which moves the timescale
                // from body offset 12 to 20 and the duration from 16 to 24.
                long creation = v == 1 ? (long)BinaryPrimitives.ReadUInt64BigEndian(body[4..]) : BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
                uint ts = BinaryPrimitives.ReadUInt32BigEndian(body[(v == 1 ? 20 : 12)..]);
                ulong dur = v == 1 ? BinaryPrimitives.ReadUInt64BigEndian(body[24..]) : BinaryPrimitives.ReadUInt32BigEndian(body[16..]);
                // An all-ones duration (32 or 64 bits) means unknown, so it is skipped. For example,
                // a duration of 90000 at a timescale of 1000 gives 90 s.
                if (ts > 0 && dur > 0 && dur != 0xFFFFFFFFUL && dur != ulong.MaxValue) res.Duration = TimeSpan.FromSeconds((double)dur / ts);
                if (creation > 0) {
                    // Creation time counts seconds from 1904-01-01 UTC. It is used as Start only
                    // if it falls in the years 2000 to 2100.
                    var start = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(creation);
                    if (start.Year is >= 2000 and <= 2100) { res.Start = start; res.TimeSource = TimeSource.ContainerHeader; }
                }
            } else if (boxType == "trak") {
                ReadTrak(body, res, moovLength);
            }
        }
        // End is computed after every trak has run, so a Duration that came only from a track
        // header also gives an End.
        if (res.Start is DateTime s && res.Duration is TimeSpan d) res.End = s + d;
    }

    /// <summary>
    /// Collects fields from one trak and applies them to res only when the handler is "vide" or
    /// "soun". Later video tracks overwrite Codec and FrameCount, while Fps and Duration are set
    /// only if still empty.
    /// </summary>
    private static void ReadTrak(ReadOnlySpan<byte> trak, ProbeResult res, long scannedLength) {
        string handler = "????";
        uint timescale = 0;
        ulong duration = 0;
        int sampleCount = 0;
        // The value -1 records that no stss box was found; in ISO-BMFF, a track without stss
        // treats every sample as a sync sample.
        int syncCount = -1;
        string sampleEntry = "????";
        SequenceInfo? seq = null;
        long maxChunkOffset = 0;
        int width = 0, height = 0;
        // Walks breadth-first through trak, mdia, minf and stbl, so the hdlr in mdia is seen
        // before any deeper hdlr.
        foreach (var (type, body) in EnumerateBoxes(trak, "mdia", "minf", "stbl")) {
            var span = body.AsSpan();
            switch (type) {
                case "tkhd":
                    if (span.Length >= 84) {
                        // The last two tkhd fields are width and height in 16.16 fixed point;
                        // shifting right by 16 keeps the whole-pixel part.
                        width = (int)BinaryPrimitives.ReadUInt32BigEndian(span[^8..]) >>> 16;
                        height = (int)BinaryPrimitives.ReadUInt32BigEndian(span[^4..]) >>> 16;
                    }
                    break;
                case "mdhd":
                    if (span.Length >= 24) {
                        byte version = span[0];
                        timescale = BinaryPrimitives.ReadUInt32BigEndian(span[(version == 1 ? 20 : 12)..]);
                        duration = version == 1
                            ? BinaryPrimitives.ReadUInt64BigEndian(span[24..])
                            : BinaryPrimitives.ReadUInt32BigEndian(span[16..]);
                    }
                    break;
                case "hdlr":
                    // Only the first hdlr sets the handler type, which sits after 4 bytes of
                    // version and flags and 4 bytes of pre_defined.
                    if (span.Length >= 12 && handler == "????")
                        handler = Encoding.ASCII.GetString(span.Slice(8, 4));
                    break;
                case "stsd":
                    if (span.Length >= 16) {
                        // The first sample entry begins after the version/flags and the entry
                        // count; its four-character type is at offset 12.
                        sampleEntry = Encoding.ASCII.GetString(span.Slice(12, 4));
                        seq = TryParseAvcC(span[8..], sampleEntry);
                    }
                    break;
                case "stsz":
                    if (span.Length >= 12)
                        sampleCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span[8..]);
                    break;
                case "stss":
                    if (span.Length >= 8)
                        syncCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span[4..]);
                    break;
                case "stco":
                case "co64":
                    if (span.Length >= 8) {
                        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(span[4..]);
                        int step = type == "stco" ? 4 : 8;
                        // The loop stops at the declared count or at the end of the body,
                        // whichever comes first.
                        for (int i = 0; i < count && 8 + (i + 1) * step <= span.Length; i++) {
                            long chunkOffset = step == 4
                                ? BinaryPrimitives.ReadUInt32BigEndian(span[(8 + i * step)..])
                                : (long)BinaryPrimitives.ReadUInt64BigEndian(span[(8 + i * step)..]);
                            maxChunkOffset = Math.Max(maxChunkOffset, chunkOffset);
                        }
                    }
                    break;
            }
        }

        if (handler == "vide") {
            res.Codec = sampleEntry switch {
                "avc1" or "avc3" => VideoCodec.H264,
                "hvc1" or "hev1" => VideoCodec.H265,
                "mp4v" => VideoCodec.Mpeg4Part2,
                "jpeg" or "mjpa" or "mjpb" => VideoCodec.Mjpeg,
                _ => res.Codec,
            };
            res.ApplySequence(seq);
            // SPS dimensions applied just above take priority; the tkhd size is used only when no
            // width has been set yet.
            if (res.Width is null && width > 0) {
                res.Width = width;
                res.Height = height;
            }
            res.FrameCount = sampleCount;
            // Without an stss, every sample counts as a key frame.
            res.KeyFrameCount = syncCount < 0 ? sampleCount : syncCount;
            if (timescale > 0 && duration > 0 && sampleCount > 0 && duration != 0xFFFFFFFFUL && duration != ulong.MaxValue) {
                double seconds = (double)duration / timescale;
                // For example, 300 samples over a duration of 900000 at a timescale of 90000 give
                // 10 s and an Fps of 30.
                res.Fps ??= Math.Round(sampleCount / seconds, 2);
                res.Duration ??= TimeSpan.FromSeconds(seconds);
            }
            // Chunk offsets are compared with the number of bytes the walk accepted, to flag
            // sample data beyond that range.
            if (maxChunkOffset >= scannedLength)
                res.Notes.Add("chunk offsets point past the scanned range — media data may be missing");
        } else if (handler == "soun") {
            // Unlike the video codec, an unrecognised audio entry sets Unknown instead of keeping
            // the earlier value.
            res.Audio = sampleEntry switch {
                "mp4a" => AudioCodec.Aac,
                "ulaw" => AudioCodec.G711U,
                "alaw" => AudioCodec.G711A,
                "twos" or "sowt" or "lpcm" => AudioCodec.Pcm,
                _ => AudioCodec.Unknown,
            };
        }
    }

    /// <summary>
    /// Takes the sample entry starting at its size field, and returns a parsed SPS from its avcC or
    /// hvcC child, or null.
    /// </summary>
    private static SequenceInfo? TryParseAvcC(ReadOnlySpan<byte> b, string entryType) {
        // Child boxes of a visual sample entry begin after 86 bytes: an 8-byte header, 8 bytes of
        // general entry fields, and 70 bytes of visual fields.
        if (b.Length < 86) return null;
        uint inner = BinaryPrimitives.ReadUInt32BigEndian(b);
        foreach (var (type, bytes) in EnumerateBoxes(b.Slice(86, (int)Math.Min(b.Length, (long)inner) - 86))) {
            var span = bytes.AsSpan();
            // In avcC, the low 5 bits of byte 5 give the SPS count; the first SPS has its length
            // at offset 6 and its data at offset 8. Only that first SPS is parsed.
            if (type == "avcC" && span.Length > 8 && (span[5] & 0x1F) > 0) {
                int n = BinaryPrimitives.ReadUInt16BigEndian(span[6..]);
                if (8 + n <= span.Length)
                    return ParameterSets.ParseH264Sps(span.Slice(8, n));
            }
            if (type == "hvcC" && span.Length > 23) {
                // In hvcC, the array count is at byte 22. Each array has a NAL type byte and a
                // 2-byte NAL count, and each NAL has a 2-byte length before its data.
                int numArr = span[22];
                int p = 23;
                for (int a = 0; a < numArr && p + 3 <= span.Length; a++) {
                    int nalType = span[p] & 0x3F;
                    int cnt = BinaryPrimitives.ReadUInt16BigEndian(span[(p + 1)..]);
                    p += 3;
                    for (int c = 0; c < cnt && p + 2 <= span.Length; c++) {
                        int len = BinaryPrimitives.ReadUInt16BigEndian(span[p..]);
                        p += 2;
                        if (p + len > span.Length)
                            return null;
                        // The first NAL in an array of type 33 (SPS) is parsed and returned right
                        // away.
                        if (nalType == 33)
                            return ParameterSets.ParseH265Sps(span.Slice(p, len));
                        p += len;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Lists the boxes at one level, each body copied into its own array. The walk stops at the
    /// first box that is too small or overruns the span; unlike Probe, it does not clamp, so a
    /// cut-off child is dropped.
    /// </summary>
    internal static List<(string Type, byte[] Body)> EnumerateBoxes(ReadOnlySpan<byte> b) {
        var results = new List<(string, byte[])>();
        int pos = 0;
        while (pos + 8 <= b.Length) {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b[pos..]);
            int headerLen = 8;
            // A size of 1 without room for the 64-bit field stays 1, which is below the header
            // length and ends the walk.
            if (size == 1 && pos + 16 <= b.Length) {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(b[(pos + 8)..]);
                headerLen = 16;
            } else if (size == 0) {
                size = b.Length - pos;
            }
            if (size < headerLen || pos + size > b.Length) break;
            // Because size is at most b.Length at this point, the int casts cannot overflow.
            results.Add((Encoding.ASCII.GetString(b.Slice(pos + 4, 4)), b.Slice(pos + headerLen, (int)size - headerLen).ToArray()));
            pos += (int)size;
        }
        return results;
    }

    /// <summary>
    /// Flattens nested boxes breadth-first. Every box at every level is returned, and a box's body
    /// is searched further only when its type is one of the given container types.
    /// </summary>
    private static IEnumerable<(string Type, byte[] Body)> EnumerateBoxes(ReadOnlySpan<byte> b, params string[] containers) {
        var results = new List<(string Type, byte[] Body)>();
        var queue = new Queue<byte[]>();
        queue.Enqueue(b.ToArray());
        while (queue.Count > 0) {
            foreach (var box in EnumerateBoxes(queue.Dequeue())) {
                var body = box.Body;
                results.Add((box.Type, body));
                if (containers.Contains(box.Type)) queue.Enqueue(body);
            }
        }
        return results;
    }
}
