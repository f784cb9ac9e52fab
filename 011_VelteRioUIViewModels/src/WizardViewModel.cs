/*
 * Drives a ten-step recovery wizard over a shared AppSession, exposing the stage view models and
 * deriving button state and display text from the session. Setting Step clamps it to 1..10,
 * records the furthest step reached and runs entry work for steps 4, 6, 7 and 9. NextAsync either
 * runs the analysis or the scan when steps 2 or 5 have no result yet, opens the reports folder at
 * step 10, or advances one step. Session and scan property changes and the scan's Finished event
 * feed back into RaiseState, and a finished scan at step 5 moves the wizard to step 6.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.FileSystems;
using VelteRio.Reports;

namespace VelteRio.UI.ViewModels;

/// <summary>10-step wizard state machine.</summary>
public sealed class WizardViewModel : ObservableObject
{
    private readonly AppSession s;

    public DashboardViewModel Dashboard { get; }
    public ScanViewModel Scan { get; }
    public ResultsViewModel Results { get; }
    public PreviewViewModel Preview { get; }
    public RecoverViewModel Recover { get; }
    public ReportsViewModel Reports { get; }

    /// <summary>
    /// Step numbers equal list index plus one, which Current relies on when it reads Steps[Step -
    /// 1].
    /// </summary>
    public IReadOnlyList<WizardStep> Steps { get; } =
    [
        new(1, "Source", "Locate the disk image or enter it manually."),
        new(2, "Disk Analysis", "Partition table, filesystems and travel recorders."),
        new(3, "Select Size", "How much of the disk is worth scanning."),
        new(4, "Choose DVR", "Which recorder firmware the fragments come from."),
        new(5, "Scanning", "Read the disk and carve the evidence."),
        new(6, "Scan Summary", "What was found before committing to reconstruction."),
        new(7, "Preview / Play", "Open anything recovered and play training media."),
        new(8, "Recover", "Write PROOF copies and CCTV-structured output."),
        new(9, "Verification", "Read back, hash and verify every copy."),
        new(10, "Final Report", "Forensic report, disk report and handover."),
    ];

    private int step = 1;
    public int Step
    {
        get => step;
        set
        {
            // The value is clamped before Set, so 0 becomes 1 and 11 becomes 10; Set returns false
            // when the clamped value equals the current step, which skips all entry work below.
            if (!Set(ref step, Math.Clamp(value, 1, 10))) return;
            // MaxReached only grows, so GoToCommand can jump back to any visited step but forward
            // only as far as the furthest step entered.
            MaxReached = Math.Max(MaxReached, step);
            OnPropertyChanged(nameof(Current));
            // Entry work runs on every entry, including revisits through Back or GoTo, so Vendors
            // and SummaryLines are rebuilt from the current session each time.
            if (step == 4) BuildVendors();
            if (step == 6) BuildSummary();
            if (step == 9) Recover.Recalc();
            // A preview recording is filled in only when none is chosen, taking the first Results
            // row; with no rows it stays null.
            if (step == 7 && s.PreviewRecording is null) s.PreviewRecording = Results.Rows.FirstOrDefault()?.Recording;
            RaiseState();
        }
    }

    private int maxReached = 1;
    public int MaxReached { get => maxReached; private set => Set(ref maxReached, value); }

    public WizardStep Current => Steps[Step - 1];

    public AsyncRelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand GoToCommand { get; }

    /// <summary>
    /// Steps 2 and 5 match the default arm; only step 1 (needs a source) and step 10 (last step,
    /// opens the reports folder instead of advancing) differ.
    /// </summary>
    public bool CanNext => Step switch
    {
        1 => s.HasSource,
        2 => !Scan.IsRunning,
        5 => !Scan.IsRunning,
        10 => true,
        _ => !Scan.IsRunning,
    };

    /// <summary>
    /// The arms use the same tests as NextAsync, so the label names what pressing the button will
    /// do: run analysis, run the scan, open the folder, or advance.
    /// </summary>
    public string NextLabel => Step switch
    {
        2 when s.Analysis is null => "Analyse",
        5 when s.Scan is null => "Scan",
        10 => "Open reports folder",
        _ => "Next",
    };

    private async Task NextAsync()
    {
        // After analysis finishes, Step stays at 2; Analysis is now set, so the label becomes Next
        // and the following press advances.
        if (Step == 2 && s.Analysis is null) await Scan.AnalyzeAsync();
        else if (Step == 5 && s.Scan is null) await Scan.StartAsync();
        else if (Step == 10)
        {
            // CaseFolder is read with the null-forgiving operator straight after EnsureCase, so
            // this call must stay first.
            s.EnsureCase();
            // CreateDirectory returns the existing directory when it is already there, and
            // FullName gives the absolute path to open.
            var reports = Directory.CreateDirectory(Path.Combine(s.CaseFolder!, FolderNames.Reports)).FullName;
            s.Ui.OpenPath(reports);
        }
        else Step++;
        // Analysis or scan may have set session results, so labels and enablement are refreshed
        // even when Step did not change.
        RaiseState();
    }

    /// <summary>
    /// The derived properties are computed on each read with nothing cached, so re-raising them and
    /// refreshing both commands' can-execute is all that is needed to update the view.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(NextLabel));
        OnPropertyChanged(nameof(DeviceText));
        OnPropertyChanged(nameof(DetectionText));
        OnPropertyChanged(nameof(Partitions));
        OnPropertyChanged(nameof(Findings));
        NextCommand.Refresh();
        BackCommand.Refresh();
    }

    public ObservableCollection<VendorRow> Vendors { get; } = [];

    /// <summary>List recorder adapters, flagging those actually found on disk.</summary>
    public void BuildVendors()
    {
        // Cleared first so revisiting step 4 does not duplicate rows.
        Vendors.Clear();
        // Case-insensitive set; a vendor string holding several names joined by " · " (as DvrDetector joins them) counts as a
        // hit for each name.
        var detected = new HashSet<string>(
            s.Analysis?.Recorders.SelectMany(d => d.Vendor.Split(" \u00b7 ")) ?? [],
            StringComparer.OrdinalIgnoreCase);
        // Scan detections are merged in as well, so a vendor seen only during carving is still
        // flagged.
        foreach (var d in s.Scan?.Recorders ?? new List<DvrDetection>())
        {
            foreach (var v in d.Vendor.Split(" \u00b7 ")) detected.Add(v);
        }

        // One row per registered plugin in registry order; for example an analysis vendor "A · B"
        // flags the plugins named A and B.
        foreach (var p in DvrRegistry.Plugins)
        {
            Vendors.Add(new VendorRow(p.Vendor, ReportLayout.LevelName(p.Level), p.SupportNote, detected.Contains(p.Vendor)));
        }

        OnPropertyChanged(nameof(DetectionText));
    }

    public string DetectionText
    {
        get
        {
            // Only analysis detections are described here, unlike BuildVendors, which also counts
            // scan detections.
            var hits = s.Analysis?.Recorders ?? Array.Empty<DvrDetection>();
            if (hits.Count == 0) return "No recorder-specific structures found. Carving falls back to the generic codec profile — proven-training level earlier records.";
            // Each detection shows its summary plus at most its first three evidence items.
            return string.Join(" • ", hits.Select(d => $"{d.Summary} — {string.Join(", ", d.Evidence.Take(3).Select(e => e.What))}"));
        }
    }

    public string DeviceText
    {
        get
        {
            // A physical disk takes precedence; otherwise the generic source's name and length are
            // shown.
            if (s.SourceDisk is { } d)
            {
                return $"Disk {d.Number} • {d.Model} • serial {d.Serial ?? "-"} • firmware {d.Firmware ?? "-"} • {d.Bus} • {d.CapacityText} ({d.CapacityBytes:N0} bytes) • sector {d.SectorSize} bytes";
            }
            return s.Source is { } src ? $"{src.DisplayName} • {Units.Bytes(src.Length)} ({src.Length:N0} bytes)" : "No source selected";
        }
    }

    /// <summary>
    /// Empty arrays stand in when there is no analysis, so bindings never receive null.
    /// </summary>
    public IReadOnlyList<PartitionEntry> Partitions => s.Analysis?.Layout.Partitions ?? Array.Empty<PartitionEntry>();

    public IReadOnlyList<string> Findings => s.Analysis?.Findings ?? Array.Empty<string>();

    public ObservableCollection<string> SummaryLines { get; } = [];

    /// <summary>Translate the scan into plain English before committing to the long reconstruction run.</summary>
    public void BuildSummary()
    {
        SummaryLines.Clear();
        var r = s.Scan;
        if (r is null)
        {
            SummaryLines.Add("No scan has been run on this image.");
            return;
        }

        SummaryLines.Add($"{r.Recordings.Count:N0} video container(s) assembled from {r.FragmentsFound:N0} fragments; {r.RecordingsReconstructed:N0} carved directly from slack.");
        // Elapsed is shown as whole minutes and seconds, so 75 minutes shows as 75:00.
        SummaryLines.Add($"Contiguous recovered video data: {Units.Bytes(r.Recordings.Sum(e => e.TotalBytes))}; scan took {(int)r.Elapsed.TotalMinutes:00}:{r.Elapsed:ss}{(r.Completed ? " (whole selected range)" : " (session budget ended the run)")}.");

        // Confidence groups are ordered by the key's own ordering; one line per confidence value
        // present.
        foreach (var g in r.Recordings.GroupBy(e => e.Confidence).OrderBy(e => e.Key))
        {
            SummaryLines.Add($"{g.Key}: {g.Count():N0}");
        }

        // Recordings with no channel are left out, and the rest are grouped by their display
        // label.
        var channels = r.Recordings.Where(e => e.Channel.HasValue).GroupBy(e => e.ChannelLabel).OrderBy(e => e.Key).ToList();
        if (channels.Count > 0)
        {
            SummaryLines.Add("Channels: " + string.Join(", ", channels.Select(e => $"{e.Key} ({e.Count()})")));
        }

        var dated = r.Recordings.Where(e => e.Start.HasValue).ToList();
        if (dated.Count > 0)
        {
            // End falls back to Start, so a single recording starting 10:00 with no End shows
            // 10:00 to 10:00.
            SummaryLines.Add($"Recorded time: {dated.Min(e => e.Start)!.Value:dd-MM-yyyy HH:mm} to {dated.Max(e => e.End ?? e.Start)!.Value:dd-MM-yyyy HH:mm} ({dated.Count:N0} with timestamps).");
        }

        // Container groups keep first-seen order and are indented as sub-lines.
        foreach (var g in r.Recordings.GroupBy(e => e.Container))
        {
            SummaryLines.Add($"  {g.Key}: {g.Count():N0}");
        }

        // Added only when some bytes failed to read.
        if (r.UnreadableBytes > 0)
        {
            SummaryLines.Add($"{Units.Bytes(r.UnreadableBytes)} of the scanned range could not be read ({r.BadRanges:N0} bad range(s) — hardware sectors, not software bugs).");
        }

        if (r.Volumes.Count > 0)
        {
            SummaryLines.Add($"{r.Volumes.Count:N0} detached filesystem volume(s) partition-scanned on this image.");
        }
    }

    private void SessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three session properties feed the wizard's derived text and CanNext.
        if (e.PropertyName is nameof(AppSession.Source) or nameof(AppSession.Analysis) or nameof(AppSession.SourceDisk))
        {
            RaiseState();
        }
    }

    private void ScanChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsRunning gates CanNext for every step but 1 and 10.
        if (e.PropertyName == nameof(ScanViewModel.IsRunning)) RaiseState();
    }

    /// <summary>Called when a scan completes so the wizard can move to the summary step.</summary>
    private void ScanFinished()
    {
        // Step and SummaryLines are changed inside s.Ui.Dispatch, since views observe them.
        s.Ui.Dispatch(() =>
        {
            // The wizard only advances if the user is still on step 5 and the scan produced a
            // result; otherwise it stays where it is.
            if (Step == 5 && s.Scan is not null)
            {
                BuildSummary();
                // Entering step 6 rebuilds the summary again through the Step setter.
                Step = 6;
            }
        });
    }

    public WizardViewModel(AppSession s, DashboardViewModel dashboard, ScanViewModel scan, ResultsViewModel results, PreviewViewModel preview, RecoverViewModel recover, ReportsViewModel reports)
    {
        this.s = s;
        Dashboard = dashboard;
        Scan = scan;
        Results = results;
        Preview = preview;
        Recover = recover;
        Reports = reports;
        // Enablement follows CanNext, re-queried whenever RaiseState calls Refresh.
        NextCommand = new AsyncRelayCommand(NextAsync, () => CanNext);
        // Back stops at step 1 and is disabled there.
        BackCommand = new RelayCommand(() => Step = Math.Max(1, Step - 1), () => Step > 1);
        // Parameters that are not a WizardStep, or steps beyond MaxReached, are ignored.
        GoToCommand = new RelayCommand(p => { if (p is WizardStep ws && ws.Number <= MaxReached) Step = ws.Number; });
        s.PropertyChanged += SessionChanged;
        scan.PropertyChanged += ScanChanged;
        scan.Finished += ScanFinished;
    }
}
