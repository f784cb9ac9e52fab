using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Export;
using VelteRio.Recovery;
using VelteRio.Video;
using VelteRio.Video.Containers;

namespace VelteRio.Tests;

public class RecoveryExportTests
{
    private static ScanResult Scan(IReadOnlySource src, ScanMode mode)
        => ScanPipeline.Run(src, new ScanOptions { Mode = mode }, DiskAnalyzer.Analyze(src), new EvidenceLog());

    [Fact]
    public void ScanPipelineFindsTheFileTheDeletedFileAndTheLooseStream()
    {
        var disk = new FootageDisk();
        using var src = new MemorySource(disk.Bytes);

        var deep = Scan(src, ScanMode.Deep);
        var quick = Scan(src, ScanMode.Quick);

        Assert.True(deep.Completed);
        // These are the live clip, the deleted file and the DHAV stream in free clusters.
        Assert.Equal(3, deep.Recordings.Count);
        var clip = Assert.Single(deep.Recordings, r => r.SourceOffset == disk.ClipOffset);
        var old = Assert.Single(deep.Recordings, r => r.SourceOffset == disk.OldOffset);
        var loose = Assert.Single(deep.Recordings, r => r.SourceOffset == disk.FreeOffset);
        Assert.Equal([new Extent(disk.ClipOffset, disk.Clip.Length)], clip.Extents);
        Assert.Equal([new Extent(disk.OldOffset, disk.Old.Length)], old.Extents);
        Assert.Equal([new Extent(disk.FreeOffset, disk.Loose.Length)], loose.Extents);
        Assert.All(deep.Recordings, r => Assert.Equal(ContainerKind.Dhav, r.Container));
        // The loose stream has no directory entry, so it has no file name.
        Assert.Equal((false, true, (string?)null), (clip.Deleted, old.Deleted, loose.FileName));
        Assert.Equal(FootageDisk.Start, clip.Start);
        Assert.Equal(Confidence.Partial, clip.Confidence);
        Assert.Equal(Confidence.Excellent, loose.Confidence);

        // Quick mode finds only the two recordings with directory entries, not the loose stream.
        Assert.Equal([disk.ClipOffset, disk.OldOffset], quick.Recordings.Select(r => r.SourceOffset).Order());

        // On a 1536-byte step the aligned starts past the first MiB of a block are searched too.
        var raw = new byte[2 << 20];
        // 1536 × 700 = 1,075,200, past the first MiB (1,048,576) of the 2 MiB block.
        TestMedia.Ts(50).CopyTo(raw, 1536 * 700);
        using var rawSrc = new MemorySource(raw);
        var aligned = ScanPipeline.Run(rawSrc, new ScanOptions { Alignment = 1536, BlockBytes = 2 << 20 }, DiskAnalyzer.Analyze(rawSrc), new EvidenceLog());
        Assert.Contains(aligned.Recordings, r => r.SourceOffset == 1536 * 700 && r.Container == ContainerKind.MpegTs);
    }

    [Fact]
    public void DvrModeFindsEachRecordersStreamInARawImage()
    {
        var raw = new byte[1 << 20];
        // Two channels, an hour apart, at 4096 and at 512 KiB.
        TestMedia.Dhav(100, FootageDisk.Start, channel: 2).CopyTo(raw, 4096);
        TestMedia.Dhav(100, FootageDisk.Start.AddHours(1), channel: 9, seed: 2).CopyTo(raw, 512 * 1024);
        using var src = new MemorySource(raw);

        var dvr = Scan(src, ScanMode.Dvr);

        // A 100-frame stream spans 3 seconds, because frame 99's time is start + 99/25 = 3 s in
        // whole seconds.
        Assert.Equal([(2, FootageDisk.Start, FootageDisk.Start.AddSeconds(3)), (9, FootageDisk.Start.AddHours(1), FootageDisk.Start.AddHours(1).AddSeconds(3))],
            dvr.Recordings.OrderBy(r => r.Channel).Select(r => (r.Channel!.Value, r.Start!.Value, r.End!.Value)));
    }

    [Fact]
    public void ACancelledScanReturnsIncompleteWithWhatItHad()
    {
        using var src = new MemorySource(new FootageDisk().Bytes);
        using var cts = new CancellationTokenSource();
        // Cancelled once the file system has been read, before carving.
        var result = ScanPipeline.Run(src, new ScanOptions(), DiskAnalyzer.Analyze(src), ct: cts.Token, found: _ => cts.Cancel());
        Assert.False(result.Completed);
        Assert.True(result.Cancelled);
        // These are the two recordings from the file system, found before cancellation.
        Assert.Equal(2, result.Recordings.Count);
    }

    [Fact]
    public void FragmentReconstructorJoinsTwoFragmentsOfOneStream()
    {
        // Each fragment covers 90,000 ticks at 90 kHz, which is 1 s, or 26 frames at 25 fps.
        Recording Fragment(string id, long offset, long firstPts) => new()
        {
            Id = id, Container = ContainerKind.MpegTs, Codec = VideoCodec.H264, Extents = [new Extent(offset, 1000)],
            FirstPts = firstPts, LastPts = firstPts + 90_000, Fps = 25, FrameCount = 26, KeyFrameCount = 1,
        };
        // The second fragment starts 3,600 ticks, one frame, after the first ends, so they join.
        // The third starts far away and stays alone.
        var joined = FragmentReconstructor.Reconstruct([Fragment("REC0001", 0, 0), Fragment("REC0002", 50_000, 93_600),
            Fragment("REC0003", 90_000, 50_000_000)]);

        Assert.Equal(2, joined.Count);
        Assert.True(joined[0].Reconstructed);
        Assert.Equal([new Extent(0, 1000), new Extent(50_000, 1000)], joined[0].Extents);
        // The joined recording holds 26 + 26 frames.
        Assert.Equal(52, joined[0].FrameCount);
        Assert.False(joined[1].Reconstructed);
    }

    [Fact]
    public void ExporterWritesOriginalMp4AndAviWithTheirHashesWithinTheEstimate()
    {
        var disk = new FootageDisk();
        using var src = new MemorySource(disk.Bytes);
        var rec = Scan(src, ScanMode.Deep).Recordings.Single(r => r.SourceOffset == disk.ClipOffset);
        var folder = TestFiles.NewFolder();
        var formats = ExportFormats.Original | ExportFormats.Mp4 | ExportFormats.Avi;

        var outcome = new RecordingExporter(src, new SourceReader(new SafeReader(src)), new EvidenceLog()).Export(rec, folder, formats);
        RecordingExporter.WriteManifest(folder, [(rec, outcome)]);

        Assert.Equal(RecordingStatus.Recovered, outcome.Status);
        Assert.Equal(["Original", "MP4", "AVI"], outcome.Files.Select(f => f.Format));
        Assert.All(outcome.Files, f => Assert.Equal(RecordingExporter.Sha256File(f.Path), f.Sha256));
        Assert.Equal(disk.Clip, File.ReadAllBytes(outcome.Files[0].Path));
        using var mp4 = new StreamByteReader(outcome.Files[1].Path);
        // The MP4 must hold all 100 frames of the clip.
        Assert.Equal(100, new Mp4Probe().Probe(mp4, 0, mp4.Length)!.FrameCount);
        // The estimate must be an upper bound on the bytes actually written.
        Assert.True(RecordingExporter.EstimateBytes([rec], formats) >= outcome.Files.Sum(f => f.Bytes));
        // The manifest holds one line per exported file.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, "manifest-sha256.txt")).Length);
    }
}
