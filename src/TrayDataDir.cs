namespace NorvaNo.TrayAgent;

using NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Resolves the data-dir override for the tray agent.
///
/// The tray agent must resolve the SAME OpenClaw root the launcher resolves when pointed at a
/// `--data-dir` test root — otherwise the tray works against the wrong root.
/// </summary>
internal static class TrayDataDir
{
    /// <summary>
    /// Returns the `--data-dir` override when the tray is launched that way, otherwise the
    /// default application data root.
    /// </summary>
    public static string? Resolve(string[] args)
    {
        // An explicit --data-dir always wins; otherwise the default root depends on development
        // mode.
        return ParseDataDir(args) ?? AppDataResolver.ResolveCore(AppDataResolver.IsDevelopmentMode());
    }

    /// <summary>
    /// Parses `--data-dir &lt;path&gt;` from the given argument list, returning null when the
    /// override is not present or the `--data-dir` flag has no following path.
    /// </summary>
    public static string? ParseDataDir(string[] args)
    {
        // Stops one short of the end so args[i + 1] always exists; a trailing "--data-dir" with no
        // path yields null.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--data-dir")
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
