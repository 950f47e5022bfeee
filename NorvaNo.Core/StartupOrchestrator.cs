using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

/// <summary>What startup came to: on success, the agents' boot health.</summary>
public sealed record StartupResult(bool Success, string? Error, IReadOnlyList<AgentRuntimeHealthStatus> AgentHealth);

/// <summary>
/// Starts NorvaNo's core services, the gateway and the executor, from the executables beside
/// the tray (or in the macOS bundle), and keeps them running for the tray's lifetime.
/// </summary>
public sealed class StartupOrchestrator : IDisposable
{
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(30);

    private readonly string _dataRoot;
    private readonly int _port;
    private readonly HttpClient _health;
    private readonly SemaphoreSlim _servicesLock = new(1, 1);
    private readonly CoreService _gateway;
    private readonly CoreService _executor;

    public StartupOrchestrator(string dataRoot, int port)
    {
        _dataRoot = dataRoot;
        _port = port;
        _health = GatewayHttp.CreateClient(adminKey: null, port, TimeSpan.FromSeconds(2));
        _gateway = new CoreService("gateway", "NorvaNo.Gateway", ["--data-dir", dataRoot, "--port", port.ToString()]);
        _executor = new CoreService("executor", "NorvaNo.Executor",
            ["--data-dir", dataRoot, "--gateway-url", GatewayUriBuilder.BuildBaseUri(port).AbsoluteUri]);
    }

    public event Action<string>? StatusChanged;

    /// <summary>The key the gateway takes for its API and dashboard; set by <see cref="RunAsync"/>.</summary>
    public string? AdminKey { get; private set; }

    /// <summary>Prepares the data root and admin key, starts the core services and checks the agents. Never throws.</summary>
    public async Task<StartupResult> RunAsync()
    {
        try
        {
            Directory.CreateDirectory(_dataRoot);
            AdminKey = ReadOrCreateAdminKey();

            var error = await StartCoreServicesAsync().ConfigureAwait(false);
            if (error is not null)
            {
                return new StartupResult(false, error, []);
            }

            StatusChanged?.Invoke("Checking agents…");
            var health = await Task.Run(() => AgentRuntimeHealthMonitor.Check(_dataRoot)).ConfigureAwait(false);
            return new StartupResult(true, null, health);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new StartupResult(false, $"The data folder {_dataRoot} can't be used: {ex.Message}", []);
        }
    }

    /// <summary>
    /// Starts each core service that is not running, then waits for the gateway's health check.
    /// Never throws: a failure is raised through <see cref="StatusChanged"/>.
    /// </summary>
    public async Task EnsureCoreServicesAsync()
    {
        var error = await StartCoreServicesAsync().ConfigureAwait(false);
        if (error is not null)
        {
            StatusChanged?.Invoke(error);
        }
    }

    /// <summary>Stops the gateway or the executor and starts it again; a failure throws.</summary>
    public async Task RestartCoreServiceAsync(ServiceRestartAction service)
    {
        var target = service switch
        {
            ServiceRestartAction.Gateway => _gateway,
            ServiceRestartAction.Executor => _executor,
            _ => throw new ArgumentOutOfRangeException(nameof(service), service, "Only the gateway and the executor are core services."),
        };

        await _servicesLock.WaitAsync().ConfigureAwait(false);
        try
        {
            target.Stop();
        }
        finally
        {
            _servicesLock.Release();
        }

        var error = await StartCoreServicesAsync().ConfigureAwait(false);
        if (error is not null)
        {
            throw new InvalidOperationException(error);
        }
    }

    /// <summary>Kills both services with their process trees and waits for them; safe to call twice.</summary>
    public void StopCoreServices()
    {
        _servicesLock.Wait();
        try
        {
            _gateway.Stop();
            _executor.Stop();
        }
        finally
        {
            _servicesLock.Release();
        }
    }

    public void Dispose()
    {
        _gateway.Release();
        _executor.Release();
        _health.Dispose();
    }

    private string ReadOrCreateAdminKey()
    {
        // The gateway reads the same file, so both sides agree on the key.
        var path = Path.Combine(_dataRoot, "admin.key");
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            if (existing.Length > 0)
            {
                return existing;
            }
        }

        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        File.WriteAllText(path, key);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        return key;
    }

    /// <returns>null when the services run and the gateway answers, else a message a person can read.</returns>
    private async Task<string?> StartCoreServicesAsync()
    {
        await _servicesLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var started = false;
            foreach (var service in new[] { _gateway, _executor })
            {
                if (service.IsRunning)
                {
                    continue;
                }

                StatusChanged?.Invoke($"Starting {service.Component}…");
                var error = service.Start();
                if (error is not null)
                {
                    return error;
                }

                started = true;
            }

            if (!await WaitForGatewayHealthAsync().ConfigureAwait(false))
            {
                return $"The gateway did not answer on port {_port} within {HealthTimeout.TotalSeconds:0} s";
            }

            if (started)
            {
                StatusChanged?.Invoke("Running");
            }

            return null;
        }
        finally
        {
            _servicesLock.Release();
        }
    }

    private async Task<bool> WaitForGatewayHealthAsync()
    {
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < HealthTimeout)
        {
            try
            {
                using var response = await _health.GetAsync("health").ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
            }

            await Task.Delay(250).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>One core service's executable and the process it runs in.</summary>
    private sealed class CoreService(string component, string executableName, string[] arguments)
    {
        private Process? _process;

        public string Component => component;

        public bool IsRunning => _process is { HasExited: false };

        /// <returns>null once started, else why it could not be.</returns>
        public string? Start()
        {
            var exe = OperatingSystem.IsWindows() ? executableName + ".exe" : executableName;
            var path = MacBundleLayout.ResolveComponentExecutable(AppContext.BaseDirectory, component, exe)
                ?? Path.Combine(AppContext.BaseDirectory, exe);
            if (!File.Exists(path))
            {
                return $"{executableName} was not found beside the tray agent";
            }

            var info = new ProcessStartInfo(path, arguments) { UseShellExecute = false };

            try
            {
                Release();
                _process = Process.Start(info);
                return _process is null ? $"{executableName} could not be started" : null;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
            {
                return $"{executableName} could not be started: {ex.Message}";
            }
        }

        public void Stop()
        {
            if (IsRunning)
            {
                try
                {
                    _process!.Kill(entireProcessTree: true);
                    _process.WaitForExit();
                }
                catch (InvalidOperationException)
                {
                    // It exited between the check and the kill.
                }
            }

            Release();
        }

        public void Release()
        {
            _process?.Dispose();
            _process = null;
        }
    }
}
