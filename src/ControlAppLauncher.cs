namespace NorvaNo.TrayAgent;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Core;
using NorvaNo.Core.Diagnostics;

/// <summary>
/// NorvaNo-native shell that more accurately depicts OpenClaw than the system browser.
/// Spawns <c>NorvaNo.ControlApp</c>, which loads the gateway's own dashboard in a native window.
///
/// The browser stays as a fallback when the ControlApp binary can't be resolved or launched.
/// </summary>
internal static class ControlAppLauncher
{
    private static readonly MinimalFileLog Log = new MinimalFileLog("trayagent");

    /// <summary>
    /// Executables are resolved relative to <see cref="AppContext.BaseDirectory"/> so both a
    /// ControlApp published next to the TrayAgent and the development layout
    /// (<c>NorvaNo.TrayAgent/bin/&lt;cfg&gt;/&lt;tfm&gt;/</c> ↔
    /// <c>NorvaNo.ControlApp/bin/&lt;cfg&gt;/&lt;tfm&gt;/</c>) work without an
    /// env var override.
    /// </summary>
    public static bool Launch(string? adminKey, string? navigatePath = null)
    {
        // Null means neither candidate path exists on disk; nothing is spawned and the only route
        // to a dashboard is the browser.
        var controlAppExe = ResolveControlAppExe();

        if (controlAppExe is null)
        {
            Log.Write("ControlApp launch: no ControlApp executable found next to TrayAgent; opening the browser instead.");
            OpenBrowserFallback(navigatePath);
            // False is returned only on this path; every later failure still returns true because
            // a browser fallback was at least attempted.
            return false;
        }

        try
        {
            string gatewayUrl;
            if (adminKey is not null)
            {
                // With an admin key the bootstrap URI carries both the key and the navigate path;
                // without one, the path is appended by hand below.
                gatewayUrl = GatewayUriBuilder.BuildBootstrapUri(adminKey, 5100, navigatePath).AbsoluteUri;
            }
            else
            {
                gatewayUrl = GatewayUriBuilder.BuildBaseUri(5100).AbsoluteUri;
                if (navigatePath is not null)
                {
                    gatewayUrl = gatewayUrl.TrimEnd('/') + navigatePath;
                }
            }

            // ArgumentList passes the URL as a single argument, so characters in the key or path
            // are not split or reinterpreted by a shell.
            var psi = new ProcessStartInfo(controlAppExe)
            {
                ArgumentList = { "--gateway-url", gatewayUrl },
                UseShellExecute = false,
                CreateNoWindow = false
            };

            // A bundle embeds its own runtime; seed DOTNET_ROOT on the child process so the spawned
            // ControlApp uses the same host as this TrayAgent. MacBundleLayout.ResolveDotNetRoot is null
            // for non-bundled users — those continue to use the system dotnet on PATH.
            var dotnetRoot = NorvaNo.Bootstrap.Core.Environment.MacBundleLayout.ResolveDotNetRoot(Path.GetDirectoryName(controlAppExe));
            if (dotnetRoot is not null)
            {
                // PATH is prefixed as well as DOTNET_ROOT so a dotnet host lookup in the child
                // finds the bundled runtime before any system install.
                psi.Environment["DOTNET_ROOT"] = dotnetRoot;
                psi.Environment["PATH"] = $"{dotnetRoot}{Path.PathSeparator}{System.Environment.GetEnvironmentVariable("PATH")}";
            }

            var child = Process.Start(psi);
            // Process.Start can return null without throwing; this is treated like a failed
            // launch, yet still reports true to the caller.
            if (child is null)
            {
                Log.Write($"ControlApp launch: Process.Start returned no process for {controlAppExe}; opening the browser instead.");
                OpenBrowserFallback(navigatePath);
                return true;
            }

            Log.Write($"ControlApp launched: pid {child.Id}, exe {controlAppExe}.");

            // Fire-and-forget: Launch returns before the child has proven it can start, so a crash
            // inside the window is handled asynchronously.
            WatchForEarlyExit(child, navigatePath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"ControlApp launch failed before the process started: {ex}. Falling back to browser.");
            Trace.WriteLine($"[TrayAgent] ControlApp launch failed: {ex.Message}. Falling back to browser.");
            OpenBrowserFallback(navigatePath);
            return true;
        }
    }

