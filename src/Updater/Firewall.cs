/*
 * Adds an inbound Windows firewall rule that allows a TCP port, by running netsh. It first asks
 * netsh for the firewall state text and skips the rule if the port number appears there.
 */
using System.Diagnostics;

namespace Updater;

public class Firewall
{
    /// <summary>
    /// Because the method is async void, the caller gets control back at the await, before the
    /// delay ends, and cannot observe that delay.
    /// </summary>
    public static async void OpenTcpPort(int port)
    {
        var settings = SettingsService.Get();
        if (IsOpen(port)) return;
        using var proc = new Process();
        proc.StartInfo.FileName = "netsh.exe";
        // The rule is named after the port number, so port 8737 gives name=8737.
        proc.StartInfo.Arguments =
            $"advfirewall firewall add rule name={port} " +
            $"dir=in action=allow protocol=TCP localport={port}";
        proc.StartInfo.UseShellExecute = false;
        proc.StartInfo.RedirectStandardOutput = true;
        proc.Start();
        // The redirected output is read to its end before WaitForExit, so netsh cannot block on a
        // full output pipe.
        proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        await Task.Delay(settings.PortCheckDelay);
    }

    private static bool IsOpen(int port)
    {
        using var proc = new Process();
        proc.StartInfo.FileName = "netsh.exe";
        proc.StartInfo.Arguments =
            "firewall show state";
        proc.StartInfo.UseShellExecute = false;
        proc.StartInfo.RedirectStandardOutput = true;
        proc.Start();
        var res = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        // The port counts as open when the state text contains the port number followed by two
        // spaces.
        if (res.Contains($"{port}  "))
        {
            Logger.Log.Info("Port is opened");
            return true;
        }
        else
        {
            Logger.Log.Info("Port is closed");
            return false;
        }
    }
}
