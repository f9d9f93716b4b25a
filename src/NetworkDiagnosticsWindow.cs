/*
 * Builds a window that runs network diagnostics in the background, shows live progress, and lets
 * the user save the finished report as a text file. Create wires up the controls, a cancellation
 * source linked to shutdown, a stopwatch and a one-second timer. When the window opens, it runs
 * NetworkDiagnostics.RunAsync on a worker thread, and UiProgress sends its progress lines back to
 * the UI thread. The local flags running and completed, together with report, coordinate the
 * Cancel, Close and Save handlers: closing is refused while the run is going, and saving is
 * allowed only after a completed run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalnoRia;
using JalnoRia.Windows.Services;
using System.Diagnostics;

namespace JalnoRia.Windows;

public static class NetworkDiagnosticsWindow
{
    public static Window Create(
        string? profileUrl,
        Func<string?, CancellationToken, Task<string>> download,
        Uri? controlPlane,
        CancellationToken shutdown)
    {
        var status = new TextBlock { Text = "Preparing diagnostics…", TextWrapping = TextWrapping.Wrap };
        var bar = new ProgressBar { Name = "DiagnosticsProgress", IsIndeterminate = true, Minimum = 0, Maximum = 100, Height = 8 };
        var elapsed = new TextBlock { Text = "Running · 00:00 elapsed" };
        var progressPanel = new StackPanel { Spacing = 8, Children = { status, bar, elapsed } };
        var watch = new Stopwatch();
        var collector = new NetworkDiagnostics();
        // Either application shutdown or the Cancel button stops the run through this source. It
        // is disposed only when the window has closed.
        var cancelSource = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The colon is escaped because a custom TimeSpan format treats an unescaped colon as
        // invalid.
        timer.Tick += (_, _) => elapsed.Text = $"Running · {watch.Elapsed:mm\\:ss} elapsed";
        var output = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        Button cancel = new() { Content = "Cancel" }, save = new() { Content = "Save report…", IsEnabled = false };
        Button close = new() { Content = "Close" };
        Window dialog = new()
        {
            Title = "Network diagnostics — macOS_corp",
            Width = 780,
            Height = 580,
            MinWidth = 580,
            MinHeight = 400
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        buttons.Children.Add(cancel); buttons.Children.Add(save); buttons.Children.Add(close);
        Grid grid = new() { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(18), RowSpacing = 12 };
        grid.Children.Add(new TextBlock { Text = "Checks the selected profile and Control Plane. Up to 3 minutes. VPN stays running.\nThe local report excludes URLs, credentials and configuration contents. Nothing is uploaded.", TextWrapping = TextWrapping.Wrap });
        Grid.SetRow(progressPanel, 1); grid.Children.Add(progressPanel);
        Grid.SetRow(output, 2); grid.Children.Add(output);
        Grid.SetRow(buttons, 3); grid.Children.Add(buttons); dialog.Content = grid;
        // These captured locals are the shared state for all handlers below. They are written by
        // the Opened handler and read by Save, Closing and progress.
        var running = true; var completed = false; var report = "";
        cancel.Click += (_, _) => { cancelSource.Cancel(); cancel.IsEnabled = false; status.Text = "Cancelling…"; };
        close.Click += (_, _) => dialog.Close();
        // While a run is active, the close is refused and turned into a cancellation request. The
        // user has to close again after the finally block clears running.
        dialog.Closing += (_, e) => {
            if (!running) return;
            e.Cancel = true; cancelSource.Cancel(); cancel.IsEnabled = false; status.Text = "Cancelling…";
        };
        dialog.Closed += (_, _) => { timer.Stop(); cancelSource.Dispose(); };
        save.Click += async (_, _) => {
            // Guards against a click that arrives before the run ends or after a stopped or failed
            // run.
            if (running || !completed) return;
            save.IsEnabled = false;
            try {
                var file = await dialog.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions {
                    Title = "Save network diagnostics",
                    SuggestedFileName = $"VALLALIO-network-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
                    DefaultExtension = "txt",
                    FileTypeChoices = [new FilePickerFileType("Text report") { Patterns = ["*.txt"] }]
                });
                if (file is not null) {
                    await using var stream = await file.OpenWriteAsync();
                    // Truncates an existing file so that a shorter report does not leave old bytes
                    // at the end.
                    stream.SetLength(0);
                    await using var writer = new StreamWriter(stream);
                    await writer.WriteAsync(report);
                    status.Text = "Report saved. You can share this file with your administrator.";
                }
            }
            catch { status.Text = "Could not save the report. Choose another location and try again."; }
            finally { save.IsEnabled = completed && !running; }
        };
        dialog.Opened += async (_, _) => {
            watch.Start(); timer.Start();
            var progress = new UiProgress(line => {
                // Posted callbacks can arrive after the run ends or is cancelled. Dropping them
                // keeps them from overwriting the final status or appending to the finished
                // report.
                if (!running || cancelSource.IsCancellationRequested) return;
                status.Text = line;
                // Lines starting with "Checking:" only update the status line. Every other line is
                // appended to the visible log.
                if (!line.StartsWith("Checking:", StringComparison.Ordinal)) output.Text += line + Environment.NewLine;
            });
            try {
                // Task.Run keeps the collector's work off the UI thread. Progress comes back only
                // through UiProgress.
                report = await Task.Run(() => collector.RunAsync(profileUrl, download, controlPlane, progress, cancelSource.Token));
                // A run counts as complete only if the collector says so and no cancellation was
                // requested, so a late Cancel still blocks saving.
                completed = collector.Completed && !cancelSource.IsCancellationRequested;
                output.Text = report;
                status.Text = completed ? "Collection finished. Review the results and save the report." : "Collection stopped before completion. Close and run diagnostics again to save a complete report.";
            }
            catch
            {
                // On an exception, completed stays false, so the partial text built here is shown
                // but Save remains disabled.
                report = output.Text + Environment.NewLine + "Collection could not finish; partial report.";
                status.Text = "Collection could not finish. Close and run diagnostics again; saving is disabled.";
            }
            finally {
                running = false; watch.Stop(); timer.Stop();
                bar.IsIndeterminate = false; bar.Value = completed ? 100 : 0;
                elapsed.Text = $"{(completed ? "Completed" : "Stopped")} · {watch.Elapsed:mm\\:ss} elapsed";
                cancel.IsEnabled = false; save.IsEnabled = completed;
            }
        };
        return dialog;
    }
    /// <summary>
    /// Posts each report to the Avalonia UI thread, so the callback can update controls even when
    /// RunAsync reports from a worker thread.
    /// </summary>
    private sealed class UiProgress(Action<string> callback) : IProgress<string>
    {
        public void Report(string value) => Avalonia.Threading.Dispatcher.UIThread.Post(() => callback(value));
    }
}
