using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Export;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

namespace VelteRio.Reports;

/// <summary>A single table cell with its tone; the only interpretation a table needs.</summary>
public sealed record ReportCell(string Text, CellTone Tone = CellTone.Normal);

/// <summary>A titled table: header labels, prepared rows, column widths, and an optional footnote.</summary>
public sealed record ReportTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<ReportCell>> Rows,
    IReadOnlyList<double> Widths,
    string? Note = null);

/// <summary>One numbered section of a court report, formatted before it reaches the page.</summary>
public sealed record ReportSection(
    string Title,
    IReadOnlyList<(string Key, string Value)> Facts,
    IReadOnlyList<ReportTable> Tables,
    IReadOnlyList<string> Paragraphs);
