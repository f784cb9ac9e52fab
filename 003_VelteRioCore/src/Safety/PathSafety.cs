namespace VelteRio.Core.Safety;

/// <summary>Keeps names taken from cases and recordings from leaving the folder meant for them.</summary>
public static class PathSafety
{
    /// <summary>Joins <paramref name="relative"/> to <paramref name="root"/>; throws when the result lies outside root.</summary>
    public static string SafeCombine(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootFull, StringComparison.Ordinal))
            throw new ArgumentException($"Path '{relative}' leaves the folder '{root}'.", nameof(relative));
        return full;
    }

    /// <summary>Replaces characters no file name may hold; a name left empty becomes <paramref name="fallback"/>.</summary>
    public static string SanitizeFileName(string name, string fallback = "file")
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        var clean = new string((name ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('.');
        return clean.Length == 0 ? fallback : clean;
    }

    /// <summary>The path itself when nothing is there yet, else the first free "name (n).ext" beside it.</summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
