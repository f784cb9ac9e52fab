/*
 * Runs the two phases the user drives from this screen, disk analysis and then the recovery scan,
 * and shows their progress and results through bindable properties. AnalyzeAsync and StartAsync
 * share the AppSession, reading Source and writing Analysis and Scan. StartAsync runs analysis
 * first when none is stored. IsRunning gates all four commands. Pause and stop reach the worker
 * through the shared `_resume` event and the per-run cancellation source.
 */
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.FileSystems;
using VelteRio.Licensing;
using VelteRio.Recovery;
using VelteRio.Reports;

namespace VelteRio.UI.ViewModels;

/// <summary>
/// Drives the analysis and recovery scan: mode, progress, pause/stop, results.
/// This is the screen the user watches for a good long while, so it has to
/// be honest: a real progress bar driven by bytes, an ETA, and a live count
/// of what has been found so far.
/// </summary>
public sealed class ScanViewModel : ObservableObject
{
    /// <summary>
    /// Subscribes to the session so that Start and Analyze are re-enabled or disabled when the
    /// session's HasSource changes.
    /// </summary>
    public ScanViewModel(AppSession session)
    {
        _session = session;
        StartCommand = new AsyncRelayCommand(StartAsync, CanStart);
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, CanAnalyze);
        PauseCommand = new RelayCommand(TogglePause, CanPause);
        StopCommand = new RelayCommand(Stop, CanStop);
        session.PropertyChanged += SessionPropertyChanged;
    }

    private readonly AppSession _session;
    /// <summary>
    /// A new source is made for each scan in StartAsync. It stays null until the first scan, which
    /// makes Stop a no-op before then.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Created signaled, so a scan that is never paused is not held back. TogglePause resets it to
    /// pause and sets it to resume. It is handed to the scan pipeline.
    /// </summary>
    private readonly ManualResetEventSlim _resume = new(true);

    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand AnalyzeCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand StopCommand { get; }

    public ScanMode Mode
    {
        get;
        set
        {
            // IsCustom and ModeHelp are computed from Mode, so they are re-announced on every
            // assignment.
            Set(ref field, value);
            OnPropertyChanged(nameof(IsCustom));
            OnPropertyChanged(nameof(ModeHelp));
        }
    }

    public bool IsCustom => Mode == ScanMode.Custom;

    public IReadOnlyList<ScanMode>? Modes { get; } =
        [ScanMode.Quick, ScanMode.Signature, ScanMode.Deep, ScanMode.Custom];
    
    public string? ModeHelp => Mode switch
    {
        ScanMode.Quick => Strings.ModeHelpQuick,
        ScanMode.Signature => Strings.ModeHelpFullDisk,
        ScanMode.Deep => Strings.ModeHelpDeep,
        _ => Strings.ModeHelpCustom,
    };

    // --- custom-mode fields ----------------------------------------------

    public string StartSector { get => field; set => field = value; } = "0";
    /// <summary>
    /// Left blank, this means no end limit: BuildOptions then passes a null EndOffset.
    /// </summary>
    public string EndSector { get => field; set => field = value; } = "";
    /// <summary>
    /// Read only in Custom mode. Other modes take the block size from the session settings.
    /// </summary>
    public string BlockMiB { get => field; set => field = value; } = "64";
    public string MinBytes { get => field; set => field = value; } = "65536";
    public string MaxMiB { get => field; set => field = value; } = "16384";
    /// <summary>
    /// Parsed by BuildOptions, one signature per line. Lines starting with '#' are skipped.
    /// </summary>
    public string CustomSignatures { get => field; set => field = value; } = """
        # name : magic (hex) : extension : max length
        Bosch blob     : 434D 4543 5F48     : .blob : 4294967296
        """;

    // --- state -----------------------------------------------------------

    public bool IsRunning { get; private set
        {
            // Every command's CanExecute depends on IsRunning, so all four are re-queried.
            Set(ref field, value);
            StartCommand.Refresh();
            AnalyzeCommand.Refresh();

            PauseCommand.Refresh();
            StopCommand.Refresh();
        }
    }
    
    public bool IsPaused { get; private set
        {
            Set(ref field, value);
            // PauseLabel is computed from IsPaused, so bindings to it must be told as well.
            OnPropertyChanged(nameof(PauseLabel));
        }
    }

    public string PauseLabel => IsPaused ? AppText.Resume : AppText.Pause;

    public double Percent { get; private set => Set(ref field, value); }
    public string? ProgressText { get; private set => Set(ref field, value); } = Strings.ScanUxReadyToAnalyze;
    public int Found { get; private set => Set(ref field, value); }

    public string Summary { get; private set => Set(ref field, value); } = Strings.ScanUxNothingFound;

    /// <summary>
    /// Raised at the end of StartAsync after a finished, stopped or I/O-failed scan. It is not
    /// raised by AnalyzeAsync or by StartAsync's early returns.
    /// </summary>
    public event Action? Finished;

    /// <summary>
    /// The analyzer runs on a worker thread, and its result is stored in the session for
    /// StartAsync. Only an IOException is caught. It leaves the previous Analysis in place and
    /// writes its message to ProgressText.
    /// </summary>
    public async Task AnalyzeAsync()
    {
        var source = _session.Source;
        if (source is null)
            return;
        IsRunning = true;
        ProgressText = Strings.ScanUxAnalyzingDisk;

        try
        {
            var analysis = await Task.Run(() => DiskAnalyzer.Analyze(source, _session.Log));

            _session.Analysis = analysis;

            // For example, two partitions and no recorders give "… 2 partition(s). " followed by
            // the no-metadata text. Otherwise the recorder vendors are joined with Strings.Comma.
            Summary = $"{analysis.Layout.Table} table, " +
                      $"{analysis.Layout.Partitions.Count} partition(s). " +
                      (analysis.Recorders.Count == 0
                          ? Strings.ScanUxNoRecorderMetadata
                          : string.Join(Strings.Comma, analysis.Recorders.Select(d => d.Vendor)));

            ProgressText = Strings.ScanUxReadyToRecover;
        }
        catch (IOException ex)
        {
            ProgressText = Strings.ScanUxAnalysisFailed + ex.Message;
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Non-custom modes use only the mode, the settings block size and the read options. In Custom
    /// mode, any unparsable or oversized field throws FormatException or OverflowException, which
    /// StartAsync reports.
    /// </summary>
    private ScanOptions BuildOptions()
    {
        var opt = new ScanOptions
        {
            Mode = Mode,
            BlockBytes = Math.Clamp(_session.Settings.BlockMiB, 1, 256) * 1024 * 1024,
            Read = _session.ReadOptions(),
        };

        if (Mode != ScanMode.Custom)
            return opt;

        // StartAsync has already returned when Source is null, so the dereference holds there.
        int sector = _session.Source!.SectorSize;
        // Blank lines and '#' comment lines (the template's header) are dropped; every other line
        // must split into exactly four colon-separated fields.
        var sigs = CustomSignatures.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line =>
            {
                // name : magic : extension : max-bytes
                var p = line.Split(':', StringSplitOptions.TrimEntries);
                // A magic or name that itself contains ':' gives more than four fields and is
                // rejected here.
                if (p.Length != 4)
                    throw new FormatException(Strings.ScanUxBadSignatureLine1 + line + Strings.ScanUxBadSignatureLine2);
                // The extension "blob" gets Strings.Dot prefixed. ".blob" is kept as it is.
                string ext = p[2].StartsWith('.') ? p[2] : Strings.Dot + p[2];
                return new CustomSignature(p[0], CustomSignature.ParseHex(p[1]), ext, long.Parse(p[3]));
            })
            .ToList();

        // With 512-byte sectors, StartSector "0" gives offset 0, and EndSector "1023" gives
        // (1023+1)×512 = 524288, just past the last sector. BlockMiB "64" gives 67108864 bytes,
        // and "1000" is clamped to 256 MiB. MaxMiB "16384" gives 17179869184 bytes.
        return new ScanOptions
        {
            Mode = ScanMode.Custom,
            StartOffset = long.Parse(StartSector) * sector,
            EndOffset = string.IsNullOrWhiteSpace(EndSector) ? null : (long.Parse(EndSector) + 1) * sector,
            BlockBytes = Math.Clamp(int.Parse(BlockMiB), 1, 256) * 1024 * 1024,
            MinRecordingBytes = long.Parse(MinBytes),
            MaxRecordingBytes = long.Parse(MaxMiB) * 1024L * 1024,
            CustomSignatures = sigs,
            Read = _session.ReadOptions(),
        };
    }

    /// <summary>
    /// The order of steps is license check, option parsing, analysis if none is stored, and
    /// confirmation for physical disks. Only then does the scan start, so bad input or a refusal
    /// costs no scanning.
    /// </summary>
    public async Task StartAsync()
    {
        var source = _session.Source;
        if (source is null)
            return;

        // The custom scan mode is a paid feature.
        if (Mode == ScanMode.Custom && !_session.License.Allows(Feature.CustomScan))
        {
            _session.Ui.Inform(Strings.LicUxCustomScanUnavailable, LicenseManager.Explain(Feature.CustomScan));
            return;
        }

        ScanOptions options;
        try
        {
            options = BuildOptions();
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            _session.Ui.Error(Strings.ScanUxInvalidScanSettings, ex.Message);
            return;
        }

        if (_session.Analysis is null)
            await AnalyzeAsync();
        // Checked again because AnalyzeAsync may have failed and left no analysis.
        if (_session.Analysis is null)
            return;

        // Every mode except Quick asks the user for confirmation on a physical disk. Declining
        // ends the call without scanning.
        if (Mode != ScanMode.Quick && source is PhysicalDiskSource)
        {
            if (!_session.Ui.Confirm(Strings.ScanUxDestructiveWarningTitle,
                    Strings.ScanUxDestructiveWarning1 + Mode + Strings.ScanUxDestructiveWarning2 +
                    source.DisplayName + Strings.ScanUxDestructiveWarning3 + Units.Bytes(source.Length) +
                    Strings.ScanUxDestructiveWarning4))
                return;
        }

        _cts = new CancellationTokenSource();
        // Clears any pause left over from an earlier run, so the new scan does not start blocked.
        _resume.Set();
        IsPaused = false;
        IsRunning = true;
        Found = 0;

        var analysis = _session.Analysis;
        // Progress is created here on the calling thread, so its callback updates the bound
        // properties on that thread's context.
        var progress = new Progress<ScanProgress>(p =>
        {
            Percent = p.Percent;
            // The time-left and unreadable parts are passed as empty strings when there is no
            // estimate or nothing was unreadable.
            ProgressText = Strings.ScanUxProgressLine(p.Phase, p.Percent, Units.Bytes(p.Done), Units.Bytes(p.Total), Units.Bytes((long)p.BytesPerSecond), p.Remaining is { } left ? Fmt(left) : "", p.Unreadable > 0 ? Units.Bytes(p.Unreadable) : "");
        });

        try
        {
            // The per-find callback runs on the worker, so the Found++ increment is dispatched to
            // the UI.
            var result = await Task.Run(() => ScanPipeline.Run(
                source,
                options,
                analysis,
                _session.Log,
                _session.BadSectors,
                progress,
                _cts.Token,
                _resume,
                _ => _session.Ui.Dispatch(() => Found++)));

            _session.Scan = result;

            // The scan is saved to the case folder under a name built from the mode and the local
            // time.
            if (_session.CaseFolder is not null)
                CaseStore.SaveScan(_session.CaseFolder, result, $"{Mode}_{DateTime.Now:yyyyMMdd_HHmmss}");

            // A stopped scan keeps its last reported percentage, not 100.
            Percent = result.Completed ? 100 : Percent;
            Summary =
                $"{result.Recordings.Count} recording(s) from " +
                $"{result.FragmentsFound} fragment(s); " +
                $"{result.RecordingsReconstructed} reconstructed exactly. " +
                (result.UnreadableBytes > 0 ? Units.Bytes(result.UnreadableBytes) + Strings.ScanUxUnreadableSuffix: Strings.ScanUxAllReadable) +
                (result.Cancelled ? Strings.ScanUxCancelledSuffix : "");

            ProgressText = result.Completed ? Strings.ScanUxComplete : Strings.ScanUxStopped;
        }
        catch (IOException ex)
        {
            ProgressText = Strings.ScanUxScanStopped + ex.Message;
            _session.Log.Error(Strings.ScanUxScan, Strings.ScanUxScanStopped + ex.Message);
        }
        finally
        {
            IsRunning = false;
            IsPaused = false;
        }

        Finished?.Invoke();
    }

    /// <summary>
    /// Flips the pause state, logs it, and toggles `_resume` to match.
    /// </summary>
    private void TogglePause()
    {
        if (IsPaused)
        {
            _resume.Set();
            IsPaused = false;
            _session.Log.Info(Strings.ScanUxScan, Strings.ScanUxResumed);
        }
        else
        {
            _resume.Reset();
            IsPaused = true;
            _session.Log.Info(Strings.ScanUxScan, Strings.ScanUxPaused);
        }
    }

    private void Stop()
        => _cts?.Cancel();

    /// <summary>
    /// 3900 s gives "1:05 h", 125 s gives "2:05 min" and 42 s gives "42 s". Hours come from
    /// TotalHours, so 25 hours shows as "25:00 h".
    /// </summary>
    public static string Fmt(TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00} h"
            : t.TotalMinutes >= 1 ? $"{t.Minutes}:{t.Seconds:00} min"
            : $"{t.Seconds} s";

    /// <summary>
    /// Start and Analyze need a source and no run in progress.
    /// </summary>
    private bool CanStart() => _session.HasSource && !IsRunning;
    private bool CanAnalyze() => _session.HasSource && !IsRunning;

    /// <summary>
    /// Pause and Stop are available only while a run is in progress.
    /// </summary>
    private bool CanPause()
        => IsRunning;

    private bool CanStop()
        => IsRunning;

    /// <summary>
    /// Only HasSource matters here. Other session property changes are ignored.
    /// </summary>
    private void SessionPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSession.HasSource))
        {
            StartCommand.Refresh();
            AnalyzeCommand.Refresh();
        }
    }
}
