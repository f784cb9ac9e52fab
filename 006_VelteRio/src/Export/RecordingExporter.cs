using System.Security.Cryptography;
using VelteRio.Core;
using VelteRio.Core.Safety;
using VelteRio.Disk;
using VelteRio.Recovery;
using VelteRio.Video;
using VelteRio.Video.Remux;

namespace VelteRio.Export;

/// <summary>One file an export wrote, with its SHA-256 and size.</summary>
public sealed record ExportedFile(string Format, string Path, string Sha256, long Bytes, string? Note = null);

/// <summary>What exporting one recording produced: its files, the problems met, and the status they add up to.</summary>
public sealed class ExportOutcome
{
    public RecordingStatus Status { get; set; } = RecordingStatus.Found;
    public List<ExportedFile> Files { get; } = new();
    public List<string> Problems { get; } = new();
}

/// <summary>
/// Writes recordings out of the source: the original bytes as they lie in the recording's extents, and
/// MP4/AVI remuxes of its video. Every file is hashed, and every file and problem goes into the evidence log.
/// </summary>
public sealed class RecordingExporter(IReadOnlySource source, SourceReader reader, EvidenceLog log)
{
    private const string Category = "export";
    /// <summary>Container headers, indexes and per-frame chunk headers a remux adds on top of the video bytes.</summary>
    private const long RemuxOverheadBytes = 64 * 1024;
    private const long RemuxBytesPerFrame = 32;

    public ExportOutcome Export(Recording rec, string folder, ExportFormats formats, CancellationToken ct = default)
    {
        // The destination is checked before the folder is created, so a refused destination gets
        // nothing written to it.
        if (DestinationGuard.Check(source, folder) is { } refused) throw new InvalidOperationException(refused);
        Directory.CreateDirectory(folder);
        var outcome = new ExportOutcome();
        var stem = PathSafety.SanitizeFileName(rec.Id, "recording");
        // One reader over the extents serves both the original copy and every remux below.
        var stream = new ExtentByteReader(reader, rec.Extents);

        if (formats.HasFlag(ExportFormats.Original))
        {
            var path = PathSafety.UniquePath(Path.Combine(folder, stem + OriginalExtension(rec)));
            stream.Assemble(path, ct);
            // Unreadable ranges are still written as filler, so the original keeps its full
            // length; the count only becomes a note and a problem.
            var unreadable = rec.Extents.Sum(e => reader.UnreadableIn(e.Offset, e.Length));
            string? note = null;
            if (unreadable > 0)
            {
                note = $"{unreadable} bytes could not be read from the source and were filled";
                outcome.Problems.Add($"Original: {note}");
            }
            Add(outcome, rec, "Original", path, note);
        }
        foreach (var (flag, name, ext) in new[] { (ExportFormats.Mp4, "MP4", ".mp4"), (ExportFormats.Avi, "AVI", ".avi") })
        {
            if (!formats.HasFlag(flag)) continue;
            // Only H.264 and H.265 from a container the demuxers know are remuxed; anything else
            // is recorded as a problem, which makes the status partial at best.
            if (!Demuxers.CanDemux(rec.Container) || rec.Codec is not (VideoCodec.H264 or VideoCodec.H265))
            {
                outcome.Problems.Add($"{name}: {rec.Container} {rec.Codec} cannot be re-muxed; export the original instead");
                continue;
            }
            var path = PathSafety.UniquePath(Path.Combine(folder, stem + ext));
            try
            {
                var chunks = Demuxers.Video(rec.Container, stream, ct);
                var result = flag == ExportFormats.Mp4
                    ? Mp4Writer.Write(path, rec.Codec, chunks, rec.Fps, ct)
                    : AviWriter.Write(path, rec.Codec, chunks, rec.Fps ?? 25, rec.Width ?? 0, rec.Height ?? 0, ct);
                Add(outcome, rec, name, path, result.SkippedLeadingFrames > 0
                    ? $"{result.SkippedLeadingFrames} frames before the first keyframe left out" : null);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or FormatException)
            {
                // The path was made unique for this export, so deleting it removes only the
                // half-written remux.
                if (File.Exists(path)) File.Delete(path);
                outcome.Problems.Add($"{name}: {ex.Message}");
            }
        }

        foreach (var problem in outcome.Problems) log.Warn(Category, $"{rec.Id}: {problem}");
        // No formats asked leaves the recording Found; formats asked but no file written is
        // Failed; any problem next to at least one file is RecoveredPartially.
        outcome.Status = outcome.Files.Count == 0
            ? (formats == ExportFormats.None ? RecordingStatus.Found : RecordingStatus.Failed)
            : outcome.Problems.Count == 0 ? RecordingStatus.Recovered : RecordingStatus.RecoveredPartially;
        rec.Status = outcome.Status;
        return outcome;
    }

    /// <summary>Bytes the export of <paramref name="recordings"/> in <paramref name="formats"/> needs at the destination.</summary>
    public static long EstimateBytes(IEnumerable<Recording> recordings, ExportFormats formats)
    {
        long total = 0;
        foreach (var rec in recordings)
        {
            if (formats.HasFlag(ExportFormats.Original)) total += rec.TotalBytes;
            var remuxes = (formats.HasFlag(ExportFormats.Mp4) ? 1 : 0) + (formats.HasFlag(ExportFormats.Avi) ? 1 : 0);
            // Per remux, e.g. 10,000 frames add 65,536 + 32 × 10,000 = 385,536 bytes to the video
            // bytes.
            total += remuxes * (rec.TotalBytes + RemuxOverheadBytes + RemuxBytesPerFrame * rec.FrameCount);
        }
        return total;
    }

    /// <summary>Writes manifest-sha256.txt into <paramref name="folder"/>: one "hash  file" line for each exported file.</summary>
    public static void WriteManifest(string folder, IReadOnlyList<(Recording Recording, ExportOutcome Outcome)> rows)
    {
        Directory.CreateDirectory(folder);
        // Two spaces between hash and name, and paths relative to the folder, so the manifest can
        // be checked from inside that folder.
        File.WriteAllLines(Path.Combine(folder, "manifest-sha256.txt"), rows.SelectMany(r => r.Outcome.Files)
            .Select(f => $"{f.Sha256}  {Path.GetRelativePath(folder, f.Path)}"));
    }

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private void Add(ExportOutcome outcome, Recording rec, string format, string path, string? note)
    {
        // The hash is taken from the file as it lies on disk after writing, not from the bytes
        // that were meant to be written.
        var file = new ExportedFile(format, path, Sha256File(path), new FileInfo(path).Length, note);
        outcome.Files.Add(file);
        log.Info(Category, $"{rec.Id} -> {Path.GetFileName(path)} ({format}, {file.Bytes} bytes, sha256 {file.Sha256})");
    }

    private static string OriginalExtension(Recording rec)
    {
        var fromName = Path.GetExtension(rec.FileName ?? "");
        // GetExtension returns "." for a name ending in a dot, so at least one character after the
        // dot is needed before the name's extension is used.
        return fromName.Length > 1 ? fromName : rec.Container switch
        {
            ContainerKind.Mp4 => ".mp4",
            ContainerKind.Mov => ".mov",
            ContainerKind.Avi => ".avi",
            ContainerKind.MpegTs => ".ts",
            ContainerKind.MpegPs or ContainerKind.ImkhPs => ".mpg",
            ContainerKind.Dhav => ".dav",
            ContainerKind.RawH264 => ".h264",
            ContainerKind.RawH265 => ".h265",
            _ => ".bin",
        };
    }
}
