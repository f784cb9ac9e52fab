/*
 * Gathers a case's details, the source drive's identity, optional analysis, scan and imaging
 * results, export outcomes per recording and evidence entries into one immutable object. Only Case
 * must be set; the other members default to empty strings, empty lists or branding values.
 */
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Export;
using VelteRio.Recovery;

namespace VelteRio.Reports;

/// <summary>Everything a case report needs, independent of the document library and of the host type.</summary>
public sealed class CaseReport
{
    public required CaseInfo Case { get; init; }
    public string SourceName { get; init; } = "";
    public string SourceModel { get; init; } = "";
    public string SourceSerial { get; init; } = "";
    public long SourceBytes { get; init; }
    public int SectorSize { get; init; } = 512;
    public DiskAnalysis? Analysis { get; init; }
    public ScanResult? Scan { get; init; }
    public ImagingResult? Imaging { get; init; }
    public IReadOnlyList<(Recording Recording, ExportOutcome Outcome)> Exports { get; init; } = Array.Empty<(Recording, ExportOutcome)>();
    public IReadOnlyList<EvidenceEntry> Evidence { get; init; } = Array.Empty<EvidenceEntry>();
    public string Edition { get; init; } = Branding.EditionFooter;
    /// <summary>
    /// Local time taken when the object is constructed, unless the caller supplies one.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.Now;
    public string SoftwareVersion { get; init; } = Branding.Version;
}
