namespace NorvaNo.Core;

/// <summary>What a restart from the tray menu or the approvals popup applies to.</summary>
public enum ServiceRestartAction
{
    Gateway,
    Executor,
    McpBridge,
    All,
}
