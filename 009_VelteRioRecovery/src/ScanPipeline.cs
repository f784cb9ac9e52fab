/*
 * Runs a scan in two stages: a file system index pass, then, unless the mode is Quick, the carving
 * scan of a VideoScanner, merging both sets of recordings into one ScanResult. The scanner is
 * built first because the index pass reads through its Reader, so the found callback hears index
 * hits before carved ones.
 */
namespace VelteRio.Recovery;

using System.Collections.Concurrent;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.FileSystems;
using VelteRio.Video;

/// <summary>
/// Dosya sistemi dizinini okuma ile parça arama işlemini birleştirir.
/// </summary>
public static class ScanPipeline
{
    /// <summary>
    /// Bir <see cref="ScanOptions"/>'a göre kaynağı tarar ve birleştirilmiş sonucu döndürür.
    /// </summary>
    public static ScanResult Run(IReadOnlySource src, ScanOptions options, DiskAnalysis analysis,
        EvidenceLog? log = null, BadSectorMap? badSectors = null,
        IProgress<ScanProgress>? progress = null, CancellationToken ct = default, ManualResetEventSlim? pause = null,
        Action<Recording>? found = null)
    {
        var scanner = new VideoScanner(src, options, log, badSectors);
        // Subscribed before the carving run so no carved recording is missed; index recordings go
        // to the same callback by hand below.
        if (found != null) scanner.RecordingFound += found;
        progress?.Report(new ScanProgress(0, src.Length, 0, 0, null, "filesystem", 0));
        var fs = FileSystemScanner.Scan(src, analysis, scanner.Reader, log, ct, 2_000_000);
        foreach (var r in fs.Recordings) found?.Invoke(r);

        // Quick mode stops after the index pass: nothing is carved, so the scanned range stays 0
        // to 0 and the fragment count is the index hit count.
        if (options.Mode == ScanMode.Quick)
        {
            var quick = new ScanResult
            {
                SourceName = src.DisplayName,
                Mode = ScanMode.Quick,
                ScannedFrom = 0,
                ScannedTo = 0,
                Completed = true,
                FragmentsFound = fs.Recordings.Count
            };
            foreach (var r in fs.Recordings) quick.Recordings.Add(r);
            quick.Recorders.AddRange(analysis.Recorders);
            log?.Info(nameof(ScanPipeline), $"Quick {fs.Recordings.Count} MP4 in index, {fs.FilesListed} files ." + (fs.Volumes.Count == 0 ? " SquashFS-Header" : ""));
            return quick;
        }

        var result = scanner.Run(progress, ct, pause);
        if (fs.Recordings.Count > 0)
        {
            var merged = FileSystemScanner.Merge(fs.Recordings, result.Recordings);
            // How many recordings the merge added beyond the carved set; it is clamped at zero
            // only for the log message.
            var extra = merged.Count - result.Recordings.Count;
            result.Recordings.Clear(); result.Recordings.AddRange(merged);
            log?.Info(nameof(ScanPipeline), $"{fs.Recordings.Count} Index MP4 {Math.Max(0, extra)} have been added in the carving scan.");
        }
        // Recorders from the disk analysis are added only for families the carving scan did not
        // already report.
        foreach (var r in analysis.Recorders)
            if (!result.Recorders.Any(x => x.Family == r.Family)) result.Recorders.Add(r);
        return result;
    }
}
