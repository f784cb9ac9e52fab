using System.Buffers.Binary;
using System.Text;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.FileSystems;
using VelteRio.Video;
using VelteRio.Video.Containers;
using VelteRio.Video.Remux;

namespace VelteRio.Tests;

public class VideoFsDvrTests
{
    private static readonly DateTime Start = new(2024, 5, 17, 10, 0, 0);

    /// <summary>
    /// The third item of each entry marks the file deleted, so OLD is the deleted one.
    /// </summary>
    private static byte[] Fat32Volume(out Dictionary<string, long> offsets) =>
        TestMedia.Fat32([("CLIP    264", TestMedia.H264(50), false), ("OLD     264", TestMedia.H264(30, seed: 2), true)],
            4, out offsets, out _);

    [Fact]
    public void PartitionReaderReadsMbrAndGptLayouts()
    {
        var volume = Fat32Volume(out _);
        using var mbr = new MemorySource(TestMedia.MbrDisk(volume));
        using var gpt = new MemorySource(TestMedia.GptDisk(volume, "footage"));

        var m = PartitionReader.Read(mbr);
        var g = PartitionReader.Read(gpt);

        Assert.Equal(TableKind.Mbr, m.Table);
        Assert.Equal(TableKind.Gpt, g.Table);
        foreach (var layout in new[] { m, g })
        {
            var p = Assert.Single(layout.Partitions);
            // Both disk builders put the volume at sector 2048.
            Assert.Equal(2048 * 512, p.StartOffset);
            Assert.Equal(volume.Length, p.Length);
            Assert.Equal(VolumeKind.Fat32, p.Volume.Kind);
        }
        Assert.Equal("footage", g.Partitions[0].Name);
        Assert.Empty(g.Findings);

        // The volume as a logical partition behind an EBR whose own slot is empty, its partition deleted.
        var ext = TestMedia.MbrDisk(volume);
        // Slot 0 of the MBR becomes an extended partition starting at sector 1.
        ext[446 + 4] = 0x05;
        BinaryPrimitives.WriteUInt32LittleEndian(ext.AsSpan(446 + 8), 1);
        // A link's start counts from the extended partition (1 + 2 = sector 3), and a logical's
        // start counts from its own EBR (3 + 2045 = sector 2048).
        foreach (var (ebr, slot, type, start, length) in new[] { (1, 1, 0x05, 2, 1), (3, 0, 0x0C, 2045, volume.Length / 512) })
        {
            var e = ext.AsSpan(ebr * 512 + 446 + slot * 16, 16);
            e[4] = (byte)type;
            BinaryPrimitives.WriteInt32LittleEndian(e[8..], start);
            BinaryPrimitives.WriteInt32LittleEndian(e[12..], length);
            // Each EBR carries the same 55 AA signature an MBR does.
            ext[ebr * 512 + 510] = 0x55; ext[ebr * 512 + 511] = 0xAA;
        }
        Assert.Equal(2048 * 512, Assert.Single(PartitionReader.Read(new MemorySource(ext)).Partitions).StartOffset);
    }

    [Fact]
    public void VolumeDetectorTellsFat32ExFatAndNtfsApart()
    {
        Assert.Equal(VolumeKind.Fat32, VolumeDetector.Detect(new MemorySource(Fat32Volume(out _)), 0).Kind);
        Assert.Equal(VolumeKind.ExFat, VolumeDetector.Detect(new MemorySource(TestMedia.DataImage("exfat.img.gz")), 0).Kind);
        Assert.Equal(VolumeKind.Ntfs, VolumeDetector.Detect(new MemorySource(TestMedia.DataImage("ntfs.img.gz")), 0).Kind);
        Assert.Equal(VolumeKind.Unknown, VolumeDetector.Detect(new MemorySource(new byte[8192]), 0).Kind);
    }

    [Fact]
    public void Fat32ReaderListsAFileAndADeletedOneWithTheirExtents()
    {
        var volume = Fat32Volume(out var offsets);
        // The deleted file gets a long name of two entries, which deletion marks too, put before its short entry.
        var root = volume.AsSpan((int)offsets["CLIP    264"] - 4096);
        // OLD's short entry moves to 96 so that both long name entries fit before it.
        root.Slice(32, 32).CopyTo(root[96..]);
        LongNameEntry(root.Slice(32, 32), "-2024.264");
        // Long name parts run in reverse: the entry right before the short one holds the first 13
        // characters.
        LongNameEntry(root.Slice(64, 32), "old-recording");
        var files = Fat32Reader.TryOpen(new MemorySource(volume), 0)!.ListFiles(100, default);

        var clip = Assert.Single(files, f => !f.Deleted);
        var old = Assert.Single(files, f => f.Deleted);
        Assert.Equal("/CLIP.264", clip.Path);
        Assert.Equal("/old-recording-2024.264", old.Path);
        Assert.Equal(new Extent(offsets["CLIP    264"], TestMedia.H264(50).Length), Assert.Single(clip.Extents));
        Assert.Equal(new Extent(offsets["OLD     264"], TestMedia.H264(30, seed: 2).Length), Assert.Single(old.Extents));
    }

