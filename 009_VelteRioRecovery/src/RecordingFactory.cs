namespace VelteRio.Recovery;

using VelteRio.Core;
using VelteRio.Video;

/// <summary>Turns what a probe found into a recording.</summary>
public static class RecordingFactory
{
    /// <summary>A recording of the <paramref name="probe"/>'s length at <paramref name="offset"/>, with its confidence assessed.</summary>
    public static Recording Create(string id, ProbeResult probe, long offset, IByteReader reader)
    {
        var rec = new Recording
        {
            Id = id,
            Container = probe.Kind,
            Extents = [new Extent(offset, probe.Length)],
            UnreadableBytes = reader is SourceReader source ? source.UnreadableIn(offset, probe.Length) : 0,
        };
        Apply(rec, probe);
        rec.Confidence = ConfidenceRules.Assess(rec, probe.Complete);
        return rec;
    }

    /// <summary>Copies what the probe found (format, picture, time, counts, notes) onto the recording.</summary>
    public static void Apply(Recording rec, ProbeResult probe)
    {
        rec.Container = probe.Kind;
        rec.Codec = probe.Codec;
        rec.Audio = probe.Audio;
        rec.Width = probe.Width;
        rec.Height = probe.Height;
        rec.Fps = probe.Fps;
        rec.Duration = probe.Duration;
        rec.FrameCount = probe.FrameCount;
        rec.KeyFrameCount = probe.KeyFrameCount;
        rec.DamagedUnits = probe.DamagedUnits;
        rec.Channel = probe.Channel;
        rec.Start = probe.Start;
        rec.End = probe.End;
        rec.StartSource = probe.TimeSource;
        rec.Vendor = probe.Vendor;
        rec.FirstPts = probe.FirstPts;
        rec.LastPts = probe.LastPts;
        rec.FirstSequence = probe.FirstSequence;
        rec.LastSequence = probe.LastSequence;
        rec.Notes.AddRange(probe.Notes);
    }
}

/// <summary>How far a recording can be trusted, from what was read of it.</summary>
public static class ConfidenceRules
{
    /// <summary>
    /// Excellent: complete, whole and read directly. Good: complete, but reconstructed or with a few
    /// damaged units. Partial: the stream stops early. Fragmented: no keyframe or mostly damaged.
    /// Corrupted: part of it could not be read from the source.
    /// </summary>
    public static Confidence Assess(Recording rec, bool complete)
    {
        if (rec.UnreadableBytes > 0) return Confidence.Corrupted;
        if (rec.KeyFrameCount == 0 || rec.DamagedUnits > Math.Max(1, rec.FrameCount) / 10) return Confidence.Fragmented;
        if (!complete) return Confidence.Partial;
        return rec.Reconstructed || rec.DamagedUnits > 0 ? Confidence.Good : Confidence.Excellent;
    }
}
