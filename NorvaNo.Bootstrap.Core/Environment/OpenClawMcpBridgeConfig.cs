using System.IO;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Tells every child (gateway, agents) where NorvaNo is installed, so they find
/// NorvaNo.McpBridge beside the tray.
/// </summary>
public static class OpenClawMcpBridgeConfig
{
    private const string InstallDirectoryVariable = "NORVANO_INSTALL_DIR";

    /// <summary>Sets NORVANO_INSTALL_DIR to this process's folder when it is unset; never throws.</summary>
    public static void TrySetInstallDirectoryHintFromProcess()
    {
        try
        {
            if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable(InstallDirectoryVariable)))
            {
                return;
            }

            var processDirectory = Path.GetDirectoryName(System.Environment.ProcessPath);
            if (!string.IsNullOrEmpty(processDirectory))
            {
                System.Environment.SetEnvironmentVariable(InstallDirectoryVariable, processDirectory);
            }
        }
        catch
        {
        }
    }
}
