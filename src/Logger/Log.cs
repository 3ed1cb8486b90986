/*
 * Keeps one shared Serilog logger that writes every level to the console and to a text file under
 * the user's local application data folder, and the static Info, Warn and Error helpers all go
 * through it. The first read of Instance, or a call to Init, runs the private constructor, which
 * creates the log folder before building the logger.
 */
using Serilog;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;

namespace Logger;

public class Log
{
    private static Log? _instance;

    public readonly Serilog.Core.Logger log;

    public readonly Serilog.Core.Logger web;

    /// <summary>
    /// Builds the Log on the first read and returns that same object on every later read.
    /// </summary>
    public static Log Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new Log();
            }

            return _instance;
        }
    }

    /// <summary>
    /// The folder is Talmetia\Updater\logs inside the per-user LocalApplicationData folder.
    /// </summary>
    public static string GetPathToTalmetiaFolder
    {
        get =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Talmetia",
                "Updater",
                "logs");
    }

    private Log()
    {
        if (!Directory.Exists(GetPathToTalmetiaFolder))
        {
            Directory.CreateDirectory(GetPathToTalmetiaFolder);
        }

        // The date in the file name is fixed when the logger is built, so a run that lasts past
        // midnight keeps writing to the first day's file. The size limit is 1073741824 bytes (1
        // GiB), and 31 files are retained.
        log = new LoggerConfiguration()
            .WriteTo.Console(
                LogEventLevel.Verbose,
                "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                theme: AnsiConsoleTheme.Code)
            .WriteTo.File(Path.Combine(GetPathToTalmetiaFolder, "log-updater-" + DateTime.Now.ToString("yyyy.MM.dd") + ".txt"),
                LogEventLevel.Verbose,
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824L,
                retainedFileCountLimit: 31)
            .CreateLogger();
    }

    public static void Init(string log_dir)
    {
        _instance = new Log();
    }

    public static void Info(string msg)
    {
        Instance.log.Information(msg);
    }

    public static void Error(Exception ex, string msg)
    {
        Instance.log.Error(ex, msg);
    }

    public static void Error(Exception ex)
    {
        // The exception's own message is used as the log text.
        Error(ex, ex.Message);
    }

    public static void Warn(string msg)
    {
        Instance.log.Warning(msg);
    }
}
