using System.Threading.Tasks;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>How OpenClaw was installed; the CLI on PATH is used whatever the mode.</summary>
public enum OpenClawInstallMode
{
    Unknown,
}

/// <summary>Controls the OpenClaw agent runtime through its CLI.</summary>
public static class OpenClawProcessManager
{
    /// <summary>Runs <c>openclaw gateway stop</c>; a non-zero exit throws.</summary>
    public static Task StopAsync(OpenClawInstallMode mode) =>
        AgentCommand.RunAsync("openclaw", log: null, "gateway", "stop");
}
