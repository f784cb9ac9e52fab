/*
 * Runs either a drive image or a read-only source hash on a background task and shows progress,
 * hashes and a status line. Both runs share one cancellation source, one pause event and the
 * IsRunning flag, so only one can start at a time, and Pause and Stop act on whichever is active.
 * A run that succeeds lists MD5, SHA-1 and SHA-256, copies them into the open case, saves it and
 * logs them. However a run ends, its finally block clears the pause and the running flag. Changes
 * to the session's Source re-check whether a run can start.
 */
using VelteRio.Disk;
using VelteRio.UI.ViewModels;
using System.Threading;

namespace VelteRio.UI.ViewModels;

/// <summary>Drive imaging: read-only clone with hashes, pause and cancel.</summary>
public sealed class ImagingViewModel : ObservableObject
{
    private readonly AppSession _s;
    /// <summary>
    /// Starts signalled, so a run is not held here. Pause resets it and Resume sets it, and it is
    /// handed to both DiskImager.Run and DiskImager.HashSource.
    /// </summary>
    private readonly ManualResetEventSlim _resume = new(true);
    /// <summary>
    /// Replaced at the start of each run; StopCommand cancels whichever source is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Split size and retry count are kept as text and parsed only when imaging starts; the split
    /// default is 0.
    /// </summary>
    private string _folder = "", _baseName = "source", _splitGiB = "0", _retries = "5";
    private bool _verify = true;
    private bool _running, _paused;
    private double _percent;
    private string _status = AppText.Ready;

