/*
 * Tests StartupOrchestrator, ApprovalPollingService, ApprovalPopupWindow, TrayRestartCoordinator
 * and HostSignalReporter against gateway and executor processes that the orchestrator launches,
 * going through the gateway's HTTP API with the admin key. All tests in the class share one
 * CoreServices instance, so they share one gateway, port and admin key. A restart or approval in
 * one test is seen by the others, and a test that breaks a service starts it again before it ends.
 * The two startup tests build their own orchestrator on a fresh data dir and port instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Core;
using NorvaNo.TrayAgent;
using Xunit;

namespace NorvaNo.Tests;

/// <summary>The jobs that talk to the gateway, against the gateway stand-in the orchestrator starts.</summary>
public class GatewayJobsTests : IClassFixture<CoreServices>
{
    /// <summary>
    /// xUnit creates this fixture once for the class and passes the same instance to each test.
    /// </summary>
    private readonly CoreServices _services;

    public GatewayJobsTests(CoreServices services)
    {
        _services = services;
    }

    [Fact]
    public async Task Startup_runs_the_core_services_with_the_admin_key_and_checks_the_agents()
    {
        var dataDir = Temp.Directory();
        var port = CoreServices.FreePort();
        // The listener makes openclaw's runtime port answer, while hermes gets a free port with
        // nothing on it. That is why the agent health expected below is true for openclaw and
        // false for hermes.
        var openClaw = new TcpListener(IPAddress.Loopback, 0);
        openClaw.Start();
        File.WriteAllText(Path.Combine(dataDir, "agents.json"), $$"""
            [{"id":"openclaw","displayName":"OpenClaw","runtimePort":{{((IPEndPoint)openClaw.LocalEndpoint).Port}}},
             {"id":"hermes","displayName":"Hermes","runtimePort":{{CoreServices.FreePort()}}}]
            """);
        using var orchestrator = new StartupOrchestrator(dataDir, port);
        var statuses = new List<string>();
        orchestrator.StatusChanged += statuses.Add;
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

        try
        {
            var result = await orchestrator.RunAsync();

            Assert.True(result.Success, result.Error);
            // StartCoreServicesAsync raises one "Starting …" per service that is not running, and
            // "Running" only because it started one. RunAsync then adds "Checking agents…".
            Assert.Equal(["Starting gateway…", "Starting executor…", "Running", "Checking agents…"], statuses);
            Assert.Equal([new("openclaw", "OpenClaw", true), new("hermes", "Hermes", false)], result.AgentHealth);
            // The key is written with no newline, so the file's raw text equals the property: 64
            // lowercase hex characters from 32 random bytes.
            Assert.Equal(File.ReadAllText(Path.Combine(dataDir, "admin.key")), orchestrator.AdminKey);
            var bootstrap = GatewayUriBuilder.BuildBootstrapUri(orchestrator.AdminKey!, port, "/admin/agent/hermes");
            Assert.Contains("/admin/agent/hermes", await http.GetStringAsync(bootstrap));

            // Exit stops the services; a later activation starts them again.
            orchestrator.StopCoreServices();
            // StopCoreServices kills both process trees and waits, so nothing listens on the port
            // any more and the request fails to connect.
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("health"));
            // Stop released both processes, so IsRunning is false for both and this starts the
            // gateway and the executor again.
            await orchestrator.EnsureCoreServicesAsync();
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("health")).StatusCode);
        }
        finally
        {
            // A second StopCoreServices does nothing harmful: Stop only kills while IsRunning, and
            // Release leaves no process behind.
            orchestrator.StopCoreServices();
            openClaw.Stop();
        }
    }

    [Fact]
    public async Task Startup_without_a_gateway_beside_the_tray_fails_with_a_readable_error()
    {
        using var orchestrator = new StartupOrchestrator(Temp.Directory(), CoreServices.FreePort());
        using (Temp.Hide("NorvaNo.Gateway"))
        {
            var result = await orchestrator.RunAsync();
            Assert.False(result.Success);
            // The gateway comes first in the start loop, so its missing executable ends RunAsync
            // before the executor or the agent check is tried.
            Assert.Equal("NorvaNo.Gateway was not found beside the tray agent", result.Error);
        }
    }

    [Fact]
    public async Task Each_popup_button_reaches_the_gateway_with_its_scope_and_the_popup_hides_when_done()
    {
        var edit = new { tool = "FileSystem", action = "write", arguments = new { path = "/tmp/notes.txt" } };
        var exec = new
        {
            tool = "Process", action = "exec",
            arguments = new { program = "/usr/bin/git", args = """["status"]""" },
            execGrantTiers = new[] { "once", "exact-argv", "binary" },
        };
        var folder = new
        {
            tool = "FileSystem", action = "grant", arguments = new { },
            accessGrant = new { kind = "Folder", target = "/home/me/projects" },
            workspaceGrantTiers = new[] { "always-allow-writes" },
        };
        // Each row gives the button to click and the status, scope, argvScope and workspaceScope
        // the gateway must then report. null means the property is present with a JSON null value,
        // since GetProperty throws on a missing one.
        var cases = new (object Request, string Button, string Status, string? Scope, string? Argv, string? Workspace)[]
        {
            (edit, "Approve", "approved", null, null, null),
            (edit, "Deny", "denied", null, null, null),
            (exec, "Run once", "approved", null, null, null),
            (exec, "Always this argv", "approved", "Persist", "ExactArgv", null),
            (exec, "Always this binary", "approved", "Persist", "AnyArgs", null),
            (folder, "Whitelist", "approved", "Persist", null, null),
            (folder, "Always allow writes here", "approved", "Persist", null, "AlwaysAllowWrites"),
        };

        using var poller = new ApprovalPollingService(_services.AdminKey, _services.Port);
        var detected = new List<string>();
        var counts = new List<int>();
        // Both lists are locked on every write and read, so the poller's handlers and the
        // assertions never touch them at once.
        poller.NewApprovalsDetected += approvals => { lock (detected) detected.AddRange(approvals.Select(a => a.ApprovalId)); };
        poller.PendingCountChanged += count => { lock (counts) counts.Add(count); };
        var ids = new List<string>();
        foreach (var c in cases)
        {
            // The ids are collected in posting order, which is also the order the poller must
            // report and the popup must list.
            ids.Add(await _services.RequestApprovalAsync(c.Request));
        }

        await Temp.WaitUntil(() => poller.CurrentPending.Count == cases.Length);
        lock (detected) Assert.Equal(ids, detected);

        await Ui.Run(async () =>
        {
            var popup = new ApprovalPopupWindow(poller);
            popup.Show();
            popup.RefreshApprovals();
            // The badge shows the pending count, here "7".
            Assert.Equal(cases.Length.ToString(), popup.BadgeText.Text);
            foreach (var c in cases)
            {
                // Oldest first: the first card is the next case's approval.
                var card = popup.CardList.Children[0];
                var button = card.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == c.Button);
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Waiting for the clicked card to leave keeps Children[0] pointing at the next
                // case's approval.
                await Temp.WaitUntil(() => !popup.CardList.Children.Contains(card));
            }

            // Once the last decision removes the last card, the popup hides itself along with its
            // badge.
            Assert.False(popup.IsVisible);
            Assert.False(popup.BadgePanel.IsVisible);
        });

        foreach (var (c, id) in cases.Zip(ids))
        {
            var approval = await _services.GetAsync($"api/approvals/{id}");
            Assert.Equal(c.Status, approval.GetProperty("status").GetString());
            Assert.Equal(c.Scope, approval.GetProperty("scope").GetString());
            Assert.Equal(c.Argv, approval.GetProperty("argvScope").GetString());
            Assert.Equal(c.Workspace, approval.GetProperty("workspaceScope").GetString());
        }

        // The last count the poller raised must be zero once every approval is decided.
        lock (counts) Assert.Equal(0, counts[^1]);
    }

    [Fact]
    public async Task A_refused_decision_or_poll_keeps_the_last_list_and_throws_nothing()
    {
        var id = await _services.RequestApprovalAsync(new { tool = "Shell", action = "run", arguments = new { command = "ls" } });
        using var poller = new ApprovalPollingService(_services.AdminKey, _services.Port);
        await Temp.WaitUntil(() => poller.CurrentPending.Any(a => a.ApprovalId == id));

        // A stale hash and an unknown id are both refused by the gateway. The test requires that
        // neither call throws and that the pending list stays as it was.
        await poller.DenyAsync(id, "a hash from before the action changed");
        await poller.ApproveAsync("no-such-approval", "hash");
        Assert.Contains(poller.CurrentPending, a => a.ApprovalId == id);
        Assert.Equal("pending", (await _services.GetAsync($"api/approvals/{id}")).GetProperty("status").GetString());

        // A poller with the wrong key is refused, so after half a second it has still seen
        // nothing.
        using var wrongKey = new ApprovalPollingService("not the admin key", _services.Port);
        await Task.Delay(500);
        Assert.Empty(wrongKey.CurrentPending);

        await poller.DenyAsync(id, poller.CurrentPending.Single(a => a.ApprovalId == id).CanonicalActionHash);
        // No wait comes before this check, so DenyAsync must drop the decided approval from
        // CurrentPending itself.
        Assert.DoesNotContain(poller.CurrentPending, a => a.ApprovalId == id);
    }

    [Fact]
    public async Task Restarts_replace_the_processes_report_progress_and_reopen_the_dashboard_after_the_gateway()
    {
        var statuses = new List<string>();
        var reopened = 0;
        // The orchestrator's own StatusChanged is not subscribed here, so only the coordinator's
        // reports reach statuses.
        var coordinator = new TrayRestartCoordinator(_services.Orchestrator, statuses.Add, () => reopened++);

        // The gateway keeps approvals in memory, so a new gateway process starts with none.
        await _services.RequestApprovalAsync(new { tool = "Shell", action = "run", arguments = new { } });
        await coordinator.RestartGatewayAsync();
        Assert.Equal(["Restarting Gateway…", "Running"], statuses);
        // Only the gateway restart reopens the dashboard, so the count goes to one.
        Assert.Equal(1, reopened);
        Assert.Equal(0, (await _services.GetAsync("api/approvals/pending")).GetArrayLength());

        statuses.Clear();
        using var bridge = Process.Start(Path.Combine(AppContext.BaseDirectory, "NorvaNo.McpBridge"))!;
        // The short delay gives the bridge time to start before it is killed.
        await Task.Delay(300);
        await coordinator.RestartMcpBridgeAsync();
        Assert.True(bridge.WaitForExit(5000));
        Assert.Equal(["Restarting MCP Bridge…", "Running"], statuses);

        statuses.Clear();
        using (Temp.Hide("NorvaNo.Executor"))
        {
            await coordinator.RestartExecutorAsync();
        }

        // StartCoreServicesAsync returns the missing-executable message, RestartCoreServiceAsync
        // throws it, and the coordinator prefixes it with "Restart failed: ".
        Assert.Equal(["Restarting Executor…", "Restart failed: NorvaNo.Executor was not found beside the tray agent"], statuses);
        // The executor was stopped before the failed start, so it is started again here and the
        // shared fixture is whole for the other tests.
        await _services.Orchestrator.EnsureCoreServicesAsync();
        // The executor and bridge restarts do not reopen the dashboard, so the count stays at one.
        Assert.Equal(1, reopened);
    }

    [Fact]
    public async Task The_gateway_holds_tray_online_while_the_reporter_runs_and_tray_offline_after()
    {
        var reporter = new HostSignalReporter(_services.AdminKey, _services.Port);
        await Temp.WaitUntil(() => Signal() == "tray-online");
        reporter.Dispose();
        // No wait follows Dispose, so the reporter must send tray-offline before Dispose returns.
        Assert.Equal("tray-offline", Signal());

        string? Signal()
        {
            var latest = _services.GetAsync("api/host/signals").GetAwaiter().GetResult();
            // The endpoint answers JSON null before any signal was sent.
            return latest.ValueKind == JsonValueKind.Null ? null : latest.GetProperty("signal").GetString();
        }
    }
}
