using System;
using System.IO;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Path logic for the macOS bundle: the tray runs from <c>&lt;X&gt;.app/Contents/MacOS/</c> and the
/// bundled runtime and components sit in <c>Contents/Resources/</c>. Plain path logic, so it
/// answers null on every OS for a folder that is not in a bundle.
/// </summary>
public static class MacBundleLayout
{
    /// <summary>The bundled dotnet root, when the folder is a bundle's Contents/MacOS and the host is there.</summary>
    public static string? ResolveDotNetRoot(string? directory)
    {
        var resources = ResolveResourcesDirectory(directory);
        if (resources is null)
        {
            return null;
        }

        var dotnetRoot = Path.Combine(resources, "dotnet");
        var host = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";
        return File.Exists(Path.Combine(dotnetRoot, host)) ? dotnetRoot : null;
    }

    /// <summary><c>Contents/Resources/&lt;component&gt;/&lt;executableName&gt;</c> when it exists.</summary>
    public static string? ResolveComponentExecutable(string baseDirectory, string component, string executableName)
    {
        var resources = ResolveResourcesDirectory(baseDirectory);
        if (resources is null)
        {
            return null;
        }

        var executable = Path.Combine(resources, component, executableName);
        return File.Exists(executable) ? executable : null;
    }

    private static string? ResolveResourcesDirectory(string? directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }

        var macOs = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)));
        var contents = macOs.Parent;
        var bundle = contents?.Parent;
        if (macOs.Name != "MacOS" || contents?.Name != "Contents"
            || bundle is null || !bundle.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Path.Combine(contents.FullName, "Resources");
    }
}
