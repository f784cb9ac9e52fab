/*
 * Shows the evidence log as formatted lines and lets the user export or verify it. The constructor
 * loads the current entries, and session events rebuild or extend the list on the UI thread. Both
 * commands report their outcome through Status.
 */
using System.Collections.ObjectModel;

using VelteRio.Core;
using VelteRio.Core.Safety;

namespace VelteRio.UI.ViewModels;

public sealed class EvidenceViewModel : ObservableObject
{
    private readonly AppSession _app;
    private readonly ObservableCollection<string> _lines = new();
    private string _status = "";

    public EvidenceViewModel(AppSession s)
    {
        _app = s;
        Reload();
        // When the session replaces its log, the list is rebuilt from the new log on the UI
        // thread.
        s.LogReplaced += () => s.Ui.Dispatch(Reload);
        ExportCommand = new RelayCommand(ExportEvidence);
        VerifyCommand = new RelayCommand(VerifyEvidence);
    }

    public ObservableCollection<string> Lines => _lines;
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }
    public RelayCommand ExportCommand { get; }
    public RelayCommand VerifyCommand { get; }

    private void Reload()
    {
        _lines.Clear();
        foreach (var e in _app.Log.Entries) _lines.Add(EvidenceLog.FormatLine(e));
        // Entries written after loading are formatted and appended through the dispatcher.
        _app.Log.Written += e => _app.Ui.Dispatch(() => _lines.Add(EvidenceLog.FormatLine(e)));
    }

    private void ExportEvidence()
    {
        var folder = _app.Ui.PickFolder("det bevis exporteres til", null);
        if (folder == null) return;
        // For case "A12" the export is "A12-evidens.txt"; without a case the name starts with
        // "evidens".
        var dir = PathSafety.UniquePath(Path.Combine(folder, (_app.Case?.CaseNumber ?? "evidens") + "-evidens.txt"));
        _app.Log.ExportText(dir);
        if (_app.CaseFolder != null)
            File.Copy(Path.Combine(_app.CaseFolder, EvidenceLog.FileName), Path.ChangeExtension(dir, ".log"));
        Status = "Eksporteret til " + dir;
    }

    private void VerifyEvidence()
    {
        if (_app.CaseFolder == null)
        {
            Status = "Ingen sag er åben.";
            return;
        }
        // Verify returns null for an intact log, otherwise text describing the problem.
        var bad = EvidenceLog.Verify(Path.Combine(_app.CaseFolder, EvidenceLog.FileName));
        Status = bad == null ? $"Jura dagbog er intakt — {_app.Log.Entries.Count} poster, ingen fejl"
            : "ADVARSEL — jura dagbogen er blevet ændret: " + bad;
    }
}
