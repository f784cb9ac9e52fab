using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Pdf.Advanced;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Export;
using VelteRio.Recovery;
using VelteRio.Reports;

namespace VelteRio.Tests;

public class ReportTests
{
    private static CaseReport Report(out ExportOutcome outcome)
    {
        var disk = new FootageDisk();
        using var src = new MemorySource(disk.Bytes);
        var analysis = DiskAnalyzer.Analyze(src);
        var scan = ScanPipeline.Run(src, new ScanOptions(), analysis);
        var rec = scan.Recordings[0];
        // Quotes and a comma exercise CSV quoting: the field must come out as "camera ""lobby"",
        // north".
        rec.Notes.Add("camera \"lobby\", north");
        outcome = new RecordingExporter(src, new SourceReader(new SafeReader(src)), new EvidenceLog())
            .Export(rec, TestFiles.NewFolder(), ExportFormats.Original);
        var log = new EvidenceLog();
        log.Info("scan", "done");
        return new CaseReport
        {
            Case = new CaseInfo { CaseNumber = "CASE-2024-017", CustomerName = "Ålesund café" },
            SourceName = "disk.img", SourceBytes = src.Length, Analysis = analysis, Scan = scan,
            Exports = [(rec, outcome)], Evidence = log.Entries,
        };
    }

    [Fact]
    public void WriteAllWritesPdfHtmlCsvAndJsonOfTheCase()
    {
        var report = Report(out _);
        // A recording with no date, channel or times must still get a row in each format.
        report.Scan!.Recordings.Add(new Recording { Id = "REC-UNDATED", Extents = [new Extent(512, 4096)] });
        var files = ReportWriter.WriteAll(report, TestFiles.NewFolder(), ReportFormats.All);

        Assert.Equal([".pdf", ".html", ".csv", ".json"], files.Select(Path.GetExtension));
        // The renderer shows a line word by word, so the text is compared without spaces.
        var pdfText = PdfText(files[0]);
        Assert.Contains("CASE-2024-017", pdfText);
        Assert.Contains(report.Scan!.Recordings[0].Id, pdfText);
        Assert.Contains("Ålesundcafé", pdfText);

        var html = File.ReadAllText(files[1]);
        // Each recording must appear in exactly one table row.
        Assert.All(report.Scan.Recordings, r => Assert.Single(Regex.Matches(html, $"<tr><td>{r.Id}</td><td>{r.ChannelLabel}</td>")));
        var csv = File.ReadAllLines(files[2]);
        // The header plus one row per recording.
        Assert.Equal(report.Scan.Recordings.Count + 1, csv.Length);
        Assert.EndsWith("camera \"\"lobby\"\", north\"", csv[1]);
        // Date, Start, End, DurationSeconds: the day of a dated recording, nothing for an undated one.
        Assert.Equal("2024-05-17", csv[1].Split(',')[3]);
        // Splitting on commas holds for these columns only because Notes, which contains a comma,
        // comes last.
        Assert.Equal(["", "", "", ""], csv[^1].Split(',')[3..7]);
        var json = File.ReadAllText(files[3]);
        Assert.Contains("CASE-2024-017", json);
        Assert.Contains("\"schema\": \"velterio-case-report-v1\"", json);
        Assert.Contains($"report generated {report.GeneratedAt:yyyy-MM-dd HH:mm}", html);
        // The page footer, with its spaces dropped.
        Assert.Contains("Page1of", pdfText);
        // One checksum line for each of the four report files.
        Assert.Equal(4, File.ReadAllLines(Path.Combine(Path.GetDirectoryName(files[0])!, "SHA256SUMS.txt")).Length);
    }

    [Fact]
    public void CaseStoreRoundTripsACaseAndItsSavedScan()
    {
        var store = new CaseStore(TestFiles.NewFolder());
        var (info, log, folder) = store.Create(new CaseInfo { CustomerName = "Police" });
        var scan = new ScanResult { SourceName = "disk.img", Mode = ScanMode.Deep, Completed = true };
        scan.Recordings.Add(new Recording { Id = "REC0001", Extents = [new Extent(512, 4096)], Notes = { "note" } });
        CaseStore.SaveScan(folder, scan, "first");

        var (opened, _, openedFolder) = store.Open(info.CaseNumber);
        // Exactly one saved scan is expected in the Scans folder.
        var saved = CaseStore.LoadScan(Directory.GetFiles(Path.Combine(openedFolder, "Scans")).Single())!;

        Assert.Equal("Police", opened.CustomerName);
        Assert.Equal(info.CaseNumber, Assert.Single(store.List()).CaseNumber);
        Assert.Equal([new Extent(512, 4096)], Assert.Single(saved.Recordings).Extents);
        Assert.Equal(["note"], saved.Recordings[0].Notes);
        // Creating the case and saving a scan must leave a log whose chain verifies.
        Assert.Null(EvidenceLog.Verify(Path.Combine(folder, EvidenceLog.FileName)));
    }

    /// <summary>The text a PDF shows: each shown glyph string mapped back through its font's ToUnicode map.</summary>
    private static string PdfText(string path)
    {
        var text = new StringBuilder();
        foreach (PdfPage page in PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly).Pages)
        {
            var fonts = page.Resources.Elements.GetDictionary("/Font")!;
            var maps = fonts.Elements.Keys.ToDictionary(k => k, k => ToUnicode(fonts.Elements.GetDictionary(k)!));
            var map = new Dictionary<int, string>();
            void Walk(CObject o)
            {
                // Glyph codes are two bytes, high byte first. A code missing from the font's map
                // reads as "?".
                if (o is CString s)
                    for (int i = 0; i + 1 < s.Value.Length; i += 2) text.Append(map.GetValueOrDefault(s.Value[i] << 8 | s.Value[i + 1], "?"));
                else if (o is CSequence seq) foreach (var c in seq) Walk(c);
                else if (o is COperator op)
                {
                    // Tf selects the font, named by its first operand, for the strings that
                    // follow.
                    if (op.Name == "Tf") map = maps[((CName)op.Operands[0]).Name];
                    foreach (var c in op.Operands) Walk(c);
                }
            }
            Walk(ContentReader.ReadContent(page));
        }
        return text.ToString();
    }

    private static Dictionary<int, string> ToUnicode(PdfDictionary font)
    {
        var map = new Dictionary<int, string>();
        // A font without a ToUnicode stream gets an empty map, so all its glyphs read "?".
        if (font.Elements["/ToUnicode"] is not PdfReference { Value: PdfDictionary cmap }) return map;
        // Only ranges written as three hex groups back to back are read. Each code lo..hi maps to
        // dst + (code - lo), e.g. <0003><0005><0041> gives 3→A, 4→B, 5→C.
        foreach (Match m in Regex.Matches(Encoding.ASCII.GetString(cmap.Stream.UnfilteredValue), @"<([0-9A-Fa-f]+)><([0-9A-Fa-f]+)><([0-9A-Fa-f]+)>"))
        {
            int Hex(int g) => int.Parse(m.Groups[g].Value, NumberStyles.HexNumber);
            for (int code = Hex(1); code <= Hex(2); code++) map[code] = char.ConvertFromUtf32(Hex(3) + code - Hex(1));
        }
        return map;
    }
}
