namespace VelteRio.Core;

/// <summary>The product's name and the fixed words of its command line.</summary>
public static class Branding
{
    public const string ProductName = "VELTERIO DVR Recovery";
    public const string Version = "1.0.0";
    public const string Tagline = "video recovery for DVR/NVR disks and images";
    public const string Dot = ".";
    public const string Wildcard = "*";
    public const string WholeFormat = "whole";
    public const string AviFormat = "avi";
    public const string Mp4Format = "mp4";
    public const string EditionFooter = ProductName + " " + Version;
}

/// <summary>Names of the files that a run leaves in its output folder.</summary>
public static class ArtifactNames
{
    public const string ScanResult = "scan-result.json";
    public const string RecordingsCsv = "recordings.csv";
    public const string CliCaseNumberPrefix = "CLI-";
    public const string CaseNumberStampFormat = "yyyyMMdd-HHmmss";
}
