/*
 * Holds the updater settings with their defaults. SettingsService writes these defaults to
 * settings.json when the file is missing, and otherwise fills them from that file.
 */
namespace Updater;

public class Settings
{
    public string Url { get; set; } = "https://updates.example/ControlService/";
    public string PathToDownload { get; set; } = @"C:\downloads";
    /// <summary>
    /// This path has no drive letter, so on Windows it resolves against the root of the current
    /// drive.
    /// </summary>
    public string PathToInstall { get; set; } = @"\ControlService";
    public string VersionTxtName { get; set; } = "currentversion.txt";
    public string ProgramArguments { get; set; } = "";
    /// <summary>
    /// The number of highest-version install folders that ClearOld keeps.
    /// </summary>
    public int VersionsCount { get; set; } = 3;
    public string VersionToLaunch { get; set; } = "";
    public string VersionToDownload { get; set; } = "";
    public bool ClearOld { get; set; } = true;
    public string ArchiveFormat { get; set; } = ".zip";
    public int Port { get; set; } = 8737;
    /// <summary>
    /// The number of milliseconds that OpenTcpPort waits after adding the rule.
    /// </summary>
    public int PortCheckDelay { get; set; } = 500;
}
