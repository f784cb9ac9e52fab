/*
 * Identifies MPEG transport streams and reads their video properties by walking fixed-size packets
 * from a given offset. The PAT packet yields the PMT PID, the PMT yields the first video and audio
 * PIDs, and the video PID's PES packets provide PTS values and elementary-stream bytes. After the
 * walk, the codec comes from the PMT stream type or, failing that, from the gathered ES bytes. SPS
 * data, first-slice counts and the PTS spacing then fill in size, frame counts, frame rate and
 * duration.
 */
using System.Collections.Generic;
using System.Linq;
using VelteRio.Core;

namespace VelteRio.Video.Containers;

public sealed class TsProbe : IContainerProbe
{
    public ContainerKind Kind => ContainerKind.MpegTs;

    public bool LooksLikeStart(System.ReadOnlySpan<byte> h) => PacketSize(h) > 0;

    /// <summary>
    /// Packet size whose sync bytes line up over five consecutive packets.
    /// Checks both 188 (TS) and 192 (M2TS/BDAV: 4-byte timecode + 188).
    /// </summary>
    public static int PacketSize(System.ReadOnlySpan<byte> h)
    {
        // For 192-byte packets the sync byte sits after a 4-byte prefix, so every check is shifted
        // by delta.
        foreach (var size in new[] { 188, 192 })
        {
            int delta = size == 192 ? 4 : 0;
            // Five packets need delta + 4*size + 1 bytes: 753 for 188, giving sync offsets 0, 188,
            // 376, 564 and 752.
            if (h.Length < delta + size * 4 + 1) continue;
            bool ok = true;
            for (int i = 0; i < 5 && ok; i++) ok = h[delta + i * size] == 0x47;
            // A second 0x47 right after the sync byte rejects runs of repeated 0x47 bytes that
            // would match any packet size.
            if (ok && h[delta + 1] != 0x47) return size;
        }
        return 0;
    }

    public ProbeResult? Probe(IByteReader reader, long offset, long maxLength, System.Threading.CancellationToken ct = default)
    {
        var win = new WindowReader(reader, 1024 * 1024);
        long end = System.Math.Min(reader.Length, offset + maxLength);
        // 6*192 bytes covers both candidate sizes' five-packet checks.
        int packetSize = PacketSize(win.Get(offset, 6 * 192));
        if (packetSize == 0) return null;
        int delta = packetSize == 192 ? 4 : 0;

        var res = new ProbeResult { Kind = ContainerKind.MpegTs };
        int pmtPid = -1, videoPid = -1, audioPid = -1;
        byte videoStream = 0;
        long? firstPts = null, lastPts = null;
        var ptsList = new List<long>();
        int pictures = 0, keys = 0;
        int packets = 0;
        var frameCounter = new Codecs.EsFrameCounter();
        var es = new System.IO.MemoryStream();
        long pos = offset;
        bool malformed = false;
        System.ReadOnlySpan<byte> sp;
        while (pos + packetSize <= end)
        {
            // The cancellation token is polled only once every 1024 packets.
            if ((++packets & 1023) == 0) ct.ThrowIfCancellationRequested();
            var packet = win.Get(pos, packetSize);
            // A short read or a lost sync byte stops the walk, and the stream is then reported as
            // complete.
            if (packet.Length < packetSize || packet[delta] != 0x47) { malformed = true; break; }
            var p = packet.Slice(delta, 188);
            bool pusi = (p[1] & 0x40) != 0;
            int pid = ((p[1] & 0x1F) << 8) | p[2];
            int afc = (p[3] >> 4) & 3;
            int payload = 4;
            // Adaptation field control 2 means adaptation field only and 3 means adaptation field
            // then payload, which starts after the length byte p[4] and its field.
            if (afc == 2 || afc == 3) payload += 1 + p[4];
            if (afc == 0 || afc == 2 || payload >= 188) { pos += packetSize; continue; }
            sp = p.Slice(payload, 188 - payload);

            // Only the first PAT with a unit start is used, and the PMT is parsed only until a
            // video PID is found.
            if (pid == 0 && pusi && pmtPid < 0) pmtPid = ParsePat(sp);
            else if (pid == pmtPid && pusi && videoPid < 0)
            {
                (videoPid, videoStream, audioPid) = ParsePmt(sp, res);
            }
            else if (pid == videoPid)
            {
                // PES header
                if (pusi && sp.Length > 14 && sp[0] == 0 && sp[1] == 0 && sp[2] == 1)
                {
                    var pts = PsProbe.PesPts(sp);
                    int data = PsProbe.PesPayloadOffset(sp);
                    if (pts is not null)
                    {
                        // Each PES header with a PTS counts as one picture here; for H.264/H.265
                        // this count is replaced later.
                        pictures++;
                        firstPts ??= pts.Value;
                        ptsList.Add(pts.Value);
                        lastPts = pts.Value;
                        if (data < sp.Length && PsProbe.StartsKeyFrame(sp[data..])) keys++;
                    }
                    // The counter sees only bytes after the PES header, so its start-code search
                    // runs over elementary-stream data alone.
                    if (data < sp.Length) frameCounter.Push(sp[data..]);
                    // Gather ES bytes for parameter-set detection (capped).
                    if (data < sp.Length && es.Length < 2 * 1024 * 1024)
                        es.Write(sp[data..]);
                }
                else
                {
                    frameCounter.Push(sp);
                    if (es.Length < 2 * 1024 * 1024) es.Write(sp);
                }
            }
            pos += packetSize;
        }

        if (videoPid < 0 && firstPts is null) return null;
        res.Length = pos - offset;
        // Complete is true when the walk hit a malformed packet or covered the whole requested
        // range.
        res.Complete = malformed || pos >= end;
        res.FirstPts = firstPts; res.LastPts = lastPts;
        // An audio PID whose codec was not identified still means the clip has sound.
        if (audioPid >= 0 && res.Audio == AudioCodec.Unknown) res.Audio = AudioCodec.Aac;

        var raw = es.ToArray();
        // Known PMT stream types decide the codec directly; other types fall back to an SPS search
        // in the gathered bytes.
        res.Codec = videoStream switch
        {
            0x1B => VideoCodec.H264,
            0x24 => VideoCodec.H265,
            0x02 => VideoCodec.Mpeg2,
            0x10 => VideoCodec.Mpeg4Part2,
            _ => Codecs.AnnexB.DetectCodec(raw),
        };
        if (res.Codec == VideoCodec.Unknown)
        {
            res.Codec = Codecs.AnnexB.GuessCodecFromHeaders(raw);
            if (res.Codec != VideoCodec.Unknown) res.Notes.Add($"PMT gave no video PID; codec {res.Codec} inferred from the ES");
        }
        if (res.Codec is VideoCodec.H264 or VideoCodec.H265)
        {
            var sum = Codecs.AnnexB.Summarize(raw, res.Codec);
            res.ApplySequence(sum.Sequence);
            // EsFrameCounter counts first-slice NALs, which is more exact than one-per-PES.
            pictures = frameCounter.Pictures(res.Codec);
            keys = frameCounter.Keys(res.Codec);
        }
        res.FrameCount = pictures; res.KeyFrameCount = keys;

        var step = PsProbe.FrameStep(ptsList);
        // PTS runs on a 90 kHz clock, so a step of 3600 gives 25 fps and 3003 gives 29.97. The SPS
        // rate is used first if it was set.
        if (step is { } st && st > 0 && res.Fps is null) res.Fps = System.Math.Round(90000d / st, 2);
        // Duration = pts span + one frame.
        if (ptsList.Count > 0)
            res.Duration = System.TimeSpan.FromSeconds(
                (ptsList.Max() - ptsList.Min() + (step ?? 0)) / 90000d);
        // For 25 frames 3600 apart, (86400 - 0 + 3600) / 90000 = 1 s.
        return res;
    }

