/*
 * Plain settings holder whose defaults are 16 MiB blocks, one retry, a skip threshold of 32 and an
 * empty default output folder.
 */
namespace VelteRio.UI.ViewModels;

/// <summary>Preferences kept between sessions.</summary>
public sealed class AppSettings
{
    public bool DarkTheme { get; set; }

    public int BlockMiB { get; set; } = 16;

    public int RetryCount { get; set; } = 1;

    public int SkipAfterConsecutiveBad { get; set; } = 32;

    public string DefaultOutputFolder { get; set; } = string.Empty;
}
