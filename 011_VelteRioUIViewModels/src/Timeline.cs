/*
 * Builds a one-day timeline of the session's recordings: one lane per channel, with bars placed as
 * fractions of a chosen hour window, plus tick labels and a summary note. TimelineViewModel
 * refills its date and camera choices whenever the session reports new results. It then fits the
 * hour window to the earliest day and redraws. Changing the date, type, camera or hour bounds
 * redraws too, clearing and refilling Lanes and HourLabels. Each bar keeps its recording, so the
 * open command can hand it to the session for preview, and the recover command passes the ids of
 * every shown bar through navigation.
 */
using System.Collections.ObjectModel;
using VelteRio.Core;
using VelteRio.Reports;

namespace VelteRio.UI.ViewModels;

/// <summary>An hour-axis tick: a label at a horizontal position.</summary>
public sealed record HourLabel(string Text, double Left);

/// <summary>One bar on the timeline: a recording with its position and tooltip.</summary>
public sealed record TimelineBar(Recording Recording, double Left, double Width, string Tip, Confidence Confidence);

public sealed class TimelineLane
{
    public required string Channel { get; init; }
    public List<TimelineBar> Bars { get; } = [];
}

public sealed class TimelineViewModel : ObservableObject
{
    private readonly AppSession _session;
    public TimelineViewModel(AppSession s)
    {
        _session = s;
        s.ResultsChanged += Rebuild;
        OpenCommand = new RelayCommand(o =>
        {
            if (o is TimelineBar bar) { _session.PreviewRecording = bar.Recording; _session.Navigate("Preview"); }
        });
        RecoverShownCommand = new RelayCommand(() =>
        {
            var ids = Lanes.SelectMany(d => d.Bars).Select(b => b.Recording.Id).ToList();
            if (ids.Count == 0) { _session.Ui.Inform("Nothing shown", "The current filters show no recordings."); return; }
            // The shown ids travel as a comma-joined list inside the navigation target.
            _session.Navigate("RECOVER_IDS:" + string.Join(",", ids));
        });
        // Runs once here so the lists are filled before any results change arrives.
        Rebuild();
    }

    public ObservableCollection<DateTime> Dates { get; } = [];
    private DateTime? _date;
    public DateTime? SelectedDate
    {
        get => _date;
        set { Set(ref _date, value); UpdateSpan(); Redraw(); }
    }

    public IReadOnlyList<string> Types { get; } = ["All", "Observed", "Reconstructed", "Damaged"];
    private string _type = "All";
    public string TypeFilter { get => _type; set { Set(ref _type, value ?? "All"); Redraw(); } }

    public ObservableCollection<string> CameraChoices { get; } = [];
    private string _camera = "All";
    /// <summary>Show one camera only ("All" shows every channel).</summary>
    public string CameraFilter { get => _camera; set { Set(ref _camera, value ?? "All"); Redraw(); } }

    private double _from;
    public double FromHour
    {
        get => _from;
        // The window stays at least one hour wide: with ToHour 5, setting FromHour to 7 moves _to
        // to 8 through the field, so ToHour raises no change notice of its own.
        set { Set(ref _from, Math.Clamp(value, 0, 23)); if (_to <= _from) _to = _from + 1; Redraw(); }
    }
    private double _to = 24;
    public double ToHour
    {
        get => _to;
        // Mirrors FromHour: a ToHour at or below FromHour pulls _from down to one hour below it.
        set { Set(ref _to, Math.Clamp(value, 1, 24)); if (_to <= _from) _from = _to - 1; Redraw(); }
    }

    public ObservableCollection<TimelineLane> Lanes { get; } = [];
    public ObservableCollection<HourLabel> HourLabels { get; } = [];

    private string _note = "";
    public string Note { get => _note; private set => Set(ref _note, value); }

    public RelayCommand OpenCommand { get; }
    public RelayCommand RecoverShownCommand { get; }

    public void Rebuild()
    {
        Dates.Clear();
        foreach (var d in _session.Recordings
            .Where(x => x.Start is not null).Select(x => x.Start!.Value.Date).Distinct().OrderBy(x => x))
            Dates.Add(d);
        CameraChoices.Clear();
        CameraChoices.Add("All");
        foreach (var c in _session.Recordings.Select(x => x.ChannelLabel).Where(x => x.Length > 0)
            .Distinct().OrderBy(x => x)) CameraChoices.Add(c);
        // Writes the field rather than the setter, so the span fit and redraw happen once each
        // below instead of twice.
        _date = Dates.Count > 0 ? Dates[0] : null;
        OnPropertyChanged(nameof(SelectedDate));
        UpdateSpan();
        Redraw();
    }

