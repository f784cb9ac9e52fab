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
            Assert.Equal(2048 * 512, p.StartOffset);
            Assert.Equal(volume.Length, p.Length);
            Assert.Equal(VolumeKind.Fat32, p.Volume.Kind);
        }
        Assert.Equal("footage", g.Partitions[0].Name);
        Assert.Empty(g.Findings);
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
        var files = Fat32Reader.TryOpen(new MemorySource(volume), 0)!.ListFiles(100, default);

        var clip = Assert.Single(files, f => !f.Deleted);
        var old = Assert.Single(files, f => f.Deleted);
        Assert.Equal("/CLIP.264", clip.Path);
        Assert.Equal(new Extent(offsets["CLIP    264"], TestMedia.H264(50).Length), Assert.Single(clip.Extents));
        Assert.Equal(new Extent(offsets["OLD     264"], TestMedia.H264(30, seed: 2).Length), Assert.Single(old.Extents));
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
        Assert.Equal(TestMedia.DataFile(20000, 7, 3), clip.Extents.SelectMany(e => data.AsSpan((int)e.Offset, (int)e.Length).ToArray()));
        Assert.Equal(TestMedia.DataFile(30000, 11, 5), old.Extents.SelectMany(e => data.AsSpan((int)e.Offset, (int)e.Length).ToArray()));
    }

    [Fact]
    public void ProbesRecogniseTheirContainersWithCodecSizeAndTime()
    {
        var es = TestMedia.H264(40);
        var raw = new RawEsProbe(VideoCodec.H264).Probe(new ArrayByteReader(es), 0, es.Length)!;
        Assert.Equal((ContainerKind.RawH264, VideoCodec.H264, 320, 240), (raw.Kind, raw.Codec, raw.Width, raw.Height));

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
            Assert.True(probe.LooksLikeStart(data.AsSpan(0, Math.Min(data.Length, 2048))));
            var r = probe.Probe(new ArrayByteReader(data), 0, data.Length)!;
            Assert.Equal((kind, VideoCodec.H264, 320, 240, 0L, 29 * 3600L), (r.Kind, r.Codec, r.Width, r.Height, r.FirstPts, r.LastPts));
        }
    }

    [Fact]
    public void Mp4WriterAndAviWriterOutputProbesBackWithTheSameFrameCount()
    {
        var folder = TestFiles.NewFolder();
        var chunks = Enumerable.Range(0, 30).Select(i => new EsChunk(TestMedia.AccessUnit(i, i % 10 == 0), i * 3600L)).ToList();
        var mp4 = Mp4Writer.Write(Path.Combine(folder, "a.mp4"), VideoCodec.H264, chunks, 25, default);
        var avi = AviWriter.Write(Path.Combine(folder, "a.avi"), VideoCodec.H264, chunks, 25, 320, 240);

        using var mp4Reader = new StreamByteReader(mp4.Path);
        using var aviReader = new StreamByteReader(avi.Path);
        var m = new Mp4Probe().Probe(mp4Reader, 0, mp4Reader.Length)!;
        var a = new AviProbe().Probe(aviReader, 0, aviReader.Length)!;

        Assert.Equal((30, 3, 320, 240), (mp4.Frames, mp4.KeyFrames, mp4.Width, mp4.Height));
        Assert.Equal((ContainerKind.Mp4, VideoCodec.H264, 30, 320, 240), (m.Kind, m.Codec, m.FrameCount, m.Width, m.Height));
        Assert.Equal((ContainerKind.Avi, VideoCodec.H264, 30), (a.Kind, a.Codec, a.FrameCount));
        Assert.Equal(TimeSpan.FromSeconds(1.2), m.Duration);
    }

    [Fact]
    public void DvrDetectorFindsARegisteredVendorsMarker()
    {
        Assert.Contains(DvrRegistry.Plugins, p => p.Markers.Contains("DHAV"));
        var disk = new byte[1 << 20];
        TestMedia.Dhav(5, Start).CopyTo(disk, 300_000);

        var found = Assert.Single(DvrDetector.Detect(new MemorySource(disk), []));

        Assert.Equal("DH/09", found.Family);
        Assert.Contains(found.Evidence, e => e.Offset == 300_000);
    }
}
