namespace VelteRio.Tests;

/// <summary>A fresh folder under the temp directory for one test.</summary>
public static class TestFiles
{
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "velterio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static byte[] Pattern(int length, int seed = 1)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }
}
