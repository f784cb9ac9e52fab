namespace VelteRio.Reports;

/// <summary>
/// Everything the report needs about a case: customer, engineer and device
/// information, dates and hashes.
/// </summary>
public sealed class CaseInfo
{
    /// <summary>
    /// Empty means unassigned; CaseStore.Create fills it in.
    /// </summary>
    public string CaseNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string DeviceInformation { get; set; } = "";

    public string RecorderManufacturer { get; set; } = "";
    public string RecorderModel { get; set; } = "";
    public string RecorderSerial { get; set; } = "";

    public string DriveModel { get; set; } = "";
    public string DriveSerial { get; set; } = "";
    /// <summary>Declared capacity in bytes (0 if unknown).</summary>
    public long CapacityBytes { get; set; }

    /// <summary>
    /// RecoveryDate is local time, while CreatedUtc is UTC and drives list ordering.
    /// </summary>
    public DateTime RecoveryDate { get; set; } = DateTime.Now;
    public string Engineer { get; set; } = "";
    public string Notes { get; set; } = "";

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    // Hashes of the evidence copy (original device)
    public string? SourceMd5 { get; set; }
    public string? SourceSha1 { get; set; }
    public string? SourceSha256 { get; set; }

    // Hashes of the working image (if any)
    public string? ImageMd5 { get; set; }
    public string? ImageSha1 { get; set; }
    public string? ImageSha256 { get; set; }

    /// <summary>
    /// The number has one-second resolution, so two cases created within the same second collide
    /// and Create rejects the second.
    /// </summary>
    public static string NewCaseNumber(DateTime? now = null) =>
        $"AS-{(now ?? DateTime.Now):yyyyMMdd-HHmmss}";
}
