namespace VelteRio.UI.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppSession _app;

    public SettingsViewModel(AppSession s) { _app = s; }

    public int BlockMiB
    {
        get => _app.Settings.BlockMiB;
        // Values are clamped before storing, so 0 becomes 1 MiB and 500 becomes 256.
        set { _app.Settings.BlockMiB = Math.Clamp(value, 1, 256); OnPropertyChanged(); }
    }
    public int RetryCount
    {
        get => _app.Settings.RetryCount;
        set { _app.Settings.RetryCount = Math.Clamp(value, 0, 20); OnPropertyChanged(); }
    }
    public int SkipAfter
    {
        get => _app.Settings.SkipAfterConsecutiveBad;
        set { _app.Settings.SkipAfterConsecutiveBad = Math.Clamp(value, 1, 100000); OnPropertyChanged(); }
    }
    public bool DarkTheme
    {
        get => _app.Settings.DarkTheme;
        // The setting is stored first, then ThemeChanged passes the new value to subscribers.
        set { _app.Settings.DarkTheme = value; OnPropertyChanged(); ThemeChanged?.Invoke(value); }
    }
    public event Action<bool>? ThemeChanged;

    public string CasesRoot => _app.Cases.Root;
}
