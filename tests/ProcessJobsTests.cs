/*
 * Runs real programs: shell scripts written for the test, stub CLIs put first on PATH, python3 and
 * a private dbus-daemon. It checks how the tray code opens the dashboard, stops agent runtimes and
 * dev servers, probes for a tray host and watches agent ports. Each test waits on files, ports or
 * process exits with timeouts, because the programs run on their own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Core;
using NorvaNo.TrayAgent;
using Xunit;

namespace NorvaNo.Tests;

/// <summary>The jobs that start, watch or end other programs: the dashboard, the agents, the tray host.</summary>
public class ProcessJobsTests
{
    [Fact]
    public async Task The_dashboard_opens_in_the_control_app_and_falls_back_to_the_browser()
    {
        var record = Temp.Directory();
        // A control app that fails at once, and a browser; both note what they were given.
        var controlApp = Temp.Script(AppContext.BaseDirectory, "NorvaNo.ControlApp", $"echo \"$@\" > {record}/control-app; exit 1");
        Temp.Script(record, "xdg-open", $"echo \"$1\" >> {record}/browser");
        using var path = Temp.PrependPath(record);
        try
        {
            // Launch returns true because the control app was found and started, even though it
            // then fails.
            Assert.True(ControlAppLauncher.Launch("k&y", "/admin/approvals"));
            await Temp.WaitUntil(() => File.Exists(Path.Combine(record, "browser")));
            // The key and next path are URL-encoded: "k&y" becomes k%26y and "/admin/approvals"
            // becomes %2Fadmin%2Fapprovals.
            Assert.Equal("--gateway-url http://127.0.0.1:5100/bootstrap?key=k%26y&next=%2Fadmin%2Fapprovals",
                File.ReadAllText(Path.Combine(record, "control-app")).Trim());
            // The browser gets the plain page URL, with no key in it.
            Assert.Equal(["http://127.0.0.1:5100/admin/approvals"], File.ReadAllLines(Path.Combine(record, "browser")));
        }
        finally
        {
            // Deleting the script leaves no control app for the second case.
            File.Delete(controlApp);
        }

        // Without a control app the browser opens straight away.
        Assert.False(ControlAppLauncher.Launch("key", null));
        await Temp.WaitUntil(() => File.ReadAllLines(Path.Combine(record, "browser")).Length == 2);
        // A null path opens the gateway's root URL.
        Assert.Equal("http://127.0.0.1:5100/", File.ReadAllLines(Path.Combine(record, "browser"))[1]);
    }

    [Fact]
    public async Task Exit_stops_the_agent_runtimes_through_their_clis_and_a_failing_cli_throws_its_output()
    {
        // Putting the stubs first on PATH makes "openclaw" and "hermes" resolve to them, both here
        // and inside the code under test.
        using var path = Temp.PrependPath(Temp.StubsBin);
        var openClaw = StartRuntime("openclaw", out var openClawPort);
        var hermes = StartRuntime("hermes", out var hermesPort);
        await Temp.WaitUntil(() => Listening(openClawPort) && Listening(hermesPort));

        await OpenClawProcessManager.StopAsync(OpenClawInstallMode.Unknown);
        var lines = new List<string>();
        await new HermesRuntimeSupervisor().StopAsync(lines.Add);

        Assert.True(openClaw.WaitForExit(5000));
        Assert.True(hermes.WaitForExit(5000));
        // The Hermes supervisor reports exactly one line, naming the pid of the runtime it
        // stopped.
        Assert.Equal([$"hermes gateway stopped (pid {hermes.Id})"], lines);

        var failing = Temp.Directory();
        Temp.Script(failing, "openclaw", "echo 'no gateway service installed'; exit 3");
        // This PATH entry is prepended after the stubs, so its failing openclaw script is found
        // first.
        using var failingPath = Temp.PrependPath(failing);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => OpenClawProcessManager.StopAsync(OpenClawInstallMode.Unknown));
        Assert.Contains("no gateway service installed", error.Message);
    }

    [Fact]
    public async Task Dev_mode_exit_stops_the_process_listening_on_the_dev_server_port()
    {
        var port = CoreServices.FreePort();
        using var server = Process.Start("python3", ["-m", "http.server", port.ToString(), "--bind", "127.0.0.1"]);
        await Temp.WaitUntil(() => Listening(port));

        var log = new List<string>();
        ServiceProcessKiller.KillSpaProxyDevServer(port, log.Add);

        Assert.True(server.WaitForExit(5000));
        // Exactly one process listened on the port, so the log counts one.
        Assert.Equal([$"Stopped 1 process(es) listening on port {port}"], log);
    }

    [Fact]
    public async Task The_tray_icon_is_shown_only_when_a_status_notifier_watcher_owns_its_name()
    {
        var address = Path.Combine(Temp.Directory(), "bus");
        using var bus = Process.Start("dbus-daemon", ["--session", "--nofork", $"--address=unix:path={address}"])!;
        // This points the probe's session bus address at the private bus started above.
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", $"unix:path={address}");
        await Temp.WaitUntil(() => File.Exists(address));
        Process? watcher = null;
        try
        {
            Assert.False(new DBusTrayCapabilityProbe().IsTrayHostAvailable());

            watcher = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                ["-c", "import dbus, time; dbus.SessionBus().request_name('org.kde.StatusNotifierWatcher'); print('owned', flush=True); time.sleep(60)"])
                { RedirectStandardOutput = true })!;
            // The script prints "owned" only after request_name returns, so the name is owned
            // before the probe runs.
            Assert.Equal("owned", await watcher.StandardOutput.ReadLineAsync());
            Assert.True(new DBusTrayCapabilityProbe().IsTrayHostAvailable());
        }
        finally
        {
            watcher?.Kill();
            bus.Kill();
        }
    }

    [Fact]
    public void Agent_health_is_raised_at_once_and_again_when_an_agent_comes_up()
    {
        var dataDir = Temp.Directory();
        var port = CoreServices.FreePort();
        File.WriteAllText(Path.Combine(dataDir, "agents.json"), $$"""[{"id":"hermes","displayName":"Hermes","runtimePort":{{port}}}]""");
        using var monitor = new AgentRuntimeHealthMonitor(dataDir);
        using var changes = new BlockingCollection<IReadOnlyList<AgentRuntimeHealthStatus>>();
        // The BlockingCollection lets TryTake wait until the monitor raises an event.
        monitor.HealthChanged += changes.Add;
        monitor.Start();

        Assert.True(changes.TryTake(out var first, TimeSpan.FromSeconds(5)));
        Assert.Equal([new AgentRuntimeHealthStatus("hermes", "Hermes", false)], first);

        var hermes = new TcpListener(IPAddress.Loopback, port);
        hermes.Start();
        try
        {
            // The second event must come only once the listener makes hermes's port answer, and
            // must report it healthy.
            Assert.True(changes.TryTake(out var second, TimeSpan.FromSeconds(15)));
            Assert.Equal([new AgentRuntimeHealthStatus("hermes", "Hermes", true)], second);
        }
        finally
        {
            hermes.Stop();
        }
    }

    private static Process StartRuntime(string tool, out int port)
    {
        port = CoreServices.FreePort();
        // With the stubs on PATH, this runs the stub CLI as a runtime listening on the chosen free
        // port.
        return Process.Start(tool, ["gateway", "run", "--port", port.ToString()]);
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
