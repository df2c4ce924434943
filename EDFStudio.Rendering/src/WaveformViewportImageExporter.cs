/*
 * Turns waveform rows or series into PNG or JPEG bytes by drawing them off-screen with ScottPlot
 * and SkiaSharp. The snapshot overloads pass their fields to RenderPresentationRows, while the
 * raw-series overload takes a similar path of its own. Each path validates its inputs, builds a
 * new WaveformPlotRenderer and Multiplot, applies the theme, fills the subplots and labels each
 * left axis. It then sets up the time axis on the last subplot and hands off to Finish, which
 * sizes, draws and encodes the image. Each call builds its own renderer and plot, so calls share
 * no state.
 */
using ScottPlot;
using SkiaSharp;
using System.Linq;

namespace EDFStudio.Rendering;

public static class WaveformViewportImageExporter
{
    /// <summary>
    /// Both bounds are inclusive and apply to width and height alike: 64×8000 passes, while a width
    /// of 63 throws before any surface is allocated.
    /// </summary>
    public const int MinDimension = 64;
    public const int MaxDimension = 8000;

    /// <summary>
    /// PNG gets quality 100. Quality is range-checked only in the JPEG overload.
    /// </summary>
    public static byte[] RenderPng(
        WaveformViewportSnapshot snapshot,
        int width,
        int height)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return RenderPresentationRows(
            snapshot.Rows,
            snapshot.StartSeconds,
            snapshot.EndSeconds,
            snapshot.Theme,
            width,
            height,
            SKEncodedImageFormat.Png,
            100,
            snapshot.TimeAxis,
            snapshot.RenderingProvenance,
            snapshot.DifferentiateTracesByPattern);
    }

    /// <summary>
    /// The quality is checked before any rendering work, so an out-of-range value such as 0 fails
    /// fast.
    /// </summary>
    public static byte[] RenderJpeg(
        WaveformViewportSnapshot snapshot,
        int width,
        int height,
        int quality = 92)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ValidateQuality(quality);
        return RenderPresentationRows(
            snapshot.Rows,
            snapshot.StartSeconds,
            snapshot.EndSeconds,
            snapshot.Theme,
            width,
            height,
            SKEncodedImageFormat.Jpeg,
            quality,
            snapshot.TimeAxis,
            snapshot.RenderingProvenance,
            snapshot.DifferentiateTracesByPattern);
    }

    /// <summary>
    /// Without a snapshot there is no provenance title, the time axis falls back to Elapsed, and
    /// trace patterns stay off.
    /// </summary>
    public static byte[] RenderPng(
        IReadOnlyList<WaveformPresentationSeriesRow> rows,
        double startSeconds,
        double endSeconds,
        WaveformTheme theme,
        int width,
        int height)
    {
        return RenderPresentationRows(rows, startSeconds, endSeconds, theme, width, height, SKEncodedImageFormat.Png, 100);
    }

    /// <summary>
    /// Left-axis labels here are the series' DisplayLabel values with no calibration range added.
    /// An empty list still returns a themed blank image of the requested size.
    /// </summary>
    public static byte[] RenderPng(
        IReadOnlyList<WaveformSeries> series,
        double startSeconds,
        double endSeconds,
        WaveformTheme theme,
        int width,
        int height)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(theme);
        ValidateDimensions(width, height);

        var renderer = new WaveformPlotRenderer();
        var multiplot = new Multiplot();
        renderer.ApplyTheme(multiplot, theme);

        if (series.Count > 0)
        {
            renderer.SetSeries(multiplot, series, startSeconds, endSeconds);

            var plots = multiplot.Subplots.GetPlots();
            // The loop stops at the shorter of the two lengths, so a subplot count that differs
            // from the series count never indexes past either array.
            for (var index = 0; index < plots.Length && index < series.Count; index++)
            {
                plots[index].Axes.Left.Label.Text = series[index].DisplayLabel;
            }

            EnableBottomTimeAxis(plots);
        }

        return Finish(renderer, multiplot, theme, width, height);
    }

    private static void ValidateDimensions(int width, int height)
    {
        if (width is < MinDimension or > MaxDimension)
            throw new ArgumentOutOfRangeException(nameof(width), width, $"Width must be in [{MinDimension}, {MaxDimension}].");
        if (height is < MinDimension or > MaxDimension)
            throw new ArgumentOutOfRangeException(nameof(height), height, $"Height must be in [{MinDimension}, {MaxDimension}].");
    }

    private static void ValidateQuality(int quality)
    {
        if (quality is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(quality), quality, "JPEG quality must be in [1, 100].");
    }

    private static byte[] RenderPresentationRows(
        IReadOnlyList<WaveformPresentationSeriesRow> rows,
        double startSeconds,
        double endSeconds,
        WaveformTheme theme,
        int width,
        int height,
        SKEncodedImageFormat format,
        int quality,
        WaveformTimeAxisContext? timeAxis = null,
        WaveformViewportProvenance? provenance = null,
        bool differentiateTracesByPattern = false)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(theme);
        ValidateDimensions(width, height);

        // Rows with no series are dropped before layout, so subplot i matches preparedRows[i], not
        // rows[i]. For series counts [2, 0, 1], two subplots are drawn, and an unlabelled second
        // one becomes "Channel 2".
        var preparedRows = rows.Where(row => row.Series.Count > 0).ToArray();
        var renderer = new WaveformPlotRenderer { DifferentiateTracesByPattern = differentiateTracesByPattern };
        var multiplot = new Multiplot();
        renderer.ApplyTheme(multiplot, theme);
        if (preparedRows.Length > 0)
        {
            renderer.SetPresentationRows(multiplot, preparedRows, startSeconds, endSeconds, 1d);
            var plots = multiplot.Subplots.GetPlots();
            for (var index = 0; index < plots.Length && index < preparedRows.Length; index++)
            {
                plots[index].Axes.Left.Label.Text = RowLabel(preparedRows[index], index);
            }

            // Only the top subplot gets the provenance summary as its title.
            if (provenance is not null)
            {
                plots[0].Title(provenance.Summary);
            }

            EnableBottomTimeAxis(plots, timeAxis ?? WaveformTimeAxisContext.Elapsed);
        }

        return Finish(renderer, multiplot, theme, width, height, format, quality);
    }

    /// <summary>
    /// A group row is named by its trimmed GroupLabel, and any other row by its first series'
    /// trimmed ChannelLabel. A blank name falls back to a 1-based "Group n" or "Channel n". The
    /// compact calibration range is then appended after " · ". The filter in RenderPresentationRows
    /// ensures Series[0] exists.
    /// </summary>
    private static string RowLabel(WaveformPresentationSeriesRow row, int index)
    {
        var name = row.Presentation.IsGroup
            ? string.IsNullOrWhiteSpace(row.Presentation.GroupLabel) ? $"Group {index + 1}" : row.Presentation.GroupLabel.Trim()
            : string.IsNullOrWhiteSpace(row.Series[0].ChannelLabel) ? $"Channel {index + 1}" : row.Series[0].ChannelLabel.Trim();
        var calibration = ChartCalibrationPresenter.ForRow(row, "");
        return $"{name} · {calibration.CompactRange}";
    }

    /// <summary>
    /// Only the last subplot gets a time-axis label and visible tick labels. In
    /// ActiveChannelSamples mode the label reads "Sample index (basis)"; every other mode uses
    /// ModeLabel. Tick text always comes from the context's Format.
    /// </summary>
    private static void EnableBottomTimeAxis(Plot[] plots, WaveformTimeAxisContext? timeAxis = null)
    {
        if (plots.Length == 0)
        {
            return;
        }

        var bottom = plots[^1];
        var context = timeAxis ?? WaveformTimeAxisContext.Elapsed;
        bottom.Axes.Bottom.Label.Text = context.Mode == WaveformTimeDisplayMode.ActiveChannelSamples
            ? "Sample index (" + context.BasisLabel + ")"
            : context.ModeLabel;
        bottom.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic
        {
            LabelFormatter = context.Format
        };
        bottom.Axes.Bottom.TickLabelStyle.IsVisible = true;
    }

    private static byte[] Finish(
        WaveformPlotRenderer renderer,
        Multiplot multiplot,
        WaveformTheme theme,
        int width,
        int height,
        SKEncodedImageFormat format = SKEncodedImageFormat.Png,
        int quality = 100)
    {
        // Data rects are aligned for the final pixel size before drawing, so the stacked subplots
        // share the same left and right plot edges.
        renderer.AlignStackedDataRects(multiplot, width, height, 0f);
        var info = new SKImageInfo(width, height);
        using var surface = SKSurface.Create(info);
        // Clearing first paints the theme background behind everything the plot leaves uncovered.
        surface.Canvas.Clear(ToSkia(theme.Background));
        multiplot.Render(surface.Canvas, new PixelRect(width, height));
        using var image = surface.Snapshot();
        using var data = image.Encode(format, quality);
        return data.ToArray();
    }

    /// <summary>
    /// The three-component SKColor constructor makes the colour fully opaque.
    /// </summary>
    private static SKColor ToSkia(WaveformColor color) => new(color.Red, color.Green, color.Blue);
}
