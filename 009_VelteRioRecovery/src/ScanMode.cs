/*
 * Declares five scan modes with fixed integer values zero to four.
 */
namespace VelteRio.Recovery;

public enum ScanMode
{
    /// <summary>
    /// Quick is zero, so it is the default of any unset ScanMode.
    /// </summary>
    Quick = 0,
    Deep = 1,
    Signature = 2,
    Dvr = 3,
    Custom = 4,
}
