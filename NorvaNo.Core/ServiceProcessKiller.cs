using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorvaNo.Core;

/// <summary>Ends the NorvaNo processes that the tray does not start itself.</summary>
public static class ServiceProcessKiller
{
    /// <summary>Kills every NorvaNo.McpBridge process; the agents start it again on their next tool call.</summary>
    public static void KillMcpBridgeChildren(Action<string> log) => KillByName("NorvaNo.McpBridge", log);

    public static void KillControlApp(Action<string> log) => KillByName("NorvaNo.ControlApp", log);

    /// <summary>Kills the process listening on the dashboard dev server's TCP port.</summary>
    public static void KillSpaProxyDevServer(int port, Action<string> log)
    {
        var pids = OperatingSystem.IsWindows()
            ? ListeningPidsFromNetstat(Run("netstat", "-ano"), port)
            : Run("lsof", "-t", $"-iTCP:{port}", "-sTCP:LISTEN")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(int.Parse);
        var killed = 0;
        foreach (var pid in pids.Distinct())
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                Kill(process);
                killed++;
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        log($"Stopped {killed} process(es) listening on port {port}");
    }

    private static void KillByName(string name, Action<string> log)
    {
        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes)
        {
            using (process)
            {
                Kill(process);
            }
        }

        log($"Stopped {processes.Length} {name} process(es)");
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(TimeSpan.FromSeconds(5));
        }
        catch (InvalidOperationException)
        {
            // It exited on its own meanwhile.
        }
    }

    private static IEnumerable<int> ListeningPidsFromNetstat(string output, int port) =>
        output.Split('\n')
            .Select(line => Regex.Split(line.Trim(), @"\s+"))
            .Where(columns => columns.Length >= 5 && columns[3] == "LISTENING" && columns[1].EndsWith($":{port}"))
            .Select(columns => int.Parse(columns[4]));

    private static string Run(string tool, params string[] arguments)
    {
        var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true };

        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