    /// <summary>
    /// Detects an immediate ControlApp crash and routes the user to the browser
    /// fallback instead of leaving them without a dashboard.
    ///
    /// "Early" is a 5-second window — long enough to cover .NET host startup, runtimeconfig probing,
    /// and Avalonia initialization, short enough that a crash before then is almost certainly a
    /// startup crash rather than a graceful exit.
    /// </summary>
    private static readonly TimeSpan EarlyExitWindow = TimeSpan.FromSeconds(5);

    private static void WatchForEarlyExit(Process child, string? navigatePath)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The watchdog owns the Process handle from here and disposes it on every path,
                // including the still-running return.
                using (child)
                using (var window = new CancellationTokenSource(EarlyExitWindow))
                {
                    try
                    {
                        await child.WaitForExitAsync(window.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Still alive past the early-exit window.
                        return;
                    }

                    // Only a non-zero exit inside the window opens the browser; a zero exit is
                    // taken as the user closing the app.
                    if (child.ExitCode == 0)
                    {
                        // Graceful exit. Not a fallback condition.
                        return;
                    }

                    Log.Write(
                        $"ControlApp pid {child.Id} exited with code {child.ExitCode} within " +
                        $"{EarlyExitWindow.TotalSeconds:0}s of launch. See " +
                        "logs/controlapp/controlapp.log for the ControlApp-side diagnosis. Opening the browser instead.");
                    // This runs on a thread-pool thread, so the fallback must not touch UI
                    // objects.
                    OpenBrowserFallback(navigatePath);
                }
            }
            catch (Exception ex)
            {
                // The watchdog is best-effort diagnostic — never let it propagate.
                Log.Write($"ControlApp early-exit watchdog failed: {ex.Message}");
            }
        });
    }

    private static void OpenBrowserFallback(string? navigatePath)
    {
        try
        {
            var url = GatewayUriBuilder.BuildBaseUri(5100).AbsoluteUri;
            if (navigatePath is not null)
            {
                url = url.TrimEnd('/') + navigatePath;
            }
            // UseShellExecute hands the URL to the OS default handler; without it the URL would be
            // treated as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            Log.Write($"Opened the dashboard in the default browser: {url}");
        }
        catch (Exception ex)
        {
            // Both routes have failed here; the error is only logged, and the caller is never
            // told.
            Log.Write($"Browser fallback also failed: {ex.Message}");
            Trace.WriteLine($"[TrayAgent] Browser fallback also failed: {ex.Message}");
        }
    }

    private static string? ResolveControlAppExe()
    {
        var baseDir = AppContext.BaseDirectory;
        // baseDir ends with a separator, so it is trimmed first; otherwise GetFileName would
        // return an empty string.
        var currentTfm = Path.GetFileName(baseDir.TrimEnd(Path.DirectorySeparatorChar));     // e.g. "net10.0"
        var currentConfig = Path.GetFileName(Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar)));  // e.g. "Debug" or "Release"

        // Development layout: sibling project bin output relative to this dev base directory.
        var devSiblingDir = Path.GetFullPath(Path.Combine(
            baseDir, "..", "..", "..", "..",
            "NorvaNo.ControlApp", "bin",
            currentConfig!, currentTfm));

        var exeName = OperatingSystem.IsWindows() ? "NorvaNo.ControlApp.exe" : "NorvaNo.ControlApp";

        var candidates = new[]
        {
            Path.Combine(baseDir, exeName),                           // ControlApp published next to TrayAgent
            Path.Combine(devSiblingDir, exeName),                     // dev multi-project layout
        };

        // Order matters: a ControlApp published next to the TrayAgent wins over the development
        // sibling build.
        return candidates
            .Select(Path.GetFullPath)
            .FirstOrDefault(File.Exists);
    }
}
