namespace Service.Host.Startup;

/// <summary>
/// Names of the runtime state files in the data folder.
/// </summary>
public static class RuntimeStateFiles
{
    public const string StartupRestore = "startup-restore.json";
}
