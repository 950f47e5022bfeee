using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>Runs an agent's command-line tool, found on PATH, the way both agent runtimes are stopped.</summary>
internal static class AgentCommand
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Waits at most 30 s (then kills the tool); a non-zero exit throws
    /// <see cref="InvalidOperationException"/> with the tool's output.
    /// </summary>
    public static async Task RunAsync(string tool, Action<string>? log, params string[] arguments)
    {
        var info = new ProcessStartInfo(tool, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        var output = new StringBuilder();
        void OnLine(object sender, DataReceivedEventArgs e)
        {
            if (e.Data is null)
            {
                return;
            }

            lock (output)
            {
                output.AppendLine(e.Data);
            }
            log?.Invoke(e.Data);
        }

        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += OnLine;
        process.ErrorDataReceived += OnLine;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var command = $"{tool} {string.Join(' ', arguments)}";
        using (var timeout = new CancellationTokenSource(Timeout))
        {
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw new InvalidOperationException($"`{command}` did not finish within {Timeout.TotalSeconds:0} s.");
            }
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"`{command}` exited with code {process.ExitCode}: {output.ToString().Trim()}");
        }
    }
}
