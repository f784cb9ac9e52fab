using System.Globalization;

namespace VelteRio.UI.ViewModels;

/// <summary>Labels of the results grid and its filters.</summary>
public static class Labels
{
    public const string All = "All";
    public const string Unknown = "Unknown";
    public const string Live = "In directory";
    public const string DeletedInDirectory = "Deleted (directory entry)";
    public const string UnnamedCarving = "Carved (no name)";
    public const string Contiguous = "Contiguous";
    public const string NoRecordingsFound = "No recordings found.";
}

/// <summary>Texts of the cases, imaging and reports pages, and the pause button the imaging and scan pages share.</summary>
public static class AppText
{
    public const string CaseMetadataSaved = "Case details saved.";
    public const string Ready = "Ready.";
    public const string SelectEvidenceFolderTitle = "Choose the folder for the evidence image";
    /// <summary>
    /// The pause button shows one of these two labels, depending on whether the work is running.
    /// </summary>
    public const string Resume = "Resume";
    public const string Pause = "Pause";
    public const string ImagingCompleteHashesReady = "Image complete; its hashes are below and in the case.";
    public const string CancelledKeepsImage = "Cancelled. The part imaged so far is kept, and Start resumes it.";
    public const string ImagingFailedPrefix = "Imaging failed: ";
    public const string HashingPrefix = "Hashing the source: ";
    public const string Md5Line = "MD5      ";
    public const string Sha1Line = "SHA-1    ";
    public const string Sha256Line = "SHA-256  ";
    public const string SourceHashCompleteNoImage = "Source hashed; no image was written.";
    public const string CancelledImageStopped = "Cancelled; the source was not hashed to the end.";
    public const string SourceHashFailedPrefix = "Hashing the source failed: ";
    public const string ChooseFormatsGenerate = "Choose the formats, then Generate.";
    public const string Reports = "Reports";
    public const string PickAtLeastOneFormat = "Pick at least one format.";
    public const string ReportPackageWrittenPrefix = "Reports written to ";
    public const string ReportPackageWrittenSuffix = ", with their SHA-256 list and the evidence log.";
    public const string ReportFailedPrefix = "The reports could not be written: ";
}

/// <summary>Page keys that more than one page navigates to.</summary>
public static class Route
{
    /// <summary>The casework page a source opens into: the investigation wizard.</summary>
    public const string Workbench = "Wizard";
}

/// <summary>Sub-folders of a case folder.</summary>
public static class FolderNames
{
    public const string Scans = "Scans";
    public const string Reports = "Reports";
}

/// <summary>Numbers typed into the pages, read in the user's culture or the invariant one.</summary>
public static class ParsingUtil
{
    /// <summary>The number in <paramref name="text"/>; 0 when there is none.</summary>
    public static double Double(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
        || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;

    /// <summary>
    /// Parses in the current culture only, with integer style, and gives the fallback on failure.
    /// Double differs: it also tries the invariant culture, so "1.5" still reads as 1.5 where the
    /// decimal mark is a comma.
    /// </summary>
    public static int Int(string text, int fallback) => int.TryParse(text, out var v) ? v : fallback;
}

/// <summary>Texts of the scan and recover pages.</summary>
public static class Strings
{
    public const string RecForSafeCopy = "Choose where the recovered copies go (not the disk being read)";
    /// <summary>
    /// A named empty string, so callers can clear a field with a constant.
    /// </summary>
    public const string Empty = "";
    public const string Free = "free: ";
    public const string On = " on ";
    public const string SelectedLower = "selected";
    public const string Comma = ", ";
    public const string OpenAnImage = "Open a source";
    public const string OpenAnImageBody = "Open a disk or an image on the Dashboard first.";
    public const string NothingSelected = "Nothing selected";
    public const string NothingSelectedBodyRecover = "Select the recordings to recover in the results first.";
    public const string NothingToCreate = "Nothing to create";
    public const string ChooseAtLeastOneFormat = "Choose at least one format: original, MP4 or AVI.";
    public const string OriginalCopiesStillWork = "MP4 and AVI need a licence; original copies still work";
    public const string ChooseAFolder = "Choose a folder";
    public const string RecoverNeedsFolder = "Recovery needs a destination folder.";
    public const string IllegalDestination = "Destination refused";
    public const string RecoveryIsALicensedFeature = "Recovery is a licensed feature";
    public const string NotEnoughRoom = "Not enough room";
    public const string ThisNeedsAbout = "This needs about ";
    public const string Dot = ".";
    public const string FreeSpaceHas = " The free space there is ";
    public const string NoCase = "no-case";
    public const string Underscore = "_";
    /// <summary>
    /// There are no seconds, so two stamps taken within the same minute are equal.
    /// </summary>
    public const string StampNoSeconds = "yyyyMMdd-HHmm";
    public const string RecoverCategory = "recover";
    public const string RecoverStarted = "Recovery of ";
    public const string RecoverStartedInto = " recordings into ";
    public const string RecoverStartedFormats = " as ";
    public const string Copying = "Copying ";
    public const string Of = " of ";
    public const string Colon = ": ";
    /// <summary>
    /// The spaces are part of the separator; callers add none of their own.
    /// </summary>
    public const string Dash = " — ";
    public const string Semicolon = "; ";
    /// <summary>
    /// A bare line feed, on every platform, not Environment.NewLine.
    /// </summary>
    public const string Newline = "\n";
    public const string SpacedDot = " · ";
    public const string RecoveredInto = " recordings recovered into ";
    public const string StoppedAfter = "Stopped. Recordings finished: ";
    public const string CouldNotWrite = "Could not write: ";

