/*
 * Keeps each case as a folder under Root holding a case.json plus Scans, Images, Exports and Logs
 * subfolders. Create builds that folder and writes case.json through Save; Open reads case.json
 * back. Both return an EvidenceLog bound to the folder. List gathers every readable case under
 * Root, and the static scan helpers store scan results as JSON in a case's Scans folder. All of
 * these share one serializer setting.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteRio.Core;
using VelteRio.Core.Safety;
using VelteRio.Recovery;

namespace VelteRio.Reports;

public sealed class CaseStore
{
    /// <summary>
    /// Enums are written as names, not numbers, both in case.json and in .scan files.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public CaseStore(string root)
    {
        Root = root;
        Directory.CreateDirectory(root);
    }

    public string Root { get; }

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                     "VELTERIO", "Cases");

    /// <summary>
    /// Create, Open and Save all find a case's folder here. The case number goes through the
    /// sanitizer, with "case" as the fallback name, before it is joined to Root.
    /// </summary>
    public string FolderOf(string caseNumber) =>
        PathSafety.SafeCombine(Root, PathSafety.SanitizeFileName(caseNumber, "case"));

    /// <summary>Create a new case folder with its fixed structure.</summary>
    public (CaseInfo info, EvidenceLog log, string folder) Create(CaseInfo info)
    {
        // The generated number only changes once a second, so a second case created in that same
        // second fails the existence check below.
        if (string.IsNullOrWhiteSpace(info.CaseNumber))
            info.CaseNumber = CaseInfo.NewCaseNumber();

        var folder = FolderOf(info.CaseNumber);
        // A case counts as existing only if its case.json exists. A folder without that file is
        // reused.
        if (File.Exists(Path.Combine(folder, "case.json")))
            throw new InvalidOperationException(
                $"Case {info.CaseNumber} already exists. Open it instead.");

        Directory.CreateDirectory(folder);
        foreach (var sub in new[] { "Scans", "Images", "Exports", "Logs" })
            Directory.CreateDirectory(Path.Combine(folder, sub));

        Save(info);
        var log = new EvidenceLog(folder);
        log.Info("case-created", $"Case {info.CaseNumber} by {(info.Engineer.Length > 0 ? info.Engineer : "(unspecified engineer)")} for {(info.CustomerName.Length > 0 ? info.CustomerName : "(unspecified customer)")}");
        return (info, log, folder);
    }

    public (CaseInfo info, EvidenceLog log, string folder) Open(string caseNumber)
    {
        var folder = FolderOf(caseNumber);
        var json = File.ReadAllText(Path.Combine(folder, "case.json"));
        var info = JsonSerializer.Deserialize<CaseInfo>(json, _json)
            ?? throw new InvalidDataException("Case file is empty or invalid.");
        var log = new EvidenceLog(folder);
        log.Info("case-opened", $"Case {info.CaseNumber} opened");
        return (info, log, folder);
    }

    public void Save(CaseInfo info)
    {
        var folder = FolderOf(info.CaseNumber);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "case.json");
        // The data is written to a .tmp file first and then moved over case.json. An interrupted
        // write therefore leaves the earlier case.json intact.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(info, _json));
        File.Move(tmp, path, overwrite: true);
    }

    public IReadOnlyList<CaseInfo> List()
    {
        var result = new List<CaseInfo>();
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            var file = Path.Combine(dir, "case.json");
            // Folders without case.json are skipped, and so are files that parse to null or throw
            // JsonException.
            if (!File.Exists(file)) continue;
            try
            {
                var info = JsonSerializer.Deserialize<CaseInfo>(File.ReadAllText(file), _json);
                if (info != null) result.Add(info);
            }
            catch (JsonException) { /* skip corrupt case file */ }
        }
        // The newest case comes first, ordered by CreatedUtc.
        return result.OrderByDescending(i => i.CreatedUtc).ToList();
    }

    // ----- scan result persistence -----

    public static void SaveScan(string caseFolder, ScanResult scan, string name)
    {
        // The name is sanitized, with "scan" as the fallback, and gets the .scan extension.
        var path = Path.Combine(caseFolder, "Scans", PathSafety.SanitizeFileName(name, "scan") + ".scan");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(PathSafety.UniquePath(path), JsonSerializer.Serialize(scan, _json));
    }

    /// <summary>
    /// Unlike List, this lets read and parse exceptions reach the caller.
    /// </summary>
    public static ScanResult? LoadScan(string path) =>
        JsonSerializer.Deserialize<ScanResult>(File.ReadAllText(path), _json);
}
