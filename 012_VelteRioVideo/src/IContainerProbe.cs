using System;
using System.Threading;
using VelteRio.Core;

namespace VelteRio.Video;

/// <summary>
/// Probes for one container format in a byte stream.
/// </summary>
public interface IContainerProbe
{
    /// <summary>The container kind this probe targets.</summary>
    ContainerKind Kind { get; }

    /// <summary>Cheap test of the bytes at a candidate boundary.</summary>
    bool LooksLikeStart(ReadOnlySpan<byte> head);

    /// <summary>Runs the full probe at an already-known start.</summary>
    ProbeResult? Probe(IByteReader reader, long offset, long maxLength, CancellationToken ct = default);
}
