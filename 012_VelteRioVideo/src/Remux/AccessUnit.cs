/*
 * One frame: its NAL payloads, keyframe flag, optional PTS, and whether it contains a slice.
 */
namespace VelteRio.Video.Remux;

/// <summary>一帧 = 一组 NAL（不含起始码/长度前缀，逐个写出）。</summary>
public sealed class AccessUnit
{
    public List<byte[]> Nals { get; } = new();
    public bool Key { get; set; }
    public long? Pts { get; set; }
    public bool HasSlice { get; set; }
}
