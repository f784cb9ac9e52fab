/*
 * An immutable record describing one physical disk, with its capacity also available as
 * decimal-unit text.
 */
using System.Collections.Generic;

namespace VelteRio.Disk;

/// <summary>A physical disk.</summary>
public sealed record DiskInfo(
    int Number,
    string Path,
    string Model,
    string? Serial,
    string? Firmware,
    string Bus,
    long CapacityBytes,
    int SectorSize,
    int PhysicalSectorSize,
    bool Removable,
    IReadOnlyList<string> DriveLetters,
    bool HoldsWindows,
    string ReadStatus)
{
    /// <summary>
    /// Formatted again from CapacityBytes on each access.
    /// </summary>
    public string CapacityText => Units.Bytes(CapacityBytes);
}
