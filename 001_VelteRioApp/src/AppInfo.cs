using VelteRio.Core;

namespace VelteRio.App;

/// <summary>The product name and version string.</summary>
public static class AppInfo
{
    /// <summary>
    /// Built on each read from Branding.Version, so it always matches the core library's version.
    /// </summary>
    public static string VersionText => "VELTERIO DVR Recovery " + Branding.Version;
}
