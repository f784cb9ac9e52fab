using System.Security.Cryptography;
using VelteRio.Core;
using VelteRio.Disk;

namespace VelteRio.Tests;

public class CoreDiskTests
{
    [Fact]
    public void EvidenceLogVerifiesAnUntouchedFileAndNamesTheEditedLine()
    {
        var folder = TestFiles.NewFolder();
        var log = new EvidenceLog(folder);
        var seen = new List<EvidenceEntry>();
        // Subscribing before the first write means every entry, including the first, reaches the
        // list.
        log.Written += seen.Add;
        log.Info("scan", "first");
        log.Warn("scan", "second");
        log.Error("scan", "third");
        var file = Path.Combine(folder, EvidenceLog.FileName);

        Assert.Equal(3, seen.Count);
        Assert.Null(EvidenceLog.Verify(file));
        // A reopened log continues the chain.
        new EvidenceLog(folder).Info("scan", "fourth");
        Assert.Null(EvidenceLog.Verify(file));

        var lines = File.ReadAllLines(file);
        lines[1] = lines[1].Replace("second", "edited");
        File.WriteAllLines(file, lines);
        Assert.Contains("line 2", EvidenceLog.Verify(file));
    }

    [Fact]
    public void ImageFileSourceReadsAcrossTheSeamOfSplitSegments()
    {
        var folder = TestFiles.NewFolder();
        var data = TestFiles.Pattern(3000);
        // The segments are 1024, 1024 and 952 bytes. A 1500-byte read at 900 takes 124 bytes from
        // the first, all of the second and 352 from the third.
        File.WriteAllBytes(Path.Combine(folder, "disk.001"), data[..1024]);
        File.WriteAllBytes(Path.Combine(folder, "disk.002"), data[1024..2048]);
        File.WriteAllBytes(Path.Combine(folder, "disk.003"), data[2048..]);
        // Only the first segment is named. A length of 3000 shows the source found disk.002 and
        // disk.003 from it.
        using var source = new ImageFileSource(Path.Combine(folder, "disk.001"));

        var buffer = new byte[1500];
        Assert.Equal(3000, source.Length);
        Assert.Equal(1500, source.Read(900, buffer));
        Assert.Equal(data[900..2400], buffer);
    }

    [Fact]
    public void SafeReaderMapsAnUnreadableRangeAndGoesOn()
    {
        // Any read overlapping [1024, 2048) throws, so only reads that stay outside that range
        // recover the good bytes on either side.
        using var source = new FailingSource(TestFiles.Pattern(8192), badFrom: 1024, badTo: 2048);
        var reader = new SafeReader(source, new SafeReadOptions { RetryCount = 1, FillByte = 0xEE });
        var buffer = new byte[8192];

        // The whole buffer is counted, and the 1024 failed bytes are reported as skipped rather
        // than failing the call.
        var (live, skipped) = reader.Read(0, buffer);

        Assert.Equal(8192, live);
        Assert.Equal(1024, skipped);
        // The map holds the failed range once, as a half-open byte range.
        Assert.Equal(new[] { (1024L, 2048L) }, reader.BadSectors.Ranges);
        // Skipped bytes are filled with FillByte rather than left as they were.
        Assert.All(buffer[1024..2048], b => Assert.Equal(0xEE, b));
        Assert.Equal(source.Data[2048..], buffer[2048..]);
    }

