using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>Routes shutdown to the runtime of each installed agent.</summary>
public static class AgentShutdownRouter
{
    /// <summary>
    /// Calls <paramref name="stopOpenClaw"/> when "openclaw" is installed and
    /// <paramref name="stopHermes"/> when "hermes" is, each at most once; other ids are skipped.
    /// </summary>
    public static void StopInstalledAgentRuntimes(IReadOnlyList<InstalledAgent> agents, Action stopOpenClaw, Action stopHermes)
    {
        var ids = agents.Select(agent => agent.Id).ToHashSet(StringComparer.Ordinal);
        if (ids.Contains("openclaw"))
        {
            stopOpenClaw();
        }

        if (ids.Contains("hermes"))
        {
            stopHermes();
        }
    }
}
