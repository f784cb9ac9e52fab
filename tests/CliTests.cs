using System.Security.Cryptography;
using System.Text.Json;
using VelteRio.Cli;
using VelteRio.Core;
using VelteRio.Licensing;

namespace VelteRio.Tests;

/// <summary>
/// Console.SetOut affects the whole process; in parallel, tests would capture each other's output.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public sealed class ConsoleCollection;

/// <summary>Each command through Program.Main, as the command line runs it, on an image the test makes.</summary>
[Collection("Console")]
public class CliTests
{
    private readonly FootageDisk _disk = new();
    private readonly string _image;

    public CliTests() => _image = TestMedia.WriteImage(_disk.Bytes);

    private static (int Code, string Out) Run(params string[] args)
    {
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        // Error output is discarded here; the licence test captures it separately.
        Console.SetError(TextWriter.Null);
        // The finally restores the console even when Main throws, as the export and split-image
        // tests expect it to.
        try { return (Program.Main(args), output.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    [Fact]
    public void HelpAndAnUnknownCommandReturnTwo()
    {
        var (code, text) = Run("help");
        // Help exits with 2, the same code as an unknown command.
        Assert.Equal(2, code);
        Assert.Contains("dvr-detect", text);
        Assert.Equal(2, Run("defragment").Code);
    }

    [Fact]
    public void DvrListListsTheRegisteredVendors()
    {
        var (code, text) = Run("dvr-list");
        Assert.Equal(0, code);
        Assert.All(new[] { "Dahua", "Hikvision", "DVRIP" }, v => Assert.Contains(v, text));
    }

    [Fact]
    public void DvrDetectPrintsThePartitionLayout()
    {
        var (code, text) = Run("dvr-detect", _image);
        using var json = JsonDocument.Parse(text);
        Assert.Equal(0, code);
        Assert.Equal("Mbr", json.RootElement.GetProperty("Table").GetString());
        // The first partition starts at sector 2048 of 512 bytes: 1,048,576.
        Assert.Equal(2048 * 512, json.RootElement.GetProperty("Partitions")[0].GetProperty("StartOffset").GetInt64());
        Assert.Equal("DH/09", json.RootElement.GetProperty("Recorders")[0].GetProperty("Family").GetString());
    }

    [Fact]
    public void ScanWritesTheResultAndCsvAndVerifyChecksItsEvidenceLog()
    {
        var output = TestFiles.NewFolder();
        Assert.Equal(0, Run("scan", _image, "--output", output, "--min-bytes", "4096").Code);

        var csv = File.ReadAllLines(Path.Combine(output, ArtifactNames.RecordingsCsv));
        Assert.Equal(4, csv.Length);
        Assert.Contains(csv, l => l.Contains(_disk.FreeOffset.ToString()));
        Assert.Contains("\"Recordings\"", File.ReadAllText(Path.Combine(output, ArtifactNames.ScanResult)));

        Assert.Equal(0, Run("verify", output).Code);
        var log = Path.Combine(output, EvidenceLog.FileName);
        // Puts "!" before the last tab of the first entry, so that entry's hash no longer matches
        // and the chain breaks.
        File.WriteAllLines(log, File.ReadAllLines(log).Select((l, i) => i == 0 ? l.Insert(l.LastIndexOf('\t'), "!") : l));
        // A broken evidence log exits with 5.
        Assert.Equal(5, Run("verify", output).Code);
    }

    [Fact]
    public void ExportOnATrialIsRefusedBeforeAnythingIsWritten()
    {
        var scan = TestFiles.NewFolder();
        Run("scan", _image, "--output", scan, "--min-bytes", "4096");
        var output = Path.Combine(TestFiles.NewFolder(), "export");

        // The licence refusal comes out of Main as an exception, not an exit code.
        var refused = Assert.Throws<InvalidOperationException>(() =>
            Run("export", _image, "--scan-result", Path.Combine(scan, ArtifactNames.ScanResult), "--output", output));

        Assert.Equal(LicenseManager.Explain(Feature.Recover), refused.Message);
        // The output folder must not exist, so nothing was created before the refusal.
        Assert.False(Directory.Exists(output));
    }

    [Fact]
    public void ImageWritesAVerifiedImageAndHashPrintsTheSameHashes()
    {
        var output = TestFiles.NewFolder();
        // The expected hash is taken from the bytes in memory, independently of the program.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(_disk.Bytes));

        var (code, text) = Run("image", _image, "--output", output, "--name", "copy");
        var (hashCode, hashes) = Run("hash", _image);

        Assert.Equal(0, code);
        Assert.True(JsonDocument.Parse(text).RootElement.GetProperty("Verified").GetBoolean());
        Assert.Equal(sha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(output, "copy.img")))));
        Assert.Equal(0, hashCode);
        Assert.Contains($"sha256 {sha256}", hashes, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("md5    " + Convert.ToHexStringLower(MD5.HashData(_disk.Bytes)), hashes, StringComparison.OrdinalIgnoreCase);
        Assert.Throws<InvalidOperationException>(() => Run("image", _image, "--output", output, "--name", "split", "--split-gib", "1"));
    }

    [Fact]
    public void LicensePrintsTheTrialEditionAndTheStandInsRefusal()
    {
        Assert.Contains("Edition: Trial", Run("license").Out);

        using var server = LicenseServerStandIn.Start(out var url);
        Environment.SetEnvironmentVariable(HttpsLicenseService.ServerSetting, url);
        var error = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(error);
        // A refused activation exits with 1, and the reason goes to error output.
        try { Assert.Equal(1, Program.Main(["license", "--activate", "ABCD-1234-EFGH-5678", "--check"])); }
        finally { Console.SetError(stderr); Environment.SetEnvironmentVariable(HttpsLicenseService.ServerSetting, null); }
        Assert.Contains("refused", error.ToString());
    }
}
