/*
 * Tests for tray-agent rules that run without any other program: single-instance launch and
 * activation, reading launch arguments and data files, ordered teardown and shutdown, URL
 * building, Mac bundle lookup, PATH seeding and the startup status window. Most tests use
 * throwaway folders from Temp.Directory() and feed the code under test lambdas that log their
 * calls, so each assertion checks call order. The last two tests run through Ui.Run on a shared
 * headless Avalonia session. Parallel runs are turned off for the whole assembly, so tests that
 * rewrite the process PATH or hold single-instance guards never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;
using NorvaNo.Core;
using NorvaNo.Core.SingleInstance;
using NorvaNo.TrayAgent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaNo.Tests;

/// <summary>The tray's own rules, which need no other program.</summary>
public class TrayRulesTests
{
    [Fact]
    public void A_second_launch_activates_the_primary_and_another_data_dir_has_its_own()
    {
        var dataDir = Temp.Directory();
        // The first guard for a data dir becomes primary, and it can only be reached once
        // StartServer has run.
        using var primary = SingleInstanceGuard.Acquire(dataDir);
        using var activated = new ManualResetEventSlim();
        primary.ActivationRequested += activated.Set;
        primary.StartServer();

        // A trailing separator still names the same data dir, so this guard must find the primary
        // already there.
        using (var second = SingleInstanceGuard.Acquire(dataDir + Path.DirectorySeparatorChar))
        {
            Assert.True(primary.IsPrimary);
            Assert.Same(primary, SingleInstanceGuard.Current);
            Assert.False(second.IsPrimary);
            // Activation reaches the primary's server and raises ActivationRequested, which sets
            // the event awaited below.
            Assert.True(second.TrySendActivation(TimeSpan.FromSeconds(3)));
            Assert.True(activated.Wait(TimeSpan.FromSeconds(3)));
        }

        // A different data dir has no primary yet, so its first guard becomes one.
        using (var other = SingleInstanceGuard.Acquire(Temp.Directory()))
        {
            Assert.True(other.IsPrimary);
        }

        // Once the primary is gone the next launch takes over, on the same pipe name.
        primary.Dispose();
        using var next = SingleInstanceGuard.Acquire(dataDir);
        // Both guards are taken while no server is listening, so third can reach next only after
        // next.StartServer runs.
        using var third = SingleInstanceGuard.Acquire(dataDir);
        Assert.True(next.IsPrimary);
        // With no server started the send fails within its one-second timeout, even though next is
        // already primary.
        Assert.False(third.TrySendActivation(TimeSpan.FromSeconds(1)));
        next.StartServer();
        Assert.True(third.TrySendActivation(TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public void The_data_dir_and_the_settings_are_read_as_launched()
    {
        // Earlier flags are skipped, and the argument after --data-dir is taken as the path.
        Assert.Equal("/tmp/root", TrayDataDir.Resolve(["--verbose", "--data-dir", "/tmp/root"]));
        // A trailing flag with no path falls back to the default root.
        var fallback = TrayDataDir.Resolve(["--data-dir"]);
        // The default root depends on development mode and ends in NorvaNo-Dev or NorvaNo.
        Assert.Equal(AppDataResolver.ResolveCore(AppDataResolver.IsDevelopmentMode()), fallback);
        Assert.EndsWith(AppDataResolver.IsDevelopmentMode() ? "NorvaNo-Dev" : "NorvaNo", fallback);

        var dataDir = Temp.Directory();
        // A missing settings.json leaves StartMinimized false.
        Assert.False(UserSettings.Load(dataDir).StartMinimized);
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), """{"startMinimized": true}""");
        Assert.True(UserSettings.Load(dataDir).StartMinimized);
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), "{not json");
        // Malformed JSON also gives the default rather than throwing.
        Assert.False(UserSettings.Load(dataDir).StartMinimized);
    }

    [Fact]
    public void Installed_agents_are_each_stopped_once_and_unknown_ones_skipped()
    {
        var dataDir = Temp.Directory();
        Assert.Empty(ActiveAgentStore.ReadInstalled(dataDir));
        // The list has a duplicate openclaw entry and an id with no stopper.
        File.WriteAllText(Path.Combine(dataDir, "agents.json"), """
            [{"id":"hermes","displayName":"Hermes","runtimePort":8642},
             {"id":"openclaw","displayName":"OpenClaw","runtimePort":18789},
             {"id":"openclaw","displayName":"OpenClaw again","runtimePort":18790},
             {"id":"other","displayName":"Other","runtimePort":1}]
            """);
        var agents = ActiveAgentStore.ReadInstalled(dataDir);
        // Each entry maps to id, display name and runtime port, in file order.
        Assert.Equal(new InstalledAgent("hermes", "Hermes", 8642), agents[0]);

        var stopped = new List<string>();
        AgentShutdownRouter.StopInstalledAgentRuntimes(agents, () => stopped.Add("openclaw"), () => stopped.Add("hermes"));
        // Each known agent is stopped once, duplicates and unknown ids add nothing, and openclaw
        // is stopped before hermes even though hermes comes first in the file.
        Assert.Equal(["openclaw", "hermes"], stopped);

        File.WriteAllText(Path.Combine(dataDir, "agents.json"), "[{");
        // Truncated JSON reads as no installed agents.
        Assert.Empty(ActiveAgentStore.ReadInstalled(dataDir));
    }

    [Fact]
    public void Teardown_runs_every_step_in_order_even_after_a_failure_and_the_dev_server_only_in_dev_mode()
    {
        foreach (var devMode in new[] { false, true })
        {
            var log = new List<string>();
            // The bridge step throws, and the steps after it must still run.
            ServiceTeardown.Run(devMode, status => log.Add(status),
                stopAgent: () => log.Add("agents"),
                killMcpBridgeChildren: () => throw new InvalidOperationException("bridge"),
                killCoreHost: () => log.Add("core"),
                killControlApp: () => log.Add("control app"),
                killDevSpa: () => log.Add("dev server"));

            // Each step's status comes before its action, and the bridge status is logged even
            // though its action throws.
            List<string> expected = ["Stopping agents…", "agents", "Stopping MCP bridges…",
                "Stopping core services…", "core", "Closing the dashboard…", "control app"];
            if (devMode)
            {
                // In dev mode the dev server is stopped last.
                expected.AddRange(["Stopping the dev server…", "dev server"]);
            }

            Assert.Equal(expected, log);
        }
    }

    [Fact]
    public async Task Shutdown_shows_the_popup_tears_down_once_and_exits_even_when_teardown_fails()
    {
        var log = new List<string>();
        var teardown = new TaskCompletionSource();
        var sequencer = new GracefulShutdownSequencer(
            showPopup: () => log.Add("popup"),
            runTeardownAsync: async onStatus =>
            {
                onStatus("Stopping agents…");
                // The teardown stays pending until the test completes this source, so the first
                // call is still running.
                await teardown.Task;
                throw new InvalidOperationException("teardown failed");
            },
            exitApp: () => log.Add("exit"));

        var first = sequencer.ExecuteAsync(status => log.Add(status));
        // A second call during shutdown finishes at once, with no popup and no status, so the log
        // is unchanged.
        await sequencer.ExecuteAsync(status => log.Add("second " + status));
        Assert.Equal(["popup", "Stopping agents…"], log);

        // Releasing the teardown makes it throw, yet the first call still ends without an
        // exception and exits once.
        teardown.SetResult();
        await first;
        Assert.Equal(["popup", "Stopping agents…", "exit"], log);
    }

    [Fact]
    public void The_bootstrap_url_escapes_the_key_and_the_page()
    {
        // Both '+' and '&' in the key and the slashes in the page are percent-encoded, and the
        // host is always 127.0.0.1.
        Assert.Equal("http://127.0.0.1:5100/bootstrap?key=a%2Bb%26c&next=%2Fadmin%2Fagent%2Fhermes",
            GatewayUriBuilder.BuildBootstrapUri("a+b&c", 5100, "/admin/agent/hermes").AbsoluteUri);
        // A null page becomes "/".
        Assert.Equal("http://127.0.0.1:5100/bootstrap?key=k&next=%2F",
            GatewayUriBuilder.BuildBootstrapUri("k", 5100, null).AbsoluteUri);
    }

    [Fact]
    public void Bundled_components_and_runtime_are_found_only_inside_a_mac_bundle()
    {
        // The fake bundle puts Resources beside Contents/MacOS, where the lookups start.
        var macOs = Directory.CreateDirectory(Path.Combine(Temp.Directory(), "NorvaNo.app", "Contents", "MacOS")).FullName;
        var resources = Path.Combine(macOs, "..", "Resources");
        Directory.CreateDirectory(Path.Combine(resources, "uninstall"));
        File.WriteAllText(Path.Combine(resources, "uninstall", "NorvaNo.Uninstaller"), "");

        // A trailing slash is tolerated, and the result is the full path
        // Resources/<component>/<executable>.
        Assert.Equal(Path.GetFullPath(Path.Combine(resources, "uninstall", "NorvaNo.Uninstaller")),
            MacBundleLayout.ResolveComponentExecutable(macOs + "/", "uninstall", "NorvaNo.Uninstaller"));
        Assert.Null(MacBundleLayout.ResolveComponentExecutable(macOs, "gateway", "NorvaNo.Gateway"));
        // Starting from Contents instead of Contents/MacOS finds nothing.
        Assert.Null(MacBundleLayout.ResolveComponentExecutable(Path.Combine(macOs, ".."), "uninstall", "NorvaNo.Uninstaller"));

        // Without Resources/dotnet there is no bundled runtime.
        Assert.Null(MacBundleLayout.ResolveDotNetRoot(macOs));
        Directory.CreateDirectory(Path.Combine(resources, "dotnet"));
        File.WriteAllText(Path.Combine(resources, "dotnet", OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet"), "");
        // The root is the folder that holds the platform's dotnet executable.
        Assert.Equal(Path.GetFullPath(Path.Combine(resources, "dotnet")), MacBundleLayout.ResolveDotNetRoot(macOs));
    }

    [Fact]
    public void The_managed_node_folder_goes_first_on_path_once()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            var node = Temp.Directory();
            // On Windows the node folder itself goes on PATH; elsewhere its existing bin subfolder
            // does.
            var bin = OperatingSystem.IsWindows() ? node : Directory.CreateDirectory(Path.Combine(node, "bin")).FullName;
            ManagedNodeEnvironment.SeedCurrentProcessPath(node);
            // A second call does not add the folder again.
            ManagedNodeEnvironment.SeedCurrentProcessPath(node);
            Assert.Equal($"{bin}{Path.PathSeparator}{path}", Environment.GetEnvironmentVariable("PATH"));

            // A folder that does not exist leaves PATH unchanged.
            ManagedNodeEnvironment.SeedCurrentProcessPath(Path.Combine(node, "missing"));
            Assert.Equal($"{bin}{Path.PathSeparator}{path}", Environment.GetEnvironmentVariable("PATH"));
        }
        finally
        {
            // Restores the PATH saved before the test, even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public Task The_status_window_opens_in_the_bottom_right_corner_on_a_scaled_screen() => Ui.Run(() =>
    {
        var window = new StartupStatusWindow();
        var screen = window.Screens.Primary!;
        // The headless screen is fixed at 100%; 200% is set on it as a HiDPI display reports it.
        typeof(Avalonia.Platform.Screen).GetProperty(nameof(screen.Scaling))!.SetValue(screen, 2.0);
        // The positioning method is private, so it is called through reflection after the scale is
        // set.
        typeof(App).GetMethod("PositionPopupBottomRight", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [window]);

        // Position and the working area are physical pixels: 320x100 plus the 16 margin, twice over.
        var area = screen.WorkingArea;
        // (320 + 16) × 2 = 672 and (100 + 16) × 2 = 232.
        Assert.Equal(new Avalonia.PixelPoint(area.Right - 672, area.Bottom - 232), window.Position);
    });

    [Fact]
    public Task Ready_fills_the_startup_progress_bar_and_an_error_empties_it() => Ui.Run(() =>
    {
        var window = new StartupStatusWindow();
        // Success shows "Ready" and fills the bar to its maximum.
        window.ShowSuccess();
        Assert.Equal("Ready", window.StatusText.Text);
        Assert.Equal(window.ProgressBar.Maximum, window.ProgressBar.Value);

        window.ShowError("NorvaNo.Gateway was not found beside the tray agent");
        // An error after success resets the bar to its minimum.
        Assert.Equal(window.ProgressBar.Minimum, window.ProgressBar.Value);
    });
}
