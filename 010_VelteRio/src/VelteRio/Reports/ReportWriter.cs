/*
 * Writes a case report in the requested formats, plus a register of SHA-256 hashes for the files
 * it created. WriteAll picks one folder per report, named from the case number and the generation
 * time, writes each selected format into it, and then hashes the written files into a register
 * that is written last. ToHtml and BuildDocument both walk the same sections from
 * ReportLayout.Build: title, facts, tone-coloured tables, notes and paragraphs. RecordingsCsv and
 * ToJson read the CaseReport directly. PDF rendering runs under one static lock, and LogoBytes
 * feeds the logo to both the HTML and the PDF output.
 */
using System.Net;
using System.Text;

using App.Fonts;
using VelteRio.Core;
using VelteRio.Core.Safety;
using VelteRio.Disk;
using VelteRio.Export;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

using Strings;

namespace VelteRio.Reports;

/// <summary>Выпуск отчёта дела в форматах PDF, HTML, CSV и JSON вместе с реестром SHA-256
/// созданных файлов.</summary>
public static class ReportWriter
{
    /// <summary>Заголовок отчёта (вкладка и шапка PDF).</summary>
    public const string Title = "CCTV / DVR Recovery Report";

    /// <summary>Логотип для печатных страниц из ресурса сборки; null, если ресурса нет.</summary>
    public static byte[]? LogoBytes()
    {
        // Every call reads the embedded resource again, so ToHtml and BuildDocument each do their
        // own read. The resource stream is disposed by the using, and the copied bytes are
        // returned as a new array.
        using var s = typeof(ReportWriter).Assembly.GetManifestResourceStream(StringTable.GetString160());
        // With no such resource the callers simply leave the logo out.
        if (s is null) return null;
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Пишет отчёты в подпапку <paramref name="reportsFolder"/> и реестр SHA-256
    /// созданных файлов. Возвращает пути созданных файлов.</summary>
    public static IReadOnlyList<string> WriteAll(CaseReport report, string reportsFolder,
                                                 ReportFormats formats)
    {
        // The stem joins the case number, a separator and GeneratedAt in a fixed format. It is
        // passed through SanitizeFileName because the case number comes from user data and becomes
        // both a folder name and a file name.
        var stem = PathSafety.SanitizeFileName(
            $"{report.Case.CaseNumber}{StringTable.GetString161()}{report.GeneratedAt.ToString(StringTable.GetString162())}",
            StringTable.GetString163());
        // Directory.CreateDirectory does nothing when the folder already exists, so the path from
        // UniquePath is the only thing that decides the target folder.
        var folder = PathSafety.UniquePath(Path.Combine(reportsFolder, stem));
        Directory.CreateDirectory(folder);

        // Paths are collected in the order PDF, HTML, CSV, JSON. This order is both the return
        // value and the line order of the hash register.
        var written = new List<string>();
        // Each flag is tested on its own, so any combination works. With no flags set, no report
        // is written, but an empty register is still created.
        if (formats.HasFlag(ReportFormats.Pdf))
        {
            var p = Path.Combine(folder, stem + StringTable.GetString164());
            WritePdf(report, p);
            written.Add(p);
        }

        if (formats.HasFlag(ReportFormats.Html))
        {
            var p = Path.Combine(folder, stem + StringTable.GetString165());
            File.WriteAllText(p, ToHtml(report), Encoding.UTF8);
            written.Add(p);
        }

        // CSV is skipped when there is no scan, even if it was requested, so it is then absent
        // from the returned list. Its file name is a fixed table value rather than built from the
        // stem.
        if (formats.HasFlag(ReportFormats.Csv) && report.Scan is not null)
        {
            var p = Path.Combine(folder, StringTable.GetString166());
            File.WriteAllText(p, RecordingsCsv(report), Encoding.UTF8);
            written.Add(p);
        }

        if (formats.HasFlag(ReportFormats.Json))
        {
            var p = Path.Combine(folder, stem + StringTable.GetString159());
            File.WriteAllText(p, ToJson(report), Encoding.UTF8);
            written.Add(p);
        }

        // Each register line holds the hash, a separator and only the file name, since every
        // listed file sits in the same folder. The register itself is neither listed nor hashed.
        var sb = new StringBuilder();
        foreach (var f in written)
            sb.Append($"{RecordingExporter.Sha256File(f)}{StringTable.GetString167()}{Path.GetFileName(f)}{StringTable.GetString168()}");
        // WriteAllText without an encoding argument writes UTF-8 without a BOM, and it overwrites
        // a register file of that name if one exists.
        File.WriteAllText(Path.Combine(folder, StringTable.GetString169()), sb.ToString());
        return written;
    }

    // ---------- одностраничный отчёт (HTML) ----------

    /// <summary>Самодостаточный одностраничный HTML-отчёт (логотип встроен в страницу).</summary>
    public static string ToHtml(CaseReport r)
    {
        // The page is built by appending fixed fragments from the string table. Only values taken
        // from the report pass through EncodeHtml.
        var h = new StringBuilder();
        h.Append(StringTable.GetString170());
        h.Append(StringTable.GetString171());
        h.Append($"{StringTable.GetString172()}{EncodeHtml(StringTable.GetString173())}{StringTable.GetString174()}{EncodeHtml(r.Case.CaseNumber)}{StringTable.GetString175()}");
        h.Append(StringTable.GetString176());
        h.Append(StringTable.GetString177());
        h.Append(StringTable.GetString178());
        h.Append(StringTable.GetString179());
        h.Append(StringTable.GetString180());
        h.Append(StringTable.GetString181());
        // The logo is inlined as base64 so the single HTML file needs no external image.
        if (LogoBytes() is { } logo)
            h.Append($"{StringTable.GetString182()}{Convert.ToBase64String(logo)}{StringTable.GetString183()}");
        h.Append(StringTable.GetString184());
        h.Append($"{StringTable.GetString185()}{EncodeHtml(StringTable.GetString173())}{StringTable.GetString186()}{EncodeHtml(StringTable.GetString28())}{StringTable.GetString187()}{EncodeHtml(r.Case.CaseNumber)}{StringTable.GetString188()}");
        // An extra fragment is added only when Edition equals this table value. The same test in
        // BuildDocument adds a matching line to the PDF.
        if (r.Edition == StringTable.GetString4())
            h.Append(StringTable.GetString189());

        foreach (var sec in ReportLayout.Build(r))
        {
            h.Append($"{StringTable.GetString190()}{EncodeHtml(sec.Title)}{StringTable.GetString191()}");
            // Sections without facts get no facts list at all, rather than an empty one.
            if (sec.Facts.Count > 0)
            {
                h.Append(StringTable.GetString192());
                foreach (var (k, v) in sec.Facts)
                    h.Append($"{StringTable.GetString193()}{EncodeHtml(k)}{StringTable.GetString194()}{EncodeHtml(v)}{StringTable.GetString195()}");
                h.Append(StringTable.GetString196());
            }

            foreach (var t in sec.Tables)
            {
                h.Append(StringTable.GetString197());
                foreach (var col in t.Headers) h.Append($"{StringTable.GetString198()}{EncodeHtml(col)}{StringTable.GetString199()}");
                h.Append(StringTable.GetString200());
                foreach (var row in t.Rows)
                {
                    h.Append(StringTable.GetString201());
                    // For a non-normal cell, the tone's enum name is written into the markup as is
                    // and is not encoded. Normal cells get only the plain wrapper.
                    foreach (var cell in row)
                        h.Append(cell.Tone == CellTone.Normal
                            ? StringTable.GetString204() + EncodeHtml(cell.Text) + StringTable.GetString203()
                            : $"{StringTable.GetString202()}{cell.Tone}{StringTable.GetString183()}{EncodeHtml(cell.Text)}{StringTable.GetString203()}");
                    h.Append(StringTable.GetString200());
                }

                h.Append(StringTable.GetString196());
                // A table note uses the same wrapper as section paragraphs.
                if (t.Note is not null) h.Append($"{StringTable.GetString205()}{EncodeHtml(t.Note)}{StringTable.GetString206()}");
            }

            foreach (var p in sec.Paragraphs)
                h.Append($"{StringTable.GetString205()}{EncodeHtml(p)}{StringTable.GetString206()}");
        }

        // The closing fragment carries the generation time, the schema value and the software
        // version. Both r.SoftwareVersion and the fixed texts are encoded.
        h.Append(
            $"{StringTable.GetString207()}{EncodeHtml(StringTable.GetString208())}{StringTable.GetString209()}{EncodeHtml(StringTable.GetString210())}{StringTable.GetString211()}" +
            $"{r.GeneratedAt.ToString(StringTable.GetString26())}{StringTable.GetString212()}{EncodeHtml(StringTable.GetString28())}{StringTable.GetString29()}{EncodeHtml(r.SoftwareVersion)}{StringTable.GetString213()}");
        return h.ToString();
    }

    /// <summary>Сводная таблица записей дела в CSV: по строке на запись.</summary>
    public static string RecordingsCsv(CaseReport r)
    {
        // The builder starts with the header row, so a report without recordings still yields a
        // header-only CSV.
        var sb = new StringBuilder(StringTable.GetString214());
        // A null Scan is treated as an empty list.
        foreach (var c in r.Scan?.Recordings ?? [])
        {
            // Cell order must match the header row. Each missing optional value becomes the same
            // placeholder. The sector column divides SourceOffset by SectorSize clamped to at
            // least 1, so a zero size cannot divide by zero; offset 1048576 with 512-byte sectors
            // gives 2048, and with size 0 gives 1048576.
            var cells = new[]
            {
                c.Id, c.Container.ToString(), c.ChannelLabel,
                c.Start?.ToString(StringTable.GetString24()) ?? StringTable.GetString3(),
                c.Start?.ToString(StringTable.GetString216()) ?? StringTable.GetString3(),
                c.End?.ToString(StringTable.GetString216()) ?? StringTable.GetString3(),
                c.Duration?.TotalSeconds.ToString(StringTable.GetString217()) ?? StringTable.GetString3(),
                c.TotalBytes.ToString(), ReportLayout.CodecName(c), c.Resolution,
                c.Fps?.ToString(StringTable.GetString218()) ?? StringTable.GetString3(), c.FrameCount.ToString(),
                c.KeyFrameCount.ToString(), ReportLayout.StatusName(c.Status),
                c.Confidence.ToString(), (c.SourceOffset / Math.Max(1, r.SectorSize)).ToString(),
                c.SourceOffset.ToString(), string.Join(StringTable.GetString29(), c.Extents.Select(e => e.ToString())),
                c.Reconstructed ? StringTable.GetString220() : StringTable.GetString219(), c.UnreadableBytes.ToString(),
                string.Join(StringTable.GetString221(), c.Notes)
            };
            // Each cell goes through CsvText.Cell before the cells are joined, and every row ends
            // with the same terminator used in the register.
            sb.Append(string.Join(StringTable.GetString215(), cells.Select(CsvText.Cell))).Append(StringTable.GetString168());
        }

        return sb.ToString();
    }

    // ---------- JSON ----------

    /// <summary>Полный снимок дела в JSON. Перечисления — именами.</summary>
    public static string ToJson(CaseReport r)
    {
        // The anonymous object fixes the JSON property names exactly as written here. @case is
        // needed because case is a keyword.
        var snapshot = new
        {
            schema = StringTable.GetString28(),
            softwareVersion = r.SoftwareVersion,
            edition = r.Edition,
            generatedAt = r.GeneratedAt,
            @case = r.Case,
            source = new { name = r.SourceName, model = r.SourceModel, serial = r.SourceSerial, bytes = r.SourceBytes },
            analysis = r.Analysis is null ? null : new
            {
                r.Analysis.Layout.Table, r.Analysis.Layout.Partitions, recorders = r.Analysis.Recorders,
                findings = r.Analysis.Findings
            },
            scan = r.Scan,
            imaging = r.Imaging,
            exports = r.Exports.Select(e => new { recording = e.Recording.Id, e.Outcome.Status, e.Outcome.Files, e.Outcome.Problems }),
            lastEvidenceHash = r.Evidence.Count > 0 ? r.Evidence[^1].Hash : null
        };
        // JsonStringEnumConverter writes enums by name. A fresh options object is built on every
        // call.
        return System.Text.Json.JsonSerializer.Serialize(snapshot, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        });
    }

