/*
 * Lists attached physical disks as display rows and lets the user open one disk, or a disk image
 * file, as the session's read-only source before moving to the workbench. DashboardViewModel takes
 * three delegates: one lists disks, one opens a disk by number and one opens an image by path.
 * Each defaults to the real disk classes when left null, so callers can pass substitutes.
 * RefreshAsync fills Disks, the selection decides whether OpenDiskCommand may run, and both open
 * methods pass the new source to AppSession before navigating.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace VelteRio.UI.ViewModels;

/// <summary>
/// Flattens a DiskInfo into strings for display; a missing serial or an empty drive-letter list
/// shows as an empty string.
/// </summary>
public sealed class DiskRow
{
    public required VelteRio.Disk.DiskInfo Info { get; init; }
    public string Drive => $"#{Info.Number}";
    public string Model => Info.Model;
    public string Serial => Info.Serial ?? "";
    public string Capacity => Info.CapacityText;
    public string Bus => Info.Bus;
    public string Letters => Info.DriveLetters.Count == 0 ? "" : string.Join(",", Info.DriveLetters);
    /// <summary>
    /// Disks flagged as holding Windows get a note appended to their read status, so they stand out
    /// in the list.
    /// </summary>
    public string Status => Info.HoldsWindows ? Info.ReadStatus + " (surface may host Windows)" : Info.ReadStatus;
    public bool IsWindowsDisk => Info.HoldsWindows;
}

/// <summary>Start screen: enumerate attached disks, open one for read-only casework.</summary>
public sealed class DashboardViewModel : ObservableObject
{
    private readonly AppSession _s;
    private readonly Func<IReadOnlyList<VelteRio.Disk.DiskInfo>> _listDisks;
    private readonly Func<int, VelteRio.Disk.IReadOnlySource> _openDisk;
    private readonly Func<string, VelteRio.Disk.IReadOnlySource> _openImage;
    private DiskRow? _selected;

    public ObservableCollection<DiskRow> Disks { get; } = new();

    public DiskRow? SelectedDisk
    {
        get => _selected;
        set
        {
            Set(ref _selected, value);
            // Re-evaluates OpenDiskCommand after every selection change, because its can-run check
            // tests SelectedDisk and would otherwise keep its old answer.
            OpenDiskCommand.Refresh();
        }
    }

    private string _status = "Select a disk and press Open Disk.";
    public string Status { get => _status; set => Set(ref _status, value); }

    public string SourceTitle => _s.SourceTitle;
    public string CaseTitle => _s.CaseTitle;
    public string Edition => _s.License.Status.EditionName;

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand OpenDiskCommand { get; }
    public RelayCommand OpenImageCommand { get; }
    public RelayCommand GoCommand { get; }

    public DashboardViewModel(AppSession s,
        Func<IReadOnlyList<VelteRio.Disk.DiskInfo>>? listDisks = null,
        Func<int, VelteRio.Disk.IReadOnlySource>? openDisk = null,
        Func<string, VelteRio.Disk.IReadOnlySource>? openImage = null)
    {
        _s = s;
        // Each default is built only when the matching argument is null.
        _listDisks = listDisks ?? (() => VelteRio.Disk.DiskEnumerator.List(64));
        _openDisk = openDisk ?? (n => new VelteRio.Disk.PhysicalDiskSource(n));
        _openImage = openImage ?? (p => new VelteRio.Disk.ImageFileSource(p, 512));
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        OpenDiskCommand = new RelayCommand(OpenSelectedDisk, () => SelectedDisk is not null);
        OpenImageCommand = new RelayCommand(OpenImage);
        // A null or non-string command parameter falls back to the workbench route.
        GoCommand = new RelayCommand(p => Go(p as string ?? Route.Workbench));
        // Forwards session title changes so bindings to SourceTitle and CaseTitle update; both are
        // raised whichever of the two changed.
        s.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppSession.SourceTitle) or nameof(AppSession.CaseTitle))
            {
                OnPropertyChanged(nameof(SourceTitle));
                OnPropertyChanged(nameof(CaseTitle));
            }
        };
    }

    public async Task RefreshAsync()
    {
        Status = "Scanning physical drives (read-only)…";
        try
        {
            // Listing runs on a pool thread. Disks is cleared only after it returns, so a failed
            // scan leaves the previous rows in place.
            var disks = await Task.Run(_listDisks);
            Disks.Clear();
            foreach (var d in disks) Disks.Add(new DiskRow { Info = d });
            Status = disks.Count == 0
                ? "No physical disks found (run elevated to access \\\\.\\PhysicalDriveN)."
                : $"{disks.Count} physical disk(s). Select one, then Open Disk.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Disk scan failed: " + ex.Message;
        }
    }

    public void OpenSelectedDisk()
    {
        if (SelectedDisk is null) return;
        var d = SelectedDisk.Info;
        var summary = $"Physical drive {d.Number}\nModel: {d.Model}\nCapacity: {d.CapacityText}\nSerial: {d.Serial ?? "n/a"}\n\n" +
                      "Opening casework locks this source to read-only — no writes are ever issued to it.";
        if (d.HoldsWindows) summary += "\n\nWarning: this is the disk Windows is running from — examine it only, never write.";
        // Nothing is opened if the user declines the confirmation.
        if (!_s.Ui.Confirm("Open Disk — read-only", summary)) return;
        try
        {
            // If opening throws, SetSource and Navigate are skipped, so the session keeps its
            // earlier source.
            _s.SetSource(_openDisk(d.Number), d);
            Status = "Active source: " + _s.SourceTitle;
            _s.Navigate(Route.Workbench);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _s.Ui.Error("Cannot open disk", ex is UnauthorizedAccessException
                ? "Access denied — restart VelteRio as Administrator (physical drive access needs elevation)."
                : ex.Message);
        }
    }

    public void OpenImage()
    {
        var path = _s.Ui.PickImageFile();
        if (path is null) return;
        try
        {
            // An image has no physical disk record, so null is passed in its place.
            _s.SetSource(_openImage(path), null);
            Status = "Active source: " + _s.SourceTitle;
            _s.Navigate(Route.Workbench);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _s.Ui.Error("Cannot open image", ex.Message);
        }
    }

    private void Go(string page)
    {
        // StartsWith also blocks any route that begins with the workbench route while the session
        // has no source.
        if (page.StartsWith(Route.Workbench) && !_s.HasSource)
        {   // friendly gate instead of a silently dead page load
            _s.Ui.Inform("Open source first", "Open a disk or image on the Dashboard to enable casework.");
            return;
        }
        _s.Navigate(page);
    }
}
