/*
 * Probes disk numbers from zero upward, opening each as a physical disk, reading its first sector
 * to test readability, and attaching the drive letters whose volumes sit on that disk. Letters
 * come from BuildDriveMap, which opens each drive's volume device and asks DiskQuery which disk
 * numbers back it. DisksOfPath runs the same volume query for any local path. Volume query
 * failures turn into null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace VelteRio.Disk;

/// <summary>Enumerates physical disks and maps them to drive letters.</summary>
public static class DiskEnumerator
{
    /// <summary>Lists the physical disks, probing disk numbers below <paramref name="maxDisks"/>.</summary>
    public static IReadOnlyList<DiskInfo> List(int maxDisks = 64)
    {
        // The map is built once, before the loop, so every probed disk is matched against the same
        // snapshot of volumes.
        var driveMap = BuildDriveMap();
        // A root such as "C:\" is trimmed to "C", matching the drive map keys, and ":\" is
        // re-added when comparing.
        var windowsDisk = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\', ':');
        var result = new List<DiskInfo>();

        // Disk numbers can have gaps, so a missing number does not end the loop; up to maxDisks
        // opens are attempted.
        for (var number = 0; number < maxDisks; number++)
        {
            PhysicalDiskSource probe;
            try
            {
                probe = new PhysicalDiskSource(number);
            }
            catch (FileNotFoundException)
            {
                continue;                                   // no such disk
            }
            catch (UnauthorizedAccessException)
            {
                result.Add(Unavailable(number));            // exists but not readable here
                continue;
            }
            catch (IOException)
            {
                // Other open failures leave the disk out of the list, unlike access denial, which
                // still yields an entry.
                continue;
            }

            string readStatus;
            string[] letters;
            using (probe)
            {
                try
                {
                    // A buffer exactly one logical sector long read at offset 0 shows the disk can
                    // be read, not merely opened; a read failure is recorded in ReadStatus instead
                    // of dropping the disk.
                    var buffer = new byte[probe.SectorSize];
                    probe.Read(0, buffer);
                    readStatus = Loc.Get("Readable");
                }
                catch (IOException ex)
                {
                    readStatus = Loc.Get("OpenFailed") + ex.Message;
                }

                // A letter is listed when any disk of its volume is this one, so a volume spanning
                // several disks appears under each of them.
                letters = driveMap.Where(kv => kv.Value.Contains(number))
                                  .Select(kv => kv.Key + ":\\")
                                  .OrderBy(d => d)
                                  .ToArray();
                result.Add(new DiskInfo(
                    Number: number,
                    Path: probe.Id,
                    Model: probe.Model.Length > 0 ? probe.Model : Loc.Get("ModelUnknown"),
                    Serial: probe.Serial,
                    Firmware: probe.Firmware,
                    Bus: probe.Bus,
                    CapacityBytes: probe.Length,
                    SectorSize: probe.SectorSize,
                    PhysicalSectorSize: probe.PhysicalSectorSize,
                    Removable: probe.Removable,
                    DriveLetters: letters,
                    HoldsWindows: windowsDisk is not null && letters.Contains(windowsDisk + ":\\"),
                    ReadStatus: readStatus));
            }
        }
        return result;
    }

    /// <summary>Disk numbers backing the volume a path resides on. Null for UNC paths or when the volume cannot be queried.</summary>
    public static int[]? DisksOfPath(string path)
    {
        // GetFullPath resolves relative paths against the current directory first, so a relative
        // folder maps to the current drive.
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (root is null || root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return null;                                    // UNC paths have no local disk
        }
        return DisksOfVolume(root.TrimEnd('\\', ':'));
    }

    /// <summary>
    /// A disk that exists but cannot be opened is reported with zero capacity and 512-byte sectors.
    /// </summary>
    private static DiskInfo Unavailable(int number)
        => new(
            Number: number,
            Path: $@"\\.\PhysicalDrive{number}",
            Model: Loc.Get("ParenUnavailable"),
            Serial: null,
            Firmware: null,
            Bus: Loc.Get("ParenProbeFailed"),
            CapacityBytes: 0,
            SectorSize: 512,
            PhysicalSectorSize: 512,
            Removable: false,
            DriveLetters: Array.Empty<string>(),
            HoldsWindows: false,
            ReadStatus: Loc.Get("OtherUserDisk"));

    /// <summary>Drive letter (without colon and backslash) -> disk numbers of its volume.</summary>
    private static Dictionary<string, int[]> BuildDriveMap()
    {
        // Drives whose volume cannot be queried are left out, so they never show as letters of any
        // disk.
        var map = new Dictionary<string, int[]>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            var name = drive.Name.TrimEnd('\\', ':');
            var disks = DisksOfVolume(name);
            if (disks is not null)
            {
                map[name] = disks;
            }
        }
        return map;
    }

    /// <summary>Disk numbers of the volume on drive <paramref name="volumeName"/>.</summary>
    private static int[]? DisksOfVolume(string volumeName)
    {
        try
        {
            // FileShare.ReadWrite lets the open succeed while other handles have the volume open
            // for writing.
            using var handle = File.OpenHandle(@"\\.\" + volumeName + ":", FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite, FileOptions.None);
            return DiskQuery.GetVolumeDiskNumbers(handle);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
