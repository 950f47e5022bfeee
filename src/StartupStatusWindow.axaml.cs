/*
 * Startup/shutdown status window that callers drive through four methods, each setting the status
 * text and possibly colour and progress. UpdateStatus changes only the text, so a red colour set
 * by ShowError persists across later updates until BeginShutdown resets it to grey.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace NorvaNo.TrayAgent;

public partial class StartupStatusWindow : Window
{
    public StartupStatusWindow()
    {
        InitializeComponent();
    }

    public void UpdateStatus(string status)
    {
        StatusText.Text = status;
    }

    public void ShowSuccess()
    {
        StatusText.Text = "Ready";
        // The bar stops animating and shows a fixed value: full here, empty on error.
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 1;
    }

    public void ShowError(string error)
    {
        StatusText.Text = error;
        StatusText.Foreground = SolidColorBrush.Parse("#EF4444");
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 0;
    }

    public void BeginShutdown(string message = "Shutting down NorvaNo…")
    {
        TitleText.Text = "Shutting down";
        StatusText.Text = message;
        StatusText.Foreground = SolidColorBrush.Parse("#A1A1AA");
        ProgressBar.IsIndeterminate = true;
        ProgressBar.Value = 0;
    }
}
