/*
 * Parses a command word from the arguments and runs one read-only acquisition or recovery task
 * against an image file or a physical drive. Each command resolves its source and options from the
 * argument array, checks the needed licence features and the destination, then calls into the
 * disk, scan, export, imaging or licensing code. Results that scripts consume go to standard
 * output as text or indented JSON with enum names, while progress lines and the evidence log echo
 * go to standard error. Exit codes separate the outcomes: 0 success, 1 licence failure, 2 usage, 3
 * incomplete scan, 4 image verification mismatch, 5 damaged evidence log.
 */
namespace VelteRio.Cli;

using System.Text.Json;
using System.Text.Json.Serialization;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.Export;
using VelteRio.Licensing;
using VelteRio.Recovery;
using VelteRio.Reports;
using VelteRio.UI.ViewModels;

/// <summary>
/// Command line front end. Human readable logging and progress go to
/// standard error so standard output stays parseable.
/// </summary>
public static class Program
{
    /// <summary>
    /// Shared by every JSON read and write here, so a scan result saved by scan reads back in
    /// export with the same enum-as-name encoding.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static int Main(string[] args)
    {
        // With no arguments or any of the four help spellings, usage is printed and the exit code
        // is 2, the same as an unknown command.
        if (args.Length == 0 || args[0] is "help" or "--help" or "-h" or "/?")
        {
            return Help();
        }
        // The command word is compared lower-cased, so "SCAN" and "scan" match. Exceptions from
        // the handlers are not caught here.
        return args[0].ToLowerInvariant() switch
        {
            "disks" => Disks(),
            "dvr-list" => Plugins(),
            "dvr-detect" => Detect(args),
            "scan" => Scan(args),
            "export" => Export(args),
            "image" => Image(args),
            "hash" => Hash(args),
            "license" => License(args),
            "verify" => Verify(args),
            _ => Unknown(args[0]),
        };
    }

    // --- commands -------------------------------------------------------

    private static int Help()
    {
        Console.WriteLine($"{Branding.ProductName} {Branding.Version}  {Branding.Tagline}");
        Console.WriteLine(ReportText.Get("CliUsage"));
        return 2;
    }

