using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VelteRio.Licensing;
using VelteRio.Reports;
using VelteRio.UI.ViewModels;

namespace VelteRio.App;

/// <summary>
/// VELTERIO DVR Recovery entry point. Composition root wiring the WPF ui
/// services, licensing, and report store into the view-models.
/// </summary>
public partial class App : Application
{
    public static ShellViewModel? Shell { get; private set; }

    /// <summary>
    /// Async void: exceptions after the first await reach the dispatcher handler rather than a
    /// caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        var autoDir = GetArgValue(args, "--automation");
        // Log unhandled UI exceptions. In automation, append them to the sidecar
        // file and fail the run with a non-zero exit code.
        DispatcherUnhandledException += (_, ex) =>
        {
            Shell?.Session.Log.Error("ui", "Unhandled: " + ex.Exception.Message);
            if (autoDir is not null)
            {
                var text = ex.Exception.ToString();
                File.AppendAllText(Path.Combine(autoDir, "atomic-sidecar.txt"), text + Environment.NewLine);
                // Exit code 3 lets an automation harness tell a UI crash from a normal exit.
                Shutdown(3);
            }
            else
            {
                MessageBox.Show(ex.Exception.Message, "VELTERIO DVR Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marking handled keeps the process alive in interactive runs; automated runs still
            // shut down with code 3.
            ex.Handled = true;
        };
        var ui = new WpfUiServices(Dispatcher) { Automated = autoDir is not null };
        // Default to the per-user folders; a portable environment override keeps
        // the license and case data inside its own folder.
        var portableRoot = Environment.GetEnvironmentVariable(AutomationSettingsEnv.Path);
        var isPortable = portableRoot is { Length: > 0 };
        // Portable runs keep the license beside the settings, so the per-user license folder is
        // never read or written.
        var licStore = new LicenseStore(isPortable ? Path.Combine(SettingsDir, "license") : LicenseManager.DefaultFolder);
        var license = new LicenseManager(licStore);
        // A license can be pre-seeded via --license <file>.
        var licPath = GetArgValue(args, "--license");
        if (licPath is not null && File.Exists(licPath))
        {
            // Activate returns an error text or null; null shows the activated edition instead.
            var err = license.Activate(File.ReadAllText(licPath));
            if (autoDir is null)
                MessageBox.Show(err ?? "License: " + license.Status.EditionName + " activated.", "VELTERIO DVR Recovery");
        }
        var cases = new CaseStore(isPortable
            ? Path.Combine(SettingsDir, "cases")
            : CaseStore.DefaultRoot);
        var appSession = new AppSession(ui, license, cases);
        // Settings load before the shell is built, so view-models see saved values from the start.
        LoadSettings(appSession.Settings);
        Shell = new ShellViewModel(appSession);
        Shell.Settings.ThemeChanged += ApplyTheme;
        // The command-line switch can only force dark; a saved dark setting cannot be overridden
        // to light here.
        ApplyTheme(appSession.Settings.DarkTheme || args.Contains("--theme-dark"));
        var win = new MainWindow { DataContext = Shell };
        MainWindow = win;
        win.Closed += (_, _) =>
        {
            // Settings are written only when the main window closes; a crash or shutdown elsewhere
            // loses changes.
            SaveSettings(appSession.Settings);
            // Drop the preview cache so a later case never inherits prior content.
            PreviewViewModel.ClearCache();
        };
        win.Show();
        await Shell.Dashboard.RefreshAsync();
        if (autoDir is null)
        {
            // Interactive: revalidate the license in the background.
            _ = Task.Run(() => appSession.RevalidateLicenseAsync(CancellationToken.None));
        }

        // Automation starts only after the dashboard has refreshed, so it sees loaded data.
        if (autoDir is not null)
            await RunE2EAsync(this, win, Shell, autoDir, args);
    }

    /// <summary>
    /// Settings folder: the portable env override (so an automated/CI run never
    /// touches the operator's real %LOCALAPPDATA% settings) or the per-user path.
    /// </summary>
    private static string SettingsDir
    {
        get
        {
            // Same variable as the portable check in OnStartup, so both always agree on the root.
            var overrideDir = Environment.GetEnvironmentVariable(AutomationSettingsEnv.Path);
            return overrideDir is { Length: > 0 }
                ? overrideDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELTERIO-DVR-Recovery", "settings");
        }
    }

    private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

    private static void LoadSettings(AppSettings s)
    {
        try
        {
            // A missing or unreadable file leaves the current defaults untouched.
            if (!File.Exists(SettingsPath)) return;
            var loaded = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
            if (loaded is null) return;
            // Only these five fields are copied; any other saved field is ignored on load.
            s.BlockMiB = loaded.BlockMiB;
            s.RetryCount = loaded.RetryCount;
            s.SkipAfterConsecutiveBad = loaded.SkipAfterConsecutiveBad;
            s.DarkTheme = loaded.DarkTheme;
            s.DefaultOutputFolder = loaded.DefaultOutputFolder;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
    }
    private static void SaveSettings(AppSettings s)
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(s));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Returns the value following <paramref name="name"/> in the arguments, or null.</summary>
    internal static string? GetArgValue(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        // A flag given as the last argument has no value and yields null, the same as an absent
        // flag.
        if (index < 0 || index + 1 >= args.Length) return null;
        return args[index + 1];
    }

    /// <summary>Swap the theme by replacing the merged palette dictionary.</summary>
    public void ApplyTheme(bool dark)
    {
        // Index 0 must stay the palette dictionary declared in App.xaml; adding a merged
        // dictionary ahead of it would replace the wrong one.
        Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri(dark ? "Theme/ColorsDark.xaml" : "Theme/ColorsLight.xaml", UriKind.Relative)
        };
    }
}
