/*
 * View models for the recovery results screen: a command wrapper that refuses to start while its
 * task is still running, a row type that turns one Recording into table text, and a results model
 * that filters those rows. When the session raises ResultsChanged, Reload rebuilds every row and
 * the channel list, then ApplyFilter refills Rows and Summary. Every filter setter calls
 * ApplyFilter again. Selection lives on the row objects in the full list, so rows hidden by a
 * filter keep their IsSelected state until the next Reload replaces them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.Export;
using VelteRio.Licensing;
using VelteRio.Recovery;
using VelteRio.Reports;

namespace VelteRio.UI.ViewModels;

/// <summary>
/// Command that prevents concurrent execution. CanExecute returns false while the
/// command is running, and re-raises CanExecuteChanged when it starts and finishes so
/// WPF re-evaluates and the buttons enable/disable correctly.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    /// <summary>
    /// Invoked once per execution, so each run gets a fresh task.
    /// </summary>
    private readonly Func<Task> _factory;
    private readonly Func<bool>? _can;
    /// <summary>
    /// Set before the await and cleared in finally, so a task that throws still re-enables the
    /// command.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Handlers are stored only here and are not tied to CommandManager.RequerySuggested, so
    /// changes in what _can depends on reach the UI only when Refresh is called.
    /// </summary>
    private EventHandler? _changed;

    public AsyncRelayCommand(Func<Task> run, Func<bool>? can = null) { _factory = run; _can = can; }

    /// <summary>True while the command task is executing.</summary>
    public bool IsRunning => _running;

    public event EventHandler? CanExecuteChanged { add => _changed += value; remove => _changed -= value; }
    /// <summary>
    /// Both conditions must hold; with no predicate the command is enabled whenever it is idle.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_can?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // The parameter is ignored, and the guard is checked again because a binding may call
        // Execute without asking CanExecute first.
        if (!CanExecute(null)) return;
        _running = true; Refresh();
        try { await _factory(); }
        finally { _running = false; Refresh(); }
    }

    /// <summary>Await completion.</summary>
    public async Task ExecuteAsync()
    {
        // If a run is already in progress this returns at once and does not wait for that run to
        // finish.
        if (!CanExecute(null)) return;
        _running = true; Refresh();
        try { await _factory(); }
        finally { _running = false; Refresh(); }
    }
    /// <summary>
    /// Public so that owners can re-raise CanExecuteChanged after the inputs to _can change.
    /// </summary>
    public void Refresh() => _changed?.Invoke(this, EventArgs.Empty);
}

/// <summary>A row in the recovery results table.</summary>
public sealed class RecordingRow : ObservableObject
{
    private readonly Recording _r;
    private readonly int _sectorSize;
    public Recording Recording => _r;

    public RecordingRow(Recording r, int sectorSize) { _r = r; _sectorSize = sectorSize; }

    private bool _selected;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>
    /// Falls back to the recording Id when no file name was recovered.
    /// </summary>
    public string Name => _r.FileName is { } f ? Path.GetFileName(f) : _r.Id;
    /// <summary>Source path of the recovered file.</summary>
    public string FullName => _r.FileName is { } f ? $"{_r.Id}/{f}" : _r.Id;
    /// <summary>How the entry was found.</summary>
    public string FoundAs => _r.FileName is { } ? (_r.Deleted ? Labels.DeletedInDirectory : Labels.Live)
                                                : Labels.UnnamedCarving;
    public string Camera => _r.ChannelLabel;
    /// <summary>
    /// Missing timestamps become empty strings, so the search text and the table never see null.
    /// </summary>
    public string Date => _r.Start?.ToString("yyyy-MM-dd") ?? "";
    public string StartTime => _r.Start?.ToString("HH:mm:ss") ?? "";
    public string EndTime => _r.End?.ToString("HH:mm:ss") ?? "";
    public string Duration => _r.Duration is { } d ? d.ToString(@"hh\:mm\:ss") : "";
    public long Size => _r.TotalBytes;
    public string SizeText => Units.Bytes(_r.TotalBytes);
    public string Codec => ReportLayout.CodecName(_r);
    public string Resolution => _r.Resolution;
    public string Container => _r.Container.ToString();
    public string Status => ReportLayout.StatusName(_r.Status);
    public string Confidence => _r.Confidence.ToString();
    /// <summary>
    /// Converts a byte offset to a sector number. For example, offset 1,048,576 with 512-byte
    /// sectors gives 2048, and Math.Max keeps a zero sector size from dividing by zero.
    /// </summary>
    public long SourceSector => _r.SourceOffset / Math.Max(1, _sectorSize);
    /// <summary>
    /// A single extent is shown as contiguous; otherwise the extent count is shown.
    /// </summary>
    public string Pieces => _r.Extents.Count == 1 ? Labels.Contiguous : $"{_r.Extents.Count} pieces";
    public string Notes => string.Join("; ", _r.Notes);

    public void Refresh()
    {
        OnPropertyChanged(nameof(Recording));
    }
}

/// <summary>
/// Recovery results with selection and filters. Search/camera/confidence refine only.
/// </summary>
public sealed class ResultsViewModel : ObservableObject
{
    private readonly AppSession _session;
    /// <summary>
    /// Holds every row from the session, while Rows holds only the rows that pass the current
    /// filters.
    /// </summary>
    private readonly List<RecordingRow> _all = new();
    public ObservableCollection<RecordingRow> Rows { get; } = new();
    public IReadOnlyList<RecordingRow> AllRows => _all;
    /// <summary>
    /// Taken from _all, so it includes selected rows that a filter currently hides.
    /// </summary>
    public IEnumerable<RecordingRow> SelectedRows => _all.Where(r => r.IsSelected);

    private RecordingRow? _selected;
    public RecordingRow? Selected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>Result window — only recordings overlapping this time range qualify.</summary>
    private DateTime? _fromDate;
    /// <summary>
    /// Each date or time setter refilters at once.
    /// </summary>
    public DateTime? FromDate { get => _fromDate; set { Set(ref _fromDate, value); ApplyFilter(); } }
    private DateTime? _toDate;
    public DateTime? ToDate { get => _toDate; set { Set(ref _toDate, value); ApplyFilter(); } }
    private string _fromTime = "00:00";
    public string FromTime { get => _fromTime; set { Set(ref _fromTime, value); ApplyFilter(); } }
    private string _toTime = "23:59";
    public string ToTime { get => _toTime; set { Set(ref _toTime, value); ApplyFilter(); } }
    public RelayCommand ClearDatesCommand { get; }

    /// <summary>The configured result window, or null for no date filter.</summary>
    public (DateTime From, DateTime To)? DateWindow
    {
        get
        {
            // With neither date set there is no window, and time text alone has no effect.
            if (FromDate is null && ToDate is null) return null;
            // A missing date is replaced by the other one. With only ToDate set, FromTime "08:30"
            // and ToTime "17:00" give a window on that day from 08:30:00 to 17:00:59.
            var start = (FromDate ?? ToDate!.Value).Date + ParseTime(FromTime, TimeSpan.Zero);
            // The added 59 seconds let the window take in the whole final minute. Unparsable text
            // falls back to 23:59, which gives an end of 23:59:59.
            var end = (ToDate ?? FromDate!.Value).Date + ParseTime(ToTime, new TimeSpan(23, 59, 0)) + TimeSpan.FromSeconds(59);
            return (start, end);
        }
    }

    /// <summary>
    /// Parses with the invariant culture and accepts only times within one day. Negative or
    /// day-long values use the fallback.
    /// </summary>
    private static TimeSpan ParseTime(string t, TimeSpan fallback)
        => TimeSpan.TryParse(t.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var ts)
               && ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1) ? ts : fallback;

    /// <summary>True when the recording's span overlaps the window.</summary>
    public static bool Overlaps(Recording r, DateTime from, DateTime to)
    {
        // Recordings without a start never match, so any date window hides them. Summary reports
        // how many undated recordings there are.
        if (r.Start is not DateTime s || s > to) return false;
        // With no end, the end is start plus duration, or just the start when duration is also
        // missing.
        var e = r.End ?? s + (r.Duration ?? TimeSpan.Zero);
        // Both ends are inclusive, so a recording that touches the window edge still qualifies.
        return e >= from;
    }

    private string _search = "";
    public string Search { get => _search; set { Set(ref _search, value); ApplyFilter(); } }
    private string _channelFilter = Labels.All;
    /// <summary>
    /// Null from the combo box resets the filter to All instead of leaving it empty.
    /// </summary>
    public string ChannelFilter { get => _channelFilter; set { Set(ref _channelFilter, value ?? Labels.All); ApplyFilter(); } }
    private string _confidenceFilter = Labels.All;
    public string ConfidenceFilter { get => _confidenceFilter; set { Set(ref _confidenceFilter, value ?? Labels.All); ApplyFilter(); } }

    public ObservableCollection<string> Channels { get; } = new();
    /// <summary>
    /// Confidence enum names, in the same form as RecordingRow.Confidence, so the filter compares
    /// them as plain strings.
    /// </summary>
    public IReadOnlyList<string> Confidences { get; } =
        new[] { Labels.All }.Concat(Enum.GetNames<Confidence>()).ToArray();

    private string _summary = "";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public RelayCommand SelectAllCommand { get; }
    public RelayCommand SelectNoneCommand { get; }
    public RelayCommand PreviewCommand { get; }
    /// <summary>Jump to the Export tab.</summary>
    public RelayCommand RecoverCommand { get; }

    public ResultsViewModel(AppSession s)
    {
        _session = s;
        s.ResultsChanged += Reload;
        // Select all marks only the visible rows, but select none clears every row, including
        // hidden ones.
        SelectAllCommand = new RelayCommand(() => { foreach (var r in Rows) r.IsSelected = true; });
        SelectNoneCommand = new RelayCommand(() => { foreach (var r in _all) r.IsSelected = false; });
        // The row passed as the command parameter takes priority, and the current Selected row is
        // used when no row is passed.
        PreviewCommand = new RelayCommand(o =>
        {
            if (o is RecordingRow row) { _session.PreviewRecording = row.Recording; _session.Navigate("Preview"); }
            else if (Selected is { } sel) { _session.PreviewRecording = sel.Recording; _session.Navigate("Preview"); }
        });
        RecoverCommand = new RelayCommand(() => _session.Navigate("Recover"), () => true);
        // Writes the backing fields directly so that the filter runs once instead of four times
        // through the setters.
        ClearDatesCommand = new RelayCommand(() => { _fromDate = null; _toDate = null; _fromTime = "00:00"; _toTime = "23:59";
            OnPropertyChanged(nameof(FromDate)); OnPropertyChanged(nameof(ToDate));
            OnPropertyChanged(nameof(FromTime)); OnPropertyChanged(nameof(ToTime)); ApplyFilter(); });
        Reload();
    }

    /// <summary>Reload the rows from the session's recordings (call after a search).</summary>
    public void Reload()
    {
        _all.Clear();
        // Uses 512-byte sectors when no source is loaded.
        int sector = _session.Source?.SectorSize ?? 512;
        // New row objects are built here, so earlier selections are lost on each reload.
        foreach (var r in _session.Recordings) _all.Add(new RecordingRow(r, sector));
        Channels.Clear();
        // Labels.All stays listed even before anything is found, so the filter can never sit on
        // an empty/unmatching value while the results table is empty.
        Channels.Add(Labels.All);
        // Adds distinct, non-empty camera labels in ordinal-sorted order after All.
        foreach (var ch in _all.Select(r => r.Camera).Where(c => c.Length > 0).Distinct().OrderBy(c => c))
            Channels.Add(ch);
        // A visible label for recordings that carry no channel attribution.
        if (_all.Any(r => r.Camera.Length == 0))
            Channels.Add(Labels.Unknown);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        var q = _all.AsEnumerable();
        if (ChannelFilter == Labels.Unknown)      // Labels.Unknown filters the unattributed rows
            q = q.Where(r => r.Camera.Length == 0);
        else if (ChannelFilter != Labels.All)
            q = q.Where(r => r.Camera == ChannelFilter);
        if (ConfidenceFilter != Labels.All)
            q = q.Where(r => r.Confidence == ConfidenceFilter);
        if (DateWindow is { } win)
            q = q.Where(r => Overlaps(r.Recording, win.From, win.To));
        // A case-insensitive match over all the listed columns joined into one string, so a term
        // that spans the " | " separator can also match.
        var term = Search.Trim();
        if (term.Length > 0)
            q = q.Where(r => $"{r.FullName} | {r.FoundAs} | {r.Camera} | {r.Date} | {r.StartTime} | {r.Codec} | {r.Resolution} | {r.Container} | {r.Status} | {r.Notes}"
                .Contains(term, StringComparison.OrdinalIgnoreCase));
        foreach (var row in q) Rows.Add(row);

        // Summed over all rows, so this total ignores the filters.
        long totalInImage = _all.Sum(r => r.Size);
        // The undated count also covers all rows, which shows how many recordings the date window
        // cannot place.
        string range = DateWindow is { } w
            ? $"{w.From:yyyy-MM-dd HH:mm} – {w.To:yyyy-MM-dd HH:mm}  ·  {_all.Count(r => r.Recording.Start is null):N0} undated  ·  "
            : "";
        // Count and sizes follow the filters; the on-disk total stays fixed.
        Summary = _all.Count == 0
            ? Labels.NoRecordingsFound
            : range + $"{Rows.Count:N0} shown  ·  {_all.Count:N0} in source  ·  {Units.Bytes(Rows.Sum(r => r.Size))}  ·  {Units.Bytes(totalInImage)} on disk  ·  " +
              $"{_all.Count(r => r.Recording.Reconstructed):N0} reconstructed";
    }
}
