using System.Text.Json.Serialization;

namespace VelteRio.Recovery;

using VelteRio.Core;
using VelteRio.Dvr;

/// <summary>Bir bölgede bulunan dosya sistemi.</summary>
public sealed record FoundVolume(long Offset, string Kind, string Detail);

/// <summary>Bir taramanın tamamı.</summary>
public sealed class ScanResult
{
    /// <summary>Kaynak kısa adı.</summary>
    public required string SourceName { get; init; }

    /// <summary>Kapsam.</summary>
    public required ScanMode Mode { get; init; }

    /// <summary>Taranan aralık (bayt).</summary>
    public long ScannedFrom { get; init; }

    /// <summary>Taranan aralık (bayt).</summary>
    public long ScannedTo { get; set; }

    /// <summary>Tamamlandı mı.</summary>
    public bool Completed { get; set; }

    /// <summary>İptal edilerek kısmen tamamlandı mı.</summary>
    public bool Cancelled { get; set; }

    /// <summary>Süre.</summary>
    public TimeSpan Elapsed { get; set; }

    /// <summary>Bulunan kayıtlar.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<Recording> Recordings { get; } = [];

    /// <summary>Bulunan parçalar.</summary>
    public int FragmentsFound { get; set; }

    /// <summary>Parçalardan birleştirilen kayıt.</summary>
    public int RecordingsReconstructed { get; set; }

    /// <summary>Bulunan dosya sistemleri.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<FoundVolume> Volumes { get; } = [];

    /// <summary>Bulunan DVR kayıt aygıtları.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<DvrDetection> Recorders { get; } = [];

    /// <summary>Okunamayan bayt.</summary>
    public long UnreadableBytes { get; set; }

    /// <summary>Okunamayan aralık sayısı.</summary>
    public int BadRanges { get; set; }
}
