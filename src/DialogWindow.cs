using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalnoRia.Windows;

/// <summary>
/// The app's one small modal dialog, built in code like NetworkDiagnosticsWindow: a message, any
/// number of labelled text fields, an accept button and an optional dismiss button. It serves both
/// prompts and plain messages.
/// </summary>
public static class DialogWindow
{
    /// <summary>
    /// Returns the field values when accepted (empty for a message without fields) and null when
    /// dismissed or closed. A validate callback that returns a message keeps the dialog open and
    /// shows that message instead.
    /// </summary>
    public static Task<string[]?> ShowAsync(
        Window owner,
        string title,
        string? message,
        IReadOnlyList<(string Label, string Value)> fields,
        string accept,
        string? dismiss = null,
        Func<string[], string?>? validate = null)
    {
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 8 };
        if (!string.IsNullOrWhiteSpace(message))
        {
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        }

        var inputs = new List<TextBox>();
        foreach (var (label, value) in fields)
        {
            var input = new TextBox { Text = value };
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(input);
            inputs.Add(input);
        }

        var error = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.IndianRed };
        panel.Children.Add(error);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(buttons);

        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };

        var acceptButton = new Button { Content = accept, MinWidth = 80, IsDefault = true };
        acceptButton.Click += (_, _) =>
        {
            var values = inputs.Select(input => input.Text ?? "").ToArray();
            var problem = validate?.Invoke(values);
            error.Text = problem;
            error.IsVisible = problem is not null;
            if (problem is null)
            {
                dialog.Close(values);
            }
        };
        buttons.Children.Add(acceptButton);

        if (dismiss is not null)
        {
            var dismissButton = new Button { Content = dismiss, MinWidth = 80, IsCancel = true };
            dismissButton.Click += (_, _) => dialog.Close(null);
            buttons.Children.Add(dismissButton);
        }

        return dialog.ShowDialog<string[]?>(owner);
    }
}