    /// <summary>HTML-кодирование (как <see cref="WebUtility.HtmlEncode(string)"/>) для текста
    /// протокола. Значения с диска — недоверенные.</summary>
    internal static string EncodeHtml(string s) => WebUtility.HtmlEncode(s);

    // ---------- PDF ----------

    private static readonly Color Accent = new(30, 86, 217);
    /// <summary>
    /// This palette is used only by BuildDocument: Ink for titles and headings, Muted for secondary
    /// text, Line for table borders, TintBg for header rows, and Good, Warn and Bad for the cell
    /// tones.
    /// </summary>
    private static readonly Color Ink = new(11, 41, 90);
    private static readonly Color Text = new(15, 23, 42);
    private static readonly Color Muted = new(100, 116, 139);
    private static readonly Color Line = new(226, 232, 240);
    private static readonly Color TintBg = new(230, 238, 255);
    private static readonly Color Good = new(16, 124, 65);
    private static readonly Color Bad = new(200, 50, 43);
    private static readonly Color Warn = new(180, 95, 6);

    /// <summary>
    /// The lock is static, so it serialises PDF output across all callers and reports.
    /// </summary>
    private static readonly object RenderLock = new();

    /// <summary>Рендеринг PDF-отчёта.</summary>
    /// <remarks>
    /// Вызовы сериализуются внутренней блокировкой.
    /// </remarks>
    public static void WritePdf(CaseReport r, string path)
    {
        // The lock covers the whole job: font resolver setup, the static ImageSourceImpl
        // assignment in BuildDocument, the render and the save.
        lock (RenderLock) WritePdfCore(r, path);
    }

