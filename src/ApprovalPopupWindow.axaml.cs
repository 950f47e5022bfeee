/*
 * Builds a compact popup listing pending approvals from an ApprovalPollingService, with one card
 * per request whose title, body and buttons depend on whether it is an access grant, a "Process"
 * run or any other tool call. Each decision button disables itself, sends an approve or deny
 * through the poller with the request's approval id and canonical action hash, then rebuilds the
 * list and hides the window once nothing is pending. The window hides on deactivation, on dismiss
 * and after opening the dashboard. Dashboard and service-restart clicks are only forwarded as
 * events for the owner to handle. The card list is rebuilt from scratch from the poller's
 * CurrentPending on every refresh, which must happen on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorvaNo.Core;

namespace NorvaNo.TrayAgent;

/// <summary>
/// Compact always-on-top approval popup window.
/// Shows pending tool approval requests with Approve/Deny buttons.
/// </summary>
public partial class ApprovalPopupWindow : Window
{
    /// <summary>
    /// Supplies the pending list and carries every approve/deny decision. It holds null when the
    /// window is built through the parameterless constructor.
    /// </summary>
    private readonly ApprovalPollingService _poller;

    /// <summary>
    /// Raised with the dashboard path "/admin/approvals". The subscriber decides what to open.
    /// </summary>
    public event Action<string>? DashboardRequested;
    /// <summary>
    /// Raised with the service chosen in the restart handlers below. The window itself restarts
    /// nothing.
    /// </summary>
    public event Action<ServiceRestartAction>? RestartRequested;

    // Design tokens
    private static readonly IBrush CardBackground = SolidColorBrush.Parse("#27272A");   // surface-800
    private static readonly IBrush CardBorder = SolidColorBrush.Parse("#3F3F46");       // surface-700
    private static readonly IBrush TextPrimary = SolidColorBrush.Parse("#E4E4E7");      // surface-200
    private static readonly IBrush TextSecondary = SolidColorBrush.Parse("#A1A1AA");    // surface-400
    private static readonly IBrush TextMuted = SolidColorBrush.Parse("#71717A");        // surface-500
    private static readonly IBrush ToolNameBrush = SolidColorBrush.Parse("#C4B5FD");    // primary-300
    /// <summary>
    /// Also used as the accent of the outlined grant buttons, so every approving action shares this
    /// colour.
    /// </summary>
    private static readonly IBrush ApproveBackground = SolidColorBrush.Parse("#059669"); // success-600
    private static readonly IBrush DenyBorder = SolidColorBrush.Parse("#EF4444");       // error-500
    private static readonly IBrush BadgeBackground = SolidColorBrush.Parse("#4F46E5"); // primary-600

    public ApprovalPopupWindow() : this(null!) { }

    public ApprovalPopupWindow(ApprovalPollingService poller)
    {
        _poller = poller;
        // Must run before the Deactivated hookup and any refresh, because it creates the named
        // controls (CardList, BadgePanel, BadgeText) used later.
        InitializeComponent();
        Deactivated += OnWindowDeactivated;
    }

    /// <summary>
    /// Rebuilds the card list from the poller's current pending approvals.
    /// Must be called on the UI thread.
    /// </summary>
    public void RefreshApprovals()
    {
        // Clearing first makes each refresh replace the previous cards instead of appending
        // duplicates.
        CardList.Children.Clear();

        // Read once into a local so the badge count, the empty check and the card loop all use the
        // same reference.
        var pending = _poller.CurrentPending;

        // Update badge
        if (pending.Count > 0)
        {
            BadgePanel.IsVisible = true;
            // For example, three pending requests show "3" in the badge.
            BadgeText.Text = pending.Count.ToString();
        }
        else
        {
            BadgePanel.IsVisible = false;
        }

        // An empty list gets a centred placeholder and returns early, so no cards or buttons are
        // built.
        if (pending.Count == 0)
        {
            CardList.Children.Add(new TextBlock
            {
                Text = "No pending approvals",
                Foreground = TextMuted,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0),
            });
            return;
        }

        foreach (var approval in pending)
        {
            CardList.Children.Add(BuildCard(approval));
        }
    }

    /// <summary>
    /// Cards are checked in this order: an AccessGrant is checked first for the title and body,
    /// then a tool named exactly "Process", then the generic "Tool.Action" form.
    /// </summary>
    private Border BuildCard(ApprovalSummary approval)
    {
        var card = new Border
        {
            Background = CardBackground,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12),
        };

        var stack = new StackPanel { Spacing = 6 };

        var access = approval.AccessGrant;
        // This is an ordinal comparison, so "process" in lower case falls through to the generic
        // path.
        var isExec = string.Equals(approval.Tool, "Process", StringComparison.Ordinal);

        // Header row: title + time
        var headerPanel = new DockPanel();
        var timeText = new TextBlock
        {
            Text = FormatTimeAgo(approval.RequestedAt),
            Foreground = TextMuted,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The time block is docked right and added before the title, so the title, as the
        // DockPanel's last child, fills the remaining width and is the part that gets trimmed with
        // an ellipsis.
        DockPanel.SetDock(timeText, Dock.Right);

        // For example, a non-grant, non-Process request with Tool "Mail" and Action "Send" gets
        // the title "Mail.Send".
        var titleText = new TextBlock
        {
            Text = access != null
                ? $"Agent wants to access a new {GrantResourceNoun(access.Kind)}"
                : isExec
                    ? "Agent wants to run a command"
                    : $"{approval.Tool}.{approval.Action}",
            Foreground = ToolNameBrush,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        headerPanel.Children.Add(timeText);
        headerPanel.Children.Add(titleText);
        stack.Children.Add(headerPanel);

        // Body. An access-grant card names the exact target being granted.
        if (access != null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = access.Target,
                Foreground = TextPrimary,
                FontSize = 12,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            });
            // The note appears only when a non-blank "redirected_from" argument is present.
            if (approval.Arguments.TryGetValue("redirected_from", out var from) && !string.IsNullOrWhiteSpace(from))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = $"The fetch of {from} was redirected here. Allowing this host resumes it.",
                    Foreground = TextMuted,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2,
                });
            }
        }
        else if (isExec)
        {
            // Show program, arguments and working directory explicitly.
            BuildExecBody(stack, approval);
        }
        else
        {
            // Shows at most the first three arguments in the dictionary's enumeration order. A
            // fourth or later argument is not displayed.
            int argCount = 0;
            foreach (var kv in approval.Arguments)
            {
                if (argCount >= 3) break;
                stack.Children.Add(new TextBlock
                {
                    Text = $"{kv.Key}: {kv.Value}",
                    Foreground = TextSecondary,
                    FontSize = 11,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                });
                argCount++;
            }
        }

        // Buttons row
        var buttonRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // Copied into locals so each click handler sends the id and hash of this card's request.
        var approvalId = approval.ApprovalId;
        var hash = approval.CanonicalActionHash;

        // Here the Process check comes before the access check, so a Process request gets the exec
        // tier buttons even if it also carries an AccessGrant.
        if (isExec)
        {
            BuildExecButtons(buttonRow, approval, approvalId, hash);
        }
        else if (access == null)
        {
            // Default path stays a one-shot Approve.
            var approveBtn = MakeFilledButton("Approve", ApproveBackground);
            approveBtn.Click += async (_, __) =>
            {
                // Disabled before the await so a second click cannot send another decision while
                // the first is in flight. The refresh afterwards discards this button anyway.
                approveBtn.IsEnabled = false;
                await _poller.ApproveAsync(approvalId, hash);
                RefreshAfterAction();
            };
            buttonRow.Children.Add(approveBtn);
        }
        else
        {
            // Access-grant path: persist the grant; offer the broader write tier when available.
            var whitelistBtn = MakeFilledButton("Whitelist", ApproveBackground);
            whitelistBtn.Click += async (_, __) =>
            {
                whitelistBtn.IsEnabled = false;
                // "Persist" is passed as the extra argument, which is the only difference from the
                // one-shot Approve call.
                await _poller.ApproveAsync(approvalId, hash, "Persist");
                RefreshAfterAction();
            };
            buttonRow.Children.Add(whitelistBtn);

            var offeredTiers = approval.WorkspaceGrantTiers;
            // A null tier list, or one without "always-allow-writes", leaves only Whitelist and
            // Deny on the card.
            if (offeredTiers != null && offeredTiers.Contains("always-allow-writes"))
            {
                var alwaysBtn = MakeOutlinedButton("Always allow writes here", ApproveBackground);
                alwaysBtn.Click += async (_, __) =>
                {
                    alwaysBtn.IsEnabled = false;
                    // null fills the fourth argument slot, which the exec buttons use for
                    // "ExactArgv" or "AnyArgs", and "AlwaysAllowWrites" goes in the fifth.
                    await _poller.ApproveAsync(approvalId, hash, "Persist", null, "AlwaysAllowWrites");
                    RefreshAfterAction();
                };
                buttonRow.Children.Add(alwaysBtn);
            }
        }

        // Deny (always shown; every card is an allow/deny decision)
        var denyBtn = MakeOutlinedButton("Deny", DenyBorder);
        denyBtn.Click += async (_, __) =>
        {
            denyBtn.IsEnabled = false;
            await _poller.DenyAsync(approvalId, hash);
            RefreshAfterAction();
        };
        buttonRow.Children.Add(denyBtn);

        stack.Children.Add(buttonRow);

        card.Child = stack;
        return card;
    }

    private void BuildExecBody(StackPanel stack, ApprovalSummary approval)
    {
        // Any missing key leaves its variable null. The program then shows "(unknown)", the
        // arguments show "(none)", and the hash and working-directory lines are skipped.
        approval.Arguments.TryGetValue("program", out var program);
        approval.Arguments.TryGetValue("programHash", out var hash);
        approval.Arguments.TryGetValue("cwd", out var cwd);
        approval.Arguments.TryGetValue("args", out var argsJson);
        stack.Children.Add(ExecLabel("PROGRAM"));
        stack.Children.Add(ExecMono(program ?? "(unknown)", maxLines: 2));
        if (!string.IsNullOrWhiteSpace(hash))
        {
            // A 64-character digest shows its first 16 characters plus "…". A hash of 16
            // characters or fewer is shown whole.
            var shortHash = hash.Length > 16 ? hash.Substring(0, 16) + "…" : hash;
            stack.Children.Add(ExecMono($"sha256 {shortHash}", muted: true));
        }
        stack.Children.Add(ExecLabel("ARGUMENTS"));
        // "args" is expected to be a JSON string array. For example, ["-c","echo"] yields two
        // bullet lines.
        var argv = ParseArgs(argsJson);
        if (argv.Count == 0)
        {
            stack.Children.Add(ExecMono("(none)", muted: true));
        }
        else
        {
            foreach (var a in argv)
            {
                stack.Children.Add(ExecMono($"• {a}"));
            }
        }
        if (!string.IsNullOrWhiteSpace(cwd))
        {
            stack.Children.Add(ExecLabel("IN"));
            stack.Children.Add(ExecMono(cwd, maxLines: 2));
        }
        var tiers = approval.ExecGrantTiers;
        // The note shows only when a tier list exists and lacks "binary". With a null list no note
        // appears.
        if (tiers != null && !tiers.Contains("binary"))
        {
            stack.Children.Add(new TextBlock
            {
                Text = "“Always this binary” is unavailable: this is an interpreter/shell (any args = arbitrary code).",
                Foreground = TextMuted,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
    }

    /// <summary>
    /// Returns an empty list for blank input, a JSON null, or any input that fails to deserialize
    /// as a string array, because the catch swallows every exception. Callers therefore never
    /// receive null.
    /// </summary>
    private static List<string> ParseArgs(string? argsJson)
    {
        if (string.IsNullOrWhiteSpace(argsJson)) return new List<string>();
        try
        {
            return JsonSerializer.Deserialize<List<string>>(argsJson) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static TextBlock ExecLabel(string text) => new()
    {
        Text = text,
        Foreground = TextMuted,
        FontSize = 9,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// With maxLines greater than 1 the text wraps up to that many lines. With the default of 1 it
    /// stays on one line and is cut off with an ellipsis.
    /// </summary>
    private static TextBlock ExecMono(string text, bool muted = false, int maxLines = 1) => new()
    {
        Text = text,
        Foreground = muted ? TextMuted : TextPrimary,
        FontSize = 11,
        FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = maxLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MaxLines = maxLines,
    };

    private void BuildExecButtons(WrapPanel buttonRow, ApprovalSummary approval, string approvalId, string hash)
    {
        // A missing tier list defaults to "once", so the request still gets a Run once button. An
        // empty list, by contrast, yields no approve buttons, leaving only Deny.
        var tiers = approval.ExecGrantTiers ?? new List<string> { "once" };
        if (tiers.Contains("once"))
        {
            var onceBtn = MakeFilledButton("Run once", ApproveBackground);
            onceBtn.Click += async (_, __) =>
            {
                onceBtn.IsEnabled = false;
                await _poller.ApproveAsync(approvalId, hash);
                RefreshAfterAction();
            };
            buttonRow.Children.Add(onceBtn);
        }
        if (tiers.Contains("exact-argv"))
        {
            var exactBtn = MakeOutlinedButton("Always this argv", ApproveBackground);
            exactBtn.Click += async (_, __) =>
            {
                exactBtn.IsEnabled = false;
                // "ExactArgv" persists approval for this program with these exact arguments.
                await _poller.ApproveAsync(approvalId, hash, "Persist", "ExactArgv");
                RefreshAfterAction();
            };
            buttonRow.Children.Add(exactBtn);
        }
        if (tiers.Contains("binary"))
        {
            var binBtn = MakeOutlinedButton("Always this binary", ApproveBackground);
            binBtn.Click += async (_, __) =>
            {
                binBtn.IsEnabled = false;
                // "AnyArgs" persists approval for this program with any arguments. It is offered
                // only when the server lists the "binary" tier.
                await _poller.ApproveAsync(approvalId, hash, "Persist", "AnyArgs");
                RefreshAfterAction();
            };
            buttonRow.Children.Add(binBtn);
        }
    }

    /// <summary>
    /// Every kind other than exactly "NetworkHost", including null, is described as a folder.
    /// </summary>
    private static string GrantResourceNoun(string? kind)
        => string.Equals(kind, "NetworkHost", StringComparison.Ordinal) ? "host" : "folder";

    private static Button MakeFilledButton(string text, IBrush background)
    {
        return new Button
        {
            Content = text,
            Background = background,
            Foreground = Brushes.White,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(14, 6),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 6),
        };
    }

    private static Button MakeOutlinedButton(string text, IBrush accent)
    {
        return new Button
        {
            Content = text,
            Background = Brushes.Transparent,
            Foreground = accent,
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(14, 6),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 6),
        };
    }

    /// <summary>
    /// After a decision the list is rebuilt. The window stays open while other requests remain and
    /// hides when the list becomes empty.
    /// </summary>
    private void RefreshAfterAction()
    {
        RefreshApprovals();
        if (_poller.CurrentPending.Count == 0)
        {
            Hide();
        }
    }

    private void OnRestartGatewayClick(object? sender, RoutedEventArgs e)
    {
        RestartRequested?.Invoke(ServiceRestartAction.Gateway);
    }

    private void OnRestartExecutorClick(object? sender, RoutedEventArgs e)
    {
        RestartRequested?.Invoke(ServiceRestartAction.Executor);
    }

    private void OnRestartMcpBridgeClick(object? sender, RoutedEventArgs e)
    {
        RestartRequested?.Invoke(ServiceRestartAction.McpBridge);
    }

    private void OnRestartAllClick(object? sender, RoutedEventArgs e)
    {
        RestartRequested?.Invoke(ServiceRestartAction.All);
    }

    public void SetProcessesEnabled(bool enabled)
    {
        // Does nothing if ProcessesSection is null. Setting IsEnabled on the section also disables
        // the controls inside it.
        if (ProcessesSection != null)
        {
            ProcessesSection.IsEnabled = enabled;
        }
    }

    private void OnDismissClick(object? sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void OnOpenDashboardClick(object? sender, RoutedEventArgs e)
    {
        // The window hides right after raising the event so the popup does not linger over
        // whatever the subscriber opens.
        DashboardRequested?.Invoke("/admin/approvals");
        Hide();
    }

    /// <summary>
    /// Any loss of focus hides the popup, like a flyout. It is not closed, so the same instance can
    /// be shown again.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        Hide();
    }

    /// <summary>
    /// Values are truncated, not rounded. For example, 90 seconds gives "1m ago", 59.9 minutes
    /// gives "59m ago" and 25 hours gives "1d ago". A request time in the future gives a negative
    /// elapsed value and shows "just now".
    /// </summary>
    private static string FormatTimeAgo(DateTimeOffset requestedAt)
    {
        var elapsed = DateTimeOffset.UtcNow - requestedAt;
        if (elapsed.TotalSeconds < 60) return "just now";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes}m ago";
        if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours}h ago";
        return $"{(int)elapsed.TotalDays}d ago";
    }
}
