using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Core;
using NorvaNo.Core.SingleInstance;

namespace NorvaNo.TrayAgent;

public partial class App : Application
{
    private string? _dataRoot;
    private string? _adminKey;
    private StartupOrchestrator? _orchestrator;
    private HostSignalReporter? _reporter;
    private ApprovalPollingService? _approvalPoller;
    private ApprovalPopupWindow? _popup;
    private StartupStatusWindow? _statusWindow;
    private TrayIcon? _trayIcon;
    private TrayRestartCoordinator? _restartCoordinator;
    private GracefulShutdownSequencer? _shutdownSequencer;
    private AgentRuntimeHealthMonitor? _agentHealthMonitor;

    // Single-flight guard: folds a second-instance activation signal together with a dock
    // reopen arriving within the same OS gesture so the dashboard is launched exactly once.
    private readonly SingleFlightGate _activationGate = new();

    // Last known pending-approval count, used to re-compose the tray tooltip
    private int _pendingApprovalCount;
    private int _teardownDone;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        DataContext = this;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Prevent exit when all windows close (tray app stays running).
            // Only the explicit Exit flow shuts the app down.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Missing args are treated as an empty array; if resolving still yields null,
            // RunStartupAsync returns at once and no services are started.
            _dataRoot = TrayDataDir.Resolve(desktop.Args ?? Array.Empty<string>());

            desktop.ShutdownRequested += OnShutdownRequested;

            // When the app is activated again (dock click on macOS, second instance on
            // Windows/Linux), surface the existing dashboard rather than a second one.
            SingleInstanceGuard.Current?.ActivationRequested += OnActivationRequested;

            // Create graceful shutdown sequencer with UI callbacks for popup management.
            _shutdownSequencer = new GracefulShutdownSequencer(
                showPopup: ShowShutdownPopup,
                runTeardownAsync:
                    onStatus => Task.Run(() => RunTeardownOnce(onStatus)),
                exitApp: () => Dispatcher.UIThread.Post(() => desktop.Shutdown(0)));

            _trayIcon = TrayIcon.GetIcons(this)?.FirstOrDefault();
            if (_trayIcon is not null)
            {
                _trayIcon.Icon = TrayIconHelper.CreateStatusIcon(Color.Parse("#71717A")); // muted/starting
            }

            // On Linux detect whether a system-tray host (StatusNotifierWatcher) is
            // present. Without one the tray icon is hidden and the app falls back to a
            // dashboard-primary mode (the control app is the supervisor surface).
            if (OperatingSystem.IsLinux() && !new DBusTrayCapabilityProbe().IsTrayHostAvailable())
            {
                _controlAppPrimary = true;
                if (_trayIcon is not null)
                {
                    _trayIcon.IsVisible = false;
                    // Setting the field to null makes every later tooltip and icon update a no-op
                    // in dashboard-primary mode.
                    _trayIcon = null;
                }
                Trace.WriteLine(
                    "[TrayAgent] No system-tray host detected (StatusNotifierWatcher not registered). " +
                    "Running in dashboard-primary mode. On GNOME, install the AppIndicator "
                    + "extension (gnome-shell-extension-appindicator) for a tray icon.");
            }

            _statusWindow = new StartupStatusWindow();
            PositionPopupBottomRight(_statusWindow);
            _statusWindow.Show();
            _statusWindow.Activate();

            // Startup is fire-and-forget so the status window can paint while services start; its
            // failures are reported through StartupResult, not this task.
            _ = RunStartupAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    [RelayCommand]
    private void TogglePopup()
    {
        // Clicks before startup has created the popup are ignored.
        if (_popup is null)
        {
            return;
        }

        if (_popup.IsVisible)
        {
            _popup.Hide();
        }
        else
        {
            ShowPopupWindow();
        }
    }

    private void ShowPopupWindow()
    {
        if (_popup is null)
        {
            return;
        }
        _popup.RefreshApprovals();
        PositionPopupBottomRight(_popup);
        _popup.Show();
        _popup.Activate();
    }

    [RelayCommand]
    private void OpenDashboard() => LaunchControlApp();

    // Reopening the app while it is already running funnels into the same path as
    // "Open Dashboard": ensure the core services are up, then launch the control app.
    private void OnActivationRequested()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            // Runs on the UI thread, so TryEnter and Exit never race each other; a signal that
            // finds the gate closed is dropped, not queued.
            if (!_activationGate.TryEnter())
            {
                return; // a re-entrant signal folds into the launch already in flight
            }

