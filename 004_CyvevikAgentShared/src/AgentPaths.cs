/*
 * Computes the file and folder locations the agent uses. The install folder comes from the running
 * executable, while the config, state, device, queue and log files live under a shared
 * program-data folder. Paths are rebuilt on each access rather than stored.
 */
namespace Cyvevik.Agent.Shared;

public static class AgentPaths
{
    public const string PipeName = "CYVEVIK-Agent-Core";

    // Instalación: en Agent\ (sin subcarpeta bin).
    public static string InstallDir =>
        Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? @"C:\Program Files\CYVEVIK\Agent";

    public static string ProgramData =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string DataDir => Path.Combine(ProgramData, "CYVEVIK", "Agent");
    public static string QueueDir => Path.Combine(DataDir, "queue");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string ConfigFile => Path.Combine(DataDir, "config.json");
    public static string DeviceFile => Path.Combine(DataDir, "device.json");
    public static string StateFile => Path.Combine(DataDir, "state.json");
    public static string QueueDb => Path.Combine(QueueDir, "events.db");
    public static string VersionFile => Path.Combine(InstallDir, "version.json");
    public static string InstallerLogsDir => Path.Combine(ProgramData, "CYVEVIK", "InstallerLogs");

    /// <summary>
    /// Creates the data, queue and logs folders and does nothing for ones that already exist. The
    /// installer logs folder is not created here.
    /// </summary>
    public static void EnsureDataDirs()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(QueueDir);
        Directory.CreateDirectory(LogsDir);
    }
}
