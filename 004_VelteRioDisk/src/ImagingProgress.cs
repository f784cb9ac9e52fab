namespace VelteRio.Disk;

/// <summary>Progress report for a disk read.</summary>
/// <param name="Done">Bytes successfully handled so far.</param>
/// <param name="Total">Total bytes to read.</param>
/// <param name="Unreadable">Bytes that could not be read (zero-filled).</param>
/// <param name="BytesPerSecond">Current throughput.</param>
/// <param name="Phase">Human-readable phase description.</param>
public readonly record struct ImagingProgress(long Done, long Total, long Unreadable, double BytesPerSecond, string Phase);
