using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelteRio.Licensing;

namespace VelteRio.Tests;

public class LicensingTests
{
    /// <summary>
    /// The payload is base64url without padding, then "." and a signature. The default "AAAA" never
    /// verifies.
    /// </summary>
    private static string Key(string machine, string edition = "Professional", string expires = "2099-01-01", string signature = "AAAA")
        => Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"edition":"{{edition}}","machine":"{{machine}}","expires":"{{expires}}"}"""))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + "." + signature;

    [Fact]
    public void ActivateRefusesMalformedForgedAndForeignKeysAndStaysTrial()
    {
        // Every key here carries the placeholder signature. So the machine, expiry and edition
        // checks must report before the signature check for those asserts to pass.
        var license = new LicenseManager(new LicenseStore(TestFiles.NewFolder()));

        Assert.Contains("malformed", license.Activate("not a key"));
        Assert.Contains("signature", license.Activate(Key(license.MachineId)));
        Assert.Contains("another machine", license.Activate(Key("0000-0000-0000-0000")));
        Assert.Contains("expired", license.Activate(Key(license.MachineId, expires: "2020-01-01")));
        Assert.Contains("unknown edition", license.Activate(Key(license.MachineId, edition: "Gold")));
        Assert.False(license.Status.IsLicensed);
        Assert.Equal("Trial", license.Status.EditionName);
    }

    [Fact]
    public void ATrialIsAllowedOnlyItsFeatures()
    {
        var license = new LicenseManager(new LicenseStore(TestFiles.NewFolder()));
        // A trial allows Imaging and nothing else.
        Assert.Equal([Feature.Imaging], Enum.GetValues<Feature>().Where(license.Allows));
        Assert.Contains("Professional", LicenseManager.Explain(Feature.Recover));
        Assert.Contains("Enterprise", LicenseManager.Explain(Feature.AdvancedForensics));
    }

    [Fact]
    public void PurchaseCodeAndRemovePersistAcrossManagersOnOneFolder()
    {
        var folder = TestFiles.NewFolder();
        var first = new LicenseManager(new LicenseStore(folder));
        var changes = 0;
        // One change is counted for storing the code and one for Remove, giving the two expected
        // below.
        first.Changed += _ => changes++;
        first.RememberPurchaseCode("ABCD-1234-EFGH-5678");
        // A second manager on the same folder reads the stored code and derives the same machine
        // id.
        Assert.Equal("ABCD-1234-EFGH-5678", new LicenseManager(new LicenseStore(folder)).PurchaseCode);
        Assert.Equal(first.MachineId, new LicenseManager(new LicenseStore(folder)).MachineId);

        first.Remove();
        Assert.Null(new LicenseManager(new LicenseStore(folder)).PurchaseCode);
        Assert.Equal(2, changes);
        Assert.True(HttpsLicenseService.LooksLikePurchaseCode("ABCD-1234-EFGH-5678"));
        // A signed key must not be mistaken for a purchase code.
        Assert.False(HttpsLicenseService.LooksLikePurchaseCode(Key(first.MachineId)));
    }

    [Fact]
    public void RemovingWhereNoLicenceWasEverStoredDoesNothing()
    {
        // The folder is never created, and Remove must not throw or leave a licence behind.
        var license = new LicenseManager(new LicenseStore(Path.Combine(TestFiles.NewFolder(), "never-made")));
        license.Remove();
        Assert.Equal("Trial", license.Status.EditionName);
    }

    [Fact]
    public async Task TheLicenceServerStandInRefusesEveryCall()
    {
        using var server = LicenseServerStandIn.Start(out var url);
        var service = new HttpsLicenseService(new HttpClient(), url);

        var activation = await service.ActivateAsync("ABCD-1234-EFGH-5678", "0000-0000-0000-0000");
        Assert.True(service.IsConfigured);
        Assert.False(activation.Success);
        Assert.Contains("refused", activation.Message);
        // Any answer but Valid is accepted.
        Assert.NotEqual(OnlineCheck.Valid, await service.ValidateAsync("ABCD-1234-EFGH-5678", "x"));
        Assert.False(await service.DeactivateAsync("ABCD-1234-EFGH-5678", "x"));
        // An empty url leaves the service unconfigured.
        Assert.False(new HttpsLicenseService(new HttpClient(), "").IsConfigured);
    }
}

/// <summary>stubs/license-server.py started on a free loopback port, as README says; stopped on Dispose.</summary>
public sealed class LicenseServerStandIn : IDisposable
{
    private readonly Process _process;

    private LicenseServerStandIn(Process process) => _process = process;

    public static LicenseServerStandIn Start(out string url)
    {
        // Port 0 lets the system pick a free port. The listener is stopped again so the script can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Climbs four folders from the test binaries' folder to reach stubs.
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/license-server.py"));
        var process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port}") { RedirectStandardOutput = true })!;
        // Blocks until the script writes its first line, so requests are not sent before it has
        // started.
        process.StandardOutput.ReadLine();
        url = $"http://127.0.0.1:{port}/";
        return new LicenseServerStandIn(process);
    }

    public void Dispose()
    {
        // The script is ended by killing it, then its handle is released.
        _process.Kill();
        _process.Dispose();
    }
}