    [Fact]
    public void DiskImagerSplitsHashesAndVerifiesAndHashSourceAgrees()
    {
        var folder = TestFiles.NewFolder();
        // 5000 sectors are 2,560,000 bytes. Parts of 999,936 bytes give three parts, the last
        // 560,128 bytes.
        var data = TestFiles.Pattern(5000 * 512);
        var imagePath = Path.Combine(folder, "source.img");
        File.WriteAllBytes(imagePath, data);
        using var source = new ImageFileSource(imagePath);
        var output = Path.Combine(folder, "out");
        // An earlier, finished and longer acquisition with a bad range leaves four parts and its map behind.
        using (var earlier = new FailingSource(TestFiles.Pattern(6000 * 512), badFrom: 1024, badTo: 2048))
        {
            // 6000 sectors are 3,072,000 bytes, so this run writes copy.001 to copy.004 with a bad
            // range in its map.
            new DiskImager().Run(earlier, new ImagingOptions { OutputFolder = output, BaseName = "copy", SplitBytes = 1_000_000 });
        }

        var result = new DiskImager().Run(source, new ImagingOptions
        {
            OutputFolder = output, BaseName = "copy", SplitBytes = 1_000_000, BlockBytes = 64 * 1024,
        });

        var expected = new ImageHashes(Convert.ToHexStringLower(MD5.HashData(data)),
            Convert.ToHexStringLower(SHA1.HashData(data)), Convert.ToHexStringLower(SHA256.HashData(data)));
        // Only the lowercased copy is compared, so the imager may write hex in either case.
        Assert.Equal(expected, result.AcquisitionHashes with
        {
            Md5 = result.AcquisitionHashes.Md5.ToLowerInvariant(),
            Sha1 = result.AcquisitionHashes.Sha1.ToLowerInvariant(),
            Sha256 = result.AcquisitionHashes.Sha256.ToLowerInvariant(),
        });
        Assert.True(result.Verified);
        Assert.True(result.Completed);
        Assert.Equal(3, result.ImageFiles.Count);
        // The fourth part from the longer run must not survive beside the new three.
        Assert.False(File.Exists(Path.Combine(output, "copy.004")));
        // The earlier run's bad range must not carry over into this result.
        Assert.Equal(0, result.UnreadableBytes);
        // 1,000,000 is rounded down to whole 512-byte sectors: 1953 × 512 = 999,936.
        Assert.Equal(999_936, new FileInfo(result.ImageFiles[0]).Length);
        Assert.Equal(data, result.ImageFiles.SelectMany(File.ReadAllBytes).ToArray());
        // Hashing the source again must reproduce the hashes taken while imaging.
        Assert.Equal(result.AcquisitionHashes, DiskImager.HashSource(source));
    }

    [Fact]
    public void DestinationGuardRefusesABlankFolderAndTheSourceFileItself()
    {
        var folder = TestFiles.NewFolder();
        var imagePath = Path.Combine(folder, "source.img");
        File.WriteAllBytes(imagePath, new byte[4096]);
        using var source = new ImageFileSource(imagePath);

        // A whitespace-only folder yields a refusal message.
        Assert.NotNull(DestinationGuard.Check(source, " "));
        Assert.Null(DestinationGuard.Check(source, Path.Combine(folder, "out")));
        Assert.True(DestinationGuard.IsSourceFile(source, imagePath));
        // With the source's own folder and base name, Run throws instead of writing.
        Assert.Throws<InvalidOperationException>(() => new DiskImager().Run(source,
            new ImagingOptions { OutputFolder = folder, BaseName = "source" }));
    }

    /// <summary>An in-memory source whose bytes in [badFrom, badTo) fail to read, like damaged sectors.</summary>
    private sealed class FailingSource(byte[] data, long badFrom, long badTo) : IReadOnlySource
    {
        public byte[] Data => data;
        public string Id => "failing";
        public string DisplayName => Id;
        public long Length => data.Length;
        public int SectorSize => 512;
        public int Read(long offset, Span<byte> buffer)
        {
            // A read fails whole if any byte of it falls in the bad range, even when most of the
            // span is good.
            if (offset < badTo && offset + buffer.Length > badFrom) throw new IOException("bad sector");
            // Near the end of the data, fewer bytes than the buffer holds are returned.
            var n = (int)Math.Min(buffer.Length, data.Length - offset);
            data.AsSpan((int)offset, n).CopyTo(buffer);
            return n;
        }
        public void Dispose() { }
    }
}
