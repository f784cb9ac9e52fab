/*
 * Builds a read-only picture of a source device before any file-system reading or carving runs. It
 * reads the partition table, logs each volume, then passes the partition start offsets to the
 * recorder detector. The partition reader's findings are copied and extended with notes when no
 * recorder layout is found or a volume's type can't be opened. Everything is returned as one
 * DiskAnalysis record.
 */
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.FileSystems;

namespace VelteRio.Recovery;

/// <summary>
/// What the disk <i>itself</i> says — before any file-system reader or carver runs.
/// The partition table corroborates "this was an NVR" (or isn't) independently of any
/// signature scan.
/// </summary>
public sealed record DiskAnalysis(
    string Source,
    long Length,
    int SectorSize,
    DiskLayout Layout,
    IReadOnlyList<DvrDetection> Recorders,
    IReadOnlyList<string> Findings);

public static class DiskAnalyzer
{
    /// <summary>Reads the partition table and looks for DVR structure. Read-only.</summary>
    public static DiskAnalysis Analyze(IReadOnlySource src, EvidenceLog? log = null)
    {
        log?.Info("disk", $"Source `{src.DisplayName}`: {Units.Bytes(src.Length)} in {src.SectorSize}-byte sectors");

        var layout = PartitionReader.Read(src);
        // A new list copies the layout's findings, so the notes added below don't change the
        // layout's own list.
        var findings = new List<string>(layout.Findings);
        log?.Info("disk", layout.Table == TableKind.None
            ? "No partition table — the whole device is one volume"
            : $"Partition table: {layout.Table} ({layout.Partitions.Count} volume(s))");
        foreach (var p in layout.Partitions)
            log?.Info("disk", $"  #{p.Index} {p.TypeName} at {p.StartOffset:X}+{Units.Bytes(p.Length)} → {p.Volume.KindName}"
                + (p.Volume.Label is null ? "" : $" `{p.Volume.Label}`"));

        // The partition reader's findings are logged as warnings here and are also kept in the
        // returned Findings.
        foreach (var f in layout.Findings) log?.Warn("disk", f);

        var recorders = DvrDetector.Detect(src, layout.Partitions.Select(p => p.StartOffset));
        // Only the first three pieces of evidence for each detection are logged, joined by " | ".
        foreach (var d in recorders)
            log?.Info("dvr", $"{d.Summary} → " + string.Join(" | ", d.Evidence.Take(3).Select(e => e.What)));
        // No recorder found is not an error: it only adds a finding and a log line, and the
        // analysis is still returned.
        if (recorders.Count == 0)
        {
            findings.Add("No recorder structure recognised (no DVR-called file, no directory of segment fragments). "
                + "Recordings that pre-allocate files whole and write over them — some VXSAN-based units — keep no directory trail, "
                + "which is exactly what the file system scan and the signature carve are here for.");
            log?.Info("dvr", "No recorder layout found — proceeding with the generic file-system scan and signature carve");
        }

        // One note is added however many partitions are of Unknown kind.
        if (layout.Partitions.Any(p => p.Volume.Kind == VolumeKind.Unknown))
            findings.Add("Some partitions are of a type this tool doesn't open yet, so their files were not listed — "
                       + "the same data is usually also reachable through raw extents (see the carve results).");

        return new DiskAnalysis(src.DisplayName, src.Length, src.SectorSize, layout, recorders, findings);
    }
}
