/*
 * Drives the app window through a scripted end-to-end run and writes the results to an output
 * folder: PNG screenshots of the visited pages, a timestamped dump.log written as it goes, an
 * e2e.log of collected lines, and a listeners.log of WPF data-binding warnings. Command-line flags
 * choose the extra stages: a tour of every page, an image-driven wizard pass through analyze,
 * scan, preview, optional recovery and reports, and a dark-theme pass. The run ends by shutting
 * the application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelteRio.Disk;
using VelteRio.Recovery;
using VelteRio.UI.ViewModels;

namespace VelteRio.App;

public sealed partial class App
{
    /// <summary>
    /// Must run on the UI thread, because it sizes the window, navigates and renders it. Each stage
    /// is awaited before the next, so every screenshot shows the state that was just set.
    /// </summary>
    public static async Task RunE2EAsync(
        App app, MainWindow window, ShellViewModel shell, string outDir, string[] args)
    {
        Directory.CreateDirectory(outDir);
        // The collector is hooked into binding tracing before any navigation, so binding warnings
        // raised while pages load are captured; Refresh makes the new level take effect.
        var listener = new BindingTraceCollector();
        PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
        PresentationTraceSources.DataBindingSource.Switch.Level =
            SourceLevels.Warning;
        PresentationTraceSources.Refresh();

        // A fixed size keeps screenshots comparable between runs.
        window.Width = 1360; window.Height = 860;
        var log = new List<string>();
        var dumpLog = Path.Combine(outDir, "dump.log");

        // Keeps each line in memory for e2e.log and also appends it at once to dump.log, so
        // progress is kept on disk even if the run stops partway.
        void Log(string line)
        {
            log.Add(line);
            File.AppendAllText(dumpLog, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }

        // Waits 400 ms, then waits for the dispatcher to reach ApplicationIdle, capped at 5 s, so
        // bindings and layout settle before rendering. The bitmap takes the window's actual size
        // at 96 DPI and is saved as name.png.
        async Task Snap(string name)
        {
            Log("snap " + name);
            await Task.Delay(400);
            await Task.WhenAny(
                window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task,
                Task.Delay(5000));
            window.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
                96d, 96d, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(Path.Combine(outDir, name + ".png")))
            {
                encoder.Save(file);
                Log("saved " + name);
            }
        }

        await Snap("01-home-before-image");

        // An optional tour that, unlike the later loop, also visits the Logs and Wizard pages.
        if (args.Contains("--e2e-flows"))
        {
            foreach (var nav in new[] { Pages.Home, Pages.Ledger, Pages.Sources, Pages.Scan,
                Pages.Results, Pages.Preview, Pages.Recover, Pages.Reports, Pages.Settings,
                Pages.Logs, Pages.Wizard })
            {
                shell.Navigate(nav);
                await Snap("flow-" + nav.ToLowerInvariant());
            }
        }

        var imagePath = GetArgValue(args, "--image");
        if (imagePath != null)
        {
            // The wizard pass runs only when an image path is given; 512 is passed to
            // ImageFileSource along with the path.
            Log("(picked image)");
            shell.Session.SetSource(
                new ImageFileSource(imagePath, 512), null);
            Log("(session source set)");
            var wizard = shell.Wizard;
            shell.Navigate(Pages.Wizard);
            await Snap("02-wizard-start");
            // Each step number is set directly, then the matching view-model action is awaited, so
            // each screenshot shows a step after its work has finished.
            wizard.Step = 2;
            Log("(step 2: analyze)");
            await shell.Scan.AnalyzeAsync();
            await Snap("03-wizard-analyzed");
            wizard.Step = 3;
            var mode = GetArgValue(args, "--mode");
            // Enum.Parse throws on a name that matches no ScanMode member, which ends the run.
            if (mode != null)
                shell.Scan.Mode = Enum.Parse<ScanMode>(mode,
                    ignoreCase: true);
            await Snap("04-wizard-options");
            wizard.Step = 4;
            await Snap("04-wizard-scan-start");
            wizard.Step = 5;
            Log("(step 5: scanning)");
            await shell.Scan.StartAsync();
            Log("scan: " + shell.Scan.Summary);
            await Snap("05-wizard-scanned");
            wizard.Step = 6;
            await Snap("06-wizard-results");
            wizard.Step = 7;
            // Waits up to 20 s for either a playable path or a status starting with "No preview",
            // then allows 1.5 s more before the snapshot.
            await WaitUntil(() => shell.Preview.PlayablePath != null
                || shell.Preview.Status.StartsWith("No preview"), 20_000);
            await Task.Delay(1500);
            await Snap("07-wizard-final");
            // Lines added straight to log go only to e2e.log, because they bypass Log and so never
            // reach dump.log.
            log.Add("preview=" + shell.Preview.Status + " playable=" + shell.Preview.PlayablePath);
            wizard.Step = 8;
            // Every result row is selected before the recovery step.
            foreach (var row in shell.Results.AllRows)
                row.IsSelected = true;
            await Snap("08-options");
            wizard.Step = 9;
            var dest = GetArgValue(args, "--recover-dest");
            // Recovery runs only when a destination is given; the snapshot is taken either way.
            if (dest != null)
            {
                shell.Recover.Destination = dest;
                await shell.Recover.RecoverAsync();
                log.Add("✚ recover: " + shell.Recover.Status);
            }
            await Snap("06-wizard-recovered");
            wizard.Step = 10;
            await shell.Reports.GenerateAsync();
            log.Add("✚ reports: " + shell.Reports.Status);
            await Snap("09-wizard-reports");
        }

        // This page tour always runs, after any wizard pass.
        foreach (var nav in new[] { Pages.Home, Pages.Ledger, Pages.Sources, Pages.Scan,
            Pages.Results, Pages.Preview, Pages.Recover, Pages.Reports, Pages.Settings })
        {
            shell.Navigate(nav);
            await Snap("page-" + nav.ToLowerInvariant());
        }

        // The dark theme stays applied for the rest of the run unless --e2e-no-theme is passed.
        if (!args.Contains("--e2e-no-theme"))
        {
            app.ApplyTheme(dark: true);
            shell.Navigate(Pages.Ledger);
            await Snap("09-ledger-dark");
            shell.Navigate(Pages.Wizard);
            await Snap("10-wizard-dark");
        }

        // Surface anything WpfUiServices captured to Session.Ui.
        var messages = ((WpfUiServices)shell.Session.Ui).Messages;
        // The cast throws unless Session.Ui is a WpfUiServices.
        if (messages != null && messages.Count > 0)
            log.AddRange(messages.Select(m => "ui: " + m));
        File.WriteAllLines(Path.Combine(outDir, "e2e.log"), log);
        File.WriteAllLines(Path.Combine(outDir, "listeners.log"), listener.Lines);
        app.Shutdown();
    }

    /// <summary>
    /// Polls every 100 ms and returns quietly on timeout, so the caller carries on whether or not
    /// the condition became true.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.ElapsedMilliseconds < timeoutMs)
            await Task.Delay(100);
    }

    /// <summary>
    /// Stores binding trace output as plain strings. Both TraceEvent overloads are overridden, so
    /// formatted events are expanded with their arguments, and a null format or message is stored
    /// as "(null)".
    /// </summary>
    private sealed class BindingTraceCollector : TraceListener
    {
        public List<string> Lines { get; } = [];
        public override void Write(string? message) { if (message != null) Lines.Add(message); }
        public override void WriteLine(string? message) { if (message != null) Lines.Add(message); }
        public override void TraceEvent(TraceEventCache? cache, string source,
            TraceEventType type, int id, string format, params object?[]? args)
        {
            Lines.Add(args is { Length: > 0 } && format != null
                ? string.Format(format, args)
                : format ?? "(null)");
        }
        public override void TraceEvent(TraceEventCache? cache, string source,
            TraceEventType type, int id, string? message)
        {
            Lines.Add(message ?? "(null)");
        }
    }
}
