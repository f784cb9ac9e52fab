namespace VelteRio.Video.Codecs;

/// <summary>
/// Stream properties read from a sequence parameter set: dimensions, frame
/// rate when the parameter set carries timing, and profile/level.
/// </summary>
public sealed record SequenceInfo(Core.VideoCodec Codec, int Width, int Height,
    double? Fps, int Profile, int Level, string ProfileName);
