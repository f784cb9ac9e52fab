/*
 * Drives the final copy step. It watches the selection in the results view model and keeps a size
 * and free-space estimate current. On command, it exports each selected recording in turn into a
 * time-stamped subfolder of the destination. Recalc runs whenever a format toggle, the destination
 * or any row changes, and rows are re-hooked when the session reports new results. RecoverAsync
 * checks everything it needs before writing, exports on a worker thread one recording at a time,
 * and records each outcome both in the session and in this view's list. It writes a manifest for
 * whatever finished, even after a cancel or a write error.
 */
using System.Collections.ObjectModel;
using VelteRio.Core;
using VelteRio.Core.Safety;
using VelteRio.Disk;
using VelteRio.Export;
using VelteRio.Licensing;
using VelteRio.Reports;
using VelteRio.Video;

namespace VelteRio.UI.ViewModels;

/// <summary>The final step: copy the selected recordings out to a normal folder.</summary>
public sealed class RecoverViewModel : ObservableObject
{
    private readonly AppSession session;
    private readonly ResultsViewModel results;
    /// <summary>
    /// Replaced at the start of each run, and the previous source is disposed then; CancelCommand
    /// cancels whichever source is current.
    /// </summary>
    private CancellationTokenSource cancellation;
    private string destination = string.Empty;
    /// <summary>
    /// Original copies and MP4 start selected and AVI does not, so the default Formats is Original
    /// | Mp4.
    /// </summary>
    private bool original = true;
    private bool mp4 = true;
    private bool avi;
    private string estimate = string.Empty;
    private string status = string.Empty;
    private double percent;
    private bool isRunning;
    /// <summary>
    /// Set after every run, whatever its result; it stays null until the first run, which keeps
    /// OpenFolderCommand disabled.
    /// </summary>
    private string? lastFolder;

    public RecoverViewModel(AppSession s, ResultsViewModel results)
    {
        session = s;
        this.results = results;
        BrowseCommand = new RelayCommand(() =>
        {
            string? folder = s.Ui.PickFolder(Strings.RecForSafeCopy, Destination);
            if (folder is not null)
            {
                Destination = folder;
            }
        });
        // Enabled only while no run is in progress; the IsRunning setter refreshes this command
        // and CancelCommand together.
        RecoverCommand = new AsyncRelayCommand(RecoverAsync, () => !IsRunning);
        CancelCommand = new RelayCommand(() => cancellation?.Cancel(), () => IsRunning);
        OpenFolderCommand = new RelayCommand(() =>
        {
            // LastFolder is set after every run, so the folder need not exist; the check stops
            // OpenPath from being given a missing path.
            if (Directory.Exists(LastFolder))
            {
                s.Ui.OpenPath(LastFolder!);
            }
        }, () => LastFolder is not null);
        // Hooks every row present at construction, so ticking or unticking one updates the
        // estimate.
        foreach (RecordingRow row in results.AllRows)
        {
            row.PropertyChanged += RowChanged;
        }

        // A row that survives a refresh is unhooked first, so it keeps one handler.
        s.ResultsChanged += () =>
        {
            foreach (RecordingRow row in results.AllRows)
            {
                row.PropertyChanged -= RowChanged;
                row.PropertyChanged += RowChanged;
            }

            Recalc();
        };
    }

    /// <summary>
    /// Any property change on a row, not only its selection, triggers a full recalculation.
    /// </summary>
    private void RowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Recalc();

    // The destination is the only thing the recovery is allowed to write to.
    public string Destination
    {
        get => destination; set
        {
            Set(ref destination, value);
            Recalc();
        }
    }
    public bool Original
    {
        get => original; set { Set(ref original, value); Recalc(); }
    }
    public bool Mp4
    {
        get => mp4; set { Set(ref mp4, value); Recalc(); }
    }
    public bool Avi
    {
        get => avi; set { Set(ref avi, value); Recalc(); }
    }
    public ObservableCollection<string> Results { get; } = [];

