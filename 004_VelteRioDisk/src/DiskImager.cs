/*
 * Copies a byte range of a source into one image file or into numbered fixed-size parts, hashing
 * the bytes with MD5, SHA-1 and SHA-256 as they are written, and can resume an interrupted run.
 * Run checks the destination and loads any saved checkpoint and bad-sector map. On resume it trims
 * the existing parts to the checkpoint and re-hashes them, so the final hashes cover the whole
 * image. It then reads blocks through SafeReader, writing, hashing and saving the map and
 * checkpoint after each block. Optional verification re-reads the written parts, and HashSource
 * hashes a source without writing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace VelteRio.Disk;

/// <summary>
/// Sector-by-sector, resumable, hashing imager.
/// Reads here can legitimately fail: damaged media is expected input.
/// </summary>
public sealed class DiskImager
{
    /// <summary>
    /// Run the imaging described by <paramref name="o"/>.
    /// </summary>
    public ImagingResult Run(
        IReadOnlySource source,
        ImagingOptions o,
        IProgress<ImagingProgress>? progress = null,
        CancellationToken ct = default,
        ManualResetEventSlim? pauseGate = null)
    {
        if (DestinationGuard.Check(source, o.OutputFolder) is { } guardError)
            throw new InvalidOperationException(guardError);

        Directory.CreateDirectory(o.OutputFolder);
        // A null Length means everything to the end of the source; for example, a 1000-byte source
        // with StartOffset 200 gives 800.
        var length = o.Length ?? source.Length - o.StartOffset;
        if (o.StartOffset < 0 || length < 0 || o.StartOffset + length > source.Length)
            throw new ArgumentOutOfRangeException(nameof(o), "Read range is outside the source.");
        var sectorSize = source.SectorSize;
        // The split size is rounded down to whole sectors, with one sector as the minimum, and
        // zero or less turns splitting off; with 512-byte sectors, 3000 becomes 2560 and 100
        // becomes 512.
        var splitBytes = o.SplitBytes <= 0 ? 0L : Math.Max(sectorSize, o.SplitBytes / sectorSize * sectorSize);
        // The block size uses the same rounding, so each read covers whole sectors; with 4096-byte
        // sectors, BlockBytes 1000 becomes 4096.
        var blockSize = Math.Max(sectorSize, o.BlockBytes / sectorSize * sectorSize);

        var statePath = Path.Combine(o.OutputFolder, o.BaseName + ".state.json");
        var badMapPath = Path.Combine(o.OutputFolder, o.BaseName + ".badpos.txt");
        // Only a run being resumed carries its map on; a fresh run starts a new one.
        var badMap = File.Exists(statePath) && File.Exists(badMapPath) ? BadSectorMap.ReadCsv(badMapPath) : new BadSectorMap();
        var reader = new SafeReader(source, o.Read, badMap);

        var written = 0L;
        var resumed = false;
        if (File.Exists(statePath))
        {
            var state = JsonSerializer.Deserialize<Checkpoint>(File.ReadAllText(statePath));
            // A resume is allowed only if the checkpoint matches the source identity and size, the
            // range and the split. Any mismatch, including a checkpoint that deserializes to null,
            // throws rather than overwriting a different image.
            if (state != null && state.SourceId == source.Id && state.SourceLength == source.Length
                && state.StartOffset == o.StartOffset && state.Length == length && state.SplitBytes == splitBytes)
            {
                written = state.BytesDone;
                // A checkpoint with zero bytes done is treated like a fresh run.
                resumed = written > 0;
            }
            else
            {
                throw new InvalidOperationException("Existing image state is for a different source/range/split; refusing to resume.");
            }
        }

        // Checked before any truncation or write, so no part path that is the source itself gets
        // opened for writing.
        foreach (var path in PartFiles(o, splitBytes, length))
        {
            if (DestinationGuard.IsSourceFile(source, path))
                throw new InvalidOperationException("Output part file matches the source path (device split); refusing to overwrite it.");
        }

        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        if (resumed)
        {
            // Trimming to the checkpoint drops bytes written after the last saved state. This
            // keeps the image length and the re-hashed prefix in step with the loop's starting
            // point.
            TruncateImage(o, splitBytes, written);
            progress?.Report(new ImagingProgress(0, written, 0, 0, "Resuming: re-hashing existing image…"));
            FeedHash(o, splitBytes, written, md5, sha1, sha256, ct);
        }
        else
        {
            // A fresh run drops what an earlier, longer image left past the new data.
            TruncateImage(o, splitBytes, 0);
        }

        var buf = new byte[blockSize];
        var started = DateTime.UtcNow;
        var startedWritten = written;
        // Starts the unreadable count from bad bytes already recorded in the range by the run
        // being resumed.
        var unreadable = badMap.BadBytesIn(o.StartOffset, length);
        var completed = false;
        try
        {
            while (written < length)
            {
                ct.ThrowIfCancellationRequested();
                // Blocks while the gate is reset; the token also ends the wait.
                pauseGate?.Wait(ct);
                // Never more than blockSize, so the int cast holds; only the last block is
                // shorter.
                var want = (int)Math.Min(blockSize, length - written);
                var (got, bad) = reader.Read(o.StartOffset + written, buf.AsSpan(0, want));
                // Unreadable sectors are reported through bad rather than a shorter count, so any
                // shortfall is treated as an I/O error.
                if (got != want)
                    throw new IOException($"Short disk read at {o.StartOffset + written + got}.");
                WriteImage(o, splitBytes, written, buf.AsSpan(0, want));
                md5.AppendData(buf, 0, want);
                sha1.AppendData(buf, 0, want);
                sha256.AppendData(buf, 0, want);
                written += want;
                unreadable += bad;
                if (bad > 0) badMap.WriteCsv(badMapPath, sectorSize);
                // The checkpoint is saved after the block and the map are written, so it never
                // claims more bytes than have been written.
                WriteState(statePath, source, o, length, splitBytes, written);
                // Elapsed time is clamped to avoid division by zero. The speed counts only bytes
                // from this session, since startedWritten excludes the resumed prefix.
                var elapsed = Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds);
                progress?.Report(new ImagingProgress(written, length, unreadable, (written - startedWritten) / elapsed, "Imaging"));
            }
            completed = true;
        }
        finally
        {
            // always persist the defect map, even if cancelled/faulted
            badMap.WriteCsv(badMapPath, sectorSize);
        }

        // HashesOf resets the hash objects, so they cannot be appended to afterwards.
        var acquisition = HashesOf(md5, sha1, sha256);
        ImageHashes? verified = null;
        if (o.VerifyImage)
        {
            progress?.Report(new ImagingProgress(0, length, unreadable, 0, "Verifying written image…"));
            using var verifyMd5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            using var verifySha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            using var verifySha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Verification re-reads the parts from disk into fresh hashes; ImagingResult.Verified
            // compares them with the acquisition hashes.
            FeedHash(o, splitBytes, length, verifyMd5, verifySha1, verifySha256, ct, progress);
            verified = HashesOf(verifyMd5, verifySha1, verifySha256);
        }

        // Removing the state means the next run with this base name starts fresh and truncates to
        // zero.
        File.Delete(statePath);
        return new ImagingResult(PartFiles(o, splitBytes, length), length, unreadable, badMap.Count, acquisition, verified, resumed, completed, badMapPath);
    }

    /// <summary>Image part file paths for a given split size and length.</summary>
    public static IReadOnlyList<string> PartFiles(ImagingOptions o, long split, long length)
    {
        if (split == 0)
            return [Path.Combine(o.OutputFolder, o.BaseName + ".img")];
        // Ceiling division; for example, a length of 2560 with a 1024-byte split gives 3 parts. A
        // length of 0 still yields one part.
        var parts = (int)Math.Max(1, (length + split - 1) / split);
        return Enumerable.Range(1, parts).Select(i => Path.Combine(o.OutputFolder, $"{o.BaseName}.{i:000}")).ToArray();
    }

    private static void WriteImage(ImagingOptions o, long split, long start, ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            string path;
            long offsetInFile;
            int count;
            if (split == 0)
            {
                path = Path.Combine(o.OutputFolder, o.BaseName + ".img");
                offsetInFile = start;
                count = data.Length;
            }
            else
            {
                // For example, with a 1024-byte split, start 1000 and 100 bytes, the first pass
                // writes 24 bytes at offset 1000 of .001. The next pass starts at 1024 and writes
                // 76 bytes at offset 0 of .002.
                var index = (int)(start / split);
                path = Path.Combine(o.OutputFolder, $"{o.BaseName}.{index + 1:000}");
                offsetInFile = start % split;
                count = (int)Math.Min(data.Length, split - offsetInFile);
            }

            // OpenOrCreate keeps existing contents, so writing at an offset never truncates a
            // part.
            using var handle = File.OpenHandle(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, FileOptions.None);
            RandomAccess.Write(handle, data[..count], offsetInFile);
            start += count;
            data = data[count..];
        }
    }

    private static void TruncateImage(ImagingOptions o, long split, long length)
    {
        if (split == 0)
        {
            using var stream = new FileStream(Path.Combine(o.OutputFolder, o.BaseName + ".img"), FileMode.OpenOrCreate, FileAccess.Write);
            // A single image longer than the target is cut; one that is shorter than the
            // checkpoint cannot be resumed. With a target of 0 it is only emptied.
            if (stream.Length > length)
                stream.SetLength(length);
            if (stream.Length < length)
                throw new InvalidOperationException("Existing image is shorter than the saved state; cannot resume.");
            return;
        }

        // For example, with a 1024-byte split and a length of 2560, .001 and .002 are kept at 1024
        // bytes and .003 is cut to 512. Higher parts are deleted until the first missing file.
        var lastIndex = (int)(length / split);
        for (var index = 0; ; index++)
        {
            var path = Path.Combine(o.OutputFolder, $"{o.BaseName}.{index + 1:000}");
            if (!File.Exists(path))
            {
                // A missing part past the kept range ends the scan; a missing part inside it
                // throws. When the length is a multiple of split, lastIndex itself is past the
                // range.
                if (index > lastIndex || (index >= lastIndex && length % split <= 0))
                    break;
                throw new InvalidOperationException("Image part " + Path.GetFileName(path) + " is missing; cannot resume.");
            }

            if (index > lastIndex || (index == lastIndex && length % split == 0))
            {
                File.Delete(path);
            }
            else
            {
                var expected = index < lastIndex ? split : length % split;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Write);
                if (stream.Length < expected)
                    throw new InvalidOperationException("Image part " + Path.GetFileName(path) + " is shorter than the saved state; cannot resume.");
                // Earlier parts are set to exactly split bytes, which also cuts any excess.
                stream.SetLength(expected);
            }
        }
    }

    private static void FeedHash(ImagingOptions o, long split, long length, IncrementalHash m, IncrementalHash s, IncrementalHash h, CancellationToken ct, IProgress<ImagingProgress>? progress = null)
    {
        const int Chunk = 4 * 1024 * 1024;
        var buf = new byte[Chunk];
        var remaining = length;
        var done = 0L;
        foreach (var path in PartFiles(o, split, length))
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            int n;
            // Reads walk the parts in order and stop once length bytes are hashed, because Read
            // may return fewer bytes than asked.
            while (remaining > 0 && (n = stream.Read(buf, 0, (int)Math.Min(Chunk, remaining))) > 0)
            {
                ct.ThrowIfCancellationRequested();
                m.AppendData(buf, 0, n);
                s.AppendData(buf, 0, n);
                h.AppendData(buf, 0, n);
                remaining -= n;
                done += n;
                progress?.Report(new ImagingProgress(done, length, 0, 0, "Verifying written image…"));
            }
        }
        // Thrown when the parts together hold fewer than length bytes.
        if (remaining > 0) throw new IOException("Image parts are shorter than the recorded image length.");
    }

    /// <summary>
    /// The hex strings are lowercased so equal digests compare equal as records.
    /// </summary>
    private static ImageHashes HashesOf(IncrementalHash m, IncrementalHash s, IncrementalHash h)
        => new(Convert.ToHexString(m.GetHashAndReset()).ToLowerInvariant(),
               Convert.ToHexString(s.GetHashAndReset()).ToLowerInvariant(),
               Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant());

    private static void WriteState(string path, IReadOnlySource source, ImagingOptions o, long length, long split, long written)
    {
        var state = new Checkpoint
        {
            SourceId = source.Id,
            SourceLength = source.Length,
            StartOffset = o.StartOffset,
            Length = length,
            SplitBytes = split,
            BytesDone = written
        };
        // The state is written to a side file and then moved over the old one, so the checkpoint
        // is replaced only by a completely written file.
        var temp = path + ".saving";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Hash the whole source without writing an image.</summary>
    public static ImageHashes HashSource(IReadOnlySource source, SafeReader? reader = null, IProgress<ImagingProgress>? progress = null, CancellationToken ct = default, ManualResetEventSlim? pauseGate = null)
    {
        reader ??= new SafeReader(source, null, null);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[4 * 1024 * 1024];
        var offset = 0L;
        while (offset < source.Length)
        {
            ct.ThrowIfCancellationRequested();
            pauseGate?.Wait(ct);
            // The whole buffer is requested each time, and the loop ends early when a read returns
            // nothing.
            var (got, _) = reader.Read(offset, buf);
            if (got <= 0) break;
            md5.AppendData(buf, 0, got);
            sha1.AppendData(buf, 0, got);
            sha256.AppendData(buf, 0, got);
            offset += got;
            // The unreadable figure is taken from the reader's bad-sector map rather than counted
            // here.
            progress?.Report(new ImagingProgress(offset, source.Length, reader.BadSectors.TotalBytes, 0, "Hashing source"));
        }
        return HashesOf(md5, sha1, sha256);
    }

    /// <summary>
    /// The fields saved per block and compared field by field in Run before a resume; public
    /// setters let System.Text.Json fill them.
    /// </summary>
    private sealed class Checkpoint
    {
        public string SourceId { get; set; } = "";
        public long SourceLength { get; set; }
        public long StartOffset { get; set; }
        public long Length { get; set; }
        public long SplitBytes { get; set; }
        public long BytesDone { get; set; }
    }
}
