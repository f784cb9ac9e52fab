using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using VelteRio.FileSystems;

namespace VelteRio.Tests;

/// <summary>Builds the small H.264 streams, containers and disk images that the tests read.</summary>
public static class TestMedia
{
    /// <summary>A 320x240 baseline H.264 stream in Annex B form: one keyframe (SPS, PPS, IDR) every <paramref name="gop"/> frames.</summary>
    public static byte[] H264(int frames, int gop = 10, int seed = 1)
    {
        var ms = new MemoryStream();
        // Frames 0, gop, 2·gop and so on are keyframes.
        for (int i = 0; i < frames; i++) ms.Write(AccessUnit(i, i % gop == 0, seed));
        return ms.ToArray();
    }

    public static byte[] AccessUnit(int index, bool key, int seed = 1)
    {
        var ms = new MemoryStream();
        if (key) { Nal(ms, Sps()); Nal(ms, Pps()); }
        // Slice length varies from 200 to 206 bytes, so frames differ in size.
        var slice = new byte[200 + index % 7];
        var rng = new Random(seed * 1000 + index);
        // Bytes are 0x10 to 0xEF, never zero, so no start code can appear inside a slice.
        for (int j = 0; j < slice.Length; j++) slice[j] = (byte)rng.Next(0x10, 0xF0);
        // The NAL header marks an IDR slice (type 5) on keyframes and a non-IDR slice (type 1)
        // otherwise.
        slice[0] = (byte)(key ? 0x65 : 0x41);
        slice[1] = 0x88;   // first_mb_in_slice = 0 starts a new picture
        Nal(ms, slice);
        return ms.ToArray();
    }

    /// <summary>
    /// A four-byte start code precedes each NAL unit.
    /// </summary>
    private static void Nal(Stream s, byte[] nal) { s.Write([0, 0, 0, 1]); s.Write(nal); }

    private static byte[] Sps()
    {
        var w = new Bits();
        // SPS header, profile_idc 66 (Baseline), no constraint flags, level_idc 30.
        w.U(8, 0x67); w.U(8, 66); w.U(8, 0); w.U(8, 30);
        // These are sps id 0, log2_max_frame_num_minus4 0, pic_order_cnt_type 2, one reference
        // frame, and no frame-number gaps.
        w.Ue(0); w.Ue(0); w.Ue(2); w.Ue(1); w.U(1, 0);
        w.Ue(19); w.Ue(14);            // 20 x 15 macroblocks: 320 x 240
        // This sets frame_mbs_only and direct_8x8_inference, with no cropping and no VUI.
        w.U(1, 1); w.U(1, 1); w.U(1, 0); w.U(1, 0);
        return w.Finish();
    }

    private static byte[] Pps()
    {
        var w = new Bits();
        // PPS header, pps and sps id 0, CAVLC, and one slice group with one default reference
        // index per list.
        w.U(8, 0x68); w.Ue(0); w.Ue(0); w.U(1, 0); w.U(1, 0); w.Ue(0); w.Ue(0); w.Ue(0);
        // The three signed zeros (QP, QS, chroma offset) use Ue(0), since se(0) has the same
        // one-bit code. Deblocking control is present.
        w.U(1, 0); w.U(2, 0); w.Ue(0); w.Ue(0); w.Ue(0); w.U(1, 1); w.U(1, 0); w.U(1, 0);
        return w.Finish();
    }