    public ImagingViewModel(AppSession s)
    {
        _s = s;
        BrowseCommand = new RelayCommand(() => { var f = _s.Ui.PickFolder(AppText.SelectEvidenceFolderTitle, Folder); if (f != null) Folder = f; });
        // Start and hash share one condition: nothing running and the session has a source.
        StartCommand = new AsyncRelayCommand(StartAsync, () => !IsRunning && _s.HasSource);
        PauseCommand = new RelayCommand(() =>
        {
            if (IsPaused) { _resume.Set(); IsPaused = false; }
            else { _resume.Reset(); IsPaused = true; }
        }, () => IsRunning);
        StopCommand = new RelayCommand(() => _cts?.Cancel(), () => IsRunning);
        HashSourceCommand = new AsyncRelayCommand(HashSourceAsync, () => !IsRunning && _s.HasSource);

        s.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSession.Source))
            {
                StartCommand.Refresh(); HashSourceCommand.Refresh(); OnPropertyChanged(nameof(SourceTitle));
            }
        };
    }

    public string SourceTitle => _s.SourceTitle;
    public string Folder { get => _folder; set => Set(ref _folder, value); }
    public string BaseName { get => _baseName; set => Set(ref _baseName, value); }
    public string SplitGiB { get => _splitGiB; set => Set(ref _splitGiB, value); }
    public string Retries { get => _retries; set => Set(ref _retries, value); }
    public bool Verify { get => _verify; set => Set(ref _verify, value); }
    /// <summary>
    /// The setter refreshes all four run-related commands because each one's condition reads
    /// IsRunning.
    /// </summary>
    public bool IsRunning { get => _running; private set { Set(ref _running, value); StartCommand.Refresh(); PauseCommand.Refresh(); StopCommand.Refresh(); HashSourceCommand.Refresh(); } }
    public bool IsPaused { get => _paused; private set { Set(ref _paused, value); OnPropertyChanged(nameof(PauseLabel)); } }
    public string PauseLabel => IsPaused ? AppText.Resume : AppText.Pause;
    public double Percent { get => _percent; private set => Set(ref _percent, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }

    public System.Collections.ObjectModel.ObservableCollection<string> Hashes { get; } = [];

    public RelayCommand BrowseCommand { get; }
    public AsyncRelayCommand StartCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand StopCommand { get; }
    public AsyncRelayCommand HashSourceCommand { get; }

    public async Task StartAsync()
    {
        // With no source it returns before IsRunning is set, so the command state stays as it was.
        if (_s.Source is not { } src) return;
        IsRunning = true;
        _cts = new CancellationTokenSource();
        // Progress<T> posts callbacks to the synchronization context captured here, so Percent and
        // Status are set back on the starting thread. Example: Done 250 of Total 1000 gives
        // Percent 25.0, shown as 25.0%. Math.Max keeps a Total of 0 from dividing by zero. Speed
        // and unreadable bytes are appended only when above 0.
        var prog = new Progress<ImagingProgress>(p =>
        {
            Percent = 100.0 * p.Done / Math.Max(1, p.Total);
            Status = $"{p.Phase}: {Percent:F1}% · {Units.Bytes(p.Done)} of {Units.Bytes(p.Total)}" +
                     (p.BytesPerSecond > 0 ? $" · {Units.Bytes((long)p.BytesPerSecond)}/s" : "") +
                     (p.Unreadable > 0 ? $" · {Units.Bytes(p.Unreadable)} unreadable" : "");
        });
        // Only cancellation and IOException become a status message; any other exception leaves
        // the method after the finally block has run.
        try
        {
            // The imager runs on a thread-pool task. SplitGiB is multiplied by 2^30, so "0.5"
            // gives 536870912 bytes. Retries is parsed with 5 as the second argument, the same as
            // its default text.
            var result = await Task.Run(() => new DiskImager().Run(
                src,
                new ImagingOptions
                {
                    OutputFolder = Folder,
                    BaseName = BaseName,
                    SplitBytes = (long)(ParsingUtil.Double(SplitGiB) * 1073741824),
                    VerifyImage = Verify,
                    Read = new SafeReadOptions { RetryCount = ParsingUtil.Int(Retries, 5) }
                },
                prog, _cts.Token, _resume));
            Hashes.Clear();
            Hashes.Add("MD5      " + result.AcquisitionHashes.Md5);
            Hashes.Add("SHA-1    " + result.AcquisitionHashes.Sha1);
            Hashes.Add("SHA-256  " + result.AcquisitionHashes.Sha256);
            // Without an open case the hashes are only shown and logged. With one, they overwrite
            // the case's source hashes and the case is saved.
            if (_s.Case != null)
            {
                _s.Case.SourceMd5 = result.AcquisitionHashes.Md5;
                _s.Case.SourceSha1 = result.AcquisitionHashes.Sha1;
                _s.Case.SourceSha256 = result.AcquisitionHashes.Sha256;
                _s.Cases.Save(_s.Case);
            }
            // The bad-sector total comes from the session's shared BadSectors, not from the
            // result.
            _s.Log.Info("Disk", $"Image complete — MD5 {result.AcquisitionHashes.Md5} · SHA-1 {result.AcquisitionHashes.Sha1} · SHA-256 {result.AcquisitionHashes.Sha256}" +
                                 (_s.BadSectors.TotalBytes > 0 ? $" · bad sectors: {Units.Bytes(_s.BadSectors.TotalBytes)}" : " · clean"));
            Status = AppText.ImagingCompleteHashesReady;
        }
        catch (OperationCanceledException) { Status = AppText.CancelledKeepsImage; }
        catch (IOException ex) { Status = $"{AppText.ImagingFailedPrefix}{ex.Message}"; }
        // A run that ends leaves no pause behind for the next one.
        finally { _resume.Set(); IsPaused = false; IsRunning = false; }
    }

    public async Task HashSourceAsync()
    {
        if (_s.Source is not { } src) return;
        IsRunning = true;
        _cts = new CancellationTokenSource();
        var prog = new Progress<ImagingProgress>(p =>
        {
            Percent = 100.0 * p.Done / Math.Max(1, p.Total);
            Status = $"{AppText.HashingPrefix}{Percent:F1}%";
        });
        try
        {
            // Hashing reads through a SafeReader built from the session's read options and
            // bad-sector list, so this view's Retries field is not used here.
            var h = await Task.Run(() => DiskImager.HashSource(src, new SafeReader(src, _s.ReadOptions(), _s.BadSectors), prog, _cts.Token, _resume));
            Hashes.Clear();
            Hashes.Add(AppText.Md5Line + h.Md5);
            Hashes.Add(AppText.Sha1Line + h.Sha1);
            Hashes.Add(AppText.Sha256Line + h.Sha256);
            // These are the same fields an imaging run writes, so whichever run finishes last sets
            // the case's source hashes.
            if (_s.Case != null)
            {
                _s.Case.SourceMd5 = h.Md5;
                _s.Case.SourceSha1 = h.Sha1;
                _s.Case.SourceSha256 = h.Sha256;
                _s.Cases.Save(_s.Case);
            }
            _s.Log.Info("Disk", $"Read-only source hash complete — MD5 {h.Md5} · SHA-1 {h.Sha1} · SHA-256 {h.Sha256}" +
                                 (_s.BadSectors.TotalBytes > 0 ? $" · {Units.Bytes(_s.BadSectors.TotalBytes)} bad sectors" : ""));
            Status = AppText.SourceHashCompleteNoImage;
        }
        catch (OperationCanceledException) { Status = AppText.CancelledImageStopped; }
        catch (IOException ex) { Status = $"{AppText.SourceHashFailedPrefix}{ex.Message}"; }
        // A run that ends leaves no pause behind for the next one.
        finally { _resume.Set(); IsPaused = false; IsRunning = false; }
    }
}
