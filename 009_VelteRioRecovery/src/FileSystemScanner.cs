using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.FileSystems;
using VelteRio.Video;
using VelteRio.Video.Containers;

namespace VelteRio.Recovery;

/// <summary>
/// Walks every volume the partition table exposes and turns each video-looking file into
/// a <see cref="Recording"/>.
/// <para>
/// This is the path that sees the <i>rest</i> of the disk. The file system still knows
/// where every file lives, whole or partial, deleted or not, and the byte ranges it
/// returns are exactly what <see cref="SourceReader"/> needs in order to synthesise an
/// output file.
/// </para>
/// <para>
/// Files that come from here are not subject to the carver's heuristics, but they are not
/// pristine either: a recursive delete or a repartition can point two names at the same
/// cluster, and an interrupted recording leaves a file that ends mid-frame.
/// </para>
/// </summary>
public static class FileSystemScanner
{
    /// <summary>
    /// Extensions that mean "this file is footage": what the vendor firmware wrote, plus
    /// the pass-through containers a capture board or export tool would use — so a disk
    /// that was used as a USB stick is searched too and not only one that came out of a
    /// recorder.
    /// </summary>
    public static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".h264", ".h265", ".264", ".265",                                       // elementary streams, either codec
        ".tst", ".568", ".766", ".n264", ".n265", ".5p4",                       // DVRIP transport streams (…-MULTIPLEX-*, *_N.5P4)
        ".dav",                                                                 // Dahua PS/ES recordings
        ".h2v",                                                                 // Hikvision
        ".imkh",                                                                // Hikvision alternate
        ".dhav",
        ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".asf", ".flv", ".ts", ".mts", ".m2ts", ".mpg", ".mpeg", ".vob",
    };

    // Probes are deliberately NOT skipped by extension: removable media frequently carries
    // footage under a mangled or a native directory-manager name.
    private static readonly IContainerProbe[] Probes =
        [new Mp4Probe(), new AviProbe(), new ImkhProbe(), new TsProbe(), new DhavProbe(), new PsProbe(),
         new RawEsProbe(VideoCodec.H264), new RawEsProbe(VideoCodec.H265)];

    public sealed record Result(IReadOnlyList<Recording> Recordings, IReadOnlyList<string> Volumes, int FilesListed);

    public static Result Scan(IReadOnlySource src, DiskAnalysis analysis, SourceReader reader,
        EvidenceLog? log = null, CancellationToken ct = default, int maxFiles = 2_000_000)
    {
        var recordings = new List<Recording>();
        var summaries = new List<string>();
        var listed = 0;
        // Ids run across all partitions and only count accepted files, so they stay consecutive
        // from F000001 regardless of how many non-video files were listed.
        var nextId = 1;

        foreach (var p in analysis.Layout.Partitions)
        {
            ct.ThrowIfCancellationRequested();
            var fs = FileSystemReaders.Open(src, p.StartOffset, p.Volume);
            // A volume no reader can open is skipped silently; only a listing that fails partway
            // is logged.
            if (fs is null) continue;

            IReadOnlyList<FsFile> files;
            try { files = fs.ListFiles(maxFiles, ct); }
            catch (IOException ex)
            {
                // One unreadable volume must not stop the scan of the others, so the error is
                // logged and the loop moves on.
                log?.Warn("fs", $"Partition #{p.Index} ({fs.Name}): file listing failed — {ex.Message}");
                continue;
            }
            listed += files.Count;

            var videos = 0;
            var deleted = 0;
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var rec = TryMake(f, reader, $"F{nextId:D6}");
                if (rec is null) continue;
                nextId++;
                videos++;
                if (f.Deleted) deleted++;
                recordings.Add(rec);
            }
            summaries.Add($"#{p.Index} {fs.Name}: {files.Count} files listed, {videos} footage, {deleted} deleted");
            log?.Info("fs", $"#{p.Index} {fs.Name}: {files.Count} files listed, {videos} footage ({deleted} from cluster-chain recovery)");
        }
        if (summaries.Count == 0) log?.Info("fs", "No recognised file system among the partitions");
        return new Result(recordings, summaries, listed);
    }

    /// <summary>
    /// Decides whether a listed file is footage and, if so, sizes and indexes it.
    /// Content wins over the name: a mangled or never-rewritten native file name must not
    /// hide an intact recording. A file whose name says footage but whose content matches
    /// no format is kept — reported as an unrecognised recording rather than dropped.
    /// </summary>
    private static Recording? TryMake(FsFile file, SourceReader reader, string id)
    {
        // Reads through the file's extents, so offset 0 here is the file's first byte wherever its
        // clusters lie on the disk.
        IByteReader local = new ExtentByteReader(reader, file.Extents);
        if (local.Length == 0) return null;

        // Only the head is given to the cheap start check; a full probe runs only when the check
        // passes.
        var head = local.ReadBytes(0, 1024);
        ProbeResult? probe = null;
        foreach (var pr in Probes)
        {
            if (!pr.LooksLikeStart(head)) continue;
            // A malformed file must not abort the whole scan, so these parse errors make this
            // probe count as a miss and the next one is tried.
            try { probe = pr.Probe(local, 0, local.Length); } catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException or InvalidDataException) { probe = null; }
            if (probe is not null) break;
        }
        var byName = VideoExtensions.Contains(Path.GetExtension(file.Name));
        // A file is kept if either its content or its extension says footage; with neither it is
        // not a recording.
        if (probe is null && !byName) return null;

        var rec = new Recording
        {
            Id = id,
            Container = probe?.Kind ?? ContainerKind.Unknown,
            Extents = file.Extents,
            FileName = file.Path,
            Deleted = file.Deleted,
        };
        if (probe is not null) RecordingFactory.Apply(rec, probe);
        // File-system times are used only when the stream itself gave no start time. Created is
        // preferred as the start; if only Modified exists it becomes the start as well as the end.
        if (rec.Start is null && (file.Modified ?? file.Created) is DateTime stamp)
        {
            rec.Start = file.Created ?? stamp;
            rec.End = file.Modified;
            rec.StartSource = TimeSource.FileSystem;
        }
        rec.UnreadableBytes = file.Extents.Sum(e => reader.UnreadableIn(e.Offset, e.Length));
        rec.Notes.Add($"Found in the file system as `{file.Path}`" + (file.Deleted ? " (deleted)" : "") + $" — {file.Method}");
        if (file.ReusedBytes > 0) rec.Notes.Add(Units.Bytes(file.ReusedBytes) + " of its clusters had been handed to a later file, so that whole run is the newer footage");
        if (probe is null) rec.Notes.Add("Not in a container format this tool decodes — kept as an opaque file; see the raw extents in the session folder");

        // Complete needs the parsed stream to cover at least 95% of the file: for a
        // 10,000,000-byte file the probe must reach 9,500,000 bytes. Any reused clusters rule it
        // out.
        var complete = probe is not null && probe.Complete && probe.Length >= local.Length * 95 / 100 && file.ReusedBytes == 0;
        // Without a recognised container there is nothing to assess, so confidence is Low
        // outright.
        rec.Confidence = probe is null ? Confidence.Fragmented : ConfidenceRules.Assess(rec, complete && rec.KeyFrameCount > 0);
        if (file.ReusedBytes > 0 && rec.Confidence is Confidence.Good or Confidence.Partial)
            rec.Confidence = Confidence.Fragmented;   // part is demonstrably not where the file system says it is

        return rec;
    }

    /// <summary>
    /// Merges file-system and carved recordings, dropping a carved result when the same
    /// bytes were already found another way — identified by where the content begins.
    /// </summary>
    public static List<Recording> Merge(IReadOnlyList<Recording> fromFs, IReadOnlyList<Recording> carved)
    {
        // A file's first extent offset stands for where its content begins. Files with no extents
        // cannot match anything and are left out of the set.
        var inFs = fromFs.Where(c => c.Extents.Count > 0).Select(c => c.Extents[0].Offset).ToHashSet();
        var all = fromFs.ToList();
        // Every file-system result is kept; only a carved result starting at the same offset is
        // dropped. Carved results that overlap at other offsets remain.
        all.AddRange(carved.Where(c => !inFs.Contains(c.SourceOffset)));
        // Output is ordered by disk position, mixing both sources.
        return all.OrderBy(c => c.SourceOffset).ToList();
    }
}