    public string Estimate
    {
        get => estimate; private set => Set(ref estimate, value);
    }
    public string Status
    {
        get => status; private set => Set(ref status, value);
    }
    public double Percent
    {
        get => percent; private set => Set(ref percent, value);
    }
    public bool IsRunning
    {
        get => isRunning;
        private set { Set(ref isRunning, value); RecoverCommand.Refresh(); CancelCommand.Refresh(); }
    }
    public string? LastFolder { get => lastFolder; private set => lastFolder = value; }

    public RelayCommand BrowseCommand { get; }
    public AsyncRelayCommand RecoverCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    /// <summary>
    /// Combines the three toggles into one flag value, so Original and Avi on gives Original | Avi.
    /// With all three off it is None, which RecoverAsync refuses.
    /// </summary>
    public ExportFormats Formats => (Original ? ExportFormats.Original : ExportFormats.None)
                                    | (Mp4 ? ExportFormats.Mp4 : ExportFormats.None)
                                    | (Avi ? ExportFormats.Avi : ExportFormats.None);

    /// <summary>Recompute the size and the free room whenever the selection or the formats change.</summary>
    public void Recalc()
    {
        // Only selected rows count toward the estimate.
        List<Recording> list = results.SelectedRows.Select(row => row.Recording).ToList();
        long bytes = RecordingExporter.EstimateBytes(list, Formats);
        string free = Strings.Empty;
        try
        {
            // With no destination, free stays empty and the line shows only the count and size.
            if (Destination.Length > 0)
            {
                string? root = Path.GetPathRoot(Path.GetFullPath(Destination));
                // UNC roots, which start with two backslashes, are skipped because DriveInfo
                // cannot describe a share; only drive roots get a free-space figure.
                if (root is not null && !root.StartsWith(@"\\"))
                {
                    free = Strings.Free + Units.Bytes(new DriveInfo(root).AvailableFreeSpace) + Strings.On + root;
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
        }

        // Built after the try, so a malformed path or an unready drive, whose exception is
        // swallowed, still leaves the count and size line with the free part blank.
        Estimate = $"{list.Count} {Strings.SelectedLower} · {Units.Bytes(bytes)}{Strings.Comma}{free}";
    }

    public async Task RecoverAsync()
    {
        // The checks run in a fixed order and each stops with a message before any file is
        // written: source, selection, formats, converted-export licence, destination, destination
        // guard, recover licence, then free space.
        IReadOnlySource? source = session.Source;
        if (source is null)
        {
            session.Ui.Inform(Strings.OpenAnImage, Strings.OpenAnImageBody);
            return;
        }

        List<Recording> list = results.SelectedRows.Select(row => row.Recording).ToList();
        if (list.Count == 0)
        {
            session.Ui.Inform(Strings.NothingSelected, Strings.NothingSelectedBodyRecover);
            return;
        }

        if (Formats == ExportFormats.None)
        {
            session.Ui.Inform(Strings.NothingToCreate, Strings.ChooseAtLeastOneFormat);
            return;
        }

        // Any format set other than Original alone, such as Original | Mp4, needs the
        // converted-export feature; a plain original copy passes.
        if (Formats != ExportFormats.Original && !session.License.Allows(Feature.ConvertedExport))
        {
            session.Ui.Inform(Strings.OriginalCopiesStillWork, LicenseManager.Explain(Feature.ConvertedExport));
            return;
        }

        if (string.IsNullOrWhiteSpace(Destination))
        {
            session.Ui.Inform(Strings.ChooseAFolder, Strings.RecoverNeedsFolder);
            return;
        }

        // A non-null result is the reason text shown to the user, and the run stops.
        string? refusal = DestinationGuard.Check(source, Destination);
        if (refusal is not null)
        {
            session.Ui.Error(Strings.IllegalDestination, refusal);
            return;
        }

        if (!session.License.Allows(Feature.Recover))
        {
            session.Ui.Inform(Strings.RecoveryIsALicensedFeature, LicenseManager.Explain(Feature.Recover));
            return;
        }

        // Recomputed here from the same list and formats, so the space check matches what will be
        // exported.
        long estimateBytes = RecordingExporter.EstimateBytes(list, Formats);
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(Destination));
            // The run is refused when free space is below the estimate; UNC destinations skip this
            // check entirely.
            if (root is not null && !root.StartsWith(@"\\") && new DriveInfo(root).AvailableFreeSpace < estimateBytes)
            {
                session.Ui.Error(Strings.NotEnoughRoom, Strings.ThisNeedsAbout + Units.Bytes(estimateBytes) + Strings.On + root + Strings.Dot + Strings.FreeSpaceHas + Units.Bytes(new DriveInfo(root).AvailableFreeSpace) + Strings.Dot);
                return;
            }
        }
        catch (ArgumentException)
        {
        }
        catch (IOException ex)
        {
            // A drive that is not ready or not found is reported, and nothing is written.
            session.Ui.Error(Strings.IllegalDestination, ex.Message);
            return;
        }

        // The output is a new subfolder named from the case number, or the no-case text when no
        // case is open, plus the current time, passed through file-name sanitizing.
        string output = Path.Combine(Destination, PathSafety.SanitizeFileName((session.Case?.CaseNumber ?? Strings.NoCase) + Strings.Underscore + DateTime.Now.ToString(Strings.StampNoSeconds), Strings.NoCase));
        IsRunning = true;
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        Results.Clear();
        RecordingExporter exporter = new(source, session.Reader, session.Log);
        var made = new List<(Recording Recording, ExportOutcome Outcome)>();
        // Formats is read once, so toggles changed mid-run do not affect the remaining exports.
        ExportFormats formats = Formats;
        session.Log.Info(Strings.RecoverCategory, Strings.RecoverStarted + list.Count + Strings.RecoverStartedInto + output + Strings.RecoverStartedFormats + formats + Strings.Dot);
        try
        {
            for (int i = 0; i < list.Count; i++)
            {
                Recording recording = list[i];
                Status = Strings.Copying + recording.Id + Strings.Dash + (i + 1) + Strings.Of + list.Count + Strings.Dot;
                // Each export runs on the thread pool while the loop awaits it, so recordings
                // still go one at a time.
                ExportOutcome outcome = await Task.Run(() => exporter.Export(recording, output, formats, cancellation.Token));
                made.Add((recording, outcome));
                // The local list feeds the summary and the manifest, while the session copy
                // outlives this run.
                session.Exports.Add((recording, outcome));
                Results.Add(recording.Id + Strings.Colon + ReportLayout.StatusName(outcome.Status) + Strings.Dash + string.Join(Strings.Semicolon, outcome.Files.Select(file => Path.GetFileName(file.Path))) + (outcome.Problems.Count > 0 ? Strings.Newline + string.Join(Strings.SpacedDot, outcome.Problems) : Strings.Empty));
                // With 4 recordings, Percent reads 25, 50, 75 and 100 as each one finishes.
                Percent = 100.0 * (i + 1) / list.Count;
            }

            // Every outcome whose status is not Failed counts as recovered.
            Status = made.Count(entry => entry.Outcome.Status != RecordingStatus.Failed) + Strings.Of + list.Count + Strings.RecoveredInto + output + Strings.Dot;
        }
        catch (OperationCanceledException)
        {
            // Here made holds only the recordings completed before the cancel.
            Status = Strings.StoppedAfter + made.Count + Strings.Dot;
        }
        catch (IOException ex)
        {
            Status = Strings.CouldNotWrite + ex.Message;
            session.Log.Error(Strings.RecoverCategory, ex.Message);
        }
        finally
        {
            // The manifest is written even after a cancel or a write error, but only when at least
            // one export finished.
            if (made.Count > 0)
            {
                RecordingExporter.WriteManifest(output, made);
            }

            LastFolder = output;
            OpenFolderCommand.Refresh();
            foreach (RecordingRow r in results.AllRows)
            {
                r.Refresh();
            }

            // Cleared last, which re-enables Recover and disables Cancel through the setter's
            // refreshes.
            IsRunning = false;
        }
    }
}
