using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VelteRio.Core;
using VelteRio.Video;

namespace VelteRio.Recovery;

/// <summary>
/// Stitches fragments that belong to the same recording back together.
/// </summary>
/// <remarks>
/// <para>
/// QSV fragments are linked by channel and sequence number: a fragment is followed by
/// the fragment on the same channel whose first sequence number lies closest after its
/// last one, within <see cref="MaxSequenceGap"/>, provided the wall clock does not
/// contradict it.
/// </para>
/// <para>
/// Fragments of containers with a 90 kHz stream clock are linked by their timestamps:
/// a fragment is followed by the fragment of the same stream whose first PTS lies
/// closest after its last one, within <see cref="MaxPtsGap"/>.
/// </para>
/// <para>
/// A link is only made when it is unambiguous. When two candidates are equally close,
/// or two fragments claim the same successor at the same distance, no link is made and
/// the ambiguity is reported.
/// </para>
/// </remarks>
public static class FragmentReconstructor
{
    /// <summary>Largest sequence step that is taken to mean "fragments missing".</summary>
    public const int MaxSequenceGap = 512;

    /// <summary>Largest PTS step taken to mean the fragments may belong together. Twenty seconds at 90 kHz.</summary>
    public const long MaxPtsGap = 1_800_000;

    /// <summary>Longest gap in wall-clock time between two fragments treated as the same recording.</summary>
    public static readonly TimeSpan MaxClockGap = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns <paramref name="fragments"/> with runs that form one recording joined back
    /// together, ordered by source offset.
    /// </summary>
    public static List<Recording> Reconstruct(
        List<Recording> fragments, IByteReader? reader = null, EvidenceLog? log = null)
    {
        int n = fragments.Count;
        // next[i] and prev[i] are the fragment that should follow / precede fragment i.
        var next = new int[n];
        var prev = new int[n];
        Array.Fill(next, -1);
        Array.Fill(prev, -1);
        var candidates = new List<(int Next, long Gap)>[n];
        int ambiguous = 0;

        // QSV fragments keyed by (channel, first sequence number).
        var bySlot = new Dictionary<(int channel, long sequence), List<int>>();
        for (int i = 0; i < n; i++)
        {
            var f = fragments[i];
            // QSV fragments without a channel or first sequence number are never indexed, so they
            // cannot be chosen as a successor by sequence.
            if (f.Container != ContainerKind.Qsv) continue;

            if (f.Channel is { } c && f.FirstSequence is { } sequence)
            {
                if (!bySlot.TryGetValue((c, sequence), out var list))
                    bySlot[(c, sequence)] = list = [];
                list.Add(i);
            }
        }
        // These are only the stream-clock fragments that have a first PTS, sorted by it. pts runs
        // parallel to order so the successor search can use a binary search.
        var order = Enumerable.Range(0, n).Where(i => HasStreamClock(fragments[i].Container) &&
                fragments[i].FirstPts != null)
            .OrderBy(i => fragments[i].FirstPts!.Value).ToArray();
        long[] pts = order.Select(i => fragments[i].FirstPts!.Value).ToArray();

        for (int i = 0; i < n; i++)
        {
            var f = fragments[i];
            var found = new List<(int Next, long Gap)>();
            if (f.Container == ContainerKind.Qsv && f.Channel is { } channel &&
                f.LastSequence is { } last)
            {
                // Candidate first sequence numbers run from one past the last through
                // MaxSequenceGap past it, so the gap recorded is always between 1 and 512.
                for (long s = last + 1; s <= last + MaxSequenceGap; s++)
                {
                    if (!bySlot.TryGetValue((channel, s), out var hits)) continue;
                    foreach (int j in hits)
                        if (j != i && ClockCompatible(f, fragments[j]))
                            found.Add((j, s - last));
                }
            }
            else if (f.LastPts is { } lastPts && HasStreamClock(f.Container))
            {
                // Two fragments of one recording are separated by an amount of stream time
                // proportional to the missing fragments.
                int pos = Array.BinarySearch(pts, lastPts + 1);
                if (pos < 0) pos = ~pos;
                for (; pos < pts.Length && pts[pos] <= lastPts + MaxPtsGap; pos++)
                {
                    int j = order[pos];
                    if (j != i && SameStream(f, fragments[j]))
                        found.Add((j, pts[pos] - lastPts));
                }
            }
            candidates[i] = found;
        }

        // Each fragment picks its nearest successor, unless the runner-up is as close
        // as one frame (exactly as close for QSV).
        var target = new int[n];
        var distance = new long[n];
        Array.Fill(target, -1);
        for (int i = 0; i < n; i++)
        {
            var list = candidates[i];
            if (list.Count == 0) continue;
            list.Sort((x, y) => x.Gap.CompareTo(y.Gap));
            // A QSV runner-up is ambiguous only at an equal gap. For stream-clock fragments, a
            // runner-up within one frame also counts; at 25 fps that is 3600 ticks.
            long tolerance = fragments[i].Container == ContainerKind.Qsv ? 0 : FrameDuration(fragments[i]);
            if (list.Count > 1 && list[1].Gap - list[0].Gap <= tolerance)
                ambiguous++;
            else
            {
                target[i] = list[0].Next;
                distance[i] = list[0].Gap;
            }
        }

        // Where several fragments claim the same successor the closest one keeps it;
        // a tie links none of them.
        foreach (var group in Enumerable.Range(0, n).Where(i => target[i] >= 0).GroupBy(i => target[i]))
        {
            var claimants = group.OrderBy(i => distance[i]).ToList();
            // After sorting, only the two nearest claimants are compared. An exact tie links none
            // of them, and every claimant is left unlinked.
            if (claimants.Count > 1 && distance[claimants[1]] == distance[claimants[0]])
                ambiguous++;
            else
            {
                // Links are written only here, so each fragment has at most one successor and one
                // predecessor. That lets the runs below be walked as simple chains.
                next[claimants[0]] = group.Key;
                prev[group.Key] = claimants[0];
            }
        }

        // Out of the pairs, maximal runs.
        var merged = new List<Recording>();
        var used = new bool[n];
        for (int i = 0; i < n; i++)
        {
            // A run starts only at a fragment with no predecessor. Fragments that only appear
            // mid-chain are reached from their head.
            if (used[i] || prev[i] >= 0) continue;
            var parts = new List<Recording>();
            // The used check stops the walk if a chain loops back on itself.
            for (int j = i; j >= 0 && !used[j]; j = next[j])
            {
                used[j] = true;
                parts.Add(fragments[j]);
            }
            merged.Add(parts.Count == 1 ? parts[0] : Merge(parts));
        }

        // Fragments caught in a cycle have no start; they are kept as they are.
        for (int i = 0; i < n; i++)
            if (!used[i])
                merged.Add(fragments[i]);

        int joined = merged.Count(r => r.Reconstructed);
        if (joined > 0)
            log?.Info(RecoveryStrings.Verb, string.Format(CultureInfo.InvariantCulture,
                RecoveryStrings.ReconstructedSummary, joined, n - (merged.Count - joined)));
        if (ambiguous > 0)
            log?.Warn(RecoveryStrings.Verb, string.Format(CultureInfo.InvariantCulture,
                RecoveryStrings.AmbiguousSuccessors, ambiguous));

        // Runs are appended in order of their first index, so the result is re-sorted by source
        // offset.
        return merged.OrderBy(m => m.SourceOffset).ToList();
    }

