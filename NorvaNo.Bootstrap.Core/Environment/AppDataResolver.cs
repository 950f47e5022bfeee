using System;
using System.IO;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Resolves NorvaNo's default data root: <c>&lt;LocalApplicationData&gt;/NorvaNo</c>, or
/// <c>NorvaNo-Dev</c> in development mode.
/// </summary>
public static class AppDataResolver
{
    public static bool IsDevelopmentMode() =>
        string.Equals(System.Environment.GetEnvironmentVariable("NORVANO_DEV_MODE"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns null when the platform reports no local application data folder.</summary>
    public static string? ResolveCore(bool developmentMode)
    {
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrEmpty(localAppData))
        {
            return null;
        }

        return Path.Combine(localAppData, developmentMode ? "NorvaNo-Dev" : "NorvaNo");
    }
}
