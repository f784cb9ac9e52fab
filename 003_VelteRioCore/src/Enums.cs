/*
 * Declares the shared enumerations for containers, codecs, time sources, confidence, recording
 * status and evidence level.
 */
namespace VelteRio.Core;

public enum ContainerKind {
    Unknown,
    Mp4,
    Mov,
    Avi,
    MpegPs,
    ImkhPs,
    MpegTs,
    Dhav,
    RawH264,
    RawH265,
    Qsv,
    Vcd
}

public enum VideoCodec { Unknown, H264, H265, Mpeg4Part2, Mpeg2, Mjpeg, RawIframe }
public enum AudioCodec { None, Unknown, G711A, G711U, G726, Aac, Pcm, Adpcm, Mp2 }

public enum TimeSource { None, ContainerHeader, FrameHeaders, FileSystem }

/// <summary>
/// Excellent is the first member, so it equals zero and is the default value of an unset
/// Confidence.
/// </summary>
public enum Confidence { Excellent, Good, Partial, Fragmented, Corrupted }

public enum RecordingStatus { Found, Recovered, RecoveredPartially, Failed }

public enum EvidenceLevel { Info, Warning, Error }
