/*
 * Draws waveform rows into a ScottPlot multiplot, one subplot per row, and keeps them aligned on a
 * shared time axis. SetPresentationRows, SetLayout and SetSeries rebuild the subplots and refill
 * `_rowChannelIndex`, which maps each row to the channel it shows. The three overlay methods then
 * lay annotations, cursor/selection and measurements over those rows. Each overlay method removes
 * the plottables it added last time, using its own tracking list, before it draws again. The
 * stored theme and presentation policy are reapplied to every rebuilt row. Overlays draw nothing
 * until ApplyTheme has set a theme, and measurement markers find their rows through the row map,
 * so rows should be set before measurements.
 */
using ScottPlot;
using ScottPlot.Plottables;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Manages a ScottPlot <see cref="IMultiplot"/>: one subplot per displayed channel, all sharing one
/// time axis and a single overlay vertical cursor. Rendering technology stays inside this package.
/// </summary>
public sealed class WaveformPlotRenderer
{
    /// <summary>
    /// Alpha values are 0–255 opacities for overlay bands. A selected annotation's duration band
    /// uses the higher value so it stands out from unselected ones.
    /// </summary>
    private const byte DurationBandAlpha = 36;
    private const byte SelectedDurationBandAlpha = 68;
    private const float SelectedMarkerWidth = 2.5f;
    private const int MaxLabelLength = 16;
    private const byte SelectionBandAlpha = 48;
    private const float CursorLineWidth = 1.6f;
    private const float MeasurementMarkerSize = 9f;
    private const float MeasurementConnectorWidth = 1.5f;
    private const float MeasurementBoundaryWidth = 1.4f;
    private const byte MeasurementBandAlpha = 40;
    /// <summary>
    /// Null until ApplyTheme runs. While it is null, every overlay method clears its old plottables
    /// and returns without drawing.
    /// </summary>
    private WaveformTheme? _theme;

    /// <summary>
    /// Whether each row draws its solid dashed or dotted line. Off by default (solid look).
    /// </summary>
    public bool DifferentiateTracesByPattern { get; set; }

    /// <summary>
    /// Opacity of the fill under FilledArea traces. MinimumDisplayScale and MaximumDisplayScale
    /// bound the displayScale accepted by SetPresentationRows, inclusive at both ends.
    /// </summary>
    private const byte FilledAreaAlpha = 40;
    private const double MinimumDisplayScale = 0.5;
    private const double MaximumDisplayScale = 8d;
    /// <summary>
    /// Kept so rows rebuilt later get the same tick counts and minor-grid setting as existing rows.
    /// </summary>
    private WaveformRowPresentationPolicy _presentation;

    /// <summary>
    /// Each entry keeps the owning plot with the plottable, so the next refresh can remove it from
    /// the subplot it was added to.
    /// </summary>
    private readonly List<(Plot Plot, IPlottable Plottable)> _annotationPlottables = new();
    private readonly List<(Plot Plot, IPlottable Plottable)> _interactionPlottables = new();
    private readonly List<(Plot Plot, IPlottable Plottable)> _measurementPlottables = new();

    /// <summary>
    /// One entry per plotted row, in row order: the channel rendered there, or <c>-1</c> for the
    /// "no signal" placeholder row.
    /// </summary>
    private readonly List<int> _rowChannelIndex = new();

    public WaveformPlotRenderer()
    {
        // A default policy used until ApplyPresentationPolicy supplies another.
        _presentation = WaveformRowPresentationPolicy.ForSize(800, 140);
    }

