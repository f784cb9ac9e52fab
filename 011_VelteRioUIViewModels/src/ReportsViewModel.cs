/*
 * Builds a report from the session's case, source, scan, analysis, imaging result and exports. It
 * writes the report in the chosen formats on a background task, lists the written files and
 * exports the evidence log beside them. OpenCommand opens a listed file if it still exists.
 */
using VelteRio.Reports;
using VelteRio.UI.ViewModels;
using System.Collections.ObjectModel;

namespace VelteRio.UI.ViewModels;

/// <summary>Generates the report package for the open case.</summary>
public sealed class ReportsViewModel : ObservableObject
{
    private readonly AppSession _s;
    /// <summary>
    /// JSON starts unchecked; PDF, HTML and CSV start checked.
    /// </summary>
    private bool _pdf = true, _html = true, _csv = true, _json;
    private string _status = AppText.ChooseFormatsGenerate;

    public ReportsViewModel(AppSession s)
    {
        _s = s;
        GenerateCommand = new AsyncRelayCommand(GenerateAsync);
        // The parameter must be a path string to an existing file; anything else does nothing.
        OpenCommand = new RelayCommand(p => { if (p is string f && File.Exists(f)) _s.Ui.OpenPath(f); });
    }

    public bool Pdf { get => _pdf; set => _pdf = value; }
    public bool Html { get => _html; set => _html = value; }
    public bool Csv { get => _csv; set => _csv = value; }
    public bool Json { get => _json; set => _json = value; }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public ObservableCollection<string> Files { get; } = [];

    public AsyncRelayCommand GenerateCommand { get; }
    public RelayCommand OpenCommand { get; }

    public async Task GenerateAsync()
    {
        // The Case and CaseFolder accesses with ! below come after this call.
        _s.EnsureCase();
        // Each checked box adds its flag: Pdf and Csv alone give ReportFormats.Pdf |
        // ReportFormats.Csv, and all unchecked gives 0.
        var fmt = (_pdf ? ReportFormats.Pdf : 0) | (_html ? ReportFormats.Html : 0) | (_csv ? ReportFormats.Csv : 0) | (_json ? ReportFormats.Json : 0);
        // With no format chosen the user is told, and nothing is logged or written.
        if (fmt == 0) { _s.Ui.Inform(AppText.Reports, AppText.PickAtLeastOneFormat); return; }
        _s.Log.Info("SYSTEM", "Generating report package…");
        // Source fields fall back in turn. With no source loaded, the name comes from the scan's
        // source name, then an empty string; the size is 0; the sector size is 512.
        var report = new CaseReport
        {
            Case = _s.Case!,
            SourceName = _s.Source?.DisplayName ?? _s.Scan?.SourceName ?? "",
            SourceBytes = _s.Source?.Length ?? 0,
            SectorSize = _s.Source?.SectorSize ?? 512,
            SourceModel = _s.SourceDisk?.Model,
            SourceSerial = _s.SourceDisk?.Serial,
            Analysis = _s.Analysis,
            Scan = _s.Scan,
            Imaging = _s.Imaging,
            Exports = _s.Exports.ToList(),
            Evidence = _s.Log.Entries,
            Edition = _s.License.Status.EditionName,
        };
        var dir = Path.Combine(_s.CaseFolder!, FolderNames.Reports);
        try
        {
            // Writing runs on a thread-pool task. Files is replaced only after the write returns.
            // An IOException leaves the old list in place and sets a failure status.
            var files = await Task.Run(() => ReportWriter.WriteAll(report, dir, fmt));
            Files.Clear();
            foreach (var f in files) Files.Add(f);
            // The evidence log goes into the same folder as the first report file; a CSV-only
            // request without a scan writes no file, and the log then goes to the reports folder.
            var folder = files.Count > 0 ? Path.GetDirectoryName(files[0])! : dir;
            _s.Log.ExportText(Path.Combine(folder, "evidence-log.txt"));
            Status = $"{AppText.ReportPackageWrittenPrefix}{folder}{AppText.ReportPackageWrittenSuffix}";
        }
        catch (IOException ex) { Status = $"{AppText.ReportFailedPrefix}{ex.Message}"; }
    }
}