    /// <summary>Fit the visible hours to the selected day's recordings.</summary>
    private void UpdateSpan()
    {
        if (SelectedDate is not { } date) return;
        var onDay = _session.Recordings.Where(b => b.Start is not null && b.Start.Value.Date == date).ToList();
        if (onDay.Count == 0) { _from = 0; _to = 24; }
        else
        {
            // The window runs from the floor of the earliest start hour to the ceiling of the
            // latest end, measured from that day's midnight, capped at 24 and at least one hour.
            // Starts from 09:20 and a latest end of 13:05 give 9 to 14.
            _from = Math.Floor(onDay.Min(b => b.Start!.Value.TimeOfDay.TotalHours));
            _to = Math.Min(24, Math.Max(_from + 1,
                Math.Ceiling(onDay.Max(b => ((b.End ?? b.Start!.Value) - date).TotalHours))));
        }
        OnPropertyChanged(nameof(FromHour));
        OnPropertyChanged(nameof(ToHour));
    }

    /// <summary>
    /// Any filter text other than the three named types, "All" included, shows every recording.
    /// </summary>
    private bool Show(Recording b) => TypeFilter switch
    {
        "Observed" => b.Confidence is Confidence.Excellent or Confidence.Good or Confidence.Partial,
        "Reconstructed" => b.Reconstructed || b.Confidence is Confidence.Fragmented,
        "Damaged" => b.Confidence is Confidence.Corrupted,
        _ => true
    };

    private void Redraw()
    {
        Lanes.Clear();
        HourLabels.Clear();

        var span = Math.Max(1, ToHour - FromHour);
        // Gridline/label interval in minutes, chosen so labels stay readable as you zoom.
        var interval = span <= 1 ? 10 : span <= 3 ? 30 : span <= 8 ? 60 : span <= 12 ? 120 : 180;
        // Ticks start at the first multiple of the interval at or after FromHour. For 9 to 14 the
        // span is 5, so the interval is 60 and labels run 09:00 to 13:00. Labels at 0.97 of the
        // width or beyond are dropped.
        for (var m = Math.Ceiling(FromHour * 60 / interval) * interval; m < ToHour * 60; m += interval)
        {
            var left = (m / 60.0 - FromHour) / span;
            if (left < 0.97) HourLabels.Add(new HourLabel($"{(int)(m / 60):00}:{(int)(m % 60):00}", left));
        }

        var unplaced = _session.Recordings.Count(b => b.Start is null);
        if (SelectedDate is not { } date)
        {
            Note = _session.Recordings.Count == 0
                ? "No recordings yet."
                : $"{unplaced:n0} recordings have no known timeyet — pick a day in Recoveryto see those too.";
            return;
        }

        var rangeStart = date.AddHours(FromHour);
        var rangeEnd = date.AddHours(ToHour);
        // Only recordings that start inside the window count, so one that began before FromHour is
        // left out even if it runs into the window.
        var visible = _session.Recordings.Where(b =>
            b.Start is not null && b.Start.Value >= rangeStart && b.Start.Value < rangeEnd
            && Show(b) && (CameraFilter == "All" || b.ChannelLabel == CameraFilter));

        // Recordings with an empty channel label share an "Unknown" lane, and lanes are sorted by
        // name.
        foreach (var group in visible.GroupBy(b => b.ChannelLabel.Length > 0 ? b.ChannelLabel : "Unknown").OrderBy(g => g.Key))
        {
            var lane = new TimelineLane { Channel = group.Key };
            foreach (var b in group)
            {
                var start = b.Start!.Value;
                // With no end, the bar uses the duration, or else one second; an end at or before
                // the start is also widened to one second.
                var end = b.End ?? b.Start.Value + (b.Duration ?? TimeSpan.FromSeconds(1));
                if (end <= start) end = start.AddSeconds(1);
                // Positions are fractions of the window, clipped to 0..1, and widths are at least
                // 0.002. With 9 to 14, a bar from 10:30 to 11:00 gets left 0.3 and width 0.1.
                var left = Math.Max(0, (start - rangeStart).TotalHours / span);
                var right = Math.Min(1, (end - rangeStart).TotalHours / span);
                lane.Bars.Add(new TimelineBar(b, left, Math.Max(0.002, right - left),
                    $"{b.Id} · {b.ChannelLabel} · {start:yyyy-MM-dd HH:mm:ss} – {end:yyyy-MM-dd HH:mm:ss} · " +
                    $"{b.Resolution} · {ReportLayout.CodecName(b)} · {b.Confidence}",
                    b.Confidence));
            }
            Lanes.Add(lane);
        }

        // Runs the deferred filter again, so the count uses the same filters as the lanes.
        var count = visible.Count();
        // The no-known-time part is added only when some recordings lack a start.
        var unplacedNote = unplaced <= 0 ? "" : $" · {unplaced:n0} have no known time";
        Note = $"{count:n0} shown · {date:yyyy-MM-dd} {FromHour:00}:00–{ToHour:00}:00{unplacedNote}" +
               " · click a bar to view its footage · hours are the time as written on the recordings";
    }
}
