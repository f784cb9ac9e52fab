using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VelteRio.Licensing;

public enum Edition
{
    Trial,
    Professional,
    Enterprise,
}

public enum Feature
{
    Recover,
    ConvertedExport,
    Imaging,
    CustomScan,
    AdvancedForensics,
}

/// <summary>
/// Activates, validates and deactivates a purchase code online, bound to the machine given by
/// machineId.
/// </summary>
public interface ILicenseService
{
    bool IsConfigured { get; }
    Task<OnlineActivationResult> ActivateAsync(string purchaseCode, string machineId, CancellationToken ct);
    /// <summary>
    /// Unknown means the check could not be made, and says nothing about whether the code was
    /// withdrawn.
    /// </summary>
    Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct);
    Task<bool> DeactivateAsync(string purchaseCode, string machineId, CancellationToken ct);
}

/// <summary>
/// Online license status. A validation has one of three outcomes: the server
/// confirmed the code is still valid, the server confirmed it has been withdrawn,
/// or the check could not be performed.
/// </summary>
public enum OnlineCheck
{
    Valid,
    Withdrawn,
    Unknown,
}
