using VelteRio.Disk;

namespace VelteRio.Tests;

/// <summary>Runs on the physical-drive stand-in (stubs/physical-drive, on LD_LIBRARY_PATH as .ci/run sets it).</summary>
[Collection("Console")]
public class PhysicalDriveTests
{
    [Fact]
    public void ADriveMadeFromAnImageIsListedAndReadsTheImagesBytes()
    {
        var data = new FootageDisk().Bytes;
        var image = TestMedia.WriteImage(data);
        // On Linux the backslashes are ordinary characters, so this is a file of that name in the
        // current directory. The enumerator is then expected to list it as drive 7.
        var drive = Path.Combine(Environment.CurrentDirectory, @"\\.\PhysicalDrive7");
        File.CreateSymbolicLink(drive, image);
        try
        {
            var disk = Assert.Single(DiskEnumerator.List(), d => d.Number == 7);
            // Capacity equals the image length, and both sector sizes are 512.
            Assert.Equal((data.Length, 512, 512), (disk.CapacityBytes, disk.SectorSize, disk.PhysicalSectorSize));

            using var source = new PhysicalDiskSource(7);
            var buffer = new byte[5000];
            Assert.Equal(5000, source.Read(700, buffer));
            Assert.Equal(data.AsSpan(700, 5000).ToArray(), buffer);
        }
        finally { File.Delete(drive); }
    }
}
