using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelteRio.Licensing;

/// <summary>The licence server's answer to an activation: the key it issued, or why it refused.</summary>
public sealed record OnlineActivationResult(bool Success, string? LicenseKey, string Message);

/// <summary>
/// Talks to the licence server at the address in the setting VELTERIO_LICENSE_SERVER (an environment
/// variable) unless one is given. Without an address every call fails softly.
/// </summary>
public sealed partial class HttpsLicenseService(HttpClient http, string? serverUrl = null) : ILicenseService
{
    public const string ServerSetting = "VELTERIO_LICENSE_SERVER";

    private readonly Uri? _server = Uri.TryCreate(serverUrl ?? Environment.GetEnvironmentVariable(ServerSetting), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback) ? uri : null;

    /// <summary>True when a server address is set: HTTPS, or plain HTTP on this machine only.</summary>
    public bool IsConfigured => _server is not null;

    /// <summary>A purchase code is groups of letters and digits joined by dashes, e.g. ABCD-1234-EFGH-5678; a key is not.</summary>
    public static bool LooksLikePurchaseCode(string text) => PurchaseCodePattern().IsMatch(text.Trim());

    public async Task<OnlineActivationResult> ActivateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var answer = await PostAsync("activate", purchaseCode, machineId, ct);
        if (answer is not { } a) return new OnlineActivationResult(false, null, IsConfigured
            ? "The licence server could not be reached; try again later or enter a licence key."
            : $"No licence server is set ({ServerSetting}); enter a licence key instead.");
        var success = a.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
        var key = a.TryGetProperty("licenseKey", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        var message = a.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        return new OnlineActivationResult(success, key, message);
    }

    public async Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var answer = await PostAsync("validate", purchaseCode, machineId, ct);
        return answer is { } a && a.TryGetProperty("status", out var s) && Enum.TryParse<OnlineCheck>(s.GetString(), true, out var check)
            ? check : OnlineCheck.Unknown;
    }

    public async Task<bool> DeactivateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var answer = await PostAsync("deactivate", purchaseCode, machineId, ct);
        return answer is { } a && a.TryGetProperty("released", out var r) && r.ValueKind == JsonValueKind.True;
    }

    private async Task<JsonElement?> PostAsync(string call, string purchaseCode, string machineId, CancellationToken ct)
    {
        if (_server is null) return null;
        try
        {
            using var response = await http.PostAsJsonAsync(new Uri(_server, call), new { purchaseCode, machineId }, ct);
            return await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    [GeneratedRegex("^[A-Za-z0-9]{4,8}(-[A-Za-z0-9]{4,8}){2,5}$")]
    private static partial Regex PurchaseCodePattern();
}