    /// <summary>
    /// Presentation rows are the authority for plot ranges. The raw
    /// <see cref="WaveformSeries"/> never supplies the y-range for a presentation row.
    /// </summary>
    public void SetPresentationRows(
        IMultiplot multiplot,
        IReadOnlyList<WaveformPresentationSeriesRow> rows,
        double viewportStartSeconds,
        double viewportEndSeconds,
        double displayScale = 1)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(rows);
        // Rejects non-finite bounds and empty or reversed windows. For example, start 10 with end
        // 10 throws, and so does start 12 with end 10.
        if (!double.IsFinite(viewportStartSeconds) || !double.IsFinite(viewportEndSeconds) ||
            viewportEndSeconds <= viewportStartSeconds)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportEndSeconds));
        }

        // Accepts scales from 0.5 to 8 inclusive. A scale of 1.25 passes, while 0.4, 9 or NaN
        // throw before any subplot is touched.
        if (!double.IsFinite(displayScale) || displayScale is < MinimumDisplayScale or > MaximumDisplayScale)
        {
            throw new ArgumentOutOfRangeException(nameof(displayScale));
        }

        // Subplots are requested before the loop because GetPlot(index) below indexes into them.
        multiplot.AddPlots(rows.Count);
        _rowChannelIndex.Clear();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var plot = multiplot.Subplots.GetPlot(index);
            // Each row is rebuilt from scratch, and the stored theme is reapplied so rows built
            // after ApplyTheme still match the others.
            plot.Clear();
            if (_theme is not null)
            {
                ApplyTheme(plot, _theme);
            }

            // The y-range comes from the presentation resolver, never from the samples. The
            // baseline is zero pulled into that range and serves as both the fill floor and the
            // stem origin.
            var (rangeMinimum, rangeMaximum) = ResolvePresentationRange(row);
            var baseline = ResolveTraceBaseline(rangeMinimum, rangeMaximum);
            // Draw every filled area under every line in the same row.
            var traceInputs = ResolveTraceInputs(row);
            // A FilledArea series is drawn twice: once here as a fill-only scatter, and again in
            // the loop below as its outline. Empty series are skipped inside AddFilledArea.
            foreach (var input in traceInputs.Where(item => item.Style.DisplayType == ChannelDisplayType.FilledArea))
            {
                AddFilledArea(plot, input.Series, input.Style, baseline);
            }

            foreach (var (series, style) in traceInputs)
            {
                if (series.IsEmpty)
                {
                    continue;
                }

                // The series label goes to the legend only when the row has more than one trace. A
                // single-trace row passes an empty string.
                AddStyledTrace(
                    plot,
                    series,
                    style,
                    baseline,
                    displayScale,
                    traceInputs.Length > 1 ? series.DisplayLabel : string.Empty);
            }

            // Only multi-trace rows label the series colors. A single trace needs no legend.
            plot.Legend.IsVisible = traceInputs.Length > 1;
            plot.Axes.Left.Label.Text = string.Empty;
            // Every row gets the same x window so time lines up vertically across rows.
            plot.Axes.SetLimitsX(viewportStartSeconds, viewportEndSeconds);
            plot.Axes.SetLimitsY(rangeMinimum, rangeMaximum);
            plot.Axes.Bottom.Label.Text = string.Empty;
            plot.Axes.Bottom.TickLabelStyle.IsVisible = false;
            ApplyPresentation(plot, _presentation);
            // An empty row records -1 as a placeholder. A multi-trace row is mapped by the channel
            // the surface shows it as: its active member's, else its first series' channel.
            _rowChannelIndex.Add(row.Series.Count == 0 ? -1 : RepresentativeChannel(row));
        }
    }

    /// <summary>
    /// The active member's channel is used only when that trace exists and one of the row's series
    /// actually carries its channel. Otherwise the first series decides. Measurement overlays
    /// target rows through this value.
    /// </summary>
    private static int RepresentativeChannel(WaveformPresentationSeriesRow row)
    {
        if (row.Presentation.ActiveMemberId is { } member)
        {
            var trace = row.Presentation.Traces.FirstOrDefault(item => item.PresentationId == member);
            if (trace is not null && row.Series.Any(item => item.ChannelIndex == trace.SourceChannelIndex))
            {
                return trace.SourceChannelIndex;
            }
        }

        return row.Series[0].ChannelIndex;
    }

    /// <summary>
    /// Thin wrapper that reduces the resolver's range to a min/max tuple.
    /// </summary>
    private static (double Minimum, double Maximum) ResolvePresentationRange(
        WaveformPresentationSeriesRow row)
    {
        var range = WaveformPresentationRangeResolver.Resolve(row);
        return (range.Minimum, range.Maximum);
    }

    /// <summary>
    /// Traces are grouped by source channel into queues, so series that repeat a channel take that
    /// channel's styles in order. For example, traces (ch3 red, ch3 blue) and series (ch3, ch3,
    /// ch5) resolve to red, blue and Default. A third ch3 series would also get Default once its
    /// queue is drained.
    /// </summary>
    private static TraceRenderInput[] ResolveTraceInputs(WaveformPresentationSeriesRow row)
    {
        var traceOccurrences = row.Presentation.Traces
            .GroupBy(trace => trace.SourceChannelIndex)
            .ToDictionary(
                group => group.Key,
                group => new Queue<WaveformTraceReference>(group));
        return row.Series
            .Select(series =>
            {
                var style = traceOccurrences.TryGetValue(series.ChannelIndex, out var occurrences) &&
                            occurrences.Count > 0
                    ? occurrences.Dequeue().VisualizationStyle
                    : ChannelVisualizationStyle.Default;
                return new TraceRenderInput(series, style);
            })
            .ToArray();
    }

    private sealed record TraceRenderInput(
        WaveformSeries Series,
        ChannelVisualizationStyle Style);

    /// <summary>
    /// Stores the theme for later rebuilds and overlays, then restyles only the subplots that
    /// already exist. Overlays already drawn keep their old colors until their Set method runs
    /// again.
    /// </summary>
    public void ApplyTheme(IMultiplot multiplot, WaveformTheme theme)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        foreach (var plot in multiplot.Subplots.GetPlots())
        {
            ApplyTheme(plot, theme);
        }
    }

    /// <summary>
    /// Stored and applied the same way as the theme: current subplots now, rebuilt rows later.
    /// </summary>
    public void ApplyPresentationPolicy(IMultiplot multiplot, WaveformRowPresentationPolicy presentation)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(presentation);
        _presentation = presentation;
        foreach (var plot in multiplot.Subplots.GetPlots())
        {
            ApplyPresentation(plot, presentation);
        }
    }

    /// <summary>
    /// Replaces whatever is currently drawn with one subplot row per series, stacked in order.
    /// </summary>
    public void SetSeries(IMultiplot multiplot, IReadOnlyList<WaveformSeries> series)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(series);

        // This overload uses WaveformLayout.FromSeries without a viewport, so the layout alone
        // decides the shared x range.
        SetLayout(multiplot, WaveformLayout.FromSeries(series));
    }

    /// <summary>
    /// Replaces rows and horizontal time at once. Use this for every full data load so a presentation
    /// layer can never combine one dataset's rows with another dataset's viewport.
    /// </summary>
    public void SetSeries(
        IMultiplot multiplot,
        IReadOnlyList<WaveformSeries> series,
        double viewportStartSeconds,
        double viewportEndSeconds)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(series);

        SetLayout(multiplot, WaveformLayout.FromSeries(series, viewportStartSeconds, viewportEndSeconds));
    }

    /// <summary>
    /// Replaces whatever is currently drawn with one subplot row per channel of
    /// <paramref name="layout"/>.
    /// </summary>
    public void SetLayout(IMultiplot multiplot, WaveformLayout layout)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(layout);

        // An empty layout leaves the row map empty and requests no subplots, so later measurement
        // lookups find no row.
        if (layout.IsEmpty)
        {
            _rowChannelIndex.Clear();
            multiplot.AddPlots(0);
            return;
        }

        // Unlike SetPresentationRows, this path takes its y-range from the series in ConfigureRow
        // and draws each row as a single trace.
        multiplot.AddPlots(layout.RowCount);
        _rowChannelIndex.Clear();
        for (var index = 0; index < layout.RowCount; index++)
        {
            var row = layout.Rows[index];
            var plot = multiplot.Subplots.GetPlot(index);
            plot.Clear();
            if (_theme is not null)
            {
                ApplyTheme(plot, _theme);
            }

            ConfigureRow(plot, row, layout.SharedXMin, layout.SharedXMax);
            ApplyPresentation(plot, _presentation);
            // Each layout row holds exactly one series, so its channel index maps directly.
            _rowChannelIndex.Add(row.Series.ChannelIndex);
        }
    }

    /// <summary>
    /// Shares the widest left/right axis gutters across rows so data columns stay aligned without reducing
    /// the width of every individual channel.
    /// </summary>
    public WaveformHorizontalDataArea AlignStackedDataRects(
        IMultiplot multiplot,
        float width,
        float height,
        float minimumLeftGutter = 0f)
    {
        // Finds the widest left and right gutters across rows, then locks every row to them.
        ArgumentNullException.ThrowIfNull(multiplot);
        var plots = multiplot.Subplots.GetPlots();
        // With no plots or a non-positive size there is nothing to measure, so the empty area is
        // returned and no sizes are changed.
        if (plots.Length == 0 || width <= 0 || height <= 0)
        {
            return WaveformHorizontalDataArea.Empty;
        }

        foreach (var plot in plots)
        {
            // Earlier locks are released first, otherwise the measuring pass would report the old
            // locked widths instead of what each row's tick labels need.
            plot.Axes.Left.ResetSize();
            plot.Axes.Right.ResetSize();
        }

        // An offscreen render sized to the rounded-up target fills each plot's LastRender, which
        // is where the gutter widths are read from. The surface is discarded afterwards.
        using (var surface = SkiaSharp.SKSurface.Create(
            new SkiaSharp.SKImageInfo(
                (int)Math.Ceiling(width),
                (int)Math.Ceiling(height))))
        {
            multiplot.Render(surface.Canvas, new PixelRect(width, height));
        }

        // The largest gutter wins. For example, rows needing 42 and 58 pixels with a minimum of 50
        // give a left gutter of 58.
        var leftGutter = Math.Max(0f, minimumLeftGutter);
        var rightGutter = 0f;
        foreach (var plot in plots)
        {
            var render = plot.RenderManager.LastRender;
            leftGutter = Math.Max(leftGutter, render.DataRect.Left - render.FigureRect.Left);
            rightGutter = Math.Max(rightGutter, render.FigureRect.Right - render.DataRect.Right);
        }

        foreach (var plot in plots)
        {
            plot.Axes.Left.LockSize(leftGutter);
            plot.Axes.Right.LockSize(rightGutter);
        }

        // The first plot's figure rect anchors the result. With a figure from 0 to 800, a left
        // gutter of 58 and a right gutter of 12, the data area runs from 58 to 788.
        var figure = plots[0].RenderManager.LastRender.FigureRect;
        return new WaveformHorizontalDataArea(
            Left: figure.Left + leftGutter,
            Right: figure.Right - rightGutter);
    }

    public void Clear(IMultiplot multiplot)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        // Tracking lists are emptied without calling Remove because the subplots themselves are
        // dropped by the AddPlots(0) below.
        _annotationPlottables.Clear();
        _interactionPlottables.Clear();
        _measurementPlottables.Clear();
        _rowChannelIndex.Clear();
        multiplot.AddPlots(0);
    }

    /// <summary>
    /// Replaces every annotation onset line (and its optional duration band) on every
    /// plot, colored with the theme's annotation color. Cheap to re-run: it only rebuilds plottables.
    /// </summary>
    public void SetAnnotations(
        IMultiplot multiplot,
        IReadOnlyList<AnnotationOverlay> overlays,
        AnnotationOverlayPresentation? presentation = null)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(overlays);
        // A null presentation falls back to the default mode and selection.
        presentation ??= AnnotationOverlayPresentation.Default;

        // Old annotation plottables are removed before any early return, so the Hidden mode, an
        // empty list or a missing theme all leave the plots bare.
        foreach (var (plot, plottable) in _annotationPlottables)
        {
            plot.Remove(plottable);
        }
        _annotationPlottables.Clear();

        if (_theme is null || overlays.Count == 0 || presentation.Mode == AnnotationOverlayMode.Hidden)
        {
            return;
        }

        var baseColor = ToScottPlot(_theme.Annotation);

        var plots = multiplot.Subplots.GetPlots();
        if (plots.Length == 0)
        {
            return;
        }
        // All rows share the same x limits, so the first plot's limits give the visible window
        // used to choose which labels fit.
        var visibleX = plots[0].Axes.GetLimits();
        // Labels are chosen only in MarkersAndLabels mode. Any other visible mode gets an empty
        // set, so lines draw without text.
        var sourceIdsNeedingLabels = presentation.Mode != AnnotationOverlayMode.MarkersAndLabels
            ? new HashSet<int>()
            : AnnotationLabelCollisionPolicy.SelectLabelSources(
                overlays,
                visibleX.Left,
                visibleX.Right,
                presentation.SelectedSourceIndex);

        // OrderBy keeps the input order within each key and moves the selected annotation to the
        // end, so it is added last and drawn over the others.
        var orderedOverlays = overlays
            .OrderBy(x => x.SourceIndex == presentation.SelectedSourceIndex ? 1 : 0)
            .ToArray();

        for (var plotIndex = 0; plotIndex < plots.Length; plotIndex++)
        {
            var plot = plots[plotIndex];
            // Labels go only on the first row so the same text is not repeated on every channel.
            var isFirstPlot = plotIndex == 0;
            foreach (var overlay in orderedOverlays)
            {
                var isSelectedMarker = overlay.SourceIndex == presentation.SelectedSourceIndex;
                if (overlay.IsDurationEvent)
                {
                    // A true interval is a vertical region with edges at onset and offset. Keep it under
                    // the marker so the onset remains the dominant point reference.
                    var durationBand = plot.Add.HorizontalSpan(
                        overlay.OnsetSeconds,
                        overlay.EndSeconds,
                        isSelectedMarker
                            ? baseColor.WithAlpha(SelectedDurationBandAlpha)
                            : baseColor.WithAlpha(DurationBandAlpha));
                    _annotationPlottables.Add((plot, durationBand));
                }

                // Selected markers are solid and 2.5 wide. Unselected user annotations are dotted
                // and other annotations dashed, both 1 wide.
                var line = plot.Add.VerticalLine(
                    overlay.OnsetSeconds,
                    isSelectedMarker ? SelectedMarkerWidth : 1,
                    baseColor,
                    isSelectedMarker
                        ? LinePattern.Solid
                        : overlay.IsUserAnnotation
                            ? LinePattern.Dotted
                            : LinePattern.Dashed);
                line.ExcludeFromLegend = true;
                if (isFirstPlot && sourceIdsNeedingLabels.Contains(overlay.SourceIndex))
                {
                    // Long annotation text is cut to MaxLabelLength characters by Shorten.
                    line.LabelText = Shorten(overlay.Text);
                    line.LabelFontColor = ToScottPlot(_theme.Axis);
                    line.LabelBackgroundColor = ToScottPlot(_theme.Background);
                    line.LabelBorderColor = baseColor;
                }

                _annotationPlottables.Add((plot, line));
            }
        }
    }

    /// <summary>
    /// Replaces the cursor/selection overlays drawn on every plot. The selection band goes in
    /// first so the cursor line always draws on top of it when they overlap.
    /// </summary>
    public void SetInteractionOverlays(IMultiplot multiplot, InteractionOverlays overlays)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(overlays);

        foreach (var (plot, plottable) in _interactionPlottables)
        {
            plot.Remove(plottable);
        }
        _interactionPlottables.Clear();

        // Old overlays are removed first, so an empty overlay set or a missing theme clears the
        // cursor and selection.
        if (_theme is null || overlays.IsEmpty)
        {
            return;
        }

        var cursorColor = ToScottPlot(_theme.Cursor);
        var selectionColor = ToScottPlot(_theme.Selection).WithAlpha(SelectionBandAlpha);
        // The band and the line are added to every row, so the cursor runs through the whole
        // stack. The .Value reads are guarded by the matching Has checks.
        foreach (var plot in multiplot.Subplots.GetPlots())
        {
            if (overlays.HasSelection)
            {
                var selectionBand = plot.Add.HorizontalSpan(
                    overlays.SelectionStartSeconds.Value,
                    overlays.SelectionEndSeconds.Value,
                    selectionColor);
                _interactionPlottables.Add((plot, selectionBand));
            }

            if (overlays.HasCursor)
            {
                var cursorLine = plot.Add.VerticalLine(
                    overlays.CursorSeconds.Value,
                    CursorLineWidth,
                    cursorColor,
                    LinePattern.Solid);
                cursorLine.ExcludeFromLegend = true;
                _interactionPlottables.Add((plot, cursorLine));
            }
        }
    }

    /// <summary>
    /// Replaces the measurement overlays drawn on every plot. The boundaries remain coordinates,
    /// not plottable endpoint handles.
    /// </summary>
    public void SetMeasurementOverlays(IMultiplot multiplot, MeasurementOverlays overlays)
    {
        ArgumentNullException.ThrowIfNull(multiplot);
        ArgumentNullException.ThrowIfNull(overlays);

        foreach (var (plot, plottable) in _measurementPlottables)
        {
            plot.Remove(plottable);
        }
        _measurementPlottables.Clear();

        // Clearing happens before this early return for the same reason as the other overlay
        // methods.
        if (_theme is null || overlays.IsEmpty)
        {
            return;
        }

        var measurement = ToScottPlot(_theme.Measurement);
        var band = measurement.WithAlpha(MeasurementBandAlpha);
        var plots = multiplot.Subplots.GetPlots();

        // The shaded band and the two boundary lines are shown independently: band edges come from
        // BandStart/BandEnd, while boundaries sit at the raw start and end times.
        if (overlays.Span is { } span)
        {
            foreach (var plot in plots)
            {
                if (span.HasBand)
                {
                    var spanVisual = plot.Add.HorizontalSpan(
                        span.BandStartSeconds,
                        span.BandEndSeconds,
                        band);
                    _measurementPlottables.Add((plot, spanVisual));
                }

                if (span.StartBoundaryVisible)
                {
                    AddMeasurementBoundary(plot, span.RawStartSeconds, measurement);
                }

                if (span.EndBoundaryVisible)
                {
                    AddMeasurementBoundary(plot, span.RawEndSeconds, measurement);
                }
            }
        }

        if (overlays.Connector is { } connector)
        {
            // The connector is drawn only on the row showing its channel. If no row shows that
            // channel it is skipped silently.
            var row = RowForChannel(connector.ChannelIndex);
            if (row >= 0)
            {
                var plot = plots[row];
                // A two-point scatter with markers hidden draws the dotted segment between the
                // measured samples.
                var line = plot.Add.Scatter(
                    new[] { connector.StartTimeSeconds, connector.EndTimeSeconds },
                    new[] { connector.StartAmplitude, connector.EndAmplitude });
                line.Color = measurement;
                line.LineWidth = MeasurementConnectorWidth;
                line.LinePattern = LinePattern.Dotted;
                line.MarkerSize = 0;
                line.LegendText = string.Empty;
                _measurementPlottables.Add((plot, line));
            }
        }

        foreach (var measurementPoint in overlays.Points)
        {
            // Points whose channel has no row are skipped, the same as for the connector.
            var row = RowForChannel(measurementPoint.ChannelIndex);
            if (row < 0)
            {
                continue;
            }

            var plot = plots[row];
            var marker = plot.Add.Scatter(
                new[] { measurementPoint.TimeSeconds },
                new[] { measurementPoint.Amplitude });
            marker.Color = measurement;
            marker.MarkerSize = MeasurementMarkerSize;
            // A point with ordinal 2 gets a square and every other ordinal gets a diamond, which
            // tells the two ends of a measurement apart.
            marker.MarkerShape = measurementPoint.Ordinal == 2
                ? MarkerShape.FilledSquare
                : MarkerShape.FilledDiamond;
            marker.LineWidth = 0;
            marker.LegendText = string.Empty;
            _measurementPlottables.Add((plot, marker));
        }
    }

    private void AddMeasurementBoundary(Plot plot, double xSeconds, ScottPlot.Color color)
    {
        var line = plot.Add.VerticalLine(
            xSeconds,
            MeasurementBoundaryWidth,
            color,
            LinePattern.Dotted);
        line.ExcludeFromLegend = true;
        _measurementPlottables.Add((plot, line));
    }

    /// <summary>
    /// Returns the first row showing the channel, or -1 when none does. The -1 placeholder rows can
    /// never match a real channel.
    /// </summary>
    private int RowForChannel(int channelIndex) => _rowChannelIndex.IndexOf(channelIndex);

    /// <summary>
    /// Trims, then keeps at most MaxLabelLength characters including the ellipsis. For example,
    /// "Sleep spindle onset marker" (26 chars) becomes "Sleep spindle o…" (15 characters plus the
    /// ellipsis).
    /// </summary>
    private static string Shorten(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= MaxLabelLength ? trimmed : trimmed[..(MaxLabelLength - 1)] + "…";
    }

    /// <summary>
    /// Draws a single-series row with a fixed 2-pixel line that ignores display scaling. An empty
    /// series still gets axes and limits.
    /// </summary>
    private void ConfigureRow(Plot plot, WaveformLayoutRow row, double sharedXMin, double sharedXMax)
    {
        var series = row.Series;
        if (!series.IsEmpty)
        {
            var scatter = plot.Add.Scatter(series.XArray, series.YArray);
            scatter.Color = ToScottPlot(series.Color);
            scatter.LineWidth = 2;
            scatter.LinePattern = PatternFor(series.ChannelIndex);
            scatter.MarkerSize = 0;
            scatter.LegendText = string.Empty;
        }
        plot.Axes.Left.Label.Text = string.Empty;

        plot.Axes.SetLimitsX(sharedXMin, sharedXMax);

        // A series-supplied effective range takes priority. Otherwise ChannelScaleMapper derives
        // the y limits from the series.
        if (series.EffectiveRange is { } presentationExtent)
        {
            plot.Axes.SetLimitsY(presentationExtent.Minimum, presentationExtent.Maximum);
        }
        else
        {
            var presentation = ChannelScaleMapper.Map(series);
            plot.Axes.SetLimitsY(presentation.RangeMin, presentation.RangeMax);
        }

        plot.Axes.Bottom.Label.Text = string.Empty;
        plot.Axes.Bottom.TickLabelStyle.IsVisible = false;
    }

    /// <summary>
    /// Math.Abs keeps negative indices in the 0–2 range. For example, -1 % 3 is -1, which maps to
    /// Dashed; 5 maps to Dotted and 6 to Solid.
    /// </summary>
    private ScottPlot.LinePattern PatternFor(int stableIndex)
    {
        if (!DifferentiateTracesByPattern)
        {
            return ScottPlot.LinePattern.Solid;
        }

        return Math.Abs(stableIndex % 3) switch
        {
            1 => ScottPlot.LinePattern.Dashed,
            2 => ScottPlot.LinePattern.Dotted,
            _ => ScottPlot.LinePattern.Solid
        };
    }

    /// <summary>
    /// Row baseline for the plotted presentation amplitude range. The row already has this range
    /// clamped before drawing, so retain an explicit baseline inside that range rather than
    /// depending on the axis expander to include zero.
    /// </summary>
    internal static double ResolveTraceBaseline(double rangeMinimum, double rangeMaximum)
    {
        // Returns zero for non-finite or empty ranges, otherwise zero clamped into the range. For
        // example, (-50, 100) gives 0, (10, 40) gives 10 and (-30, -5) gives -5.
        if (!double.IsFinite(rangeMinimum) || !double.IsFinite(rangeMaximum) ||
            rangeMaximum <= rangeMinimum)
        {
            return 0d;
        }

        return Math.Clamp(0d, rangeMinimum, rangeMaximum);
    }

    private static void AddFilledArea(
        Plot plot,
        WaveformSeries series,
        ChannelVisualizationStyle style,
        double baseline)
    {
        if (series.IsEmpty)
        {
            return;
        }

        // Line width is zero, so this scatter contributes only the translucent fill down to the
        // baseline. The outline comes from AddStyledTrace.
        var lineColor = ResolveTraceColor(series, style);
        var scatter = plot.Add.Scatter(series.XArray, series.YArray);
        scatter.Color = lineColor;
        scatter.LineWidth = 0;
        scatter.MarkerSize = 0;
        scatter.FillY = true;
        scatter.FillYValue = baseline;
        // Reuses the trace color's RGB with the fixed fill alpha, so custom and theme colors shade
        // the same way.
        scatter.FillYColor = new ScottPlot.Color(lineColor.R, lineColor.G, lineColor.B, FilledAreaAlpha);
        scatter.LegendText = string.Empty;
    }

    private Scatter AddStyledTrace(
        Plot plot,
        WaveformSeries series,
        ChannelVisualizationStyle style,
        double baseline,
        double displayScale,
        string legendText)
    {
        // Impulse stems replace the sample arrays with the separated stem geometry. Every other
        // type plots the samples directly.
        var xs = series.XArray;
        var ys = series.YArray;
        if (style.DisplayType == ChannelDisplayType.ImpulseStem)
        {
            (xs, ys) = CreateImpulseGeometry(series, baseline);
        }

        var scatter = plot.Add.Scatter(xs, ys);
        var color = ResolveTraceColor(series, style);
        // Style widths are scaled for the display. For example, a 1.5 line width at scale 2
        // becomes 3 pixels.
        var lineWidth = ScaleToPixels(style.LineWidth, displayScale);
        var pointSize = ScaleToPixels(style.PointSize, displayScale);
        scatter.Color = color;
        scatter.LineWidth = UsesLine(style.DisplayType) ? lineWidth : 0;
        scatter.LinePattern = PatternFor(series.ChannelIndex);
        // A series with exactly one sample always shows a marker, even for line-only types,
        // because a lone point has no segment to draw.
        scatter.MarkerSize = UsesMarker(style.DisplayType) || series.Length == 1 ? pointSize : 0;
        scatter.MarkerShape = MarkerFor(style.DisplayType);
        // The marker outline uses the line width, which sets the stroke of cross markers.
        scatter.MarkerLineWidth = lineWidth;
        // Step traces hold each value horizontally until the next sample. All other types connect
        // samples straight.
        scatter.ConnectStyle = style.DisplayType == ChannelDisplayType.Step
            ? ConnectStyle.StepHorizontal
            : ConnectStyle.Straight;
        scatter.LegendText = legendText;
        return scatter;
    }

    /// <summary>
    /// FilledArea counts as a line type so its outline is drawn over the fill. Point-only types are
    /// absent and draw with zero line width.
    /// </summary>
    private static bool UsesLine(ChannelDisplayType displayType) => displayType is
        ChannelDisplayType.Line or ChannelDisplayType.LineWithCirclePoints or
        ChannelDisplayType.Step or ChannelDisplayType.FilledArea or ChannelDisplayType.ImpulseStem or
        ChannelDisplayType.LineWithCrossPoints;

    private static bool UsesMarker(ChannelDisplayType displayType) =>
        displayType is ChannelDisplayType.CirclePoints or ChannelDisplayType.LineWithCirclePoints or
        ChannelDisplayType.CrossPoints or ChannelDisplayType.LineWithCrossPoints;

    /// <summary>
    /// Cross shapes are used only by the two cross types. Everything else falls to a filled circle.
    /// </summary>
    private static MarkerShape MarkerFor(ChannelDisplayType displayType) => displayType switch
    {
        ChannelDisplayType.CirclePoints or ChannelDisplayType.LineWithCirclePoints => MarkerShape.FilledCircle,
        ChannelDisplayType.CrossPoints or ChannelDisplayType.LineWithCrossPoints => MarkerShape.Cross,
        ChannelDisplayType.ImpulseStem => MarkerShape.FilledCircle,
        _ => MarkerShape.FilledCircle
    };

    /// <summary>
    /// A custom style color is fully opaque and overrides the series color. Otherwise the series'
    /// own color is used.
    /// </summary>
    private static ScottPlot.Color ResolveTraceColor(
        WaveformSeries series,
        ChannelVisualizationStyle style) =>
        style.Color.IsCustom
            ? new ScottPlot.Color(style.Color.Red, style.Color.Green, style.Color.Blue, 255)
            : ToScottPlot(series.Color);

    /// <summary>
    /// Falls back to the unscaled value when the product is non-finite or too large for a float.
    /// </summary>
    private static float ScaleToPixels(double deviceIndependentValue, double displayScale)
    {
        var value = deviceIndependentValue * displayScale;
        return double.IsFinite(value) && value <= float.MaxValue
            ? (float)value : (float)deviceIndependentValue;
    }

    /// <summary>
    /// Separated zero crossings form an impulse without creating the polygon sides that a filled line would.
    /// </summary>
    private static (double[] Xs, double[] Ys) CreateImpulseGeometry(WaveformSeries series, double baseline)
    {
        // Three points per sample: the baseline, the sample value, and a NaN pair that separates
        // each stem from the next. For example, samples (0, 5) and (0.1, -2) with baseline 0 give
        // xs [0, 0, NaN, 0.1, 0.1, NaN] and ys [0, 5, NaN, 0, -2, NaN]. The checked multiply
        // throws on overflow instead of wrapping.
        var xs = new double[checked(series.Length * 3)];
        var ys = new double[xs.Length];
        for (var index = 0; index < series.Length; index++)
        {
            var offset = index * 3;
            xs[offset] = series.XArray[index];
            xs[offset + 1] = series.XArray[index];
            xs[offset + 2] = double.NaN;
            ys[offset] = baseline;
            ys[offset + 1] = series.YArray[index];
            ys[offset + 2] = double.NaN;
        }

        return (xs, ys);
    }

    /// <summary>
    /// Figure and data backgrounds share one color, so there is no visible frame between the axes
    /// area and the plot area.
    /// </summary>
    private void ApplyTheme(Plot plot, WaveformTheme theme)
    {
        plot.FigureBackground.Color = ToScottPlot(theme.Background);
        plot.DataBackground.Color = ToScottPlot(theme.Background);
        plot.Grid.MajorLineColor = ToScottPlot(theme.GridMajor);
        plot.Grid.MinorLineColor = ToScottPlot(theme.GridMinor);
        plot.Axes.Color(ToScottPlot(theme.Axis));
    }

    private static void ApplyPresentation(Plot plot, WaveformRowPresentationPolicy presentation)
    {
        plot.Axes.Bottom.TickGenerator.MaxTickCount = presentation.MaximumTimeTickCount;
        plot.Axes.Left.TickGenerator.MaxTickCount = presentation.MaximumAmplitudeTickCount;
        // A width of zero hides minor grid lines when the policy turns them off.
        plot.Grid.MinorLineWidth = presentation.ShowMinorGrid ? 0.5f : 0f;
    }

    private static ScottPlot.Color ToScottPlot(WaveformColor color) =>
        new(color.Red, color.Green, color.Blue);
}