    /// <summary>
    /// Returns the token after the first occurrence of the flag, or null when the flag is absent or
    /// is the last token. It does not check that the value is not itself a flag, so "--output
    /// --mode" yields "--mode".
    /// </summary>
    private static string? Arg(string[] args, string flag)
    {
        var i = Array.IndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static bool Flag(string[] args, string flag) => args.Contains(flag);

    /// <summary>Resolves the positional source argument: an image file or \\.\PhysicalDrive&lt;n&gt;.</summary>
    private static IReadOnlySource Source(string[] args)
    {
        // The source is always positional at args[1], directly after the command word.
        if (args.Length < 2)
        {
            throw new ArgumentException(ReportText.Get("CliSourceArgRequired"));
        }
        var s = args[1];
        // The prefix test ignores case. Everything after it must parse as an integer, so
        // \\.\PhysicalDrive3 opens disk 3 and a non-numeric suffix throws a FormatException.
        if (s.StartsWith(@"\\.\PhysicalDrive", StringComparison.OrdinalIgnoreCase))
        {
            // A physical drive is opened only when the acknowledgement flag appears anywhere in
            // the arguments.
            if (!Flag(args, "--i-understand-write-risk"))
            {
                throw new InvalidOperationException(ReportText.Get("CliPhysicalDriveBootNote"));
            }
            var number = int.Parse(s[@"\\.\PhysicalDrive".Length..]);
            return new PhysicalDiskSource(number);
        }
        // Any other text is treated as the path of an image file.
        return new ImageFileSource(s);
    }

    private static EvidenceLog Log(string? folder)
    {
        var log = folder is null ? new EvidenceLog() : new EvidenceLog(folder);
        // Every entry written to the evidence log is also echoed to standard error, which keeps
        // standard output free for results.
        log.Written += e => Console.Error.WriteLine(EvidenceLog.FormatLine(e));
        return log;
    }

    private static LicenseManager License()
    {
        return new LicenseManager(new LicenseStore(LicenseManager.DefaultFolder));
    }

    private static int Disks()
    {
        // Header and rows share the same widths and alignments, so the columns line up: 5, 36, 22,
        // right-aligned 12, then 10.
        Console.WriteLine(
            $"{ReportText.Get("DiskListColNumber"),-5} {ReportText.Get("DiskListColModel"),-36} {ReportText.Get("DiskListColSerial"),-22} " +
            $"{ReportText.Get("DiskListColCapacity"),12}  {ReportText.Get("DiskListColDrives"),-10} {ReportText.Get("DiskListColStatus")}");
        foreach (var d in DiskEnumerator.List())
        {
            Console.WriteLine(
                $"{d.Number,-5} {Truncate(d.Model, 36),-36} {Truncate(d.Serial ?? ReportText.Get("Dash"), 22),-22} " +
                $"{d.CapacityText,12}  {string.Join(' ', d.DriveLetters),-10} {d.ReadStatus}{(d.HoldsWindows ? ReportText.Get("WindowsOnDiskMarker") : ReportText.Get("Dash"))}");
        }
        return 0;
    }

    /// <summary>
    /// Keeps a string within max characters by cutting it to max - 1 and appending the ellipsis
    /// text. A 40-character model with max 36 becomes 35 characters plus the ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..(max - 1)] + ReportText.Get("Ellipsis");

    private static int Detect(string[] args)
    {
        using var src = Source(args);
        var analysis = DiskAnalyzer.Analyze(src, Log(null));
        // Only analysis, no carving: the layout, detected recorders and findings are printed as
        // one JSON object.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            Source = analysis.Source,
            analysis.Length,
            analysis.SectorSize,
            analysis.Layout.Table,
            Partitions = analysis.Layout.Partitions,
            Recorders = analysis.Recorders,
            analysis.Findings,
        }, Json));
        return 0;
    }

    private static int Scan(string[] args)
    {
        var output = Arg(args, "--output") ?? throw new ArgumentException(ReportText.Get("CliOutputRequired"));
        using var src = Source(args);
        // The destination is vetted against the source before the folder exists, so a refused
        // output path is never created.
        var safetyReport = DestinationGuard.Check(src, output);
        if (safetyReport is not null)
        {
            throw new InvalidOperationException(safetyReport);
        }
        Directory.CreateDirectory(output);

        // The mode name is parsed without regard to case and defaults to Deep. An unknown name
        // throws an ArgumentException.
        var mode = Enum.Parse<ScanMode>(Arg(args, "--mode") ?? ScanMode.Deep.ToString(), ignoreCase: true);
        var license = License();

        // custom signatures, each given as --sig NAME:MAGICHEX:EXT:SIZE
        var customs = args
            .Select((t, i) => (t, i))
            .Where(x => x.t == "--sig" && x.i + 1 < args.Length)
            .Select(x => ParseCustom(args[x.i + 1]))
            .ToList();
        // Raw carving or any --sig signature requires CustomScan. The check comes before any
        // analysis, so an unlicensed run reads nothing.
        if ((mode == ScanMode.Signature || customs.Count > 0) && !license.Allows(Feature.CustomScan))
        {
            throw new InvalidOperationException(LicenseManager.Explain(Feature.CustomScan));
        }

        // Defaults apply when a flag is absent: offset 0 with no end, 4 MiB blocks (4 * 1024 *
        // 1024 = 4,194,304 bytes), minimum 262,144 bytes (256 KiB), maximum 8L << 30 = 8 GiB, and
        // 2 read retries.
        var scan = new ScanOptions
        {
            Mode = mode,
            StartOffset = long.Parse(Arg(args, "--start") ?? "0"),
            EndOffset = Arg(args, "--end") is { } end ? long.Parse(end) : null,
            BlockBytes = int.Parse(Arg(args, "--block-mb") ?? "4") * 1024 * 1024,
            MinRecordingBytes = long.Parse(Arg(args, "--min-bytes") ?? "262144"),
            MaxRecordingBytes = Arg(args, "--max-bytes") is { } mb ? long.Parse(mb) : 8L << 30,
            CustomSignatures = customs,
            ReconstructFragments = !Flag(args, "--no-reconstruct"),
            Read = new SafeReadOptions { RetryCount = int.Parse(Arg(args, "--retries") ?? "2") },
        };

        var log = Log(output);
        log.Info("Session", $"Scanning {src.DisplayName} ({Units.Bytes(src.Length)})");

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so the pipeline sees the token,
        // returns, and the result files below are still written.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        var progress = new Progress<ScanProgress>(p =>
        {
            // Carriage return progress line on stderr, scripting friendly.
            Console.Error.Write(
                $"\r{p.Percent,6:0.0}%  {Units.Bytes((long)p.BytesPerSecond)}/s  found {p.Found}  {(p.Remaining is { } r ? r.ToString(@"hh\:mm\:ss") : ReportText.Get("DashTime"))}   ");
        });

        // Analysis runs first because the pipeline takes its layout and recorder findings as
        // input.
        var analysis = DiskAnalyzer.Analyze(src, log);
        var result = ScanPipeline.Run(src, scan, analysis, log, progress: progress, ct: cts.Token);
        // Ends the carriage-return progress line so later output starts on a fresh line.
        Console.Error.WriteLine();

        var resultPath = Path.Combine(output, ArtifactNames.ScanResult);
        File.WriteAllText(resultPath, JsonSerializer.Serialize(result, Json));
        // The case number is the CLI prefix plus the current local time in the stamp format, and
        // the licence edition is recorded in the report.
        var report = new CaseReport
        {
            Case = new CaseInfo { CaseNumber = ArtifactNames.CliCaseNumberPrefix + DateTime.Now.ToString(ArtifactNames.CaseNumberStampFormat) },
            SourceName = src.DisplayName,
            SourceBytes = src.Length,
            Scan = result,
            Edition = license.Status.EditionName,
        };
        File.WriteAllText(Path.Combine(output, ArtifactNames.RecordingsCsv), ReportWriter.RecordingsCsv(report));
        Console.WriteLine(string.Format(ReportText.Get("CliScanFoundPatterns"), result.Recordings.Count, resultPath));
        // An interrupted or otherwise incomplete scan still writes its JSON and CSV, but it exits
        // with 3 so scripts can tell it apart.
        return result.Completed ? 0 : 3;     // 3 = scan did not complete
    }

    /// <summary>
    /// A --sig value: four colon separated fields, name, magic hex digits,
    /// file extension, and fallback size in bytes.
    /// </summary>
    private static CustomSignature ParseCustom(string spec)
    {
        // A colon inside any field adds a fifth part and is rejected, so names and extensions
        // cannot contain colons.
        var parts = spec.Split(':');
        if (parts.Length != 4)
        {
            throw new FormatException(ReportText.Get("CliSignaturePatternError"));
        }
        // The extension gets Branding.Dot in front unless it already starts with '.', so "bin" and
        // ".bin" end up the same.
        return new CustomSignature(
            Name: parts[0],
            Pattern: CustomSignature.ParseHex(parts[1]),
            Extension: parts[2].StartsWith('.') ? parts[2] : Branding.Dot + parts[2],
            MaxBytes: long.Parse(parts[3]));
    }

    private static int Export(string[] args)
    {
        var output = Arg(args, "--output") ?? throw new ArgumentException(ReportText.Get("CliOutputRequired"));
        var json = Arg(args, "--scan-result") ?? throw new ArgumentException(ReportText.Get("CliScanResultRequired"));
        using var src = Source(args);
        // The scan result must come from a scan of this same source, since the recording offsets
        // are read from it again.
        var result = JsonSerializer.Deserialize<ScanResult>(File.ReadAllText(json), Json) ?? throw new InvalidDataException(ReportText.Get("File.BadScanResult"));

        // --ids picks specific recordings (default all); --from/--to narrow them further
        var ids = (Arg(args, "--ids") ?? Branding.Wildcard).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Ids match without regard to case. Unknown ids are simply not selected rather than
        // reported.
        var chosen = ids.Contains(Branding.Wildcard, StringComparer.OrdinalIgnoreCase)
            ? result.Recordings
            : result.Recordings.Where(r => ids.Contains(r.Id, StringComparer.OrdinalIgnoreCase)).ToList();

        if (Arg(args, "--from") is not null || Arg(args, "--to") is not null)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // A missing bound stays open, using MinValue or MaxValue.
            var from = Arg(args, "--from") is { } f ? DateTime.Parse(f, inv) : DateTime.MinValue;
            // a --to value with a time adds 59 seconds; a date only value covers that whole day
            var to = Arg(args, "--to") is { } t
                ? (t.Trim().Length > 10 ? DateTime.Parse(t, inv).AddSeconds(59) : DateTime.Parse(t, inv).AddDays(1).AddTicks(-1))
                : DateTime.MaxValue;
            // Overlaps keeps a recording that only partly falls inside the range.
            chosen = chosen.Where(r => ResultsViewModel.Overlaps(r, from, to)).ToList();
            Console.Error.WriteLine(string.Format(ReportText.Get("CliTimeRangeLine"), from, to, chosen.Count));
        }

        // what to write per recording: whole file / .avi / .mp4 (comma separated)
        var formats = ExportFormats.None;
        // Without --format the whole-file format is used, which maps to Original.
        foreach (var f in (Arg(args, "--format") ?? Branding.WholeFormat).Split(','))
        {
            // Any name that is neither avi nor mp4 falls back to Original, including typos. The
            // flags OR together, so "avi,mp4" sets both.
            formats |= f.Trim().ToLowerInvariant() switch
            {
                Branding.AviFormat => ExportFormats.Avi,
                Branding.Mp4Format => ExportFormats.Mp4,
                _ => ExportFormats.Original,
            };
        }
        var license = License();
        // Original is masked off, so only conversion formats need ConvertedExport. Recover itself
        // is checked separately after this.
        if ((formats & ~ExportFormats.Original) != 0 && !license.Allows(Feature.ConvertedExport))
        {
            throw new InvalidOperationException(LicenseManager.Explain(Feature.ConvertedExport));
        }
        // Every export needs Recover, whatever the format.
        if (!license.Allows(Feature.Recover))
        {
            throw new InvalidOperationException(LicenseManager.Explain(Feature.Recover));
        }

        // Space check up front: an export larger than the free space at the
        // destination is refused before the first byte copies.
        var estimate = RecordingExporter.EstimateBytes(chosen, formats);
        // As in Scan, an output folder on the disk being read is refused before it is created.
        if (DestinationGuard.Check(src, output) is { } safetyReport)
        {
            throw new InvalidOperationException(safetyReport);
        }
        Directory.CreateDirectory(output);
        // Free space is read from the root of the full output path, so a relative folder is judged
        // on the drive it resolves to.
        var freeAtDestination = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(output))!).AvailableFreeSpace;
        if (estimate > freeAtDestination)
        {
            throw new IOException(string.Format(ReportText.Get("CliInsufficientDestinationSpace"), Units.Bytes(estimate), Units.Bytes(freeAtDestination)));
        }

        var log = Log(output);
        // The recordings are read again through the retrying SafeReader and a 24-block cache in
        // front of the source.
        var reader = new SourceReader(new SafeReader(src), cacheBlocks: 24);
        var exporter = new RecordingExporter(src, reader, log);
        var rows = new List<(Recording Rec, ExportOutcome Out)>();
        // Each recording is exported in turn and its outcome is kept for the manifest, which is
        // written once after all of them.
        foreach (var rec in chosen)
        {
            rows.Add((rec, exporter.Export(rec, output, formats)));
        }
        RecordingExporter.WriteManifest(output, rows);
        // Outcomes whose status is still Found are not counted as exported. The exit code is 0
        // whatever that count is.
        Console.WriteLine(string.Format(ReportText.Get("CliExportedResult"), rows.Count(x => x.Out.Status != RecordingStatus.Found), chosen.Count, output));
        return 0;
    }

    private static int Image(string[] args)
    {
        var output = Arg(args, "--output") ?? throw new ArgumentException(ReportText.Get("CliOutputRequired"));
        var name = Arg(args, "--name") ?? throw new ArgumentException(ReportText.Get("CliNameRequired"));
        using var src = Source(args);
        // Split output needs its own licence feature on top of imaging.
        var license = License();
        // --split-gib is in GiB, so 4 becomes 4 << 30 = 4,294,967,296 bytes. Without the flag the
        // value is null, which becomes SplitBytes 0.
        var splitGib = Arg(args, "--split-gib") is { } gib ? (long?)long.Parse(gib) << 30 : null;
        if (splitGib is not null && !license.Allows(Feature.AdvancedForensics))
        {
            throw new InvalidOperationException(LicenseManager.Explain(Feature.AdvancedForensics));
        }
        if (!license.Allows(Feature.Imaging))
        {
            throw new InvalidOperationException(LicenseManager.Explain(Feature.Imaging));
        }

        var log = Log(output);
        var progress = new Progress<ImagingProgress>(p =>
        {
            // Math.Max(1, Total) keeps the percentage from dividing by zero while Total is still
            // 0.
            Console.Error.Write($"\r{p.Phase} {p.Done * 100.0 / Math.Max(1, p.Total),6:0.0}%  {Units.Bytes((long)p.BytesPerSecond)}/s  {ReportText.Get("Label.Bad")}:{Units.Bytes(p.Unreadable)}   ");
        });
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        var result = new DiskImager().Run(
            src,
            new ImagingOptions
            {
                OutputFolder = output,
                BaseName = name,
                SplitBytes = splitGib ?? 0,
                Length = null,
                VerifyImage = !Flag(args, "--no-verify"),
                Read = new SafeReadOptions { RetryCount = int.Parse(Arg(args, "--retries") ?? "2") },
            },
            progress,
            cts.Token);
        Console.Error.WriteLine();
        log.Info("Imaging", $"{src.DisplayName} -> {result.BytesImaged} bytes, {result.UnreadableBytes} unreadable, md5 {result.AcquisitionHashes.Md5}, sha1 {result.AcquisitionHashes.Sha1}, sha256 {result.AcquisitionHashes.Sha256}, verified {result.Verified}");
        Console.WriteLine(JsonSerializer.Serialize(result, Json));
        // Exit 4 is reserved for an image that completed but did not verify. A cancelled or
        // unfinished run exits 0, and its state shows in the printed JSON.
        return result.Verified || !result.Completed ? 0 : 4;   // 4 = verification mismatch
    }

    /// <summary>
    /// Hashes a source (image file or physical drive) and prints its
    /// MD5, SHA-1 and SHA-256 values.
    /// </summary>
    private static int Hash(string[] args)
    {
        using var src = Source(args);
        // Progress shows only a percentage, and the three digests go to standard output one per
        // line.
        var hashes = DiskImager.HashSource(src, null, new Progress<ImagingProgress>(p =>
        {
            Console.Error.Write($"\r{p.Done * 100.0 / Math.Max(1, p.Total),6:0.0}%   ");
        }));
        Console.Error.WriteLine();
        Console.WriteLine($"md5    {hashes.Md5}");
        Console.WriteLine($"sha1   {hashes.Sha1}");
        Console.WriteLine($"sha256 {hashes.Sha256}");
        return 0;
    }

    private static int Plugins()
    {
        // Lists each registered recorder plugin with its vendor, support level name and note.
        foreach (var plugin in DvrRegistry.Plugins)
        {
            Console.WriteLine($"{plugin.Vendor,-20} {ReportLayout.LevelName(plugin.Level),-28} {plugin.SupportNote}");
        }
        return 0;
    }

    private static int License(string[] args)
    {
        var manager = License();
        // All online calls share this client with a 20-second timeout. The calls block through
        // GetAwaiter().GetResult(), which rethrows the original exception rather than an
        // AggregateException.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var service = new HttpsLicenseService(http);

        // The --activate value is either a purchase code, which is exchanged online for a key, or
        // a licence key, which is activated locally.
        if (Arg(args, "--activate") is { } stored)
        {
            if (HttpsLicenseService.LooksLikePurchaseCode(stored))
            {
                // a purchase code is exchanged online for a license key
                var result = service.ActivateAsync(stored, manager.MachineId).GetAwaiter().GetResult();
                if (!result.Success || result.LicenseKey is null)
                {
                    Console.Error.WriteLine(result.Message);
                    return 1;
                }
                var error = manager.Activate(result.LicenseKey);
                if (error is not null)
                {
                    Console.Error.WriteLine(error);
                    return 1;
                }
                // The purchase code is stored only after the key activates, so that later
                // --deactivate and --check calls can reach the server.
                manager.RememberPurchaseCode(stored);
                Console.WriteLine(ReportText.Get("CliLicenseEmailedMessage") + result.Message);
            }
            else
            {
                var error = manager.Activate(stored);
                if (error is not null)
                {
                    Console.Error.WriteLine(error);
                    return 1;
                }
            }
        }
        // --activate, --deactivate and --check can be combined in one run and are handled in that
        // order.
        if (Flag(args, "--deactivate"))
        {
            var code = manager.PurchaseCode;
            if (code is not null)
            {
                // The server slot is released only when a purchase code is on record. The local
                // licence is removed either way, even if the server could not be reached.
                var freed = service.DeactivateAsync(code, manager.MachineId).GetAwaiter().GetResult();
                Console.WriteLine(freed ? ReportText.Get("MachineSlotFreedMessage") : ReportText.Get("LicenseDeactivateOfflineNote"));
            }
            manager.Remove();
        }
        if (Flag(args, "--check"))
        {
            var code = manager.PurchaseCode;
            if (code is not null)
            {
                var check = service.ValidateAsync(code, manager.MachineId).GetAwaiter().GetResult();
                Console.WriteLine(ReportText.Get("CliServerSaysPrefix") + check);
            }
        }
        // The edition, machine id and status are printed on every path that gets this far. Only a
        // failed activation returns 1.
        Console.WriteLine(string.Format(ReportText.Get("CliEditionLine"), manager.Status.EditionName, manager.MachineId, manager.Status.Message));
        return 0;
    }

    private static int Verify(string[] args)
    {
        if (args.Length <= 1)
        {
            throw new ArgumentException(ReportText.Get("CliVerifyFolderRequired"));
        }
        // The folder argument is combined with the fixed log file name. A null result means the
        // log checked out, and any other value is the problem text.
        var error = EvidenceLog.Verify(Path.Combine(args[1], EvidenceLog.FileName));
        Console.WriteLine(error ?? ReportText.Get("CliVerifyIntact"));
        return error is null ? 0 : 5;
    }

    private static int Unknown(string command)
    {
        // An unrecognised command exits with 2, the same code as the help screen.
        Console.Error.WriteLine(string.Format(ReportText.Get("CliUnknownCommand"), command));
        return 2;
    }
}
