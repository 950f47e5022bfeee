using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.TrayAgent;

/// <summary>
/// The Exit flow: shows the shutdown popup, runs the teardown with its progress, then exits the
/// app. It runs once; a second call returns at once.
/// </summary>
internal sealed class GracefulShutdownSequencer
{
    private readonly Action _showPopup;
    private readonly Func<Action<string>, Task> _runTeardownAsync;
    private readonly Action _exitApp;
    private int _started;

    public GracefulShutdownSequencer(Action showPopup, Func<Action<string>, Task> runTeardownAsync, Action exitApp)
    {
        _showPopup = showPopup;
        _runTeardownAsync = runTeardownAsync;
        _exitApp = exitApp;
    }

    public async Task ExecuteAsync(Action<string> onStatus)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // Before the first await, so the popup is shown on the caller's (UI) thread.
        _showPopup();
        try
        {
            await _runTeardownAsync(onStatus).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TrayAgent] Teardown failed: {ex}");
        }

        _exitApp();
    }
}
