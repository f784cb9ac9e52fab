/*
 * Lists stored cases, creates or opens one into the shared session, saves the session's case
 * metadata and opens its folder in the shell. Opening a case also reloads the newest saved scan
 * file into the session. Command availability follows Selected and the session's Case, which the
 * view model watches through the session's PropertyChanged event.
 */
using VelteRio.Core;
using VelteRio.Recovery;
using VelteRio.Reports;
using VelteRio.UI.ViewModels;
using System.Collections.ObjectModel;

namespace VelteRio.UI.ViewModels;

/// <summary>Forensic case management — the chain-of-custody backbone.</summary>
public sealed class CasesViewModel : ObservableObject
{
    /// <summary>
    /// Shared session; the case store, current case, case folder, scan and log are all reached
    /// through it.
    /// </summary>
    private readonly AppSession _s;
    private CaseInfo? _selected;

    public CasesViewModel(AppSession s)
    {
        _s = s;
        NewCommand = new RelayCommand(() =>
        {
            // A new case takes its engineer from the case that is open now, or from the OS user
            // name when no case is open.
            var (info, log, folder) = _s.Cases.Create(new CaseInfo { Engineer = _s.Case?.Engineer ?? Environment.UserName });
            _s.UseCase(info, log, folder);
            Refresh();
        });
        OpenCommand = new RelayCommand(() =>
        {
            if (Selected == null) return;
            var (info, log, folder) = _s.Cases.Open(Selected.CaseNumber);
            _s.UseCase(info, log, folder);
            // restore the latest saved scan into the session
            var scans = Directory.Exists(Path.Combine(folder, FolderNames.Scans))
                ? Directory.GetFiles(Path.Combine(folder, FolderNames.Scans), "*.scan").OrderBy(File.GetLastWriteTimeUtc).ToList()
                : new List<string>();
            // Scan files are sorted by last write time, oldest first, so scans[^1] is the newest.
            // A case without a Scans folder yields an empty list and nothing is restored. If
            // LoadScan gives null, the session's scan is left as it was.
            if (scans.Count > 0 && CaseStore.LoadScan(scans[^1]) is { } r)
            {
                _s.Scan = r;
                log.Info("Case", $"Restored saved scan {Path.GetFileName(scans[^1])} · {r.Recordings.Count} recordings");
            }
        }, () => Selected != null);
        SaveCommand = new RelayCommand(() =>
        {
            if (_s.Case == null) return;
            _s.Cases.Save(_s.Case);
            _s.Log.Info("Case", AppText.CaseMetadataSaved);
            Refresh();
        }, () => _s.Case != null);
        OpenFolderCommand = new RelayCommand(() => { if (_s.CaseFolder != null) _s.Ui.OpenPath(_s.CaseFolder); }, () => _s.CaseFolder != null);

        // Current, SaveCommand and OpenFolderCommand depend on the session's Case, so they are
        // refreshed whenever the session reports that Case changed.
        s.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSession.Case))
            {
                OnPropertyChanged(nameof(Current));
                SaveCommand.Refresh();
                OpenFolderCommand.Refresh();
            }
        };
        Refresh();
    }

    public ObservableCollection<CaseInfo> All { get; } = [];
    /// <summary>
    /// OpenCommand is refreshed here because it can run only while a case is selected.
    /// </summary>
    public CaseInfo? Selected { get => _selected; set { Set(ref _selected, value); OpenCommand.Refresh(); } }
    public CaseInfo? Current => _s.Case;
    public string Root => _s.Cases.Root;

    public RelayCommand NewCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    /// <summary>
    /// All is cleared before it is refilled from the store's List, so repeated calls do not
    /// duplicate entries.
    /// </summary>
    public void Refresh()
    {
        All.Clear();
        foreach (var c in _s.Cases.List()) All.Add(c);
    }
}
