/*
 * Shows a small progress dialog built in code. The Cancel button, or closing the window, cancels
 * the shared token source, while Finish closes it without cancelling.
 */
using System.Windows;
using System.Windows.Controls;

namespace AionMeter;

public sealed class UpdateDownloadWindow : Window
{
    readonly ProgressBar bar = new() { Height = 18, Maximum = 100 };
    /// <summary>
    /// Set by Finish or by Closed. It stops Closing from cancelling a finished download and stops
    /// Finish from closing a window twice.
    /// </summary>
    bool done;

    public UpdateDownloadWindow(CancellationTokenSource cancel)
    {
        Title = "Downloading update"; Width = 360; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var button = new Button { Content = "Cancel", Width = 90, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        // Disabling the button prevents repeated cancel clicks while the download task winds down.
        button.Click += (_, _) => { button.IsEnabled = false; cancel.Cancel(); };
        Content = new StackPanel { Margin = new Thickness(16), Children = { new TextBlock { Text = "Downloading the Aion 2 Nexus installer…", Margin = new Thickness(0, 0, 0, 8) }, bar, button } };
        Closing += (_, _) => { if (!done) cancel.Cancel(); };  // closed by the user: stop the download
        Closed += (_, _) => done = true;
    }

    public void SetProgress(int percent) => bar.Value = percent;

    public void Finish()
    {
        // The user may already have closed the window, so Finish does nothing then.
        if (done) return;
        done = true;
        Close();
    }
}
