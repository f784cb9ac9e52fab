using System.Text.Json.Serialization;

namespace VelteRio.Core;

/// <summary>One recording found on the source, by the file system or by carving.</summary>
public sealed class Recording
{
    public string Id { get; set; } = "";
    public ContainerKind Container { get; set; }
    /// <summary>Where its bytes lie on the source, in stream order.</summary>
    public IReadOnlyList<Extent> Extents { get; set; } = Array.Empty<Extent>();
    public string? FileName { get; set; }
    public bool Deleted { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public TimeSource StartSource { get; set; }
    public TimeSpan? Duration { get; set; }
    public long UnreadableBytes { get; set; }
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<string> Notes { get; } = new();
    public Confidence Confidence { get; set; }
    public RecordingStatus Status { get; set; }
    public VideoCodec Codec { get; set; }
    public AudioCodec Audio { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public double? Fps { get; set; }
    public int FrameCount { get; set; }
    public int KeyFrameCount { get; set; }
    public int DamagedUnits { get; set; }
    public int? Channel { get; set; }
    public string? Vendor { get; set; }
    public long? FirstPts { get; set; }
    public long? LastPts { get; set; }
    public long? FirstSequence { get; set; }
    public long? LastSequence { get; set; }
    public bool Reconstructed { get; set; }

    /// <summary>Where the content begins on the source.</summary>
    [JsonIgnore]
    public long SourceOffset => Extents.Count > 0 ? Extents[0].Offset : 0;

    [JsonIgnore]
    public long TotalBytes => Extents.Sum(e => e.Length);

    /// <summary>"CH01" for channel 1, empty when the channel is unknown.</summary>
    [JsonIgnore]
    public string ChannelLabel => Channel is { } c ? $"CH{c:D2}" : "";

    [JsonIgnore]
    public string Resolution => Width is { } w && Height is { } h ? $"{w}x{h}" : "";
}
