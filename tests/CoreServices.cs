using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using NorvaNo.Core;

namespace NorvaNo.Tests;

/// <summary>
/// The core services as the tray starts them: a StartupOrchestrator on a free port and a temporary
/// data dir, which runs the gateway stand-in beside the tests. Also acts as an agent's MCP bridge
/// would, asking the gateway for approvals.
/// </summary>
public sealed class CoreServices : IDisposable
{
    public CoreServices()
    {
        Port = FreePort();
        Orchestrator = new StartupOrchestrator(Temp.Directory(), Port);
        Orchestrator.RunAsync().GetAwaiter().GetResult();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Orchestrator.AdminKey);
    }

    public int Port { get; }
    public StartupOrchestrator Orchestrator { get; }
    public HttpClient Http { get; }
    public string AdminKey => Orchestrator.AdminKey!;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Posts an approval request; returns its id.</summary>
    public async Task<string> RequestApprovalAsync(object request)
    {
        using var response = await Http.PostAsJsonAsync("api/approvals", request);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("approvalId").GetString()!;
    }

    public async Task<JsonElement> GetAsync(string path) => await Http.GetFromJsonAsync<JsonElement>(path);

    public void Dispose()
    {
        Orchestrator.StopCoreServices();
        Orchestrator.Dispose();
        Http.Dispose();
    }
}
