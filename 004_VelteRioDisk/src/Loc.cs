using System.Globalization;

namespace VelteRio.Disk;

/// <summary>The texts that the disk layer shows, in the culture the program runs in.</summary>
public static class Loc
{
    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

    private static readonly Dictionary<string, string> Texts = new()
    {
        ["EnterReportFolder"] = "Enter an output folder.",
        ["ReportFolderInvalid"] = "The output folder is not a valid path.",
        ["RefusedSameDisk"] = "Refused: the output folder is on disk {0}, the disk being read. Choose a folder on another disk.",
        ["Readable"] = "readable",
        ["OpenFailed"] = "read failed: ",
        ["ModelUnknown"] = "(unknown model)",
        ["ParenUnavailable"] = "(unavailable)",
        ["ParenProbeFailed"] = "(probe failed)",
        ["OtherUserDisk"] = "not readable by this user; run as administrator",
    };

    /// <summary>The text of <paramref name="key"/> with <paramref name="args"/> filled in; an unknown key is returned as it is.</summary>
    public static string Get(string key, params object[] args)
        => string.Format(Culture, Texts.GetValueOrDefault(key, key), args);
}
