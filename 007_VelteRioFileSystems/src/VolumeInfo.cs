/*
 * Carries one detection result, where None stands for no match and KindName gives a display name.
 */
namespace VelteRio.FileSystems;

public sealed record VolumeInfo(VolumeKind Kind, string? Label, int ClusterBytes, long SizeBytes, string Detail)
{
    /// <summary>Marker returned when no supported volume is recognised.</summary>
    public static readonly VolumeInfo None = new(VolumeKind.Unknown, null, 0, 0, "Unknown");
    /// <summary>
    /// Other kinds show their enum name in upper case.
    /// </summary>
    public string KindName => Kind switch { VolumeKind.Unknown => "Unknown", VolumeKind.ExFat => "exFAT", VolumeKind.Ntfs => "NTFS", _ => Kind.ToString().ToUpperInvariant() };
}
