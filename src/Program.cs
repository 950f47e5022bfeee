/*
 * Starts the tray agent by first seeding process-wide settings (install-directory hint,
 * DOTNET_ROOT/PATH, managed Node path), so that any child process started later inherits them. It
 * then resolves the data root and acquires a single-instance guard for it. A secondary launch asks
 * the primary to activate itself within 3 seconds and, if that is not acknowledged, opens the
 * dashboard through ControlAppLauncher before exiting. Only the primary starts the activation
 * server and runs the Avalonia desktop lifetime. The guard is disposed once that lifetime returns.
 */
using System;
using System.IO;
using Avalonia;

namespace NorvaNo.TrayAgent;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.TrySetInstallDirectoryHintFromProcess();
        // Runs before any child process can be spawned, so the variables set here are inherited by
        // everything launched afterwards.
        SeedDotNetRootForChildProcesses();
        NorvaNo.Bootstrap.Core.Prerequisites.ManagedNodeEnvironment.SeedCurrentProcessPath(null);

        // `--data-dir <path>` mirrors the installed-launcher contract so the TrayAgent
        // resolves the same OpenClaw root as the launcher when running under a test root.
        var trayDataDir = TrayDataDir.Resolve(args);
        var singleInstance = NorvaNo.Core.SingleInstance.SingleInstanceGuard.Acquire(trayDataDir);
        if (!singleInstance.IsPrimary)
        {
            var activationReceived = singleInstance.TrySendActivation(TimeSpan.FromSeconds(3));
            singleInstance.Dispose();
            if (!activationReceived)
            {
                // Last resort: the primary instance did not take the activation. Open the
                // dashboard so the second launch produces visible feedback.
                ControlAppLauncher.Launch(adminKey: null, navigatePath: null);
            }
            return;
        }

        // The server starts before the UI loop, because StartWithClassicDesktopLifetime blocks
        // until the app shuts down.
        singleInstance.StartServer();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        singleInstance.Dispose();
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

        if (OperatingSystem.IsMacOS())
        {
            // Keeps the agent out of the macOS Dock, so only its tray icon is visible.
            builder = builder.With(new MacOSPlatformOptions { ShowInDock = false });
        }

        return builder;
    }

    private static void SeedDotNetRootForChildProcesses()
    {
        // Any exception is swallowed, so startup continues without the seeded variables.
        try
        {
            // An existing non-empty DOTNET_ROOT always wins and is never overwritten.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_ROOT")))
            {
                return;
            }

            var processDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (processDir is null)
            {
                return;
            }

            var dotnetRoot = NorvaNo.Bootstrap.Core.Environment.MacBundleLayout.ResolveDotNetRoot(processDir);
            if (dotnetRoot is null)
            {
                return;
            }

            Environment.SetEnvironmentVariable("DOTNET_ROOT", dotnetRoot);
            var path = Environment.GetEnvironmentVariable("PATH");
            // The resolved runtime is prepended so it is found first, e.g. "/r" with PATH
            // "/usr/bin" gives "/r:/usr/bin" on Unix. An empty PATH becomes just the root, which
            // avoids a stray separator.
            Environment.SetEnvironmentVariable(
                "PATH",
                string.IsNullOrEmpty(path) ? dotnetRoot : $"{dotnetRoot}{Path.PathSeparator}{path}");
        }
        catch
        {
        }
    }
}