    // ------------------------------------------------------------------
    // PAT: program_number(2) PMT_PID(2) ...
    private static int ParsePat(System.ReadOnlySpan<byte> s)
    {
        // s[0] is the pointer_field that skips to the start of the section.
        int off = s[0];
        if (1 + off >= s.Length) return -1;
        var t = s[(1 + off)..];
        if (t.Length < 12 || t[0] != 0) return -1;
        int len = ((t[1] & 0x0F) << 8) | t[2];
        // Program entries begin after the 8-byte section header, and 3 + len - 4 excludes the
        // 4-byte CRC.
        for (int i = 8; i + 4 <= System.Math.Min(t.Length, 3 + len - 4); i += 4)
        {
            int programNumber = (t[i] << 8) | t[i + 1];
            // Program number 0 points to the network PID, so the first non-zero program supplies
            // the PMT PID.
            if (programNumber != 0) return ((t[i + 2] & 0x1F) << 8) | t[i + 3];
        }
        return -1;
    }

    private static (int videoPid, byte videoStream, int audioPid) ParsePmt(System.ReadOnlySpan<byte> s, ProbeResult res)
    {
        int off = s[0];
        if (1 + off >= s.Length) return (-1, 0, -1);
        var t = s[(1 + off)..];
        if (t.Length < 16 || t[0] != 2) return (-1, 0, -1);
        int len = ((t[1] & 0x0F) << 8) | t[2];
        // Elementary-stream entries start after the 12-byte header plus the program descriptors.
        int pil = ((t[10] & 0x0F) << 8) | t[11];   // program_info_length
        int q = 12 + pil;
        int end = System.Math.Min(t.Length, 3 + len - 4);
        int video = -1, audio = -1;
        byte videoType = 0;
        while (q + 5 <= end)
        {
            byte streamType = t[q];
            int esPid = ((t[q + 1] & 0x1F) << 8) | t[q + 2];
            int next = ((t[q + 3] & 0x0F) << 8) | t[q + 4];
            // Only the first video and first audio entries are kept; later matches are skipped.
            bool isVideo = video < 0 && streamType is 0x01 or 0x02 or 0x10 or 0x1B or 0x24;
            bool isAudio = audio < 0 && streamType is 0x03 or 0x04 or 0x0F or 0x90 or 0x91;
            if (isVideo)
            {
                video = esPid;
                videoType = streamType;
            }
            else if (isAudio)
            {
                audio = esPid;
                res.Audio = streamType switch { 0x0F => AudioCodec.Aac, 0x90 => AudioCodec.G711U, 0x91 => AudioCodec.G711A, _ => AudioCodec.Mp2 };
            }
            // Each entry is 5 bytes followed by ES_info_length bytes of descriptors.
            q += 5 + next;
        }
        return (video, videoType, audio);
    }
}