            try
            {
                if (_orchestrator is not null)
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread, which
                    // LaunchControlApp and the gate rely on.
                    await _orchestrator.EnsureCoreServicesAsync().ConfigureAwait(true);
                }

                LaunchControlApp();
            }
            finally
            {
                // Hold the gate briefly so a second activation from the same gesture
                // folds into this one.
                await Task.Delay(750).ConfigureAwait(true);
                _activationGate.Exit();
            }
        });
    }

    [RelayCommand]
    private void RestartGateway() => BeginRestart(ServiceRestartAction.Gateway);

    [RelayCommand]
    private void RestartExecutor() => BeginRestart(ServiceRestartAction.Executor);

    [RelayCommand]
    private void RestartMcpBridge() => BeginRestart(ServiceRestartAction.McpBridge);

    [RelayCommand]
    private void RestartAll() => BeginRestart(ServiceRestartAction.All);

    // Every restart surface (tray menu + popover buttons) funnels through here so we
    // always re-enable the popover buttons in the finally block, even on a faulting restart.
    private void BeginRestart(ServiceRestartAction action)
    {
        if (_restartCoordinator is null)
        {
            return;
        }

        // Buttons are disabled before the restart is queued so a second click cannot start an
        // overlapping restart; the finally below re-enables them even when the restart faults.
        _popup?.SetProcessesEnabled(false);
        _ = Task.Run(async () =>
        {
            try
            {
                // Any action other than the three named ones, including All, falls through to
                // RestartAllAsync.
                await (action switch
                {
                    ServiceRestartAction.Gateway    => _restartCoordinator.RestartGatewayAsync(),
                    ServiceRestartAction.Executor   => _restartCoordinator.RestartExecutorAsync(),
                    ServiceRestartAction.McpBridge  => _restartCoordinator.RestartMcpBridgeAsync(),
                    _                               => _restartCoordinator.RestartAllAsync(),
                });
            }
            finally
            {
                // The continuation runs on a pool thread, so the window must be touched through
                // the dispatcher.
                Dispatcher.UIThread.Post(() => _popup?.SetProcessesEnabled(true));
            }
        });
    }

    // Thin wrapper around ControlAppLauncher.Launch.
    private void LaunchControlApp(string? navigatePath = null) =>
        ControlAppLauncher.Launch(_adminKey, navigatePath);

    // User-requested quit runs the graceful shutdown sequence.
    [RelayCommand]
    private void Exit() => BeginGracefulShutdown();

    private void BeginGracefulShutdown()
    {
        if (_shutdownSequencer is not null)
        {
            // The returned task is not awaited; progress reaches the status window through the
            // dispatcher because the callback runs off the UI thread.
            _shutdownSequencer.ExecuteAsync(status =>
            {
                Dispatcher.UIThread.Post(() => _statusWindow?.UpdateStatus(status));
            });
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    private void ShowShutdownPopup()
    {
        if (_statusWindow is null)
        {
            // The status window may never have been created if startup did not reach that point,
            // so it is made fresh here.
            _statusWindow = new StartupStatusWindow();
        }
        _statusWindow.BeginShutdown("Shutting down NorvaNo…");
        PositionPopupBottomRight(_statusWindow);
        _statusWindow.Show();
        _statusWindow.Activate();
    }

    [RelayCommand]
    private void Uninstall()
    {
        try
        {
            var uninstaller = FindUninstallerExecutable();
            if (uninstaller is null)
            {
                // No uninstaller shipped (e.g. dev run) - do not uninstall anything.
                Trace.WriteLine("[TrayAgent] Uninstaller executable not found; not uninstalling.");
            }
            else
            {
                // Arguments are passed through ArgumentList, so paths containing spaces reach the
                // uninstaller as single arguments without manual quoting.
                var bundle = Path.GetDirectoryName(Environment.ProcessPath);
                var info = new ProcessStartInfo(uninstaller)
                {
                    UseShellExecute = false,
                };
                if (bundle is not null)
                {
                    info.ArgumentList.Add("--from");
                    info.ArgumentList.Add(bundle);
                }
                if (_dataRoot is not null)
                {
                    info.ArgumentList.Add("--data-dir");
                    info.ArgumentList.Add(_dataRoot);
                }

                Process.Start(info);
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TrayAgent] Failed to launch the uninstaller: {ex.Message}");
        }

        // Shut the running desktop app down so the bundle is free to remove.
        BeginGracefulShutdown();
    }

    /// <summary>Finds the shipped uninstaller sitting beside the desktop app bundle.</summary>
    private static string? FindUninstallerExecutable()
    {
        var exe = OperatingSystem.IsWindows()
            ? "NorvaNo.Uninstaller.exe"
            : "NorvaNo.Uninstaller";

        var current = AppContext.BaseDirectory;
        // With a base directory like ".../bin/Release/net10.0/", targetFramework is "net10.0" and
        // configuration is "Release", which the dev path reuses for the uninstaller's matching
        // output folder.
        var targetFramework = Path.GetFileName(current.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = Path.GetFileName(Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar)))!;

        // Dev fallback: the uninstaller's build output beside the agent's bin directory.
        var devPath = Path.Combine(current, "..", "..", "..", "..",
            "NorvaNo.Uninstaller", "bin", configuration, targetFramework);

        // Prefer the canonical MacBundleLayout resolver; fall through to the dev
        // path if it misses.
        var resolved = MacBundleLayout.ResolveComponentExecutable(current, "uninstall", exe);
        if (resolved is not null)
        {
            return resolved;
        }

        var devFullPath = Path.GetFullPath(Path.Combine(devPath, exe));
        // Returns null when neither the bundle layout nor the dev build output has the executable.
        return File.Exists(devFullPath) ? devFullPath : null;
    }

    private async Task RunStartupAsync()
    {
        if (_dataRoot is null)
        {
            return;
        }

        _orchestrator = new StartupOrchestrator(_dataRoot, 5100);
        _restartCoordinator = new TrayRestartCoordinator(
            _orchestrator,
            status => Dispatcher.UIThread.Post(() => UpdateTrayTooltip(ComposeRunningTooltip(status))),
            () => Dispatcher.UIThread.Post(() => LaunchControlApp()));

        _orchestrator.StatusChanged += status =>
        {
            Dispatcher.UIThread.Post(() => { UpdateTrayTooltip($"NorvaNo - {status}"); _statusWindow?.UpdateStatus(status); });
        };

        UpdateTrayTooltip("NorvaNo - Starting...");
        // Error paints the icon red until boot health arrives; the muted grey set at launch is
        // replaced here.
        UpdateTrayIcon(TrayHealth.Error); // starting/unknown until boot reports success

        // ConfigureAwait(false) means everything after this runs off the UI thread, which is why
        // every window and tray update below goes through Dispatcher.UIThread.
        var result = await _orchestrator.RunAsync().ConfigureAwait(false);
        if (!result.Success)
        {
            Dispatcher.UIThread.Post(() =>
            {
                var error = result.Error ?? "Startup failed";
                _statusWindow?.ShowError(error);
                UpdateTrayTooltip($"NorvaNo - Error: {error}");
            });
            return;
        }

        // A successful RunAsync is expected to have set AdminKey; the null-forgiving operator
        // turns a missing key into a failure at first use rather than here.
        var adminKey = _orchestrator.AdminKey!;
        _adminKey = adminKey; // cache for OpenDashboard / OnActivationRequested
        _reporter = new HostSignalReporter(adminKey, 5100);
        _approvalPoller = new ApprovalPollingService(adminKey, 5100);

        // Refresh tray icon/tooltip when pending count changes
        _approvalPoller.PendingCountChanged += count =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                _pendingApprovalCount = count;
                UpdateTrayTooltip(ComposeRunningTooltip(CurrentRunningText()));
            });
        };

        // When new approvals arrive, update the tooltip and open the popover
        _approvalPoller.NewApprovalsDetected += summaries =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                var count = summaries.Count;
                // With exactly one summary the tool and action are named; any other count,
                // including zero, uses the plural text.
                var text = count == 1
                    ? $"New approval: {summaries[0].Tool}.{summaries[0].Action}"
                    : $"{count} new approvals pending";

                UpdateTrayTooltip(ComposeRunningTooltip(text));
                ShowPopupWindow();
            });
        };

        // Create popup window on UI thread with approvals polling
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _popup = new ApprovalPopupWindow(_approvalPoller);
            _popup.DashboardRequested += path =>
                Dispatcher.UIThread.Post(() => LaunchControlApp(path));
            _popup.RestartRequested += action =>
                Dispatcher.UIThread.Post(() => BeginRestart(action));
        });

        var unhealthyAgents = result.AgentHealth
            .Where(h => !h.IsHealthy)
            .ToList();

        // Surface the startup-health verdict as a brief popup.
        Dispatcher.UIThread.Post(async () =>
        {
            if (unhealthyAgents.Count > 0)
            {
                // Pre-paint the tray so the user sees the failure before the dashboard opens.
                ApplyAgentHealth(result.AgentHealth
                    .Select(h => new AgentRuntimeHealthStatus(h.AgentId, h.DisplayName, h.IsHealthy))
                    .ToArray());
                var names = string.Join(", ", unhealthyAgents.Select(h => h.DisplayName));
                _statusWindow?.ShowError($"{names} isn't connected. Opening the app to repair…");
            }
            else
            {
                ApplyAgentHealth(result.AgentHealth
                    .Select(h => new AgentRuntimeHealthStatus(h.AgentId, h.DisplayName, h.IsHealthy))
                    .ToArray());
                _statusWindow?.ShowSuccess();
            }
            // A failure message stays up for four seconds and success for one and a half, then the
            // status window is hidden but kept for reuse by the shutdown popup.
            await Task.Delay(unhealthyAgents.Count > 0 ? 4000 : 1500);
            _statusWindow?.Hide();
        });

        // The per-agent runtime-health monitor pushes health changes to ApplyAgentHealth.
        _agentHealthMonitor = new AgentRuntimeHealthMonitor(_dataRoot);
        _agentHealthMonitor.HealthChanged += health => Dispatcher.UIThread.Post(
            () => ApplyAgentHealth(health));
        _agentHealthMonitor.Start();

        // Load user settings
        var settings = UserSettings.Load(_dataRoot);

        // When any agent fails boot, ALWAYS open the dashboard so the user can
        // repair - overrides the StartMinimized preference.
        // Navigate straight to the failing agent's detail page.
        if (unhealthyAgents.Count > 0)
        {
            var firstFailing = unhealthyAgents[0];
            var navigatePath = $"/admin/agent/{firstFailing.AgentId}";
            Dispatcher.UIThread.Post(() => LaunchControlApp(navigatePath));
        }
        else if (_controlAppPrimary || !settings.StartMinimized)
        {
            Dispatcher.UIThread.Post(() => LaunchControlApp());
        }
    }

    // Stable single readers for the live state behind the tooltip composer, so the
    // tooltip is always re-derived from current values (never stale).
    private string ComposeRunningTooltip(string core) =>
        _bootHealthWarning is null ? $"NorvaNo - {core}" : $"NorvaNo - {core} - {_bootHealthWarning}";

    // Set when an agent is reported unhealthy.
    // Read on every tray tooltip update so the warning stays visible across approval changes.
    private string? _bootHealthWarning;

    // Set when the DBus tray host is absent: the tray icon is hidden and the
    // control app (supervisor surface) is always opened.
    private bool _controlAppPrimary;
    /// <summary>
    /// Example: with 3 pending approvals this gives "Running (3 pending)", and with 0 just
    /// "Running".
    /// </summary>
    private string CurrentRunningText() =>
        _pendingApprovalCount > 0 ? $"Running ({_pendingApprovalCount} pending)" : "Running";

    private void ApplyAgentHealth(IReadOnlyList<AgentRuntimeHealthStatus> health)
    {
        var unhealthy = health.Where(h => !h.IsHealthy).ToArray();
        // An empty health list counts as all healthy and paints the icon green.
        if (unhealthy.Length == 0)
        {
            _bootHealthWarning = null;
            UpdateTrayIcon(TrayHealth.Ready);
        }
        else
        {
            var names = string.Join(", ", unhealthy.Select(h => h.DisplayName));
            _bootHealthWarning = $"{names} not connected - open the app to repair";
            UpdateTrayIcon(TrayHealth.Degraded);
        }

        UpdateTrayTooltip(ComposeRunningTooltip(CurrentRunningText()));
    }

    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // The orchestrator is disposed last because teardown still calls StopCoreServices on it.
        // The status callback is a no-op here because by this point the shutdown popup may be
        // gone; if the Exit flow already tore down, this call returns at once.
        RunTeardownOnce(_ => { });
        _orchestrator?.Dispose();
    }

    private bool IsDevMode() =>
        string.Equals(Environment.GetEnvironmentVariable("NORVANO_DEV_MODE"), "true", StringComparison.OrdinalIgnoreCase);

    private void RunTeardownOnce(Action<string> onStatus)
    {
        // CompareExchange makes teardown run at most once, whether it is reached from the Exit
        // sequencer on a worker thread or from ShutdownRequested on the UI thread; the second
        // caller returns without touching the services again.
        if (Interlocked.CompareExchange(ref _teardownDone, 1, 0) != 0) return;
        // Pollers and monitors are disposed before teardown so they stop posting tooltip and
        // health updates while services are being killed, and tray-offline reaches the gateway
        // before it is stopped. The Exit flow reaches here without ShutdownRequested, which
        // desktop.Shutdown does not raise.
        _reporter?.Dispose();
        _approvalPoller?.Dispose();
        _agentHealthMonitor?.Dispose();
        ServiceTeardown.Run(IsDevMode(), onStatus,
            stopAgent: StopInstalledAgents,
            killMcpBridgeChildren: () => ServiceProcessKiller.KillMcpBridgeChildren(msg => Trace.WriteLine($"[TrayAgent] {msg}")),
            killCoreHost: () => _orchestrator?.StopCoreServices(),
            killControlApp: () => ServiceProcessKiller.KillControlApp(msg => Trace.WriteLine($"[TrayAgent] {msg}")),
            killDevSpa: () => ServiceProcessKiller.KillSpaProxyDevServer(56688, msg => Trace.WriteLine($"[TrayAgent] {msg}")));
    }

    /// <summary>
    /// Stops the runtimes of the installed agents.
    /// </summary>
    private void StopInstalledAgents()
    {
        if (_dataRoot is null)
        {
            return;
        }

        var agents = ActiveAgentStore.ReadInstalled(_dataRoot);
        AgentShutdownRouter.StopInstalledAgentRuntimes(agents, StopOpenClawAgentRuntime, StopHermesAgentRuntime);
    }

    // Stops the OpenClaw runtime through OpenClawProcessManager.
    private static void StopOpenClawAgentRuntime()
    {
        try
        {
            Trace.WriteLine("[TrayAgent] Stopping OpenClaw");
            // Blocking on StopAsync is acceptable here because teardown runs on a pool thread or
            // at shutdown; any exception is logged so the remaining agents are still stopped.
            OpenClawProcessManager
                .StopAsync(OpenClawInstallMode.Unknown)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TrayAgent] Failed to stop OpenClaw: {ex.Message}");
        }
    }

    // Stops the Hermes runtime through its supervisor.
    private static void StopHermesAgentRuntime()
    {
        try
        {
            Trace.WriteLine("[TrayAgent] Stopping Hermes");
            new HermesRuntimeSupervisor()
                .StopAsync(msg => Trace.WriteLine($"[TrayAgent] {msg}"))
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TrayAgent] Failed to stop Hermes: {ex.Message}");
        }
    }

    private void UpdateTrayTooltip(string text)
    {
        if (_trayIcon is not null)
        {
            _trayIcon.ToolTipText = text;
        }
    }

    private enum TrayHealth { Ready, Degraded, Error }

    private void UpdateTrayIcon(TrayHealth health)
    {
        if (_trayIcon is null)
        {
            return;
        }

        var color = health switch
        {
            TrayHealth.Ready    => Color.Parse("#22C55E"),
            TrayHealth.Degraded => Color.Parse("#F59E0B"),
            _                   => Color.Parse("#EF4444"),
        };

        _trayIcon.Icon = TrayIconHelper.CreateStatusIcon(color);
    }

    private static void PositionPopupBottomRight(Window popup)
    {
        var screens = popup.Screens;
        // Falls back to the first screen when no primary is reported; an empty screen list would
        // throw here.
        var screen = screens.Primary ?? screens.All.First();
        var workArea = screen.WorkingArea;

        // Position and WorkingArea are in physical pixels while Width and Height are in
        // device-independent units, so the size and the 16 margin from the corner are multiplied
        // by Scaling.
        popup.Position = new PixelPoint(
            (int)(workArea.Right - (popup.Width + 16) * screen.Scaling),
            (int)(workArea.Bottom - (popup.Height + 16) * screen.Scaling));
    }
}
