using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.Core;

/// <summary>
/// Tells the gateway the tray is online: at once and every 30 s, and offline when disposed.
/// Failures are ignored; the next beat tries again.
/// </summary>
public sealed class HostSignalReporter : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly Timer _timer;

    public HostSignalReporter(string adminKey, int port)
    {
        _http = GatewayHttp.CreateClient(adminKey, port, TimeSpan.FromSeconds(10));
        _timer = new Timer(_ => _ = SendAsync("tray-online"), null, TimeSpan.Zero, Interval);
    }

    /// <summary>Stops the heartbeat and posts tray-offline, waiting 2 s at most.</summary>
    public void Dispose()
    {
        _timer.Dispose();
        SendAsync("tray-offline").Wait(TimeSpan.FromSeconds(2));
        _http.Dispose();
    }

    private async Task SendAsync(string signal)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/host/signals", new { signal }, GatewayHttp.JsonOptions)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
