/*
 * Turns a CaseReport into the ordered sections of a printed case report. The case facts, device
 * details and support table are always present; acquisition, analysis, scan with its recordings
 * table, exports and the activity log appear only when their data exists. Build reads each part of
 * the report model and formats values through ReportText strings and Units. Key/value rows pass
 * through Kv, which drops blank values. Each table row is an array of ReportCell whose tone comes
 * from status, confidence or log level. The small public name helpers can also be used on their
 * own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.FileSystems;

namespace VelteRio.Reports;

/// <summary>
/// The report as an ordered list of <see cref="ReportSection"/> objects.
/// </summary>
public static class ReportLayout
{
    /// <summary>
    /// Maximum rows emitted for any one table, so a pathological recording list
    /// cannot produce an unreadably large report.
    /// </summary>
    public const int MaxRows = 2000;

    /// <summary>
    /// Builds the sections of a case report.
    /// </summary>
    public static IReadOnlyList<ReportSection> Build(CaseReport r)
    {
        // Sections are appended in the order they are to appear, and the returned list keeps that
        // order.
        var sections = new List<ReportSection>();
        var c = r.Case;

        // Kv omits any field whose value is null, empty or whitespace, so a blank engineer or
        // customer name removes that row instead of printing it empty. The program line places the
        // version and edition between fixed ReportText pieces.
        sections.Add(new ReportSection(ReportText.Section_Case, Kv(
            (ReportText.F_CaseNumber, c.CaseNumber),
            (ReportText.F_Customer, c.CustomerName),
            (ReportText.F_Engineer, c.Engineer),
            (ReportText.F_RecoveryDate, c.RecoveryDate.ToString(ReportText.DateTimeFormat)),
            (ReportText.F_ReportGenerated, r.GeneratedAt.ToString(ReportText.GeneratedFormat)),
            (ReportText.F_Program, ReportText.Program
                + ReportText.Field_ProgramVersion + r.SoftwareVersion
                + ReportText.Field_ProgramEdition + r.Edition + ReportText.Field_ProgramSuffix)),
            Array.Empty<ReportTable>(),
            // The investigator's notes are printed with the case facts.
            c.Notes.Length > 0 ? [ReportText.F_Notes + c.Notes] : Array.Empty<string>()));

        // Drive model and serial prefer the case values and fall back to what was read from the
        // source. Capacity uses the source byte count when it is positive, adding the exact number
        // and the sector size. Otherwise it uses the case capacity if positive, or else
        // NotReported. Each hash falls back to NotReported, so hash rows survive Kv even when
        // absent, and the hash caveat note is always attached.
        sections.Add(new ReportSection(ReportText.Section_Device, Kv(
            (ReportText.F_HeadlineConclusion, c.DeviceInformation),
            (ReportText.F_Manufacturer, c.RecorderManufacturer),
            (ReportText.F_Model, c.RecorderModel),
            (ReportText.F_Serial, c.RecorderSerial),
            (ReportText.F_DriveModel, Or(c.DriveModel, r.SourceModel)),
            (ReportText.F_DriveSerial, Or(c.DriveSerial, r.SourceSerial)),
            (ReportText.F_Capacity, r.SourceBytes > 0
                ? Units.Bytes(r.SourceBytes) + ReportText.Field_ProgramEdition + r.SourceBytes.ToString(ReportText.NumberFormat)
                    + ReportText.CapacitySectorPrefix + r.SectorSize + ReportText.CapacitySuffix
                : c.CapacityBytes > 0 ? Units.Bytes(c.CapacityBytes) : ReportText.NotReported),
            (ReportText.F_SourceImage, r.SourceName),
            (ReportText.F_SourceMd5, c.SourceMd5 ?? ReportText.NotReported),
            (ReportText.F_SourceSha1, c.SourceSha1 ?? ReportText.NotReported),
            (ReportText.F_SourceSha256, c.SourceSha256 ?? ReportText.NotReported),
            (ReportText.F_WorkingCopyMd5, c.ImageMd5 ?? ReportText.NotReported),
            (ReportText.F_WorkingCopySha1, c.ImageSha1 ?? ReportText.NotReported),
            (ReportText.F_WorkingCopySha256, c.ImageSha256 ?? ReportText.NotReported)),
            Array.Empty<ReportTable>(),
            [ReportText.Section_Device_HashCaveat]));

        var img = r.Imaging;
        // Acquisition appears only when imaging ran, and image files are listed by file name
        // without directories. Verification has three outcomes: no verified hashes yet, verified,
        // or a mismatch.
        if (img is not null)
            sections.Add(new ReportSection(ReportText.Section_Acquisition,
                Kv((ReportText.F_ImageFiles, string.Join(ReportText.ListSeparator, img.ImageFiles.Select(Path.GetFileName))),
                   (ReportText.F_BytesCopied, img.BytesImaged.ToString(ReportText.NumberFormat)),
                   (ReportText.F_Unreadable, img.UnreadableBytes.ToString(ReportText.NumberFormat) + ReportText.FilledSparse + img.BadRanges.ToString(ReportText.NumberFormat) + ReportText.BadRangesSuffix),
                   (ReportText.F_AcquisitionMd5, img.AcquisitionHashes.Md5),
                   (ReportText.F_AcquisitionSha1, img.AcquisitionHashes.Sha1),
                   (ReportText.F_AcquisitionSha256, img.AcquisitionHashes.Sha256),
                   (ReportText.F_WorkingCopyVerified, img.VerifiedImageHashes is null
                       ? ReportText.NotVerifiedYet
                       : img.Verified ? ReportText.Verified : ReportText.MismatchHalted),
                   (ReportText.F_Resumed, img.Resumed
                       ? ReportText.YesTailRecopied
                       : ReportText.FreshAcquisition)),
                Array.Empty<ReportTable>(),
                [ReportText.Section_Acquisition_ReadErrorsNote]));

        // Each partition lists geometry (start in sectors, size, kind) and its label; an unidentified
        // volume's kind is shown with a warning tone.
        var analysis = r.Analysis;
        if (analysis is not null)
        {
            // Start sector is the byte offset divided by the sector size, clamped to at least 1 so
            // a zero sector size cannot divide by zero. For example, an offset of 1048576 with
            // 512-byte sectors gives 2048. The label column falls back from volume label to
            // partition name to NotReported.
            var partitions = analysis.Layout.Partitions.Select(p => new[]
            {
                new ReportCell(p.Index.ToString(), CellTone.Normal),
                new ReportCell(p.TypeName, CellTone.Normal),
                new ReportCell((p.StartOffset / Math.Max(1, analysis.SectorSize)).ToString(ReportText.NumberFormat), CellTone.Normal),
                new ReportCell(Units.Bytes(p.Length), CellTone.Normal),
                new ReportCell(p.Volume.KindName, p.Volume.Kind == VolumeKind.Unknown ? CellTone.Warn : CellTone.Normal),
                new ReportCell(p.Volume.Label ?? p.Name ?? ReportText.NotReported, CellTone.Normal)
            }).ToList();
            // Each recorder detection shows its vendor and at most its first four evidence
            // descriptions, joined into one cell.
            var detections = analysis.Recorders.Select(d => new[]
            {
                new ReportCell(d.Vendor, CellTone.Normal),
                new ReportCell(string.Join(ReportText.TableJoin, d.Evidence.Take(4).Select(e => e.What)), CellTone.Normal)
            }).ToList();
            // The partition table is always present in this section, even with no partitions. Its
            // six fractions, one per header, sum to 1.
            var tables = new List<ReportTable>
            {
                new([ReportText.T_Col_Number, ReportText.T_Col_Type, ReportText.T_Col_StartSector, ReportText.T_Col_Size, ReportText.T_Col_Kind, ReportText.T_Col_Label],
                    partitions, [0.05, 0.22, 0.17, 0.13, 0.18, 0.25], null)
            };
            // The detection table is added only when some recorder was detected; otherwise the
            // section holds one table.
            if (detections.Count > 0)
                tables.Add(new ReportTable([ReportText.T_Col_DecoderFamily, ReportText.T_Col_EvidenceFound],
                    detections, [0.3, 0.7], null));
            // The analysis findings become the section's notes.
            sections.Add(new ReportSection(ReportText.Section_Analysis,
                Kv((ReportText.F_PartitionTable, analysis.Layout.Table.ToString()),
                   (ReportText.F_PartitionCount, analysis.Layout.Partitions.Count.ToString())),
                tables, analysis.Findings.ToList()));
        }

        var scan = r.Scan;
        // A scan yields two sections: a summary and a recordings table.
        if (scan is not null)
        {
            // The completion field shows Yes when the scan completed, otherwise the cancelled text
            // if it was cancelled, and otherwise the guard-stop text. Unreadable ranges print None
            // for a zero or negative byte count.
            sections.Add(new ReportSection(ReportText.Section_Scan, Kv(
                (ReportText.F_Mode, scan.Mode.ToString()),
                (ReportText.F_Range, ReportText.RangePrefix + scan.ScannedFrom.ToString(ReportText.NumberFormat)
                    + ReportText.RangeSeparator + scan.ScannedTo.ToString(ReportText.NumberFormat)),
                (ReportText.F_Completed, scan.Completed ? ReportText.Yes : scan.Cancelled ? ReportText.CancelledPartial : ReportText.StoppedByGuard),
                (ReportText.F_Elapsed, scan.Elapsed.ToString(ReportText.ElapsedFormat)),
                (ReportText.F_Fragments, scan.FragmentsFound.ToString(ReportText.NumberFormat)),
                (ReportText.F_Recordings, scan.Recordings.Count.ToString(ReportText.NumberFormat)),
                (ReportText.F_Reconstructed, scan.RecordingsReconstructed.ToString(ReportText.NumberFormat)),
                (ReportText.F_UnreadableRanges, scan.UnreadableBytes <= 0
                    ? ReportText.None
                    : Units.Bytes(scan.UnreadableBytes) + ReportText.FilledSparse + scan.BadRanges.ToString(ReportText.NumberFormat) + ReportText.BadRangesSuffix)),
                Array.Empty<ReportTable>(), Array.Empty<string>()));

            // Only the first MaxRows recordings become rows. Each row is built as eleven strings
            // and then wrapped as cells. Position 8 is the confidence column, toned by
            // ConfidenceTone. Position 9 is the status column, toned Good, Warn or Bad for
            // recovered, partial or failed, and Muted for any other status. Reordering the string
            // array would move these tones to the wrong columns. Date and start both come from
            // Start in different formats, and the offset is in sectors using the same clamp to 1.
            var rows = scan.Recordings.Take(MaxRows).Select(rec => new[]
            {
                rec.Id, rec.ChannelLabel,
                rec.Start?.ToString(ReportText.DateTimeFormat) ?? ReportText.NotReported,
                rec.Start?.ToString("HH:mm:ss") ?? ReportText.NotReported,
                rec.End?.ToString("HH:mm:ss") ?? ReportText.NotReported,
                rec.Duration?.ToString(ReportText.ElapsedFormat) ?? ReportText.NotReported,
                rec.Resolution, CodecName(rec), rec.Confidence.ToString(),
                StatusName(rec.Status), (rec.SourceOffset / Math.Max(1, r.SectorSize)).ToString(ReportText.NumberFormat)
            }.Select((v, i) => new ReportCell(v, i == 8 ? ConfidenceTone(rec.Confidence)
                    : i == 9 ? (rec.Status switch
                    {
                        RecordingStatus.Recovered => CellTone.Good,
                        RecordingStatus.RecoveredPartially => CellTone.Warn,
                        RecordingStatus.Failed => CellTone.Bad,
                        _ => CellTone.Muted
                    }) : CellTone.Normal)).ToArray()).ToList();

            // The caption is set only when recordings exceed MaxRows, stating the shown and total
            // counts; otherwise it is null. The duration and status columns reuse the F_Elapsed
            // and F_Completed labels from the summary. Both notes are attached whether or not the
            // scan finished.
            sections.Add(new ReportSection(ReportText.Section_Recordings,
                Array.Empty<(string, string)>(),
                new[] { new ReportTable(
                    new[] { ReportText.T_Col_Id, ReportText.T_Col_Channel, ReportText.T_Col_Date, ReportText.T_Col_Start, ReportText.T_Col_End,
                            ReportText.F_Elapsed, ReportText.T_Col_Resolution, ReportText.T_Col_Codec, ReportText.T_Col_Confidence, ReportText.F_Completed, ReportText.T_Col_OffsetSector },
                    rows,
                    new[] { 0.11, 0.07, 0.10, 0.08, 0.08, 0.08, 0.10, 0.08, 0.10, 0.11, 0.09 },
                    scan.Recordings.Count > MaxRows
                        ? ReportText.TruncatedPrefix + MaxRows.ToString(ReportText.NumberFormat) + ReportText.TruncatedMiddle
                            + scan.Recordings.Count.ToString(ReportText.NumberFormat) + ReportText.TruncatedSuffix
                        : null) },
                new[] { ReportText.PartialOrderNote, ReportText.PartialScanNote }));
        }

        // Exports appear only when at least one export is recorded.
        if (r.Exports.Count > 0)
        {
            // Rows are one per written file, not one per recording. The MaxRows cap is applied
            // after flattening, so it limits file rows across all exports together.
            var exportRows = r.Exports.SelectMany(e => e.Outcome.Files.Select(f => new[]
            {
                e.Recording.Id, f.Format, Path.GetFileName(f.Path), f.Bytes.ToString(ReportText.NumberFormat), f.Sha256, f.Note ?? ReportText.NotReported
            }.Select(v => new ReportCell(v, CellTone.Normal)).ToArray())).Take(MaxRows).ToList();
            // Every problem of every export becomes a note prefixed with its recording id. These
            // notes are placed after the fixed order note.
            var problems = r.Exports.SelectMany(e => e.Outcome.Problems
                .Select(p => e.Recording.Id + ReportText.ProblemSeparator + p)).ToList();
            // The copied count includes both full and partial recoveries, so it equals the sum of
            // the two rows after it. For example, 3 recovered and 2 partial give copied 5,
            // verified 3 and written-not-verified 2.
            sections.Add(new ReportSection(ReportText.Section_Exports, Kv(
                (ReportText.F_Copied, r.Exports.Count(e => e.Outcome.Status is RecordingStatus.Recovered or RecordingStatus.RecoveredPartially).ToString(ReportText.NumberFormat)),
                (ReportText.F_Verified, r.Exports.Count(e => e.Outcome.Status == RecordingStatus.Recovered).ToString(ReportText.NumberFormat)),
                (ReportText.Status_WrittenNotVerified, r.Exports.Count(e => e.Outcome.Status == RecordingStatus.RecoveredPartially).ToString(ReportText.NumberFormat))),
                new[] { new ReportTable(
                    new[] { ReportText.T_Col_RecordingId, ReportText.T_Col_Format, ReportText.T_Col_File, ReportText.T_Col_Bytes, ReportText.T_Col_Sha256, ReportText.T_Col_Note },
                    exportRows,
                    new[] { 0.11, 0.07, 0.20, 0.09, 0.33, 0.20 }, null) },
                problems.Prepend(ReportText.ExportsOnlyOrderNote).ToList()));
        }

        // The support table is always emitted, whatever was found. It lists every registered
        // plugin, and plugins with SupportLevel.RequiresSamples are shown in a warning tone.
        sections.Add(new ReportSection(ReportText.Section_Support,
            Array.Empty<(string, string)>(),
            new[] { new ReportTable(
                new[] { ReportText.T_Col_Vendor, ReportText.T_Col_Level, ReportText.T_Col_SupportNote },
                DvrRegistry.Plugins.Select(p => new[]
                {
                    new ReportCell(p.Vendor, CellTone.Normal),
                    new ReportCell(LevelName(p.Level), p.Level == SupportLevel.RequiresSamples ? CellTone.Warn : CellTone.Normal),
                    new ReportCell(p.SupportNote, CellTone.Normal)
                }).ToList(),
                new[] { 0.16, 0.20, 0.64 }, null) },
            Array.Empty<string>()));

        // The activity log appears only when there is at least one entry, which keeps the
        // last-entry lookup in its note in range.
        if (r.Evidence.Count > 0)
        {
            // Only the first 500 entries are shown, with times converted from UTC to local. Only
            // the message cell carries tone: Bad for errors, Warn for warnings, Normal otherwise.
            // The note cites the hash of the final entry even when the table stops at 500.
            var rows = r.Evidence.Take(500).Select(entry => new[]
            {
                entry.TimeUtc.ToLocalTime().ToString(ReportText.GeneratedFormat),
                entry.Category,
                entry.Message
            }.Select((v, i) => new ReportCell(v, i == 2
                ? entry.Level == EvidenceLevel.Error ? CellTone.Bad : entry.Level == EvidenceLevel.Warning ? CellTone.Warn : CellTone.Normal
                : CellTone.Normal)).ToArray()).ToList();

            // Say when the table is a prefix of the activity log instead of printing only its total.
            sections.Add(new ReportSection(ReportText.Section_ActivityLog,
                Array.Empty<(string, string)>(),
                new[] { new ReportTable(
                    new[] { ReportText.T_Col_Time, ReportText.T_Col_Category, ReportText.T_Col_Message },
                    rows,
                    new[] { 0.18, 0.12, 0.70 },
                    r.Evidence.Count > 500
                        ? ReportText.Activity_TruncatedPrefix + r.Evidence.Count.ToString(ReportText.NumberFormat) + ReportText.Activity_TruncatedSuffix
                        : null) },
                new[] { ReportText.ActivityLogNote + r.Evidence[^1].Hash + ReportText.ActivityLogNoteSuffix }));
        }

        // At minimum the list holds the case, device and support sections.
        return sections;
    }

    /// <summary>
    /// Two codecs get ReportText names, Unknown becomes NotReported, and any other value prints its
    /// enum name.
    /// </summary>
    public static string CodecName(Recording r) => r.Codec switch
    {
        VideoCodec.Mpeg4Part2 => ReportText.Codec_Mpeg4,
        VideoCodec.RawIframe => ReportText.Codec_Raw,
        VideoCodec.Unknown => ReportText.NotReported,
        _ => r.Codec.ToString()
    };

    /// <summary>
    /// Only partial recovery is renamed; every other status prints its enum name. Build uses this
    /// for the recordings status column.
    /// </summary>
    public static string StatusName(RecordingStatus s) => s == RecordingStatus.RecoveredPartially
        ? ReportText.Status_WrittenNotVerified
        : s.ToString();

    /// <summary>
    /// Any level other than the two named ones, including RequiresSamples, maps to Support_None.
    /// The support table separately tones RequiresSamples as a warning.
    /// </summary>
    public static string LevelName(SupportLevel l) => l switch
    {
        SupportLevel.NativeParserValidated => ReportText.Support_Decodable,
        SupportLevel.DetectionAndStreamCarving => ReportText.Support_Detected,
        _ => ReportText.Support_None
    };

    /// <summary>
    /// Excellent and Good map to Good, Partial and Fragmented to Warn, and every other confidence
    /// to Bad.
    /// </summary>
    private static CellTone ConfidenceTone(Confidence c) => c switch
    {
        Confidence.Excellent or Confidence.Good => CellTone.Good,
        Confidence.Partial or Confidence.Fragmented => CellTone.Warn,
        _ => CellTone.Bad
    };

    /// <summary>
    /// Returns primary when it is non-empty, otherwise fallback, or NotReported when fallback is
    /// null. An empty fallback string is returned as is, and Kv then drops that row.
    /// </summary>
    private static string Or(string primary, string? fallback) => primary.Length > 0 ? primary : fallback ?? ReportText.NotReported;

    /// <summary>
    /// Keeps the given order and filters out pairs whose value is null, empty or whitespace; labels
    /// are not checked.
    /// </summary>
    private static IReadOnlyList<(string Label, string Value)> Kv(params (string, string)[] f) =>
        f.Where(x => !string.IsNullOrWhiteSpace(x.Item2)).ToArray();
}
