using System;
using System.Threading.Tasks;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>Controls the Hermes agent runtime through its CLI.</summary>
public sealed class HermesRuntimeSupervisor
{
    /// <summary>Runs <c>hermes gateway stop</c>, handing each output line to <paramref name="log"/>.</summary>
    public Task StopAsync(Action<string> log) =>
        AgentCommand.RunAsync("hermes", log, "gateway", "stop");
}
