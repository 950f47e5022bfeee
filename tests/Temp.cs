using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace NorvaNo.Tests;

internal static class Temp
{
    /// <summary>The repository's stubs/bin, where the agent CLIs and the browser stand in.</summary>
    public static readonly string StubsBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "bin"));

    public static string Directory() => System.IO.Directory.CreateTempSubdirectory("norvano-test-").FullName;

    /// <summary>Moves a file beside the tests aside until disposed, as if it was never installed.</summary>
    public static IDisposable Hide(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        File.Move(path, path + ".hidden");
        return new Undo(() => File.Move(path + ".hidden", path));
    }

    /// <summary>Puts a folder first on PATH until disposed.</summary>
    public static IDisposable PrependPath(string folder)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", $"{folder}{Path.PathSeparator}{path}");
        return new Undo(() => Environment.SetEnvironmentVariable("PATH", path));
    }

    /// <summary>Writes an executable shell script.</summary>
    public static string Script(string folder, string name, string body)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return path;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                throw new TimeoutException("The condition did not come true in time.");
            }

            await Task.Delay(50);
        }
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
