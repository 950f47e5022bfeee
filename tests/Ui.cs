using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Headless;
using NorvaNo.TrayAgent;

namespace NorvaNo.Tests;

/// <summary>Runs code on the UI thread of one headless Avalonia app, with the tray's App and theme.</summary>
internal static class Ui
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(App)));

    public static Task Run(Func<Task> action) => Session.Value.Dispatch(async () =>
    {
        await action();
        return true;
    }, CancellationToken.None);

    public static Task Run(Action action) => Session.Value.Dispatch(action, CancellationToken.None);
}