    /// <summary>DHAV frames (24-byte header, payload, "dhav" trailer), one video frame each, 25 a second from <paramref name="start"/>.</summary>
    public static byte[] Dhav(int frames, DateTime start, int channel = 1, uint firstSequence = 1, int seed = 1)
    {
        var ms = new MemoryStream();
        for (int i = 0; i < frames; i++)
        {
            var payload = AccessUnit(i, i % 10 == 0, seed);
            // The length covers the 24-byte header, the payload and the 8-byte trailer of "dhav"
            // plus length.
            var len = 24 + payload.Length + 8;
            var h = new byte[24];
            "DHAV"u8.CopyTo(h);
            // 0xFD marks the same every-tenth keyframes that AccessUnit builds.
            h[4] = (byte)(i % 10 == 0 ? 0xFD : 0xFC);
            h[6] = (byte)channel;
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), firstSequence + (uint)i);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12), (uint)len);
            // Whole seconds: frames 0 to 24 share a timestamp.
            var t = start.AddSeconds(i / 25);
            // The fields pack as seconds from bit 0, minutes from 6, hours from 12, day from 17,
            // month from 22 and year minus 2000 from 26.
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), (uint)(t.Second | t.Minute << 6 | t.Hour << 12 | t.Day << 17 | t.Month << 22 | (t.Year - 2000) << 26));
            ms.Write(h); ms.Write(payload); ms.Write("dhav"u8);
            var tail = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(tail, (uint)len); ms.Write(tail);
        }
        return ms.ToArray();
    }

    /// <summary>An MPEG-2 program stream: a pack header and one video PES (with its PTS) per frame, 25 a second.</summary>
    public static byte[] Ps(int frames)
    {
        var ms = new MemoryStream();
        for (int i = 0; i < frames; i++)
        {
            // SCR and PTS are in 90 kHz ticks; 3,600 per frame is 25 fps.
            long scr = i * 3600L;
            // MPEG-2 pack header: 33-bit SCR split around marker bits, extension 0 ending in byte
            // 1, a fixed mux rate, and 0xF8 for no pack stuffing.
            ms.Write([0, 0, 1, 0xBA, (byte)(0x44 | (scr >> 27 & 0x38) | (scr >> 28 & 3)), (byte)(scr >> 20),
                (byte)((scr >> 12 & 0xF8) | 4 | (scr >> 13 & 3)), (byte)(scr >> 5), (byte)((scr << 3 & 0xF8) | 4), 1, 0x01, 0x89, 0xC3, 0xF8]);
            ms.Write(Pes(AccessUnit(i, i % 10 == 0), scr, withLength: true));
        }
        return ms.ToArray();
    }

    /// <summary>An MPEG transport stream: PAT, PMT (one H.264 stream, type 0x1B) and one video PES per frame.</summary>
    public static byte[] Ts(int frames)
    {
        var ms = new MemoryStream();
        int cc = 0;
        void Packet(int pid, bool start, ReadOnlySpan<byte> payload)
        {
            var p = new byte[188];
            // Payloads shorter than 184 bytes are padded through the adaptation field.
            int stuffing = 184 - payload.Length;
            p[0] = 0x47; p[1] = (byte)((start ? 0x40 : 0) | pid >> 8); p[2] = (byte)pid;
            // 0x30 means adaptation field plus payload, 0x10 payload only. The low nibble is a
            // counter that wraps at 16.
            p[3] = (byte)((stuffing > 0 ? 0x30 : 0x10) | cc++ & 0x0F);
            if (stuffing > 0)
            {
                p[4] = (byte)(stuffing - 1);   // adaptation field: flags 0, then stuffing bytes
                // With stuffing 1 only the length byte is added, with 2 also the flags byte.
                // Beyond that, 0xFF fills from byte 6.
                if (stuffing > 2) p.AsSpan(6, stuffing - 2).Fill(0xFF);
            }
            payload.CopyTo(p.AsSpan(4 + stuffing));
            ms.Write(p);
        }
        // PAT with one program, whose PMT is on PID 0x100.
        Packet(0, true, [0, 0x00, 0xB0, 0x0D, 0, 1, 0xC1, 0, 0, 0, 1, 0xE1, 0x00, 0, 0, 0, 0]);
        // PMT: PCR and the single H.264 stream (type 0x1B) on PID 0x101.
        Packet(0x100, true, [0, 0x02, 0xB0, 0x12, 0, 1, 0xC1, 0, 0, 0xE1, 0x01, 0xF0, 0, 0x1B, 0xE1, 0x01, 0xF0, 0, 0, 0, 0, 0]);
        for (int i = 0; i < frames; i++)
        {
            var pes = Pes(AccessUnit(i, i % 10 == 0), i * 3600L, withLength: false);
            // Only the first packet of each PES sets payload_unit_start.
            for (int at = 0; at < pes.Length; at += 184)
                Packet(0x101, at == 0, pes.AsSpan(at, Math.Min(184, pes.Length - at)));
        }
        return ms.ToArray();
    }

    private static byte[] Pes(byte[] payload, long pts, bool withLength)
    {
        // Length 0 leaves a video PES unbounded, which transport streams allow. Otherwise 8 counts
        // the three header bytes and five PTS bytes.
        var len = withLength ? payload.Length + 8 : 0;
        // The flags say PTS only, with 5 header bytes. 0x21 is the '0010' PTS prefix with its
        // marker.
        return [0, 0, 1, 0xE0, (byte)(len >> 8), (byte)len, 0x80, 0x80, 5,
            (byte)(0x21 | (pts >> 29 & 0x0E)), (byte)(pts >> 22), (byte)(pts >> 14 | 1), (byte)(pts >> 7), (byte)(pts << 1 | 1), .. payload];
    }

    /// <summary>
    /// A FAT32 volume of 4 KiB clusters: each file is laid out contiguously from cluster 3 on (the root directory
    /// is cluster 2); a deleted file keeps its directory entry (first byte 0xE5) and its clusters are freed.
    /// <paramref name="freeClusters"/> unallocated clusters follow the files.
    /// </summary>
    public static byte[] Fat32(IEnumerable<(string Name83, byte[] Data, bool Deleted)> files, int freeClusters,
        out Dictionary<string, long> offsets, out long freeOffset)
    {
        // 512-byte sectors, 8 per cluster, 4096-byte clusters, 32 reserved sectors.
        const int bps = 512, spc = 8, cluster = bps * spc, reserved = 32;
        var list = files.ToList();
        // Each file is rounded up to whole clusters.
        var used = list.Sum(f => (f.Data.Length + cluster - 1) / cluster);
        // The extra cluster is the root directory, cluster 2.
        var clusters = 1 + used + freeClusters;
        // Four bytes per FAT entry, plus reserved entries 0 and 1, plus one sector for the
        // remainder. For example, 100 clusters give 102 × 4 / 512 + 1 = 1 sector.
        var fatSectors = (clusters + 2) * 4 / bps + 1;
        // Two FAT copies precede the data region.
        var totalSectors = reserved + 2 * fatSectors + clusters * spc;
        var v = new byte[totalSectors * bps];
        var bs = v.AsSpan(0, bps);
        // Boot sector fields at their FAT32 offsets: bytes per sector, sectors per cluster,
        // reserved sectors, 2 FATs, media 0xF8, total sectors, FAT size, root cluster 2.
        bs[0] = 0xEB; bs[1] = 0x58; bs[2] = 0x90; "MSWIN4.1"u8.CopyTo(bs[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(bs[11..], bps); bs[13] = spc;
        BinaryPrimitives.WriteUInt16LittleEndian(bs[14..], reserved); bs[16] = 2; bs[21] = 0xF8;
        BinaryPrimitives.WriteUInt32LittleEndian(bs[32..], (uint)totalSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(bs[36..], (uint)fatSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(bs[44..], 2);
        // The label and type strings fill 11 and 8 bytes from offset 71, and the sector ends in 55
        // AA.
        bs[66] = 0x29; "NO NAME    FAT32   "u8.CopyTo(bs[71..]); bs[510] = 0x55; bs[511] = 0xAA;
        // Cluster 2 begins at data, after the reserved sectors and both FATs.
        long fat = reserved * bps, data = fat + 2L * fatSectors * bps;
        void SetFat(int c, uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(v.AsSpan((int)(fat + c * 4)), value);
            // Every entry is written to both FAT copies.
            BinaryPrimitives.WriteUInt32LittleEndian(v.AsSpan((int)(fat + fatSectors * bps + c * 4)), value);
        }
        // Entries 0 and 1 are reserved. Cluster 2 ends the root directory's one-cluster chain.
        SetFat(0, 0x0FFFFFF8); SetFat(1, 0x0FFFFFFF); SetFat(2, 0x0FFFFFFF);
        offsets = new Dictionary<string, long>();
        int next = 3, entry = 0;
        foreach (var (name, content, deleted) in list)
        {
            int n = (content.Length + cluster - 1) / cluster;
            long at = data + (next - 2L) * cluster;
            // A deleted file's bytes are still written, so they stay in its freed clusters.
            content.CopyTo(v, at);
            offsets[name] = at;
            if (!deleted)
                for (int c = next; c < next + n; c++) SetFat(c, c == next + n - 1 ? 0x0FFFFFFF : (uint)c + 1);
            // 32-byte entries in the single root cluster hold at most 128 files.
            var e = v.AsSpan((int)(data + entry++ * 32), 32);
            // Name83 is 11 characters, 8 for the name and 3 for the extension, with no dot.
            Encoding.ASCII.GetBytes(name.PadRight(11)).CopyTo(e);
            if (deleted) e[0] = 0xE5;
            e[11] = 0x20;
            // The high and low halves of the first cluster number.
            BinaryPrimitives.WriteUInt16LittleEndian(e[20..], (ushort)(next >> 16));
            BinaryPrimitives.WriteUInt16LittleEndian(e[26..], (ushort)next);
            BinaryPrimitives.WriteUInt32LittleEndian(e[28..], (uint)content.Length);
            // Write date 2024-05-17, the same day as FootageDisk.Start.
            BinaryPrimitives.WriteUInt16LittleEndian(e[24..], (ushort)((2024 - 1980) << 9 | 5 << 5 | 17));
            next += n;
        }
        // Free clusters begin right after the last file, deleted files included.
        freeOffset = data + (next - 2L) * cluster;
        return v;
    }

    /// <summary>An MBR disk holding <paramref name="volume"/> as its one partition (type 0x0C) from sector 2048.</summary>
    public static byte[] MbrDisk(byte[] volume)
    {
        var disk = new byte[2048 * 512 + volume.Length + 512 * 64];
        volume.CopyTo(disk, 2048 * 512);
        // First partition entry at 446: type 0x0C at +4, start LBA at +8, sector count at +12.
        disk[446 + 4] = 0x0C;
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 8), 2048);
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 12), (uint)(volume.Length / 512));
        disk[510] = 0x55; disk[511] = 0xAA;
        return disk;
    }

    /// <summary>A GPT disk (protective MBR, header at LBA 1, 128 entries at LBA 2) holding <paramref name="volume"/> from LBA 2048.</summary>
    public static byte[] GptDisk(byte[] volume, string name)
    {
        var disk = new byte[2048 * 512 + volume.Length + 512 * 64];
        volume.CopyTo(disk, 2048 * 512);
        // The protective 0xEE entry covers every sector after LBA 0.
        disk[446 + 4] = 0xEE;
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 8), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(disk.AsSpan(446 + 12), (uint)(disk.Length / 512 - 1));
        disk[510] = 0x55; disk[511] = 0xAA;
        // 128 entries of 128 bytes each, from LBA 2 at byte 1024.
        var entries = disk.AsSpan(1024, 128 * 128);
        // The basic data partition type, with a new unique GUID per call.
        new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7").TryWriteBytes(entries);
        Guid.NewGuid().TryWriteBytes(entries[16..]);
        BinaryPrimitives.WriteInt64LittleEndian(entries[32..], 2048);
        // The ending LBA is inclusive, hence the minus one.
        BinaryPrimitives.WriteInt64LittleEndian(entries[40..], 2048 + volume.Length / 512 - 1);
        // The name is UTF-16LE from entry offset 56.
        Encoding.Unicode.GetBytes(name).CopyTo(entries[56..]);
        var h = disk.AsSpan(512, 92);
        "EFI PART"u8.CopyTo(h); h[10] = 1; h[12] = 92;
        BinaryPrimitives.WriteInt64LittleEndian(h[24..], 1);
        BinaryPrimitives.WriteInt64LittleEndian(h[72..], 2);
        BinaryPrimitives.WriteUInt32LittleEndian(h[80..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(h[84..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(h[88..], Crc32.Compute(entries));
        // The entries CRC sits inside the header, so it is written first. The header CRC then
        // covers all 92 bytes, with its own field still zero.
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], Crc32.Compute(h));
        return disk;
    }

    /// <summary>A disk image kept gzip-compressed in tests/data.</summary>
    public static byte[] DataImage(string name)
    {
        using var gz = new GZipStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "data", name)), CompressionMode.Decompress);
        var ms = new MemoryStream();
        gz.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>The bytes the images in tests/data hold in clip.h264 and in the deleted old.h264.</summary>
    public static byte[] DataFile(int length, int mul, int add) => Enumerable.Range(0, length).Select(i => (byte)((i * mul + add) % 251)).ToArray();

    /// <summary>Writes <paramref name="data"/> to a new file in a new folder and returns its path.</summary>
    public static string WriteImage(byte[] data, string name = "disk.img")
    {
        var path = Path.Combine(TestFiles.NewFolder(), name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private sealed class Bits
    {
        private readonly List<bool> _bits = new();
        public void U(int n, long v) { for (int i = n - 1; i >= 0; i--) _bits.Add(((v >> i) & 1) == 1); }
        /// <summary>
        /// Exp-Golomb coding: len - 1 zero bits, then v + 1 in len bits. For example, v = 2 gives
        /// '011' and v = 19 gives 0000 10100.
        /// </summary>
        public void Ue(uint v) { var x = v + 1; int len = 32 - System.Numerics.BitOperations.LeadingZeroCount(x); U(len - 1, 0); U(len, x); }
        public byte[] Finish()
        {
            // The trailing stop bit, then zero bits to the byte boundary.
            _bits.Add(true);
            while (_bits.Count % 8 != 0) _bits.Add(false);
            var b = new byte[_bits.Count / 8];
            // The first bit goes to the most significant position.
            for (int i = 0; i < _bits.Count; i++) if (_bits[i]) b[i / 8] |= (byte)(0x80 >> (i % 8));
            return b;
        }
    }
}

/// <summary>An MBR disk whose FAT32 volume holds CLIP.DAV (channel 1), the deleted OLD.DAV (channel 2), and a channel 3 DHAV stream in unallocated space.</summary>
public sealed class FootageDisk
{
    public static readonly DateTime Start = new(2024, 5, 17, 10, 0, 0);
    public byte[] Bytes { get; }
    public long ClipOffset { get; }
    public long OldOffset { get; }
    public long FreeOffset { get; }
    public byte[] Clip { get; } = TestMedia.Dhav(100, Start, channel: 1);
    public byte[] Old { get; } = TestMedia.Dhav(60, Start.AddHours(1), channel: 2, seed: 2);
    public byte[] Loose { get; } = TestMedia.Dhav(80, Start.AddHours(2), channel: 3, seed: 3);

    public FootageDisk()
    {
        // Sixteen free clusters follow the files and receive the loose stream.
        var volume = TestMedia.Fat32([("CLIP    DAV", Clip, false), ("OLD     DAV", Old, true)], 16, out var offsets, out var free);
        Loose.CopyTo(volume, free);
        Bytes = TestMedia.MbrDisk(volume);
        // Volume offsets are shifted by the partition start, 2048 × 512 = 1,048,576.
        ClipOffset = 2048 * 512 + offsets["CLIP    DAV"];
        OldOffset = 2048 * 512 + offsets["OLD     DAV"];
        FreeOffset = 2048 * 512 + free;
    }
}
