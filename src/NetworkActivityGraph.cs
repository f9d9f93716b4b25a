using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace JalnoRia.Windows;

/// <summary>
/// Draws the last minute of upload and download rates, one sample a second, as two lines over a
/// grid. Both lines share one scale, the largest rate in view, so they can be compared. Until some
/// traffic is seen it shows EmptyStateText instead.
/// </summary>
public sealed class NetworkActivityGraph : Control
{
    private const int Capacity = 60;

    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<NetworkActivityGraph, IBrush?>(nameof(Background));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<NetworkActivityGraph, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> UploadBrushProperty =
        AvaloniaProperty.Register<NetworkActivityGraph, IBrush?>(nameof(UploadBrush));

    public static readonly StyledProperty<IBrush?> DownloadBrushProperty =
        AvaloniaProperty.Register<NetworkActivityGraph, IBrush?>(nameof(DownloadBrush));

    public static readonly StyledProperty<IBrush?> EmptyStateBrushProperty =
        AvaloniaProperty.Register<NetworkActivityGraph, IBrush?>(nameof(EmptyStateBrush));

    public static readonly StyledProperty<string> EmptyStateTextProperty =
        AvaloniaProperty.Register<NetworkActivityGraph, string>(nameof(EmptyStateText), "");

    private readonly Queue<(double Upload, double Download)> _samples = new();

    static NetworkActivityGraph()
    {
        AffectsRender<NetworkActivityGraph>(
            BackgroundProperty,
            GridBrushProperty,
            UploadBrushProperty,
            DownloadBrushProperty,
            EmptyStateBrushProperty,
            EmptyStateTextProperty);
    }

    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? GridBrush { get => GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public IBrush? UploadBrush { get => GetValue(UploadBrushProperty); set => SetValue(UploadBrushProperty, value); }
    public IBrush? DownloadBrush { get => GetValue(DownloadBrushProperty); set => SetValue(DownloadBrushProperty, value); }
    public IBrush? EmptyStateBrush { get => GetValue(EmptyStateBrushProperty); set => SetValue(EmptyStateBrushProperty, value); }
    public string EmptyStateText { get => GetValue(EmptyStateTextProperty); set => SetValue(EmptyStateTextProperty, value); }

    /// <summary>
    /// Rates in bytes per second; the oldest sample drops out once a minute is full.
    /// </summary>
    public void AddSample(double uploadBytesPerSecond, double downloadBytesPerSecond)
    {
        _samples.Enqueue((Math.Max(0, uploadBytesPerSecond), Math.Max(0, downloadBytesPerSecond)));
        while (_samples.Count > Capacity)
        {
            _samples.Dequeue();
        }

        InvalidateVisual();
    }

    public void Clear()
    {
        _samples.Clear();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (Background is { } background)
        {
            context.FillRectangle(background, bounds);
        }

        var gridPen = GridBrush is null ? null : new Pen(GridBrush, 1);
        if (gridPen is not null)
        {
            // Four bands across and one column every ten seconds.
            for (var row = 1; row < 4; row++)
            {
                var y = Math.Round(bounds.Height * row / 4) + 0.5;
                context.DrawLine(gridPen, new Point(0, y), new Point(bounds.Width, y));
            }
            for (var column = 1; column < 6; column++)
            {
                var x = Math.Round(bounds.Width * column / 6) + 0.5;
                context.DrawLine(gridPen, new Point(x, 0), new Point(x, bounds.Height));
            }
        }

        var samples = _samples.ToArray();
        var peak = samples.Length == 0 ? 0 : samples.Max(sample => Math.Max(sample.Upload, sample.Download));
        if (peak <= 0)
        {
            var text = new FormattedText(
                EmptyStateText,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                13,
                EmptyStateBrush ?? Brushes.Gray);
            context.DrawText(text, new Point((bounds.Width - text.Width) / 2, (bounds.Height - text.Height) / 2));
            return;
        }

        DrawSeries(context, UploadBrush, samples.Select(sample => sample.Upload).ToArray(), peak, bounds);
        DrawSeries(context, DownloadBrush, samples.Select(sample => sample.Download).ToArray(), peak, bounds);
    }

    /// <summary>
    /// The newest sample sits on the right edge and older ones move left, one step per second, so a
    /// part-filled minute starts partway across.
    /// </summary>
    private static void DrawSeries(DrawingContext context, IBrush? brush, double[] values, double peak, Rect bounds)
    {
        if (brush is null || values.Length < 2)
        {
            return;
        }

        var step = bounds.Width / (Capacity - 1);
        var top = 4.0;
        var height = Math.Max(0, bounds.Height - top - 2);
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            for (var index = 0; index < values.Length; index++)
            {
                var point = new Point(
                    bounds.Width - (values.Length - 1 - index) * step,
                    top + height * (1 - values[index] / peak));
                if (index == 0)
                {
                    figure.BeginFigure(point, isFilled: false);
                }
                else
                {
                    figure.LineTo(point);
                }
            }
            figure.EndFigure(isClosed: false);
        }

        context.DrawGeometry(null, new Pen(brush, 2), geometry);
    }
}
