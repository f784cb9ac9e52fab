using System.Security.Cryptography;
using VelteRio.Core;
using VelteRio.Export;
using VelteRio.Licensing;
using VelteRio.Recovery;
using VelteRio.Reports;
using VelteRio.UI.ViewModels;
using VelteRio.Video;
using VelteRio.Video.Containers;

namespace VelteRio.Tests;

/// <summary>Records what the program would show, as WpfUiServices does when automated; confirms everything.</summary>
public sealed class RecordingUi : IUiServices
{
    public string? ImagePath { get; set; }
    public string? Folder { get; set; }
    public List<(string Title, string Message)> Shown { get; } = new();
    /// <summary>
    /// Confirm always says yes, so confirmation prompts never stop a command.
    /// </summary>
    public string? PickFolder(string title, string? start = null) => Folder;
    public string? PickImageFile() => ImagePath;
    public bool Confirm(string title, string message) => true;
    public void Inform(string title, string message) => Shown.Add((title, message));
    public void Error(string title, string message) => Shown.Add((title, message));
    public List<string> Opened { get; } = new();
    public void OpenPath(string path) => Opened.Add(path);
    /// <summary>
    /// The action runs inline, so any UI updates are done before the caller goes on.
    /// </summary>
    public void Dispatch(Action action) => action();
}

public class ViewModelTests
{
    private readonly RecordingUi _ui = new();
    /// <summary>
    /// Each test gets its own folder, disk and recorded UI.
    /// </summary>
    private readonly string _root = TestFiles.NewFolder();
    private readonly FootageDisk _disk = new();

    /// <summary>The desktop program's objects, created as App.xaml.cs creates them.</summary>
    private ShellViewModel Shell(string? root = null)
    {
        // Shells built with the same root share licence and cases, which is how a later shell sees
        // an earlier case.
        root ??= _root;
        var license = new LicenseManager(new LicenseStore(Path.Combine(root, "license")));
        return new ShellViewModel(new AppSession(_ui, license, new CaseStore(Path.Combine(root, "cases"))));
    }

    /// <summary>Opens the footage disk image from the Dashboard and runs a deep scan through the scan page's commands.</summary>
    private async Task<ShellViewModel> ScannedShell()
    {
        var shell = Shell();
        _ui.ImagePath = TestMedia.WriteImage(_disk.Bytes);
        shell.Dashboard.OpenImageCommand.Execute(null);
        // Opening an image moves the shell to the wizard.
        Assert.Equal("Wizard", shell.CurrentKey);
        shell.Scan.Mode = ScanMode.Deep;
        // Analysis has to run before the scan starts.
        await shell.Scan.AnalyzeCommand.ExecuteAsync();
        await shell.Scan.StartCommand.ExecuteAsync();
        return shell;
    }

    [Fact]
    public async Task AScanShowsItsRecordingsInResultsTimelineAndTheWizardsVendors()
    {
        var shell = await ScannedShell();

        Assert.Equal(3, shell.Results.AllRows.Count);
        // Camera choices are filled only by Rebuild. "All" is a choice of its own, not a camera.
        shell.Timeline.Rebuild();
        Assert.Equal(["CH01", "CH02", "CH03"], shell.Timeline.CameraChoices.Where(c => c != "All").Order());
        shell.Wizard.BuildVendors();
        Assert.True(Assert.Single(shell.Wizard.Vendors, v => v.Vendor == "Dahua").Detected);
        Assert.False(Assert.Single(shell.Wizard.Vendors, v => v.Vendor == "Hikvision").Detected);
    }

    [Fact]
    public async Task PreviewAssemblesAPlayableMp4()
    {
        var shell = await ScannedShell();
        // A shorter file left in the cache is incomplete and is rebuilt.
        Directory.CreateDirectory(PreviewViewModel.CacheFolder);
        // This 3-byte file holds the name the preview would reuse.
        File.WriteAllBytes(Path.Combine(PreviewViewModel.CacheFolder, $"rec-{shell.Session.Recordings[0].Id}.mp4"), [1, 2, 3]);
        // The selection starts a load; the one awaited here supersedes it and waits for it to end.
        var raised = new List<string?>();
        shell.Preview.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        shell.Session.PreviewRecording = shell.Session.Recordings[0];
        // Setting the recording raises Info before any load is awaited.
        Assert.Contains(nameof(PreviewViewModel.Info), raised);

        await shell.Preview.LoadAsync();

        using var mp4 = new StreamByteReader(shell.Preview.PlayablePath!);
        Assert.Equal(ContainerKind.Mp4, new Mp4Probe().Probe(mp4, 0, mp4.Length)!.Kind);
    }

    [Fact]
    public async Task RecoverStopsAtTheLicenceCheckOnATrialAndTheExporterBehindItWrites()
    {
        var shell = await ScannedShell();
        var output = TestFiles.NewFolder();
        foreach (var row in shell.Results.AllRows) row.IsSelected = true;
        shell.Recover.Destination = output;
        shell.Recover.Original = shell.Recover.Mp4 = true;
        // With MP4 chosen, the trial stops at converted export. With only the original left, it
        // stops at recovery itself.
        await shell.Recover.RecoverAsync();
        shell.Recover.Mp4 = shell.Recover.Avi = false;
        await shell.Recover.RecoverAsync();

        // One message per refused run, in order, and nothing written.
        Assert.Equal([LicenseManager.Explain(Feature.ConvertedExport), LicenseManager.Explain(Feature.Recover)], _ui.Shown.Select(s => s.Message));
        Assert.Empty(Directory.GetFileSystemEntries(output));
        // The exporter has no licence check of its own, so it writes.
        var exporter = new RecordingExporter(shell.Session.Source!, shell.Session.Reader, shell.Session.Log);
        var outcome = exporter.Export(shell.Session.Recordings[0], output, shell.Recover.Formats);
        Assert.Equal(RecordingStatus.Recovered, outcome.Status);
    }

