using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelteRio.Licensing;

/// <summary>What the program runs as: the edition, whether it is licensed, and a line saying so.</summary>
public sealed record LicenseStatus(bool IsLicensed, Edition Edition, string EditionName, string Message);

/// <summary>Keeps the licence key and the purchase code in one folder.</summary>
public sealed class LicenseStore(string folder)
{
    private string KeyPath => Path.Combine(folder, "license.key");
    private string CodePath => Path.Combine(folder, "purchase-code.txt");

    public string Folder => folder;
    public string? Key { get => Read(KeyPath); set => Write(KeyPath, value); }
    public string? PurchaseCode { get => Read(CodePath); set => Write(CodePath, value); }

    private static string? Read(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;

    private void Write(string path, string? value)
    {
        // Removing what was never stored does nothing, even before the folder exists.
        if (value is null) { if (File.Exists(path)) File.Delete(path); return; }
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, value);
    }
}

/// <summary>
/// Checks licence keys and answers which features the edition in force allows. A key is
/// "payload.signature", both base64url: the payload is JSON naming the edition, the machine it is bound
/// to and its expiry date, signed by the maker (ECDSA P-256, SHA-256). Only the public key is kept here.
/// Without a valid key the program runs as a trial.
/// </summary>
public sealed class LicenseManager
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEspizlKqmD35f3EV50U0dOuEskwsfOxD3iN8OtAWGy+a0JYHF48+6Ag0RZoZ7TIkvM4f69cDD92JNBqGMBoSShA==";

    private static readonly Dictionary<Edition, Feature[]> EditionFeatures = new()
    {
        [Edition.Trial] = [Feature.Imaging],
        [Edition.Professional] = [Feature.Recover, Feature.ConvertedExport, Feature.Imaging, Feature.CustomScan],
        [Edition.Enterprise] = Enum.GetValues<Feature>(),
    };

    private static readonly LicenseStatus Trial = new(false, Edition.Trial, "Trial",
        "Trial: scanning, preview, imaging and reports work; recovery, export and custom scans need a licence.");

    private readonly LicenseStore _store;

    public LicenseManager(LicenseStore store)
    {
        _store = store;
        Status = _store.Key is { } key && Check(key, out var edition, out var expires) is null ? Licensed(edition, expires) : Trial;
    }

    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELTERIO", "License");

    public event Action<LicenseStatus>? Changed;

    public LicenseStatus Status { get; private set; }

    public string? PurchaseCode => _store.PurchaseCode;

    /// <summary>This machine's id, the one keys are bound to: stable across runs on one machine.</summary>
    public string MachineId { get; } = ComputeMachineId();

    public bool Allows(Feature feature) => EditionFeatures[Status.Edition].Contains(feature);

    /// <summary>Which edition a refused feature needs.</summary>
    public static string Explain(Feature feature)
    {
        var edition = EditionFeatures.First(e => e.Key != Edition.Trial && e.Value.Contains(feature)).Key;
        return $"{feature} needs the {edition} edition or higher. Activate a licence key or purchase code to use it.";
    }

    /// <summary>Installs <paramref name="key"/>; null when it was accepted, otherwise the reason it was not.</summary>
    public string? Activate(string key)
    {
        key = key.Trim();
        if (Check(key, out var edition, out var expires) is { } error) return error;
        _store.Key = key;
        Set(Licensed(edition, expires));
        return null;
    }

    public void RememberPurchaseCode(string code)
    {
        _store.PurchaseCode = code;
        Changed?.Invoke(Status);
    }

    /// <summary>Removes the key and the purchase code; the program runs as a trial again.</summary>
    public void Remove()
    {
        _store.Key = null;
        _store.PurchaseCode = null;
        Set(Trial);
    }

    private void Set(LicenseStatus status)
    {
        Status = status;
        Changed?.Invoke(status);
    }

    private static LicenseStatus Licensed(Edition edition, DateTime expires) =>
        new(true, edition, edition.ToString(), $"{edition} edition, valid until {expires:yyyy-MM-dd}.");

    private string? Check(string key, out Edition edition, out DateTime expires)
    {
        edition = Edition.Trial;
        expires = default;
        var parts = key.Split('.');
        KeyPayload? payload;
        byte[] body, signature;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            body = Base64Url(parts[0]);
            signature = Base64Url(parts[1]);
            payload = JsonSerializer.Deserialize<KeyPayload>(body);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return "The licence key is malformed.";
        }
        if (payload?.Machine is null || payload.Edition is null || payload.Expires is null)
            return "The licence key is malformed.";
        if (!string.Equals(payload.Machine, MachineId, StringComparison.OrdinalIgnoreCase))
            return $"The licence key is for another machine; this machine's id is {MachineId}.";
        if (!Enum.TryParse(payload.Edition, out edition) || edition == Edition.Trial)
            return $"The licence key names an unknown edition ({payload.Edition}).";
        if (!DateTime.TryParse(payload.Expires, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out expires))
            return "The licence key is malformed.";
        if (expires < DateTime.UtcNow)
            return $"The licence key expired on {expires:yyyy-MM-dd}.";
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(body, signature, HashAlgorithmName.SHA256))
        {
            edition = Edition.Trial;
            return "The licence key's signature is not valid.";
        }
        return null;
    }

    private static byte[] Base64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private static string ComputeMachineId()
    {
        const string machineIdFile = "/etc/machine-id";
        var seed = Environment.MachineName + "|" + (File.Exists(machineIdFile) ? File.ReadAllText(machineIdFile).Trim() : "");
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..16];
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    private sealed record KeyPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("edition")] string? Edition,
        [property: System.Text.Json.Serialization.JsonPropertyName("machine")] string? Machine,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires")] string? Expires);
}
