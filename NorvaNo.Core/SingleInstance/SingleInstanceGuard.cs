using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core.SingleInstance;

/// <summary>
/// One primary instance per data dir. The key is hashed into a name; the process that holds the
/// exclusive lock file <c>&lt;temp&gt;/&lt;name&gt;.lock</c> is primary and listens on the named
/// pipe <c>&lt;name&gt;</c> (a Unix domain socket on Linux and macOS) for activation requests from
/// later launches.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string ActivateMessage = "activate";
    private const string AcknowledgeMessage = "ok";

    private readonly string _name;
    private FileStream? _lock;
    private CancellationTokenSource? _serverStop;

    private SingleInstanceGuard(string name, FileStream? lockStream)
    {
        _name = name;
        _lock = lockStream;
    }

    /// <summary>The primary guard of this process, until it is disposed.</summary>
    public static SingleInstanceGuard? Current { get; private set; }

    public bool IsPrimary => _lock is not null;

    /// <summary>Raised on a thread-pool thread for each activation a later launch sends.</summary>
    public event Action? ActivationRequested;

    /// <param name="key">The data dir; null means the default data root.</param>
    public static SingleInstanceGuard Acquire(string? key)
    {
        key ??= AppDataResolver.ResolveCore(AppDataResolver.IsDevelopmentMode()) ?? "";
        var normalized = key.Length == 0 ? key : Path.TrimEndingDirectorySeparator(Path.GetFullPath(key));
        if (OperatingSystem.IsWindows())
        {
            normalized = normalized.ToUpperInvariant();
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        var name = $"NorvaNo.TrayAgent-{hash[..16]}";

        FileStream? lockStream;
        try
        {
            lockStream = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            lockStream = null;
        }

        var guard = new SingleInstanceGuard(name, lockStream);
        if (guard.IsPrimary)
        {
            Current = guard;
        }

        return guard;
    }

    /// <summary>Accepts activation requests in the background until disposed; primary only.</summary>
    public void StartServer()
    {
        if (!IsPrimary || _serverStop is not null)
        {
            return;
        }

        _serverStop = new CancellationTokenSource();
        _ = Task.Run(() => ServeAsync(_serverStop.Token));
    }

    /// <summary>Asks the primary to activate; true once it acknowledged within the timeout.</summary>
    public bool TrySendActivation(TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var pipe = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.ConnectAsync(cancel.Token).GetAwaiter().GetResult();
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(ActivateMessage);
            var reply = reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult();
            return reply == AcknowledgeMessage;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _serverStop?.Cancel();
        _lock?.Dispose();
        _lock = null;
        if (Current == this)
        {
            Current = null;
        }
    }

    private async Task ServeAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(_name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                using var reader = new StreamReader(pipe);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                if (await reader.ReadLineAsync(stop).ConfigureAwait(false) == ActivateMessage)
                {
                    ActivationRequested?.Invoke();
                    await writer.WriteLineAsync(AcknowledgeMessage).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that hung up mid-message; keep serving.
            }
        }
    }
}
