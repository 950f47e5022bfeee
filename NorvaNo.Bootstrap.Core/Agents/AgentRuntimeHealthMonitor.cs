using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace NorvaNo.Bootstrap.Core.Agents;

public sealed record AgentRuntimeHealthStatus(string AgentId, string DisplayName, bool IsHealthy);

/// <summary>
/// Watches the runtime of each installed agent: an agent is healthy when its runtime port takes a
/// TCP connection on 127.0.0.1 within a second.
/// </summary>
public sealed class AgentRuntimeHealthMonitor : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);

    private readonly string _dataRoot;
    private readonly object _sync = new();
    private Timer? _timer;
    private IReadOnlyList<AgentRuntimeHealthStatus>? _lastRaised;

    public AgentRuntimeHealthMonitor(string dataRoot)
    {
        _dataRoot = dataRoot;
    }

    /// <summary>Raised with the new result when it differs from the last one raised; the first check raises.</summary>
    public event Action<IReadOnlyList<AgentRuntimeHealthStatus>>? HealthChanged;

    /// <summary>One status per installed agent.</summary>
    public static IReadOnlyList<AgentRuntimeHealthStatus> Check(string dataRoot) =>
        ActiveAgentStore.ReadInstalled(dataRoot)
            .Select(agent => new AgentRuntimeHealthStatus(agent.Id, agent.DisplayName, IsListening(agent.RuntimePort)))
            .ToArray();

    /// <summary>Checks now and then every 10 s until disposed.</summary>
    public void Start()
    {
        lock (_sync)
        {
            _timer ??= new Timer(_ => CheckAndRaise(), null, TimeSpan.Zero, Interval);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void CheckAndRaise()
    {
        var health = Check(_dataRoot);
        lock (_sync)
        {
            // A tick that outlives Dispose, or repeats the last result, raises nothing.
            if (_timer is null || (_lastRaised is not null && _lastRaised.SequenceEqual(health)))
            {
                return;
            }

            _lastRaised = health;
        }

        HealthChanged?.Invoke(health);
    }

    private static bool IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync("127.0.0.1", port).Wait(ConnectTimeout) && client.Connected;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