    private static void LongNameEntry(Span<byte> e, string part)
    {
        e.Fill(0);
        // Deletion overwrites the sequence byte with E5, so only position gives the order of the
        // parts.
        e[0] = 0xE5;
        e[11] = 0x0F;
        // The NUL ends a short part and FFFF pads the rest. "old-recording" fills all 13 slots, so
        // its NUL falls off.
        var chars = (part + "\0").PadRight(13, '\uFFFF');
        // Five characters sit in bytes 1–10, six in 14–25 and two in 28–31.
        int[] at = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];
        for (int i = 0; i < 13; i++) BinaryPrimitives.WriteUInt16LittleEndian(e[at[i]..], chars[i]);
    }

    [Theory]
    [InlineData("exfat.img.gz")]
    [InlineData("ntfs.img.gz")]
    public void ExFatAndNtfsReadersListAFileAndADeletedOneWithTheirExtents(string image)
    {
        var data = TestMedia.DataImage(image);
        var src = new MemorySource(data);
        IFileSystemReader reader = image.StartsWith("exfat") ? ExFatReader.TryOpen(src, 0)! : NtfsReader.TryOpen(src, 0)!;
        var files = reader.ListFiles(1000, default);

        var clip = Assert.Single(files, f => f.Path.EndsWith("clip.h264") && !f.Deleted);
        var old = Assert.Single(files, f => f.Path.EndsWith("old.h264") && f.Deleted);
        // Extents are absolute offsets into the image, so reading them in order must give back the
        // file's bytes.
        Assert.Equal(TestMedia.DataFile(20000, 7, 3), clip.Extents.SelectMany(e => data.AsSpan((int)e.Offset, (int)e.Length).ToArray()));
        Assert.Equal(TestMedia.DataFile(30000, 11, 5), old.Extents.SelectMany(e => data.AsSpan((int)e.Offset, (int)e.Length).ToArray()));
    }

    [Fact]
    public void NtfsReaderReadsResidentDataAndEverySegmentAnAttributeListNames()
    {
        var data = TestMedia.DataImage("ntfs.img.gz");
        // 600 bytes from offset 192 cross the record's first sector end, where the disk holds the sequence number.
        var small = TestMedia.DataFile(600, 13, 1);
        MftRecord(data, 16, 0, FileName("small.h264"), ResidentAttribute(0x80, small));
        var list = new byte[64];
        for (int k = 0; k < 2; k++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(list.AsSpan(k * 32), 0x80);
            list[k * 32 + 4] = 32;
            BinaryPrimitives.WriteInt64LittleEndian(list.AsSpan(k * 32 + 8), k);
            BinaryPrimitives.WriteInt64LittleEndian(list.AsSpan(k * 32 + 16), 17 + k);
        }
        // Type 20 is the attribute list. Its two entries send $DATA from VCN 0 to record 17 and
        // VCN 1 to record 18.
        MftRecord(data, 17, 0, FileName("split.h264"), ResidentAttribute(0x20, list), DataSegment(0, 6000, 20));
        // Only the first segment gives the size; this one has 0.
        MftRecord(data, 18, 17, DataSegment(1, 0, 30));

        var files = NtfsReader.TryOpen(new MemorySource(data), 0)!.ListFiles(1000, default);

        var resident = Assert.Single(files, f => f.Path.EndsWith("small.h264"));
        Assert.Equal(small, resident.Extents.SelectMany(e => data.AsSpan((int)e.Offset, (int)e.Length).ToArray()));
        // With 4096-byte clusters, the second run holds 6000 - 4096 = 1904 bytes.
        Assert.Equal([new Extent(20 * 4096, 4096), new Extent(30 * 4096, 1904)], Assert.Single(files, f => f.Path.EndsWith("split.h264")).Extents);
    }

    /// <summary>Writes MFT record <paramref name="index"/> of ntfs.img (MFT at 16 KiB, 1 KiB records) with its fixups.</summary>
    private static void MftRecord(byte[] image, int index, long baseRecord, params byte[][] attributes)
    {
        var r = image.AsSpan(16384 + index * 1024, 1024);
        r.Clear();
        "FILE"u8.CopyTo(r);
        // Update sequence at 48 with 3 entries (one per sector plus the number), first attribute
        // at 56, and flag 1 marking the record in use.
        r[4] = 48; r[6] = 3; r[20] = 56; r[22] = 1;
        BinaryPrimitives.WriteInt64LittleEndian(r[32..], baseRecord);
        int p = 56;
        foreach (var a in attributes) { a.CopyTo(r[p..]); p += a.Length; }
        // The attribute list ends with FFFFFFFF.
        BinaryPrimitives.WriteUInt32LittleEndian(r[p..], 0xFFFFFFFF);
        r[48] = 7;
        // Each sector's last two bytes go into the update sequence array before being overwritten
        // with 7, 0. That is why this runs after the attributes are written.
        for (int i = 1; i <= 2; i++) { r.Slice(i * 512 - 2, 2).CopyTo(r[(48 + i * 2)..]); r[i * 512 - 2] = 7; r[i * 512 - 1] = 0; }
    }

    private static byte[] ResidentAttribute(int type, byte[] value)
    {
        // A 24-byte header, rounded up to 8. For example, a ten-character name gives 24 + 86 =
        // 110, which becomes 112.
        var a = new byte[(24 + value.Length + 7) & ~7];
        BinaryPrimitives.WriteInt32LittleEndian(a, type);
        BinaryPrimitives.WriteInt32LittleEndian(a.AsSpan(4), a.Length);
        BinaryPrimitives.WriteInt32LittleEndian(a.AsSpan(16), value.Length);
        a[20] = 24;
        value.CopyTo(a, 24);
        return a;
    }

    private static byte[] FileName(string name)
    {
        var v = new byte[66 + name.Length * 2];
        // Parent record 5 is the root directory. Byte 64 is the name length in characters and byte
        // 65 is the Win32 namespace.
        v[0] = 5; v[64] = (byte)name.Length; v[65] = 1;
        Encoding.Unicode.GetBytes(name).CopyTo(v, 66);
        return ResidentAttribute(0x30, v);
    }

    /// <summary>A $DATA segment from <paramref name="startVcn"/> of one cluster at <paramref name="cluster"/>.</summary>
    private static byte[] DataSegment(long startVcn, long size, byte cluster)
    {
        var a = new byte[72];
        // $DATA, 72 bytes long, non-resident, with its run list at 64.
        a[0] = 0x80; a[4] = 72; a[8] = 1; a[32] = 64;
        BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(16), startVcn);
        // The last VCN equals the start VCN because the segment spans one cluster.
        BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(24), startVcn);
        BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(48), size);
        // Header 11 means a one-byte length and a one-byte offset. The offset byte is signed, so
        // the cluster must stay below 128.
        a[64] = 0x11; a[65] = 1; a[66] = cluster;
        return a;
    }

    [Fact]
    public void ProbesRecogniseTheirContainersWithCodecSizeAndTime()
    {
        var es = TestMedia.H264(40);
        var raw = new RawEsProbe(VideoCodec.H264).Probe(new ArrayByteReader(es), 0, es.Length)!;
        Assert.Equal((ContainerKind.RawH264, VideoCodec.H264, 320, 240), (raw.Kind, raw.Codec, raw.Width, raw.Height));
        // A one-byte end-of-stream unit closes the stream whole.
        byte[] ended = [.. es, 0, 0, 1, 0x0B];
        var end = new RawEsProbe(VideoCodec.H264).Probe(new ArrayByteReader(ended), 0, ended.Length)!;
        // The stream's length includes the end-of-stream unit.
        Assert.Equal((true, (long)ended.Length), (end.Complete, end.Length));

        var dhav = TestMedia.Dhav(50, Start);
        var d = new DhavProbe().Probe(new ArrayByteReader(dhav), 0, dhav.Length)!;
        Assert.Equal((ContainerKind.Dhav, VideoCodec.H264, 320, 240, 50), (d.Kind, d.Codec, d.Width, d.Height, d.FrameCount));
        Assert.Equal((Start, Start.AddSeconds(1), TimeSource.FrameHeaders), (d.Start, d.End, d.TimeSource));
        Assert.Null(new DhavProbe().Probe(new ArrayByteReader(es), 0, es.Length));

        var ps = TestMedia.Ps(30);
        var imkh = new byte[ImkhProbe.HeaderLength + ps.Length];
        "IMKH"u8.CopyTo(imkh);
        ps.CopyTo(imkh, ImkhProbe.HeaderLength);
        var ts = TestMedia.Ts(30);
        foreach (var (probe, data, kind) in new (IContainerProbe, byte[], ContainerKind)[]
                 { (new PsProbe(), ps, ContainerKind.MpegPs), (new ImkhProbe(), imkh, ContainerKind.ImkhPs), (new TsProbe(), ts, ContainerKind.MpegTs) })
        {
            // LooksLikeStart gets at most the first 2048 bytes.
            Assert.True(probe.LooksLikeStart(data.AsSpan(0, Math.Min(data.Length, 2048))));
            var r = probe.Probe(new ArrayByteReader(data), 0, data.Length)!;
            // PTS rise 3600 per frame on the 90 kHz clock, so 30 frames end at 29 × 3600.
            Assert.Equal((kind, VideoCodec.H264, 320, 240, 0L, 29 * 3600L), (r.Kind, r.Codec, r.Width, r.Height, r.FirstPts, r.LastPts));
        }
        // A stream map naming MPEG-2 video: its pictures are counted from their timestamps.
        byte[] mpeg2 = [.. ps[..14], 0, 0, 1, 0xBC, 0, 14, 0x80, 1, 0, 0, 0, 4, 0x02, 0xE0, 0, 0, 0, 0, 0, 0, .. ps[14..]];
        // Thirty timestamped pictures give a count of 30.
        Assert.Equal((VideoCodec.Mpeg2, 30), new PsProbe().Probe(new ArrayByteReader(mpeg2), 0, mpeg2.Length) is { } m2 ? (m2.Codec, m2.FrameCount) : default);

        // A movie header of version 1 whose duration is all ones, the mark of an unknown one.
        var v1 = new byte[16 + 48 + 16];
        "\0\0\0\u0010ftypisom\0\0\0\0\0\0\0\u0030moov\0\0\0\u0028mvhd\u0001"u8.CopyTo(v1);
        // In version 1, two 8-byte times come first, so the timescale is at 16 + 16 + 20 = 52 and
        // the duration at 56.
        BinaryPrimitives.WriteUInt32BigEndian(v1.AsSpan(16 + 16 + 20), 1000);
        v1.AsSpan(16 + 16 + 24, 8).Fill(0xFF);
        "\0\0\0\u0010mdat"u8.CopyTo(v1.AsSpan(64));
        Assert.Null(new Mp4Probe().Probe(new ArrayByteReader(v1), 0, v1.Length)!.Duration);
    }

    [Fact]
    public void Mp4WriterAndAviWriterOutputProbesBackWithTheSameFrameCount()
    {
        var folder = TestFiles.NewFolder();
        // A key frame every tenth unit gives 3 key frames in 30.
        var chunks = Enumerable.Range(0, 30).Select(i => new EsChunk(TestMedia.AccessUnit(i, i % 10 == 0), i * 3600L)).ToList();
        var mp4 = Mp4Writer.Write(Path.Combine(folder, "a.mp4"), VideoCodec.H264, chunks, 25, default);
        var avi = AviWriter.Write(Path.Combine(folder, "a.avi"), VideoCodec.H264, chunks, 25, 320, 240);

        // A packet on the PAT's PID whose pointer field runs past its payload is passed over.
        var badPat = new byte[188];
        // PID 0 with a payload unit start. The pointer field is 240, but only 183 payload bytes
        // follow it.
        badPat[0] = 0x47; badPat[1] = 0x40; badPat[3] = 0x10; badPat[4] = 0xF0;
        Assert.Equal(30, Demuxers.Video(ContainerKind.MpegTs, new ArrayByteReader([.. badPat, .. TestMedia.Ts(30)])).Count());
        // A random access box at the end, as fragmented files carry, belongs to the file.
        File.AppendAllBytes(mp4.Path, [0, 0, 0, 16, .. "mfra"u8, 0, 0, 0, 8, .. "mfro"u8]);
        using var mp4Reader = new StreamByteReader(mp4.Path);
        using var aviReader = new StreamByteReader(avi.Path);
        var m = new Mp4Probe().Probe(mp4Reader, 0, mp4Reader.Length)!;
        var a = new AviProbe().Probe(aviReader, 0, aviReader.Length)!;

        Assert.Equal((30, 3, 320, 240), (mp4.Frames, mp4.KeyFrames, mp4.Width, mp4.Height));
        // The probed length covers the appended mfra box.
        Assert.Equal((ContainerKind.Mp4, VideoCodec.H264, 30, 320, 240, mp4Reader.Length), (m.Kind, m.Codec, m.FrameCount, m.Width, m.Height, m.Length));
        Assert.Equal((ContainerKind.Avi, VideoCodec.H264, 30), (a.Kind, a.Codec, a.FrameCount));
        // 30 frames at 25 per second last 1.2 s.
        Assert.Equal(TimeSpan.FromSeconds(1.2), m.Duration);
    }

    [Fact]
    public void DvrDetectorFindsARegisteredVendorsMarker()
    {
        Assert.Contains(DvrRegistry.Plugins, p => p.Markers.Contains("DHAV"));
        var disk = new byte[1 << 20];
        // 300,000 is not a multiple of 512, so the marker must be found off sector boundaries.
        TestMedia.Dhav(5, Start).CopyTo(disk, 300_000);

        var found = Assert.Single(DvrDetector.Detect(new MemorySource(disk), []));

        Assert.Equal("DH/09", found.Family);
        Assert.Contains(found.Evidence, e => e.Offset == 300_000);
    }
}