    private static bool HasStreamClock(ContainerKind container)
        => container is ContainerKind.Vcd or ContainerKind.Avi or ContainerKind.MpegTs;

    private static long FrameDuration(Recording b)
        => b.Fps is { } fps && fps > 0 ? (long)(90_000.0 / fps) : 3600L;

    /// <summary>
    /// Whether <paramref name="b"/> may start after <paramref name="a"/> by wall clock;
    /// true when either time is unknown.
    /// </summary>
    private static bool ClockCompatible(Recording a, Recording b)
        => a.End is not { } end || b.Start is not { } start ||
           (start >= end && start - end <= MaxClockGap);

    /// <summary>Whether two fragments show no sign of being a different stream.</summary>
    private static bool SameStream(Recording a, Recording b)
        => a.Codec == b.Codec &&
           (a.Width == null || b.Width == null || (a.Width == b.Width && a.Height == b.Height)) &&
           (a.Container == b.Container ||
            (a.Container is ContainerKind.Vcd or ContainerKind.Avi &&
             b.Container == ContainerKind.Vcd));

    private static Recording Merge(List<Recording> parts)
    {
        var a = parts[0];
        var b = parts[^1];
        // Identity, container, channel, vendor and start fields come from the first part, and end
        // fields from the last. Codec, size and rate come from the first part that knows them.
        var m = new Recording
        {
            Id = a.Id,
            Container = a.Container,
            Extents = parts.SelectMany(p => p.Extents).ToArray(),
            Codec = parts.Select(p => p.Codec).FirstOrDefault(c => c != VideoCodec.Unknown),
            Audio = parts.Select(p => p.Audio).FirstOrDefault(c => c != AudioCodec.None),
            Width = parts.Select(p => p.Width).FirstOrDefault(w => w != null),
            Height = parts.Select(p => p.Height).FirstOrDefault(h => h != null),
            Fps = parts.Select(p => p.Fps).FirstOrDefault(f => f != null),
            Channel = a.Channel,
            Start = a.Start, End = b.End, StartSource = a.StartSource,
            FrameCount = parts.Sum(p => p.FrameCount),
            KeyFrameCount = parts.Sum(p => p.KeyFrameCount),
            DamagedUnits = parts.Sum(p => p.DamagedUnits),
            UnreadableBytes = parts.Sum(p => p.UnreadableBytes),
            Vendor = a.Vendor,
            FirstPts = a.FirstPts, LastPts = b.LastPts,
            FirstSequence = a.FirstSequence, LastSequence = b.LastSequence,
            Reconstructed = true,
        };

        // Units lost between consecutive parts, from sequence numbers where known and
        // from the stream clock otherwise.
        long lost = 0;
        for (int i = 1; i < parts.Count; i++)
            if (parts[i].FirstSequence is { } firstSequence && parts[i - 1].LastSequence is { } lastSequence)
                lost += Math.Max(0, firstSequence - lastSequence - 1);
            else if (parts[i].FirstPts is { } first && parts[i - 1].LastPts is { } last &&
                     m.Fps is { } fps and > 0)
                lost += Math.Max(0, (long)Math.Round((first - last) * fps / 90_000D) - 1);
        // The lost count is clamped so that adding it to the int counter cannot overflow the cast.
        m.DamagedUnits += (int)Math.Min(int.MaxValue, lost);

        if (a.Start is { } start && b.End is { } end)
            m.Duration = end - start + TimeSpan.FromSeconds(a.Container == ContainerKind.Qsv ? 1 : 0);
        else if (a.FirstPts is { } firstPts && b.LastPts is { } lastPts)
            m.Duration = TimeSpan.FromSeconds((lastPts - firstPts) / 90_000D +
                (m.Fps is { } rate && rate > 0 ? 1 / rate : 0));

        m.Notes.Add(string.Format(CultureInfo.InvariantCulture,
            RecoveryStrings.ReconstructedNote, parts.Count,
            string.Join(" + ", parts.Select(p => p.SourceOffset.ToString("X12"))),
            a.Container == ContainerKind.Qsv ? RecoveryStrings.JoinedBySequence : RecoveryStrings.JoinedByTimestamp,
            parts.Count - 1));
        if (lost > 0)
            m.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                RecoveryStrings.GapNote, lost));
        if (a.KeyFrameCount == 0)
            m.Notes.Add(RecoveryStrings.NoSyncNote);
        m.Confidence = ConfidenceRules.Assess(m, true);
        return m;
    }
}

/// <summary>
/// What qualifies a byte as the start of something, beyond the pattern itself.
/// </summary>
public sealed record CustomSignature(string Name, byte[] Pattern, string Extension,
    long MaxBytes, int OffsetInSector = 0)
{
    /// <summary>Parses the two-hex-digit-per-byte form shown in signature definitions. Whitespace and separators are ignored.</summary>
    public static byte[] ParseHex(string hex)
    {
        // Uri.IsHexDigit keeps only 0-9, a-f and A-F, so spaces, dashes and colons drop out.
        string digits = new(hex.Where(Uri.IsHexDigit).ToArray());
        // An empty pattern or a dangling half byte is rejected rather than padded.
        if (digits.Length == 0 || digits.Length % 2 != 0)
            throw new FormatException(RecoveryStrings.NotHex);
        return Convert.FromHexString(digits);
    }
}
