namespace VelteRio.App;

/// <summary>The environment variable that points the settings, licence and cases at one portable folder.</summary>
public static class AutomationSettingsEnv
{
    public const string Path = "VELTERIO_SETTINGS_DIR";
}
