/*
 * Runs the updater from start to end. It reads the settings, creates the install and download
 * folders, and installs either a pinned version or the version named in a remote text file. It
 * then removes older install folders, requests a firewall rule and starts an executable from an
 * installed version. Each installed version is a folder under PathToInstall named after the
 * version, and CompareVersions orders these folders. A failed pinned download falls back to the
 * remote check, a failed launch falls back to the newest installed version, and Main logs anything
 * that escapes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Updater;

public class Program
{
    /// <summary>
    /// The settings are read once when the Program is constructed, and every method shares them.
    /// </summary>
    private Settings _settings = SettingsService.Get();

    public void Init()
    {
        Logger.Log.Info("Initializing");
        Logger.Log.Info("Creating directory");
        CreateDirectories();
        Logger.Log.Info("Creating directory DONE");

        Logger.Log.Info("Check version");
        // A non-empty VersionToDownload pins the version to install. Any exception while
        // installing it falls back to the normal remote update check.
        if (_settings.VersionToDownload != "")
        {
            try
            {
                if (!IsInstalled(_settings.VersionToDownload))
                    Download(_settings.VersionToDownload);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
                CheckUpdates();
            }
        }
        else

        {
            CheckUpdates();
        }

        Logger.Log.Info("Check version DONE");
        Logger.Log.Info("Clear old versions");
        if (_settings.ClearOld)
        {
            ClearOld();
        }

        Logger.Log.Info("Clear old DONE");
        Logger.Log.Info("Opening port");
        // The call returns once netsh has finished, so the DONE line is logged before the
        // PortCheckDelay wait ends.
        Firewall.OpenTcpPort(_settings.Port);
        Logger.Log.Info("Opening port DONE");
        Logger.Log.Info("Run version");

        if (_settings.VersionToLaunch != "" && _settings.VersionToLaunch != null)
        {
            try
            {
                RunVersion(_settings.VersionToLaunch);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
                RunLatestVersion();
            }
        }
        else
        {
            RunLatestVersion();
        }

        Logger.Log.Info("Run version DONE");
    }

    public void CreateDirectories()
    {
        if (!Directory.Exists(_settings.PathToInstall))
            Directory.CreateDirectory(_settings.PathToInstall);
        if (!Directory.Exists(_settings.PathToDownload))
            Directory.CreateDirectory(_settings.PathToDownload);
    }

    public void Download(string version)
    {
        // Strips newlines and spaces so that a version such as "1.2.0\n" becomes "1.2.0" before it
        // is put into the URL and the file name.
        version = version.Replace("\n", "").Replace(" ", "");

        // Plain concatenation: Url + "1.2.0" + ".zip" ends in "1.2.0.zip", so Url needs its
        // trailing slash.
        var url = _settings.Url + version + _settings.ArchiveFormat;
        Logger.Log.Info("Downloading " + version);
        var uri = new Uri(url);
        Logger.Log.Info(url);
        using var httpClient = new HttpClient();
        try
        {
            var bytes = httpClient.GetByteArrayAsync(uri).GetAwaiter().GetResult();
            var localFile = Path.Combine(_settings.PathToDownload, version + _settings.ArchiveFormat);
            File.WriteAllBytes(localFile, bytes);
            Logger.Log.Info("Done");
            // The archive file name is passed on so that Unzip can derive the install folder name
            // from it.
            Unzip(localFile, version + _settings.ArchiveFormat);
        }
        catch (HttpRequestException httpRequestException)
        {
            Logger.Log.Info(uri.ToString());
            Logger.Log.Info("\nException Caught!");
            Logger.Log.Error(httpRequestException);
        }
    }

    public string? CheckNewVersion()
    {
        var baseUri = new Uri(_settings.Url);

        try
        {
            // A relative Uri is resolved against the base, so the text file is read from the same
            // folder as Url when Url ends in a slash.
            var versionUri = new Uri(baseUri, _settings.VersionTxtName);
            using var httpClient = new HttpClient();
            var bytes = httpClient.GetByteArrayAsync(versionUri).GetAwaiter().GetResult();
            var str = Encoding.UTF8.GetString(bytes).Trim();
            Logger.Log.Info("Current Version on Remote Server " + str);
            return str;
        }
        catch (HttpRequestException httpRequestException)
        {
            Logger.Log.Error(httpRequestException);
            return null;
        }
    }

    public string? GetLastInstalledVersion()
    {
        var directoryNames = GetFolderNames(_settings.PathToInstall);
        try
        {
            // The list is sorted by CompareVersions, so Last gives the highest version. On an
            // empty list Last throws, and the method returns null.
            var res = directoryNames.Last();
            Logger.Log.Info("Last installed version is " + res);
            return res;
        }
        catch (Exception e)
        {
            Logger.Log.Error(e);
            Logger.Log.Info("Installed versions not found");
            return null;
        }
    }

    public bool IsInstalled(string version)
    {
        var folders = GetFolderNames(_settings.PathToInstall);
        // The folder name must match exactly, so "1.2" does not match a folder named "1.2.0".
        if (folders.Contains(version))
        {
            Logger.Log.Info(version + " is installed");
            return true;
        }
        else
        {
            Logger.Log.Info(version + " is not installed");
            return false;
        }
    }

    public List<string> GetFolderNames(string path)
    {
        var directoryNames = Directory.GetDirectories(path);
        var folderNames = new List<string>();
        foreach (var directoryName in directoryNames)
        {
            folderNames.Add(new DirectoryInfo(directoryName).Name);
        }

        folderNames.Sort(CompareVersions);
        return folderNames;
    }

    public void CheckUpdates()
    {
        string currentInstalledVersion = GetLastInstalledVersion();
        string currentOnlineVersion = CheckNewVersion();
        if (currentOnlineVersion == null)
        {
            Logger.Log.Info("Remote version unavailable");
            return;
        }

        // Only presence is checked: any remote version that is not installed gets downloaded, even
        // if it is lower than an installed one.
        if (IsInstalled(currentOnlineVersion))
        {
            Logger.Log.Info("No updates available");
        }
        else
        {
            Download(currentOnlineVersion);
        }
    }

    public void Unzip(string downPath, string filename)
    {
        if (!File.Exists(downPath)) return;

        // Drops the last four characters, so "1.2.0.zip" becomes the folder "1.2.0".
        var extractPath = Path.Combine(_settings.PathToInstall, filename.Remove(filename.Length - 4));
        try
        {
            ZipFile.ExtractToDirectory(downPath, extractPath, true);
            Logger.Log.Info("Unzipping Done");
            Logger.Log.Info(filename + " unzipped to " + extractPath);
            // The archive is deleted only after a successful extract. On failure the partly
            // extracted folder is removed, so IsInstalled does not treat it as installed.
            File.Delete(downPath);
        }
        catch (Exception e)
        {
            Logger.Log.Error(e, "Unzipping Error");
            if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
        }
    }

    private void InitWindowsSystem(string version)
    {
        var pathToExecute = Path.Combine(_settings.PathToInstall, version);
        // The first .exe returned for the version folder is launched. If there is none, the
        // exception makes Init fall back to the latest version.
        string executorName = Directory.GetFiles(pathToExecute, "*.exe").FirstOrDefault();

        if (executorName == null) throw new ArgumentException("Cannot find Executable file");

        var launch = new Process();
        launch.StartInfo.FileName = executorName;
        launch.StartInfo.WorkingDirectory = pathToExecute;
        launch.StartInfo.Arguments = _settings.ProgramArguments;
        try
        {
            // The updater does not wait for the started program, so it can exit while that program
            // keeps running.
            launch.Start();
        }
        catch (Exception ex)
        {
            Logger.Log.Error(ex);
            throw;
        }
    }

    public void RunVersion(string version)
    {
        Logger.Log.Info("Launching version " + version);

        // On Linux nothing is launched, and no exception is raised either.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            InitWindowsSystem(version);
        }
    }

    public void ClearOld()
    {
        string[] dirs = Directory.GetDirectories(_settings.PathToInstall);
        Array.Sort(dirs, CompareVersions);
        if (dirs.Length > _settings.VersionsCount)
        {
            // Keeps the VersionsCount highest folders: with 5 folders and a count of 3, indexes 0
            // and 1, the two lowest, are deleted. Names that are not versions sort first, so they
            // are deleted first.
            for (int i = 0; i < dirs.Length - _settings.VersionsCount; i++)
            {
                Directory.Delete(dirs[i], true);
            }
        }
    }

    // Installed versions in version order (1.9.0 before 1.10.0), by folder name; other names come first.
    private static int CompareVersions(string a, string b)
    {
        // A name that fails to parse gives a null Version. Equal versions, or two names that are
        // not versions, are ordered by an ordinal comparison of the full strings.
        Version.TryParse(Path.GetFileName(a), out var versionA);
        Version.TryParse(Path.GetFileName(b), out var versionB);
        var res = Comparer<Version?>.Default.Compare(versionA, versionB);
        return res != 0 ? res : string.CompareOrdinal(a, b);
    }

    public void RunLatestVersion()
    {
        var latestInstalledVersion = GetLastInstalledVersion();
        // With no installed version this passes null, and the Path.Combine in InitWindowsSystem
        // then throws; the exception reaches Main.
        RunVersion(latestInstalledVersion);
    }

    private static void Main()
    {
        var program = new Program();

        try
        {
            program.Init();
        }
        catch (Exception e)
        {
            // Any exception from Init is logged here, and the process then ends normally.
            Logger.Log.Error(e);
        }

        Logger.Log.Info("Closing updater and Launching program");
    }
}
