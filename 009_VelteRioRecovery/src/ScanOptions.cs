using System.Text.Json.Serialization;

namespace VelteRio.Recovery;

using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Video;

/// <summary>Tarama ayarları.</summary>
public sealed class ScanOptions
{
    /// <summary>Kapsam.</summary>
    public ScanMode Mode { get; init; } = ScanMode.Deep;

    /// <summary>Taranacak ilk bayt.</summary>
    public long StartOffset { get; init; }

    /// <summary>Taranacak son bayt. <see langword="null"/> → sonuna kadar.</summary>
    public long? EndOffset { get; init; }

    /// <summary>Okuma yığını boyutu.</summary>
    public int BlockBytes { get; init; } = 16 * 1024 * 1024;

    /// <summary>Hizalama.</summary>
    public int Alignment { get; init; } = 512;

    /// <summary>Aranacak biçimler. <see langword="null"/> → kapsamın varsayılanı.</summary>
    public IReadOnlySet<ContainerKind>? Formats { get; init; }

    /// <summary>Özel imzalar.</summary>
    public IReadOnlyList<CustomSignature> CustomSignatures { get; init; } = [];

    /// <summary>En küçük kabul edilen kayıt boyutu.</summary>
    public long MinRecordingBytes { get; init; } = 4096;

    /// <summary>En büyük kabul edilen kayıt boyutu.</summary>
    public long MaxRecordingBytes { get; init; } = 8L * 1024 * 1024 * 1024;

    /// <summary>Parçalanmış kayıtları birleştir.</summary>
    public bool ReconstructFragments { get; init; } = true;

    /// <summary>Okuma ayarları.</summary>
    public SafeReadOptions Read { get; init; } = new();

    /// <summary>Bu taramada fiilen aranacak biçimler.</summary>
    [JsonIgnore]
    public IReadOnlySet<ContainerKind> EffectiveFormats
        => Formats ?? (Mode switch
        {
            ScanMode.Dvr => [ContainerKind.Dhav, ContainerKind.ImkhPs, ContainerKind.RawH265, ContainerKind.RawH264],
            ScanMode.Quick => [],
            _ => Enum.GetValues<ContainerKind>().Where(k => k != ContainerKind.Unknown).ToHashSet()
        });

    /// <summary>Boot sektörleri aranacak mı.</summary>
    [JsonIgnore]
    public bool FindBootSectors => Mode is ScanMode.Deep or ScanMode.Custom;

    /// <summary>İşaretçiler aranacak mı.</summary>
    [JsonIgnore]
    public bool FindMarkers => Mode is ScanMode.Deep or ScanMode.Dvr or ScanMode.Custom;
}
