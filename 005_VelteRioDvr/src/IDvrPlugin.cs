/*
 * Declares the read-only description each DVR plugin exposes: vendor and family names, a support
 * level with a note, container kinds and marker strings.
 */
using System.Collections.Generic;
using VelteRio.Core;

namespace VelteRio.Dvr;


public enum SupportLevel
{

    RequiresSamples,

    DetectionAndStreamCarving,

    NativeParserValidated
}

public interface IDvrPlugin
{

    string Vendor { get; }

    string Family { get; }

    SupportLevel Level { get; }

    string SupportNote { get; }

    IReadOnlyList<ContainerKind> Containers { get; }

    IReadOnlyList<string> Markers { get; }
}
