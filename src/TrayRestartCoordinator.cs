using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NorvaNo.Core;

namespace NorvaNo.TrayAgent;

/// <summary>
/// Carries out the restarts offered in the tray menu and the approvals popup, reporting
/// "Restarting …", then "Running" or "Restart failed: …"; it never throws.
/// </summary>
internal sealed class TrayRestartCoordinator
{
    private readonly StartupOrchestrator _orchestrator;
    private readonly Action<string> _reportStatus;
    private readonly Action _reopenDashboard;

    public TrayRestartCoordinator(StartupOrchestrator orchestrator, Action<string> reportStatus, Action reopenDashboard)
    {
        _orchestrator = orchestrator;
        _reportStatus = reportStatus;
        _reopenDashboard = reopenDashboard;
    }

    // The dashboard's session lives in the gateway, so a gateway restart closes the control app
    // first and opens it again with a fresh session afterwards.
    public Task RestartGatewayAsync() =>
        RestartAsync("Gateway", reopensDashboard: true,
            () => _orchestrator.RestartCoreServiceAsync(ServiceRestartAction.Gateway));

    public Task RestartExecutorAsync() =>
        RestartAsync("Executor", reopensDashboard: false,
            () => _orchestrator.RestartCoreServiceAsync(ServiceRestartAction.Executor));

    // The agents start the bridge again on their next tool call.
    public Task RestartMcpBridgeAsync() =>
        RestartAsync("MCP Bridge", reopensDashboard: false, () =>
        {
            ServiceProcessKiller.KillMcpBridgeChildren(Log);
            return Task.CompletedTask;
        });

    public Task RestartAllAsync() =>
        RestartAsync("all services", reopensDashboard: true, async () =>
        {
            await _orchestrator.RestartCoreServiceAsync(ServiceRestartAction.Gateway).ConfigureAwait(false);
            await _orchestrator.RestartCoreServiceAsync(ServiceRestartAction.Executor).ConfigureAwait(false);
            ServiceProcessKiller.KillMcpBridgeChildren(Log);
        });

    private async Task RestartAsync(string name, bool reopensDashboard, Func<Task> restart)
    {
        _reportStatus($"Restarting {name}…");
        try
        {
            if (reopensDashboard)
            {
                ServiceProcessKiller.KillControlApp(Log);
            }

            await restart().ConfigureAwait(false);
            _reportStatus("Running");
            if (reopensDashboard)
            {
                _reopenDashboard();
            }
        }
        catch (Exception ex)
        {
            _reportStatus($"Restart failed: {ex.Message}");
        }
    }

    private static void Log(string message) => Trace.WriteLine($"[TrayAgent] {message}");
}
