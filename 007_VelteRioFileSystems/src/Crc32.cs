/*
 * Computes the checksum one byte per step, using a 256-entry table built once when the type is
 * first used.
 */
namespace VelteRio.FileSystems;

/// <summary>IEEE CRC-32 (reflected, poly 0xEDB88320), the checksum used by GPT.</summary>
public static class Crc32
{
    private static readonly uint[] Table = Build();

    private static uint[] Build()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
            {
                // Each pass shifts out one bit and XORs in the polynomial when that bit was set.
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            t[i] = c;
        }
        return t;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in data)
        {
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }
        // Because of the all-ones start and this final inversion, empty input yields 0.
        return crc ^ 0xFFFFFFFFu;
    }
}
