using System;
using System.IO;
using System.Linq;

namespace VelteRio.Disk;

/// <summary>Refuses to let destination output be written onto the disk being read.</summary>
public static class DestinationGuard
{
    /// <summary>Describes the problem, or returns null when <paramref name="destinationFolder"/> is safe.</summary>
    public static string? Check(IReadOnlySource source, string destinationFolder)
    {
        // An empty or blank folder is refused before any path resolution, so it never resolves to
        // the current directory.
        if (string.IsNullOrWhiteSpace(destinationFolder))
        {
            return Loc.Get("EnterReportFolder");
        }

        string full;
        try
        {
            // Resolving relative paths first lets the disk lookup see the real drive the output
            // would land on.
            full = Path.GetFullPath(destinationFolder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Loc.Get("ReportFolderInvalid");
        }

        // Only a physical disk at the root of the source can collide; an image file source has no
        // disk number to compare.
        if (SubSource.RootOf(source) is PhysicalDiskSource disk)
        {
            var sourceDisks = DiskEnumerator.DisksOfPath(full);
            // A null result (UNC path or unqueryable volume) is let through rather than refused.
            if (sourceDisks is not null && sourceDisks.Contains(disk.DiskNumber))
            {
                return Loc.Get("RefusedSameDisk", disk.DiskNumber);
            }
        }
        return null;
    }

    /// <summary>True when <paramref name="file"/> is the source image itself (split images are several files).</summary>
    public static bool IsSourceFile(IReadOnlySource source, string file)
        => SubSource.RootOf(source) is ImageFileSource image
           && image.PartPaths.Any(p => string.Equals(p, Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase));
}
