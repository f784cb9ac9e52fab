using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Reports;
using VelteRio.Video;
using VelteRio.Video.Remux;

namespace VelteRio.UI.ViewModels;

/// <summary>
/// Preview pane state.  The selected file is assembled from its extents into a temporary
/// .mp4 and handed to the embedded player: an MP4 recording is copied byte for byte, and any
/// other container is remuxed into MP4.
///
/// Files larger than <see cref="PreviewLimitBytes"/> are not assembled, so that a quick look
/// stays quick.
///
/// A new selection cancels the assembly in flight, which stops at a chunk boundary and
/// removes the partly written file.
///
/// The host forwards selection changes by setting <see cref="AppSession.PreviewRecording"/>,
/// which triggers <see cref="LoadAsync"/>.
/// </summary>
public sealed class PreviewViewModel : ObservableObject
{
    /// <summary>A file larger than this is not assembled; <see cref="LoadAsync"/> reports why.</summary>
    public const long PreviewLimitBytes = 256L << 20;

    private readonly AppSession session;
    private CancellationTokenSource? cts;
    private Task? running;
    private string? playablePath;
    private string status = "Select a file in the results to preview it.";
    private bool busy;

    public PreviewViewModel(AppSession session)
    {
        this.session = session;
        // Every change of PreviewRecording starts a new load, which cancels the last one and waits
        // for it to end before it touches the cache.
        session.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName != nameof(AppSession.PreviewRecording)) return;
            OnPropertyChanged(nameof(Recording));
            OnPropertyChanged(nameof(Info));
            ExportCommand.Refresh();
            await LoadAsync();
        };
        ExportCommand = new RelayCommand(
            () =>
            {
                // Checked again because the selection can change between CanExecute and Execute.
                if (Recording is not null) session.Navigate("RECOVER:" + Recording.Id);
            },
            () => Recording is not null);
    }

    /// <summary>The folder the temporary previews are assembled into.</summary>
    public static string CacheFolder => Path.Combine(Path.GetTempPath(), "VelteRio", "preview");

    public Recording? Recording => session.PreviewRecording;

    public string? PlayablePath
    {
        get => playablePath;
        private set => Set(ref playablePath, value);
    }

    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    public bool IsBusy
    {
        get => busy;
        private set => Set(ref busy, value);
    }

    /// <summary>
    /// Parts whose value is missing are left out; the frame rate uses at most one decimal, so 29.97
    /// shows as 30 and 25 as 25.
    /// </summary>
    public string Info => Recording is { } r
        ? $"#{r.Id} · {r.Container} · {ReportLayout.CodecName(r)} · {r.Resolution}" +
          (r.Fps is { } fps ? $" @ {fps:0.#} fps" : "") +
          (r.Audio == AudioCodec.None ? "" : $" · {r.Audio}") +
          (r.Channel is not null ? " · " + r.ChannelLabel : "") +
          (r.Start is { } s ? $" · {s:d-MMM-yyyy HH:mm:ss}" : "") +
          (r.Duration is { } d ? $" · {d:g}" : "") +
          $" · {r.FrameCount:N0} frames, {r.KeyFrameCount:N0} keys" +
          $" · {Units.Bytes(r.TotalBytes)}" +
          $" · {r.Confidence}" +
          (r.Notes.Count > 0 ? " · " + string.Join(" · ", r.Notes) : "")
        : "";

    public RelayCommand ExportCommand { get; }

    /// <summary>
    /// Selection changed, or a cached file is asked for again: stop whatever is assembling,
    /// wait for it to end, then check the cache and start (or reuse) the one for the new selection.
    /// No exception leaves it; a superseded run changes neither PlayablePath nor Status.
    /// </summary>
    public async Task LoadAsync()
    {
        // Cancel the previous run before anything else, so its copy loop stops at the next chunk
        // and deletes its own partial file instead of finishing into the cache.
        cts?.Cancel();
        // Each load gets a fresh source whose token only the next LoadAsync cancels.
        var token = (cts = new CancellationTokenSource()).Token;

        // Close the source before touching the cache: the current file's .mp4 may be the one
        // file the player can never let go of.  The previous run's reads now fail, which counts
        // as its cancel.
        session.ClosePreviewReader();

        var previous = running;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        running = done.Task;
        var current = Recording;
        string? path = null;
        try
        {
            // The cancelled run removes its own partial file before this one touches the cache.
            if (previous is not null) await previous;
            token.ThrowIfCancellationRequested();

            if (current is null)
            {
                PlayablePath = null;
                Status = "Select a file in the results to preview it.";
                return;
            }

            if (current.TotalBytes > PreviewLimitBytes)
            {
                PlayablePath = null;
                Status = $"Too large to preview ({Units.Bytes(current.TotalBytes)} — the limit is " +
                         $"{Units.Bytes(PreviewLimitBytes)}): recover it (Tools → Recovery) and look " +
                         "there, or assemble a shorter range with the selection export.";
                return;
            }

            // Each selection gets its own file: recording ids are unique per session.
            path = Path.Combine(CacheFolder, $"rec-{current.Id}.mp4");
            Directory.CreateDirectory(CacheFolder);

            // A cached file shorter than the recording's TotalBytes is treated as incomplete and
            // rebuilt; one at least that long is reused without reading the disk.
            if (File.Exists(path) && new FileInfo(path).Length >= current.TotalBytes)
            {
                Status = $"Ready — {Path.GetFileName(path)}";
                PlayablePath = path;
                return;
            }

            // The writers create the file new, so a shorter cached one is removed before it is rebuilt.
            File.Delete(path);
            IsBusy = true;
            Status = $"Assembling {current} from {current.Extents.Count} extent(s)…";
            using var reader = session.OpenPreviewReader();
            var view = new ExtentByteReader(reader, current.Extents);
            if (current.Container == ContainerKind.Mp4)
            {
                await Task.Run(() => view.Assemble(path, token), token);
            }
            else
            {
                // Non-MP4 containers are demuxed from a view capped at TotalBytes, so a parser
                // cannot run into bytes past the recording.
                IByteReader source = new RecordingView(view, current.TotalBytes);
                await Task.Run(
                    () => Mp4Writer.Write(path, current.Codec, Demuxers.Video(current.Container, source, token), current.Fps, token),
                    token);
            }

            // A cancel that lands after the copy or remux has returned still throws here, so a
            // superseded run never sets PlayablePath over the newer selection.
            token.ThrowIfCancellationRequested();

            Status = $"Ready — {Path.GetFileName(path)}";
            PlayablePath = path;
        }
        catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested)
        {
            // Superseded (its reader closed), or the drive went away mid-write: the torn file is
            // swept and the player keeps whatever it was holding.
            try { if (path is not null) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        catch (Exception ex)
        {
            // Clear the path so the player does not keep showing the previous recording as if it
            // were this one.
            PlayablePath = null;
            Status = $"Could not preview this {current.Container} file: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
            done.SetResult();
        }
    }

    /// <summary>
    /// The embedded player could not load the video.  Said once per selection, with the
    /// player's own reason.
    /// </summary>
    public void PlaybackFailed(string reason)
    {
        // With no recording selected this is false and the general message is shown.
        var isHevc = Recording?.Codec == VideoCodec.H265;
        Status = (isHevc
                     ? "HEVC did not play (decoding is most likely off on this machine"
                     : "This recording's video did not play (the video track or its codec could not be read") +
                 "; the player reported: " + reason +
                 ").  The file is still saved as a plain .mp4 here.";
    }

    /// <summary>Deletes the folder the temporary previews are assembled into.</summary>
    public static void ClearCache()
    {
        try
        {
            // Deleting recursively also removes previews left over from earlier selections.
            if (Directory.Exists(CacheFolder)) Directory.Delete(CacheFolder, recursive: true);
        }
        catch (IOException) { /* locked by the player: the next run overwrites it */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A byte view that cannot read past <see cref="IByteReader.Length"/>, which is capped at
    /// the given length: the end of a file is the file's boundary, not the drive's.
    /// </summary>
    private sealed class RecordingView : IByteReader
    {
        private readonly IByteReader inner;
        /// <summary>
        /// Length never exceeds the inner reader's: a length of 5000 over a 3000-byte reader gives
        /// 3000.
        /// </summary>
        public RecordingView(IByteReader inner, long length) { this.inner = inner; Length = Math.Min(length, inner.Length); }
        public long Length { get; }
        public int Read(long offset, Span<byte> buffer)
            => offset < Length ? inner.Read(offset, buffer[..(int)Math.Min(buffer.Length, Length - offset)]) : 0;
    }
}
