namespace VelteRio.Recovery;

/// <summary>Tarama ilerlemesi.</summary>
public readonly record struct ScanProgress(
    long Done,
    long Total,
    int Found,
    double BytesPerSecond,
    TimeSpan? Remaining,
    string Phase,
    long Unreadable)
{
    /// <summary>Yüzde (0–100).</summary>
    public double Percent => Total > 0 ? 100.0 * Done / Total : 0;
}
