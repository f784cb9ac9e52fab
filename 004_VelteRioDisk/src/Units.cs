using System;

namespace VelteRio.Disk;

/// <summary>Byte counts are shown as decimal units (1 TB = 10^12 bytes), the way disk vendors sell storage.</summary>
public static class Units
{
    public static string Bytes(long bytes)
    {
        string[] scale = { " B", " KB", " MB", " GB", " TB", " PB" };
        double value = bytes;
        var i = 0;
        // The scale stops at PB, so larger values stay in PB with a big number.
        while (value >= 1000 && i < scale.Length - 1)
        {
            value /= 1000;
            i++;
        }
        // Plain bytes are printed as the exact integer; scaled values use the app culture's
        // decimal separator.
        return i == 0 ? $"{bytes}{scale[0]}" : $"{value.ToString(Loc.Culture.NumberFormat)}{scale[i]}";
    }
}