    private static void WritePdfCore(CaseReport r, string path)
    {
        // The font resolver is ensured before any document is built or rendered.
        SystemFontResolver.EnsureFontResolver();
        var renderer = new PdfDocumentRenderer(true) { Document = BuildDocument(r) };
        renderer.RenderDocument();
        // The metadata is set on the rendered PdfDocument before it is saved.
        renderer.PdfDocument.Info.Title = $"{StringTable.GetString222()}{r.Case.CaseNumber}";
        renderer.PdfDocument.Info.Author = StringTable.GetString223();
        renderer.PdfDocument.Info.Creator = $"{StringTable.GetString224()}{r.SoftwareVersion}";
        // CreateNew — существующий файл не перезаписывается
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        // The false argument leaves the stream open, and the using declaration closes it.
        renderer.PdfDocument.Save(fs, false);
    }

    private static Document BuildDocument(CaseReport r)
    {
        var doc = new Document();
        // Styles are fetched by name, and the fonts and colours set here are the defaults for all
        // other text.
        var normal = doc.Styles[StringTable.GetString225()];
        normal.Font.Name = StringTable.GetString226();
        normal.Font.Size = 8.5;
        normal.Font.Color = Text;
        var heading = doc.Styles[StringTable.GetString227()];
        heading.Font.Size = 12.5;
        heading.Font.Bold = true;
        heading.Font.Color = Ink;
        heading.ParagraphFormat.SpaceBefore = Unit.FromPoint(14);
        heading.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
        // KeepWithNext keeps a heading on the same page as the content that follows it.
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.Borders.Bottom.Width = 1.2;
        heading.ParagraphFormat.Borders.Bottom.Color = Accent;

        var section = doc.AddSection();
        var ps = section.PageSetup;
        ps.PageFormat = PageFormat.A4;
        ps.Orientation = Orientation.Landscape;
        ps.TopMargin = Unit.FromCentimeter(2.0);
        ps.BottomMargin = Unit.FromCentimeter(1.8);
        ps.LeftMargin = ps.RightMargin = Unit.FromCentimeter(1.5);
        // A4 landscape is 29.7 cm wide, and 1.5 cm margins on each side leave 26.7 cm, about
        // 756.85 pt. All column widths are fractions of this value.
        double contentW = Unit.FromCentimeter(26.7).Point;

        var header = section.Headers.Primary.AddParagraph(
            $"{StringTable.GetString223()}{StringTable.GetString209()}{StringTable.GetString28()}{StringTable.GetString209()}{StringTable.GetString173()}{StringTable.GetString187()}{r.Case.CaseNumber}");
        header.Format.Font.Size = 7.0;
        header.Format.Font.Color = Muted;
        var footerP = section.Footers.Primary.AddParagraph();
        footerP.Format.Font.Size = 7.0;
        footerP.Format.Font.Color = Muted;
        footerP.AddText(StringTable.GetString228());
        // The footer reads fixed text, the page field, more text and the page-count field.
        footerP.AddPageField();
        footerP.AddText(StringTable.GetString98());
        footerP.AddNumPagesField();

        if (LogoBytes() is { } logo)
        {
            // The image is handed over as its bytes, so no temporary file is written.
            MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.ImageSourceImpl ??=
                new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            // FromBinary takes a name and a delegate that returns the logo bytes already loaded.
            var img = section.AddImage(MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.FromBinary(StringTable.GetString229(), () => logo));
            img.Width = Unit.FromCentimeter(10.0);
        }

        var title = section.AddParagraph(StringTable.GetString173());
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        title.Format.Font.Color = Ink;
        title.Format.SpaceBefore = Unit.FromPoint(6);
        section.AddParagraph($"{StringTable.GetString145()}{r.Case.CaseNumber}{StringTable.GetString230()}{r.GeneratedAt.ToString(StringTable.GetString231())}")
            .Format.Font.Color = Muted;
        if (r.Edition == StringTable.GetString4())
            section.AddParagraph(StringTable.GetString232()).Format.Font.Color = Warn;

        foreach (var sec in ReportLayout.Build(r))
        {
            // The heading style configured above is applied by name.
            section.AddParagraph(sec.Title, StringTable.GetString227());
            if (sec.Facts.Count > 0)
            {
                var t = section.AddTable();
                t.Borders.Width = 0.4;
                t.Borders.Color = Line;
                // The facts table splits the width 25/75: about 189.2 pt for keys and 567.6 pt for
                // values.
                t.AddColumn(Unit.FromPoint(contentW * 0.25));
                t.AddColumn(Unit.FromPoint(contentW * 0.75));
                foreach (var (k, v) in sec.Facts)
                {
                    var row = t.AddRow();
                    row.Cells[0].AddParagraph(k).Format.Font.Color = Muted;
                    row.Cells[1].AddParagraph(Wrap(v));
                }
            }

            foreach (var tbl in sec.Tables)
            {
                var t = section.AddTable();
                t.Borders.Width = 0.4;
                t.Borders.Color = Line;
                // Columns come from Widths, so Headers must not outnumber Widths, because each
                // header writes into the cell at its own index.
                foreach (var w in tbl.Widths) t.AddColumn(Unit.FromPoint(contentW * w));
                var headerRow = t.AddRow();
                // HeadingFormat repeats the header row on every page the table spans.
                headerRow.HeadingFormat = true;
                headerRow.Shading.Color = TintBg;
                for (int i = 0; i < tbl.Headers.Count; i++)
                {
                    var p = headerRow.Cells[i].AddParagraph(tbl.Headers[i]);
                    p.Format.Font.Bold = true;
                    p.Format.Font.Color = Ink;
                }

                foreach (var row in tbl.Rows)
                {
                    var bodyRow = t.AddRow();
                    // Cells beyond the header count are dropped, and short rows leave their
                    // trailing cells empty.
                    for (int i = 0; i < row.Count && i < tbl.Headers.Count; i++)
                    {
                        var p = bodyRow.Cells[i].AddParagraph(Wrap(row[i].Text));
                        p.Format.Font.Size = 7.5;
                        if (row[i].Tone != CellTone.Normal)
                        {
                            p.Format.Font.Color = row[i].Tone switch
                            {
                                CellTone.Good => Good,
                                CellTone.Warn => Warn,
                                CellTone.Bad => Bad,
                                _ => Muted
                            };
                            // Muted cells keep normal weight, while Good, Warn, Bad and any
                            // unmatched tone are bold. An unmatched tone falls back to the Muted
                            // colour.
                            p.Format.Font.Bold = row[i].Tone != CellTone.Muted;
                        }
                    }
                }

                if (tbl.Note is not null)
                {
                    var pn = section.AddParagraph(tbl.Note);
                    pn.Format.Font.Color = Muted;
                    pn.Format.Font.Size = 7.5;
                }
            }

            foreach (var p in sec.Paragraphs)
            {
                var pp = section.AddParagraph(p);
                pp.Format.Font.Color = Muted;
                pp.Format.Font.Size = 7.5;
                pp.Format.SpaceBefore = Unit.FromPoint(3);
            }
        }

        return doc;
    }

    /// <summary>PDFsharp не переносит длинные слова без пробелов (ключи, хэши) — вставляет
    /// мягкие переносы, чтобы они не вылезали за колонку таблицы.</summary>
    private static string Wrap(string s)
    {
        // Short strings, and any string that contains a space, are returned unchanged, because the
        // renderer can already break them.
        if (s.Length <= 40 || s.Contains(' ')) return s;
        const int chunk = 16;
        // Longer strings are cut into 16-character pieces joined by the table separator. A
        // 64-character hash gives (64+15)/16 = 4 pieces, and a 45-character key gives 16, 16 and
        // 13.
        return string.Join(StringTable.GetString233(), Enumerable.Range(0, (s.Length + chunk - 1) / chunk)
            .Select(i => s.Substring(i * chunk, Math.Min(chunk, s.Length - i * chunk))));
    }
}