    [Fact]
    public async Task ReportsAreWrittenIntoTheCaseFolderAndACsvOnlyRequestWithoutAScanDoesNotFail()
    {
        var shell = await ScannedShell();
        shell.Reports.Pdf = shell.Reports.Csv = true;
        shell.Reports.Html = false;
        await shell.Reports.GenerateAsync();

        Assert.Equal(2, shell.Reports.Files.Count);
        Assert.All(shell.Reports.Files, f => Assert.StartsWith(Path.Combine(shell.Session.CaseFolder!, FolderNames.Reports), f));
        // The wizard's last step opens that folder.
        shell.Wizard.Step = 10;
        Assert.True(shell.Wizard.NextCommand.CanExecute(null));
        await shell.Wizard.NextCommand.ExecuteAsync();
        Assert.Equal(Path.Combine(shell.Session.CaseFolder!, FolderNames.Reports), Assert.Single(_ui.Opened));

        // A case number is the time to the second, so the second session keeps its cases apart.
        var empty = Shell(TestFiles.NewFolder());
        empty.Reports.Pdf = empty.Reports.Html = false;
        empty.Reports.Csv = true;
        await empty.Reports.GenerateAsync();
        // With no scan, no file is written, but the status still reports the package.
        Assert.Empty(empty.Reports.Files);
        Assert.StartsWith(AppText.ReportPackageWrittenPrefix, empty.Reports.Status);
    }

    [Fact]
    public async Task CasesReopensACaseWithItsLastScanAndEvidenceVerifiesItsLog()
    {
        var shell = await ScannedShell();
        var caseNumber = shell.Session.Case!.CaseNumber;

        var later = Shell();
        later.Navigate("Cases");
        later.Cases.Selected = later.Cases.All.Single(c => c.CaseNumber == caseNumber);
        // The case opens with the recordings of its last scan.
        later.Cases.OpenCommand.Execute(null);

        Assert.Equal(3, later.Session.Recordings.Count);
        later.Evidence.VerifyCommand.Execute(null);
        var intact = later.Evidence.Status;
        var log = Path.Combine(later.Session.CaseFolder!, EvidenceLog.FileName);
        // The second line changes before its last tab, leaving its last field as it was.
        File.WriteAllLines(log, File.ReadAllLines(log).Select((l, i) => i == 1 ? l.Insert(l.LastIndexOf('\t'), " (edited)") : l));
        later.Evidence.VerifyCommand.Execute(null);
        Assert.NotEqual(intact, later.Evidence.Status);
    }

    [Fact]
    public void OnlyTheLogKeptBeforeAnyCaseIsCarriedIntoACase()
    {
        var session = Shell().Session;
        session.Log.Info("test", "before any case");
        void Use((CaseInfo Info, EvidenceLog Log, string Folder) c) => session.UseCase(c.Info, c.Log, c.Folder);

        Use(session.Cases.Create(new CaseInfo { CaseNumber = "CASE-A" }));
        session.Log.Info("test", "in case A");
        Use(session.Cases.Create(new CaseInfo { CaseNumber = "CASE-B" }));
        // B's log is kept before switching back to A.
        var b = session.Log;
        Use(session.Cases.Open("CASE-A"));

        Assert.DoesNotContain(b.Entries, e => e.Message.StartsWith("[до открытия дела]"));
        // The entry from before any case is carried, once, into the first case only.
        Assert.Equal("[до открытия дела] before any case", Assert.Single(session.Log.Entries, e => e.Message.StartsWith("[до открытия дела]")).Message);
    }

    [Fact]
    public async Task ImagingWritesAnImageWithItsHashesAndSettingsReachTheScan()
    {
        var shell = Shell();
        _ui.ImagePath = TestMedia.WriteImage(_disk.Bytes);
        shell.Dashboard.OpenImageCommand.Execute(null);
        shell.Imaging.Folder = TestFiles.NewFolder();
        shell.Imaging.BaseName = "evidence";

        // A run paused and then stopped leaves the next one free to run.
        var stopped = shell.Imaging.StartAsync();
        shell.Imaging.PauseCommand.Execute(null);
        shell.Imaging.StopCommand.Execute(null);
        await stopped;
        // The time limit turns a run left blocked by the stop into a failure rather than a hang.
        await shell.Imaging.StartAsync().WaitAsync(TimeSpan.FromSeconds(60));

        var sha256 = Convert.ToHexString(SHA256.HashData(_disk.Bytes));
        // ToHexString gives upper case, so the comparison ignores case.
        Assert.Contains(shell.Imaging.Hashes, h => h.EndsWith(sha256, StringComparison.OrdinalIgnoreCase));
        // The image file is the base name plus ".img".
        Assert.Equal(_disk.Bytes, File.ReadAllBytes(Directory.GetFiles(shell.Imaging.Folder, "evidence.img").Single()));
        shell.Settings.RetryCount = 7;
        Assert.Equal(7, shell.Session.ReadOptions().RetryCount);
    }
}
