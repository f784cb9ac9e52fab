/*
 * Holds what Mp4Writer.Write reports about the MP4 file it has just written.
 */
namespace VelteRio.Video.Remux;

/// <summary>
/// Frames counts the written samples, and SkippedLeadingFrames counts the access units dropped
/// before the first keyframe.
/// </summary>
public sealed record RemuxResult(string Path, int Frames, int KeyFrames, TimeSpan Duration, int Width, int Height, int SkippedLeadingFrames, int InvalidNals);
