using System;
using System.Globalization;
using System.IO;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core.Diagnostics;

/// <summary>
/// Appends timestamped lines to <c>&lt;data root&gt;/logs/&lt;name&gt;/&lt;name&gt;.log</c>. Thread-safe;
/// IO errors are swallowed, so logging never breaks the caller.
/// </summary>
public sealed class MinimalFileLog
{
    private readonly string _name;
    private readonly object _sync = new();

    public MinimalFileLog(string name)
    {
        _name = name;
    }

    public void Write(string message)
    {
        try
        {
            var root = AppDataResolver.ResolveCore(AppDataResolver.IsDevelopmentMode());
            if (root is null)
            {
                return;
            }

            var directory = Path.Combine(root, "logs", _name);
            var line = $"{DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)} {message}{System.Environment.NewLine}";
            lock (_sync)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, _name + ".log"), line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
