/*
 * Holds what probing a video container found: container kind, codec, dimensions, timing, frame and
 * damage counts, and free-form notes. ApplySequence folds in values decoded from the stream's
 * parameter sets; the bitstream always sets the codec, while dimensions and frame rate are filled
 * only where they are still null.
 */
using VelteRio.Core;
using VelteRio.Video.Codecs;

namespace VelteRio.Video;

public sealed class ProbeResult
{
    public required ContainerKind Kind { get; init; }
    public long Length { get; set; }
    public bool Complete { get; set; }
    public VideoCodec Codec { get; set; }
    public AudioCodec Audio { get; set; }
    public SequenceInfo? Sequence { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public double? Fps { get; set; }
    public TimeSpan? Duration { get; set; }
    public int FrameCount { get; set; }
    public int KeyFrameCount { get; set; }
    public int DamagedUnits { get; set; }
    public int? Channel { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public TimeSource TimeSource { get; set; }
    public string? Vendor { get; set; }
    public long? FirstPts { get; set; }
    public long? LastPts { get; set; }
    public long? FirstSequence { get; set; }
    public long? LastSequence { get; set; }
    public List<string> Notes { get; } = new();

    /// <summary>把码流头（SPS/VPS）解出的信息补进来：编码取码流值，缺失的尺寸与帧率用码流值填充。</summary>
    public void ApplySequence(SequenceInfo? s)
    {
        if (s is null) return;
        // Only the first non-null sequence is kept, but later calls still overwrite Codec.
        Sequence ??= s;
        Codec = s.Codec;
        Width ??= s.Width;
        Height ??= s.Height;
        Fps ??= s.Fps;
    }
}