    public const string ModeHelpQuick = "Quick: lists the recordings the file systems still index, deleted ones included. Reads little.";
    public const string ModeHelpDeep = "Deep: the file systems, then every sector carved for video streams, boot sectors and recorder markers.";
    public const string ModeHelpFullDisk = "Full disk: every sector carved for the known video streams, without the file systems.";
    public const string ModeHelpCustom = "Custom: a sector range, block size, length limits and signatures of your own.";
    public const string ScanUxReadyToAnalyze = "Ready to analyse the source.";
    public const string ScanUxNothingFound = "Nothing found yet.";
    public const string ScanUxAnalyzingDisk = "Analysing partitions and file systems…";
    public const string ScanUxNoRecorderMetadata = "No recorder markers found.";
    public const string ScanUxReadyToRecover = "Analysis done; ready to scan.";
    public const string ScanUxAnalysisFailed = "Analysis failed: ";
    /// <summary>
    /// The offending line goes between ScanUxBadSignatureLine1 and ScanUxBadSignatureLine2; it must
    /// have four colon-separated fields.
    /// </summary>
    public const string ScanUxBadSignatureLine1 = "Signature line \"";
    public const string ScanUxBadSignatureLine2 = "\" needs four fields: name : magic (hex) : extension : max length.";
    public const string LicUxCustomScanUnavailable = "The custom scan is a licensed feature";
    public const string ScanUxInvalidScanSettings = "Scan settings are not valid";
    public const string ScanUxDestructiveWarningTitle = "Scan a physical disk?";
    /// <summary>
    /// The four warning pieces are joined in order around the mode, the disk and its size.
    /// </summary>
    public const string ScanUxDestructiveWarning1 = "A ";
    public const string ScanUxDestructiveWarning2 = " scan reads all of ";
    public const string ScanUxDestructiveWarning3 = " (";
    /// <summary>
    /// Nothing is written to the disk, yet the warning still asks for confirmation, because every
    /// read strains a failing disk.
    /// </summary>
    public const string ScanUxDestructiveWarning4 = ") sector by sector. Nothing is written to it, but a failing disk may get worse with every read; image it first where you can. Go on?";
    public const string ScanUxUnreadableSuffix = " unreadable.";
    public const string ScanUxAllReadable = "All readable.";
    public const string ScanUxCancelledSuffix = " Cancelled: the results cover the part scanned.";
    public const string ScanUxComplete = "Scan complete.";
    public const string ScanUxStopped = "Scan stopped.";
    public const string ScanUxScanStopped = "Scan stopped: ";
    public const string ScanUxScan = "scan";
    public const string ScanUxResumed = "Scan resumed.";
    public const string ScanUxPaused = "Scan paused.";

    /// <summary>One progress line: phase, percent, bytes done of total, rate, and the time left and unreadable bytes when known.</summary>
    public static string ScanUxProgressLine(string phase, double percent, string done, string total, string rate, string eta, string unreadable)
        => $"{phase}: {percent:F1}% · {done} of {total} · {rate}/s" + (eta.Length > 0 ? $" · {eta} left" : "")
           + (unreadable.Length > 0 ? $" · {unreadable} unreadable" : "");
}

/// <summary>The desktop program's page names, each the key ShellViewModel.Navigate shows it under.</summary>
public static class Pages
{
    /// <summary>
    /// Home and Sources share the key "Dashboard", so both open the same page.
    /// </summary>
    public const string Home = "Dashboard";
    public const string Ledger = "Cases";
    public const string Sources = "Dashboard";
    /// <summary>
    /// Scan and Wizard share Route.Workbench's value; changing one of the three without the others
    /// sends navigation to different pages.
    /// </summary>
    public const string Scan = "Wizard";
    public const string Results = "Results";
    public const string Preview = "Preview";
    public const string Recover = "Recover";
    public const string Reports = "Reports";
    public const string Settings = "Settings";
    public const string Logs = "Evidence";
    public const string Wizard = "Wizard";
}
