/*
 * Tests the updater end to end. Each test writes settings.json into a fresh temporary working
 * folder and may start a local HttpListener that serves files from the _files dictionary. It then
 * runs Program.Init or a single service and checks the install and downloads folders, the log, and
 * firewall-rules.txt. The constructor puts the stubs folder first on PATH before switching
 * folders, and Dispose undoes this. Firewall rules are polled for after Init returns.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace Updater.Tests;

// Each test runs in a temporary folder of its own, since SettingsService reads settings.json from
// the working folder; the tests of one class run one at a time. The firewall is stubs/netsh.exe.
public class UpdaterTests : IDisposable
{
    private const int Port = 8737;
    /// <summary>
    /// Captured before the constructor changes folders, so Dispose can go back to it.
    /// </summary>
    private readonly string _previous = Directory.GetCurrentDirectory();
    /// <summary>
    /// Field initializers run before the constructor body, so this folder already exists when
    /// SetCurrentDirectory runs.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("updater-test-").FullName;
    /// <summary>
    /// Only the most recent server from Serve is kept here, and it is null when a test never
    /// serves.
    /// </summary>
    private HttpListener? _server;
    /// <summary>
    /// Keyed by the last URL segment, such as "2.0.0.zip". The server loop reads the arrays by
    /// reference, so a test can alter one after Serve.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();

    public UpdaterTests()
    {
        // Walks up from the test binaries until a folder holds stubs/netsh.exe. If none does,
        // Parent becomes null and the next FullName throws.
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "netsh.exe"))) stubs = stubs.Parent!;
        var path = Path.Combine(stubs.FullName, "stubs");
        // The prefix check stops PATH from growing on every test, because a new instance is built
        // per test and PATH is process-wide.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(path))
            Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Directory.SetCurrentDirectory(_folder);
    }

    public void Dispose()
    {
        _server?.Stop();
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void WholeRunInstallsTheServersVersionAndOpensThePort()
    {
        // Each zip's ControlService.exe contains its own version string, so reading the file shows
        // which archive was unpacked.
        WriteSettings(Serve("2.0.0", "1.0.0", "2.0.0"));

        new Program().Init();

        Assert.Equal("2.0.0", File.ReadAllText("install/2.0.0/ControlService.exe"));
        Assert.False(Directory.Exists("install/1.0.0"));
        // The downloads folder must exist but hold no leftover archive.
        Assert.Empty(Directory.GetFiles("downloads"));
        WaitForRule();
    }

    [Fact]
    public void ArchiveThatFailsToUnzipLeavesTheVersionUninstalled()
    {
        WriteSettings(Serve("2.0.0", "2.0.0"));
        // Writing into this array changes what the server sends.
        var archive = _files["2.0.0.zip"];
        // The entry's data starts with a deflate block of a type that does not exist: unzipping stops halfway.
        archive[Encoding.ASCII.GetString(archive).IndexOf("ControlService.exe") + "ControlService.exe".Length] = 0xFF;

        new Program().Init();

        Assert.False(Directory.Exists("install/2.0.0"));
    }

    [Fact]
    public void SettingsAreWrittenWithDefaultsAndReadWithDefaultsForMissingKeys()
    {
        // With no settings.json in the fresh folder, Get returns the defaults and writes them to
        // disk.
        var settings = SettingsService.Get();

        Assert.Equal(JsonConvert.SerializeObject(new Settings()), JsonConvert.SerializeObject(settings));
        Assert.Equal(JsonConvert.SerializeObject(new Settings(), Formatting.Indented), File.ReadAllText("settings.json").Trim());

        File.WriteAllText("settings.json", """{ "Port": 9000, "PathToInstall": "elsewhere" }""");
        settings = SettingsService.Get();

        // Keys missing from the file keep their defaults, for example VersionsCount 3.
        Assert.Equal((9000, "elsewhere", 3, "currentversion.txt"),
            (settings.Port, settings.PathToInstall, settings.VersionsCount, settings.VersionTxtName));
    }

    [Fact]
    public void NothingIsDownloadedWhenTheServersVersionIsInstalled()
    {
        Directory.CreateDirectory("install/2.0.0");
        WriteSettings(Serve("2.0.0", "2.0.0"));

        new Program().Init();

        // The folder's presence alone counts as installed, so nothing is written into it.
        Assert.Empty(Directory.GetFileSystemEntries("install/2.0.0"));
        Assert.Empty(Directory.GetFiles("downloads"));
    }

    [Fact]
    public void PinnedVersionIsInstalledThoughTheServerNamesAnother()
    {
        // The extra text is spliced after PathToInstall, so it must start with a comma.
        WriteSettings(Serve("2.0.0", "1.0.0", "2.0.0"), """, "VersionToDownload": "1.0.0" """);

        new Program().Init();

        Assert.Equal("1.0.0", File.ReadAllText("install/1.0.0/ControlService.exe"));
        Assert.False(Directory.Exists("install/2.0.0"));
    }

    [Fact]
    public void PortThatHasARuleGetsNoSecondOne()
    {
        // Seeds a line in the format Rules matches: the port, two spaces, the port, then TCP.
        File.WriteAllText("firewall-rules.txt", $"{Port}  {Port} TCP\n");

        Firewall.OpenTcpPort(Port);
        // The fixed pause gives any asynchronous second rule time to be written before counting.
        Thread.Sleep(1000);

        Assert.Single(Rules());
    }

    [Fact]
    public void StepsAreLoggedToTheDaysFile()
    {
        // The Guid keeps the message unique within a day's log that other runs share.
        var message = "Step " + Guid.NewGuid();

        Logger.Log.Info(message);

        var file = Path.Combine(Logger.Log.GetPathToTalmetiaFolder, "log-updater-" + DateTime.Now.ToString("yyyy.MM.dd") + ".txt");
        // FileShare.ReadWrite allows reading while the logger may still hold the file open for
        // writing.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains(message, reader.ReadToEnd());
    }

    [Fact]
    public void RunGoesOnToItsLaterStepsWhenTheServerIsDownOrLacksTheArchive()
    {
        foreach (var version in new[] { "1.0.0", "1.0.1", "1.0.2", "1.0.3" }) Directory.CreateDirectory("install/" + version);
        // Nothing listens on this port, so every download fails.
        WriteSettings($"http://127.0.0.1:{FreePort()}/ControlService/");

        new Program().Init();

        Assert.False(Directory.Exists("install/1.0.0"));
        // With the default VersionsCount of 3, the oldest of the four folders is removed.
        Assert.Equal(3, Directory.GetDirectories("install").Length);
        WaitForRule();

        Directory.CreateDirectory("install/1.0.4");
        // Deleting the rules file lets WaitForRule detect a rule added by this second run.
        File.Delete("firewall-rules.txt");
        // No zips are served, so the archive request gets a 404.
        WriteSettings(Serve("2.0.0"));

        new Program().Init();

        Assert.False(Directory.Exists("install/1.0.1"));
        WaitForRule();
    }

    [Fact]
    public void NewestAndOldestVersionsGoByVersion()
    {
        // By string order 1.10.0 would sort before 1.2.0, and 1.9.0 would be the largest.
        foreach (var version in new[] { "1.10.0", "0.9.0", "1.9.0", "1.0.0", "1.2.0" }) Directory.CreateDirectory("install/" + version);
        // Nothing listens at this URL, and these calls are expected to finish without it.
        WriteSettings("http://127.0.0.1/ControlService/");
        var program = new Program();

        Assert.Equal("1.10.0", program.GetLastInstalledVersion());
        program.ClearOld();

        // Five folders are cut to three by removing 0.9.0 and 1.0.0, with names in ascending
        // version order.
        Assert.Equal(["1.2.0", "1.9.0", "1.10.0"], program.GetFolderNames("install"));
    }

    /// <summary>
    /// In a $$ raw string, single braces are literal JSON and {{url}} interpolates.
    /// </summary>
    private static void WriteSettings(string url, string more = "") =>
        File.WriteAllText("settings.json",
            $$"""{ "Url": "{{url}}", "PathToDownload": "downloads", "PathToInstall": "install"{{more}} }""");

    private static string[] Rules() => File.Exists("firewall-rules.txt")
        ? File.ReadAllLines("firewall-rules.txt").Where(line => line.StartsWith($"{Port}  ")).ToArray()
        : [];

    private static void WaitForRule()
    {
        for (var i = 0; i < 100 && Rules().Length == 0; i++) Thread.Sleep(100);
        // Exactly one rule must exist, so a duplicate fails as well.
        Assert.Single(Rules());
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port, which is released again on Stop.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A stand-in update server: currentversion.txt, written as on Windows, and for each version a zip
    // holding ControlService.exe.
    private string Serve(string current, params string[] versions)
    {
        // The CRLF ending means the version must be trimmed before use.
        _files["currentversion.txt"] = Encoding.UTF8.GetBytes(current + "\r\n");
        foreach (var version in versions)
        {
            // leaveOpen keeps the stream usable after the archive is disposed, and disposing the
            // archive writes its central directory before ToArray.
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("ControlService.exe").Open()))
                writer.Write(version);
            _files[version + ".zip"] = stream.ToArray();
        }

        // HttpListener prefixes must end with a slash.
        var url = $"http://127.0.0.1:{FreePort()}/ControlService/";
        var server = _server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // For /ControlService/2.0.0.zip the last segment is "2.0.0.zip".
                if (_files.TryGetValue(context.Request.Url!.Segments[^1], out var body))
                    context.Response.OutputStream.Write(body);
                else
                    context.Response.StatusCode = 404;
                // Close sends the response, which is the body or an empty 404.
                context.Response.Close();
            }
        });
        return url;
    }
}
