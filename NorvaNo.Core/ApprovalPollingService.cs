using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.Core;

/// <summary>
/// Polls the gateway's pending approvals every 3 s from construction on, and posts the
/// decisions taken in the tray. Failures are logged with Trace and never thrown.
/// </summary>
public sealed class ApprovalPollingService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();
    // One poll or decision at a time, so a poll that started before a decision can't bring the
    // decided approval back into the list.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<ApprovalSummary> _pending = [];

    public ApprovalPollingService(string adminKey, int port)
    {
        _http = GatewayHttp.CreateClient(adminKey, port, TimeSpan.FromSeconds(10));
        _ = Task.Run(PollLoopAsync);
    }

    /// <summary>The pending approvals, oldest first; empty until the first poll.</summary>
    public IReadOnlyList<ApprovalSummary> CurrentPending => Volatile.Read(ref _pending);

    public event Action<int>? PendingCountChanged;

    /// <summary>Raised with the approvals whose ids the previous list lacked; never empty.</summary>
    public event Action<IReadOnlyList<ApprovalSummary>>? NewApprovalsDetected;

    /// <param name="scope">null approves once; "Persist" stores the grant.</param>
    /// <param name="argvScope">For exec grants: "ExactArgv" or "AnyArgs".</param>
    /// <param name="workspaceScope">For folder grants: "AlwaysAllowWrites".</param>
    public Task ApproveAsync(string approvalId, string canonicalActionHash, string? scope = null,
        string? argvScope = null, string? workspaceScope = null) =>
        DecideAsync(approvalId, "approve", new { canonicalActionHash, scope, argvScope, workspaceScope });

    public Task DenyAsync(string approvalId, string canonicalActionHash) =>
        DecideAsync(approvalId, "deny", new { canonicalActionHash });

    public void Dispose()
    {
        _stop.Cancel();
    }

    private async Task PollLoopAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            await PollAsync().ConfigureAwait(false);
        }
        while (await WaitForTickAsync(timer).ConfigureAwait(false));
    }

    private async Task<bool> WaitForTickAsync(PeriodicTimer timer)
    {
        try
        {
            return await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async Task PollAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var latest = await _http.GetFromJsonAsync<List<ApprovalSummary>>(
                "api/approvals/pending", GatewayHttp.JsonOptions, _stop.Token).ConfigureAwait(false) ?? [];
            var previous = _pending;
            var known = previous.Select(approval => approval.ApprovalId).ToHashSet();
            var added = latest.Where(approval => !known.Contains(approval.ApprovalId)).ToList();
            Volatile.Write(ref _pending, latest);

            if (latest.Count != previous.Count)
            {
                PendingCountChanged?.Invoke(latest.Count);
            }

            if (added.Count > 0)
            {
                NewApprovalsDetected?.Invoke(added);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // The last list stays until the gateway answers again.
            Trace.WriteLine($"[ApprovalPolling] Poll failed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task DecideAsync(string approvalId, string decision, object body)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/approvals/{Uri.EscapeDataString(approvalId)}/{decision}", body, GatewayHttp.JsonOptions).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Trace.WriteLine($"[ApprovalPolling] {decision} {approvalId} failed: HTTP {(int)response.StatusCode}");
                return;
            }

            var remaining = _pending.Where(approval => approval.ApprovalId != approvalId).ToList();
            Volatile.Write(ref _pending, remaining);
            PendingCountChanged?.Invoke(remaining.Count);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            Trace.WriteLine($"[ApprovalPolling] {decision} {approvalId} failed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }
}
