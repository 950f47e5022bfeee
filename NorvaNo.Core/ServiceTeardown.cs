using System;
using System.Diagnostics;

namespace NorvaNo.Core;

/// <summary>The order in which the tray stops everything it runs on exit.</summary>
public static class ServiceTeardown
{
    /// <summary>
    /// Stops the agents, the MCP bridges, the core services, the control app and, in dev mode,
    /// the dashboard's dev server; each step is announced through <paramref name="onStatus"/> and
    /// runs even when an earlier one threw.
    /// </summary>
    public static void Run(bool isDevMode, Action<string> onStatus, Action stopAgent, Action killMcpBridgeChildren,
        Action killCoreHost, Action killControlApp, Action killDevSpa)
    {
        Step(onStatus, "Stopping agents…", stopAgent);
        Step(onStatus, "Stopping MCP bridges…", killMcpBridgeChildren);
        Step(onStatus, "Stopping core services…", killCoreHost);
        Step(onStatus, "Closing the dashboard…", killControlApp);
        if (isDevMode)
        {
            Step(onStatus, "Stopping the dev server…", killDevSpa);
        }
    }

    private static void Step(Action<string> onStatus, string status, Action step)
    {
        try
        {
            onStatus(status);
            step();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Teardown] {status} failed: {ex.Message}");
        }
    }
}
