using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VelteRio.Core;

/// <summary>One line of the evidence log. <see cref="Hash"/> covers this entry and the hash before it.</summary>
public sealed record EvidenceEntry(DateTime TimeUtc, EvidenceLevel Level, string Category, string Message, string Hash);

/// <summary>
/// The chain of custody of a job: every entry is hashed together with the hash of the entry before
/// it, so an edited, removed or inserted line breaks the chain from that line on.
/// </summary>
public sealed class EvidenceLog
{
    /// <summary>Name of the log file in a case or output folder.</summary>
    public const string FileName = "bevis.log";

    private readonly object _gate = new();
    private readonly List<EvidenceEntry> _entries = new();
    private readonly string? _path;
    private string _lastHash = "";
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>A log kept in memory only.</summary>
    public EvidenceLog() { }

    /// <summary>A log appended to <see cref="FileName"/> in <paramref name="caseFolder"/>, continuing the chain already there.</summary>
    public EvidenceLog(string caseFolder)
    {
        Directory.CreateDirectory(caseFolder);
        _path = Path.Combine(caseFolder, FileName);
        if (!File.Exists(_path)) return;
        foreach (var line in File.ReadLines(_path))
        {
            if (Parse(line) is not { } entry) continue;
            _entries.Add(entry);
            _lastHash = entry.Hash;
        }
    }

    public event Action<EvidenceEntry>? Written;

    public IReadOnlyList<EvidenceEntry> Entries { get { lock (_gate) return _entries.ToArray(); } }

    public void Write(EvidenceLevel level, string category, string message)
    {
        EvidenceEntry entry;
        lock (_gate)
        {
            var (time, cleanCategory, cleanMessage) = (DateTime.UtcNow, Clean(category), Clean(message));
            entry = new EvidenceEntry(time, level, cleanCategory, cleanMessage,
                HashOf(_lastHash, Body(time, level, cleanCategory, cleanMessage)));
            _entries.Add(entry);
            _lastHash = entry.Hash;
            if (_path is not null) File.AppendAllText(_path, FormatLine(entry) + "\n", Encoding.UTF8);
        }
        Written?.Invoke(entry);
    }

    public void Info(string category, string message) => Write(EvidenceLevel.Info, category, message);
    public void Warn(string category, string message) => Write(EvidenceLevel.Warning, category, message);
    public void Error(string category, string message) => Write(EvidenceLevel.Error, category, message);

    /// <summary>Writes the lines as the log holds them.</summary>
    public void ExportText(string path) => File.WriteAllLines(path, Entries.Select(FormatLine), Encoding.UTF8);

    public static string FormatLine(EvidenceEntry e) => Body(e.TimeUtc, e.Level, e.Category, e.Message) + "\t" + e.Hash;

    /// <summary>Null when every line of the log file still matches its hash; otherwise names the first line that does not.</summary>
    public static string? Verify(string path)
    {
        if (!File.Exists(path)) return $"Evidence log not found: {path}";
        var previous = "";
        var number = 0;
        foreach (var line in File.ReadLines(path))
        {
            number++;
            var cut = line.LastIndexOf('\t');
            if (cut < 0 || HashOf(previous, line[..cut]) != line[(cut + 1)..])
                return $"Evidence log line {number} does not match its hash: the log was changed after it was written.";
            previous = line[(cut + 1)..];
        }
        return null;
    }

    private static string Body(DateTime time, EvidenceLevel level, string category, string message)
        => $"{time.ToString(TimeFormat, CultureInfo.InvariantCulture)}\t{level}\t{category}\t{message}";

    private static string Clean(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static string HashOf(string previous, string body)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(previous + "\n" + body)));

    private static EvidenceEntry? Parse(string line)
    {
        var parts = line.Split('\t');
        if (parts.Length != 5 || !Enum.TryParse<EvidenceLevel>(parts[1], out var level)) return null;
        var time = DateTime.ParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        return new EvidenceEntry(time, level, parts[2], parts[3], parts[4]);
    }
}
