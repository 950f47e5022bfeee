using System;
using System.Collections.Generic;

namespace NorvaNo.Core;

/// <summary>A pending tool approval, as the gateway sends it (camelCase JSON).</summary>
public sealed class ApprovalSummary
{
    public string ApprovalId { get; set; } = "";
    public string Tool { get; set; } = "";
    public string Action { get; set; } = "";

    /// <summary>Sent back with the decision, so the gateway can tell the action was not changed meanwhile.</summary>
    public string CanonicalActionHash { get; set; } = "";

    public DateTimeOffset RequestedAt { get; set; }
    public Dictionary<string, string> Arguments { get; set; } = new();

    /// <summary>Set when the agent asks for a folder or a network host.</summary>
    public AccessGrant? AccessGrant { get; set; }

    /// <summary>The exec tiers offered: "once", "exact-argv", "binary".</summary>
    public List<string>? ExecGrantTiers { get; set; }

    /// <summary>The workspace tiers offered, e.g. "always-allow-writes".</summary>
    public List<string>? WorkspaceGrantTiers { get; set; }
}

/// <summary>The resource an approval would grant.</summary>
public sealed class AccessGrant
{
    /// <summary>"Folder" or "NetworkHost".</summary>
    public string? Kind { get; set; }

    public string Target { get; set; } = "";
}
