using VelteRio.Core;

namespace VelteRio.Video.Containers;

/// <summary>IMKH NVR export container with an MPEG program stream inside.</summary>
public sealed class ImkhProbe : IContainerProbe
{
    /// <summary>Length of the IMKH header in front of the program stream.</summary>
    public const int HeaderLength = 40;

    public ContainerKind Kind => ContainerKind.ImkhPs;

    /// <summary>
    /// 40 header bytes plus a 14-byte MPEG-2 pack header must be readable.
    /// </summary>
    public bool LooksLikeStart(ReadOnlySpan<byte> h) =>
        h.Length >= HeaderLength + 14 && h[0] == 'I' && h[1] == 'M' && h[2] == 'K' && h[3] == 'H'
        && PsProbe.IsPackHeader(h[HeaderLength..]);

    public ProbeResult? Probe(IByteReader reader, long offset, long maxLength, CancellationToken ct = default)
    {
        if (!LooksLikeStart(reader.ReadBytes(offset, HeaderLength + 16))) return null;
        // The header is excluded from the PS walk's budget.
        var ps = PsProbe.Walk(reader, offset + HeaderLength, maxLength - HeaderLength, ContainerKind.ImkhPs, ct);
        if (ps is null) return null;
        // Length is added back so it counts from offset, header included.
        ps.Length += HeaderLength;
        ps.Vendor = "Сbevision/Hikvision Simplified: IMKH NVR export";
        return ps;
    }
}
