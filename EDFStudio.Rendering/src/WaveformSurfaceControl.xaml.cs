/*
 * Displays waveform rows as a stacked, scrollable ScottPlot multiplot and turns WPF mouse, wheel
 * and keyboard input into zoom, pan, channel activation, amplitude fit, measurement and region
 * adjustment requests, which it raises as events. SetSeries and SetPresentationRows rebuild
 * _series, and every pointer lookup treats that list as parallel to the subplot order.
 * UpdateStackGeometry sizes the canvas and defers restoring the scroll position. AlignAndRefresh
 * converts the renderer's pixel data area to DIPs for the WPF overlays drawn over the plot. Each
 * gesture keeps its own state object, holds mouse capture while active, and is cancelled on
 * capture loss, window deactivation or unload.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EDFStudio.Core.Workspace;
using ScottPlot;
using ScottPlot.WPF;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace EDFStudio.Rendering;

public partial class WaveformSurfaceControl : UserControl, IWaveformSurface
{
    /// <summary>
    /// Wheel delta reported for one detent of a standard mouse wheel. Deltas are divided by this
    /// with integer division, so 240 gives 2 notches and anything below 120 in magnitude gives 0.
    /// </summary>
    private const int WheelDeltaPerNotch = 120;
    private readonly WaveformPlotRenderer _renderer = new();
    private readonly PanGestureState _pan = new();
    private readonly WaveformClickGestureState _click = new();
    /// <summary>
    /// Tracks a region measurement being dragged across the plot while the interaction mode is
    /// MeasureRegion.
    /// </summary>
    private readonly MeasurementGestureState _measure = new();
    /// <summary>
    /// A second, independent gesture state used only for dragging the region boundary and body
    /// thumbs, so a thumb drag never collides with a plot measurement drag.
    /// </summary>
    private readonly MeasurementGestureState _regionAdjustment = new();
    /// <summary>
    /// Last overlays handed in by the owner. Its Span drives where the region adjustment thumbs sit
    /// and whether they are shown at all.
    /// </summary>
    private MeasurementOverlays _measurementOverlays = MeasurementOverlays.Empty;
    /// <summary>
    /// One representative series per visible row, in row order. Row lookups index this list by
    /// subplot index, so it must stay in step with what the renderer placed in the multiplot.
    /// </summary>
    private IReadOnlyList<WaveformSeries> _series = Array.Empty<WaveformSeries>();
    /// <summary>
    /// Presentation rows parallel to _series when SetPresentationRows was used; empty after
    /// SetSeries, which turns off the presentation-only paths (wheel targets, member-aware
    /// activation, row calibration).
    /// </summary>
    private IReadOnlyList<WaveformPresentationSeriesRow> _presentationRows = Array.Empty<WaveformPresentationSeriesRow>();
    private IReadOnlyList<AnnotationOverlay> _annotationOverlays = Array.Empty<AnnotationOverlay>();
    private AnnotationOverlayPresentation _annotationPresentation = AnnotationOverlayPresentation.Default;
    /// <summary>
    /// Zero-row geometry until the first layout, so the row and offset queries have something valid
    /// to work against before data arrives.
    /// </summary>
    private WaveformStackGeometry _stackGeometry = WaveformStackGeometry.Create(0, 0, WaveformStackGeometry.NormalMinimumRowHeight);
    private WaveformTimeAxisContext _timeAxis = WaveformTimeAxisContext.Elapsed;
    private Window? _hostWindow;
    private const double AnnotationHitTestPixels = 5.0;
    /// <summary>
    /// Channel the owner declared active through SetActiveChannel. It is kept across data changes
    /// and by Clear, and may name a channel that is not currently shown.
    /// </summary>
    private int? _activeChannelIndex;
    /// <summary>
    /// Channel that keyboard navigation acts on. NormalizeFocusedChannel moves it back onto a
    /// visible row whenever the row set changes.
    /// </summary>
    private int? _focusedChannelIndex;
    /// <summary>
    /// Horizontal extent of the plot's data area in device-independent units. It is empty until a
    /// valid layout exists, and the region thumb maths and overlay placement depend on it.
    /// </summary>
    private WaveformHorizontalDataArea _dataAreaDips = WaveformHorizontalDataArea.Empty;
    /// <summary>
    /// Visible time window in seconds. Pixel-to-time conversions divide by its width, so code that
    /// converts checks that end is after start first.
    /// </summary>
    private double _windowStartSeconds;
    private double _windowEndSeconds;
    /// <summary>
    /// Number of rows intersecting the scroll viewport. It is recomputed after scrolls and layout,
    /// and ViewportChanged fires only when the number changes.
    /// </summary>
    private int _viewportChartCount;
    private WaveformDisplayPreferences _displayPreferences = WaveformDisplayPreferences.Default;
    /// <summary>
    /// Label gutter width actually in use: either auto-fitted to the labels or the manual
    /// preference, clamped to the preference bounds.
    /// </summary>
    private double _effectiveLabelGutterWidth = WaveformDisplayPreferences.DefaultLabelGutterWidth;
    /// <summary>
    /// Which thumb part (start, body or end) the current region adjustment moves. AdjustmentArgs
    /// reads it when building each event.
    /// </summary>
    private EDFStudio.Core.Measurements.RegionAdjustmentPart _adjustmentPart;
    /// <summary>
    /// Boundary time at the moment a thumb drag began. Each update reports origin plus the
    /// accumulated pixel offset converted to seconds.
    /// </summary>
    private double _adjustmentOriginSeconds;
    /// <summary>
    /// Horizontal pixels accumulated over DragDelta calls since the drag started. It is reset to
    /// zero at each drag start.
    /// </summary>
    private double _adjustmentPixels;
    private WaveformInteractionMode _interactionMode;

    public event EventHandler<WaveformWheelZoomEventArgs>? WheelZoomRequested;
    public event EventHandler<WaveformPanEventArgs>? PanStarted;
    public event EventHandler<WaveformPanEventArgs>? PanUpdated;
    public event EventHandler? PanFinished;
    public event EventHandler<WaveformChannelActivationEventArgs>? ChannelActivationRequested;
    public event EventHandler<WaveformAmplitudeScaleEventArgs>? FitVisibleAmplitudeRequested;
    public event EventHandler<WaveformMeasurementPointEventArgs>? MeasurementPointRequested;
    public event EventHandler<WaveformMeasurementRegionEventArgs>? MeasurementRegionStarted;
    public event EventHandler<WaveformMeasurementRegionEventArgs>? MeasurementRegionUpdated;
    public event EventHandler<WaveformMeasurementRegionEventArgs>? MeasurementRegionCompleted;
    public event EventHandler? MeasurementGestureCancelled;
    public event EventHandler<WaveformRegionAdjustmentEventArgs>? RegionAdjustmentStarted;
    public event EventHandler<WaveformRegionAdjustmentEventArgs>? RegionAdjustmentUpdated;
    public event EventHandler<WaveformRegionAdjustmentEventArgs>? RegionAdjustmentCompleted;
    public event EventHandler? RegionAdjustmentCancelled;
    public event EventHandler? ViewportChanged;
    public event EventHandler<WaveformDisplayPreferencesChangedEventArgs>? DisplayPreferencesChanged;
    public int ViewportChartCount => _viewportChartCount;

    public WaveformInteractionMode InteractionMode
    {
        get => _interactionMode;
        set
        {
            // Setting the same mode again leaves any gesture in progress untouched.
            if (_interactionMode == value)
            {
                return;
            }
            // A measurement drag in progress belongs to the old mode, so it is ended and its
            // cancellation raised before the mode changes.
            CancelMeasurementGesture();
            _interactionMode = value;
            if (value != WaveformInteractionMode.Navigate)
            {
                // The hover time guide is only drawn in Navigate mode, so leaving that mode
                // removes it at once instead of waiting for the next mouse move.
                HideHoverGuide();
            }
        }
    }

    public WaveformSurfaceControl()
    {
        InitializeComponent();
        // ScottPlot's own mouse handling is turned off; every pan, zoom and click below is
        // interpreted here and passed to the owner as events.
        Plot.UserInputProcessor.IsEnabled = false;
        Plot.MouseWheel += OnPlotMouseWheel;
        // Registered with handledEventsToo set to true so this handler still runs when the plot
        // control has already marked the press as handled.
        Plot.AddHandler(UIElement.MouseLeftButtonDownEvent, new WpfMouseButtonEventHandler(OnPlotMouseLeftButtonDown), true);
        Plot.AddHandler(UIElement.MouseRightButtonDownEvent, new WpfMouseButtonEventHandler(OnPlotMouseRightButtonDown), true);
        Plot.MouseMove += OnPlotMouseMove;
        Plot.MouseLeave += OnPlotMouseLeave;
        // Release is taken on the tunnelling preview event, again including handled events, so a
        // gesture can finish even when another handler consumes the bubbling up event.
        Plot.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new WpfMouseButtonEventHandler(OnPlotMouseLeftButtonUp), true);
        Plot.LostMouseCapture += OnPlotLostMouseCapture;
        Plot.PreviewKeyDown += OnPlotPreviewKeyDown;
        Plot.GotKeyboardFocus += OnPlotGotKeyboardFocus;
        Plot.LostKeyboardFocus += OnPlotLostKeyboardFocus;
        // Each thumb carries its part in Tag, so one set of handlers serves all three.
        HookRegionThumb(RegionStartThumb, EDFStudio.Core.Measurements.RegionAdjustmentPart.Start);
        HookRegionThumb(RegionBodyThumb, EDFStudio.Core.Measurements.RegionAdjustmentPart.Body);
        HookRegionThumb(RegionEndThumb, EDFStudio.Core.Measurements.RegionAdjustmentPart.End);
        LabelGutterResizeThumb.DragDelta += OnLabelGutterDragDelta;
        LabelGutterResizeThumb.KeyDown += OnLabelGutterKeyDown;
        // Viewport size changes alter row heights, so the stack is rebuilt around the row
        // currently anchored at the top.
        WaveformScrollViewer.SizeChanged += OnViewportSizeChanged;
        WaveformScrollViewer.ScrollChanged += OnWaveformScrollChanged;
        WaveformCanvas.SizeChanged += OnCanvasSizeChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Asks the renderer to line up the data rectangles of all subplots in physical pixels, then
    /// stores the same area in DIPs for the WPF overlays. Example: at 150% scaling a 600 DIP plot
    /// is passed as 900 pixels, and a returned left edge of 150 pixels becomes 100 DIPs.
    /// </summary>
    private void AlignAndRefresh()
    {
        var area = WaveformHorizontalDataArea.Empty;
        var scale = VisualTreeHelper.GetDpi(this);
        // Before the first layout the plot has no size. The area then stays empty, which hides the
        // ruler and region thumbs further down.
        if (Plot.ActualWidth > 0 && Plot.ActualHeight > 0)
        {
            area = _renderer.AlignStackedDataRects(
                Plot.Multiplot,
                (float)(Plot.ActualWidth * scale.DpiScaleX),
                (float)(Plot.ActualHeight * scale.DpiScaleY),
                (float)(CurrentPresentation().MinimumLeftGutterWidth * scale.DpiScaleX));
        }

        // The ruler takes the pixel area and the scale, and divides by the scale itself.
        UpdateTimeRuler(area, scale.DpiScaleX);
        _dataAreaDips = area.IsValid
            ? new WaveformHorizontalDataArea(
                area.Left / (float)scale.DpiScaleX,
                area.Right / (float)scale.DpiScaleX)
            : WaveformHorizontalDataArea.Empty;
        // The region thumbs are placed from _dataAreaDips, so they are repositioned only after it
        // has been updated.
        UpdateRegionAdjustmentOverlay();

        Refresh();
    }

    private void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The anchor is captured from the old geometry before UpdateStackGeometry replaces it, so
        // the same row can be put back at the top.
        var anchor = CaptureScrollAnchor();
        UpdateStackGeometry(anchor, WaveformScrollViewer.VerticalOffset);
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A canvas resize changes the indicator widths and the presentation policy, which depends
        // on plot width. Labels and the data area alignment are then redone in that order.
        UpdateRowIndicators();
        _renderer.ApplyPresentationPolicy(Plot.Multiplot, CurrentPresentation());
        UpdateRowLabels();
        AlignAndRefresh();
    }

    public void ApplyTheme(WaveformTheme theme)
    {
        _renderer.ApplyTheme(Plot.Multiplot, theme);
        AlignAndRefresh();
    }

    public void SetTimeAxis(WaveformTimeAxisContext context)
    {
        _timeAxis = context ?? throw new ArgumentNullException(nameof(context));
        AlignAndRefresh();
    }

    public void SetDisplayPreferences(WaveformDisplayPreferences preferences)
    {
        // Preferences are normalised before comparison, so two requests that normalise to the same
        // values cause no work.
        var normalized = (preferences ?? throw new ArgumentNullException(nameof(preferences))).Normalize();
        if (_displayPreferences == normalized)
        {
            return;
        }

        // Only the pattern flag requires rebuilding the plotted traces. Other preference changes
        // affect sizing and labels alone.
        var patternChanged = _displayPreferences.DifferentiateTracesByPattern != normalized.DifferentiateTracesByPattern;
        var anchor = CaptureScrollAnchor();
        var fallbackOffset = WaveformScrollViewer.VerticalOffset;
        _displayPreferences = normalized;
        _renderer.DifferentiateTracesByPattern = normalized.DifferentiateTracesByPattern;
        if (patternChanged)
        {
            // Presentation rows are preferred when present, because in that case _series holds
            // only one representative series per row and would lose the row's other traces.
            if (_presentationRows.Count > 0)
            {
                var scale = VisualTreeHelper.GetDpi(this);
                _renderer.SetPresentationRows(Plot.Multiplot, _presentationRows, _windowStartSeconds, _windowEndSeconds, scale.DpiScaleX);
            }
            else if (_series.Count > 0)
            {
                _renderer.SetSeries(Plot.Multiplot, _series, _windowStartSeconds, _windowEndSeconds);
            }
        }

        // Label width and row height may both change with the preferences, so the gutter is
        // recomputed before the stack geometry that depends on the presentation policy.
        UpdateEffectiveLabelWidth();
        UpdateStackGeometry(anchor, fallbackOffset);
        AlignAndRefresh();
    }

    public void SetSeries(IReadOnlyList<WaveformSeries> series, double viewportStartSeconds, double viewportEndSeconds)
    {
        var anchor = CaptureScrollAnchor();
        var fallbackOffset = WaveformScrollViewer.VerticalOffset;
        // Records whether the active channel had a row before the update, so the new data can tell
        // when it has just become visible.
        var hadActiveRow = _activeChannelIndex is { } activeIndex
            && RowForChannel(activeIndex) >= 0;
        // A null list is treated as no rows.
        _series = series ?? Array.Empty<WaveformSeries>();
        // Plain series have no presentation rows, so the row-indexed presentation lookups fall
        // back to plain channel behaviour.
        _presentationRows = Array.Empty<WaveformPresentationSeriesRow>();
        _windowStartSeconds = viewportStartSeconds;
        _windowEndSeconds = viewportEndSeconds;
        UpdateEffectiveLabelWidth();
        // The hover guide shows a time for the old window, so it is hidden until the pointer moves
        // again.
        HideHoverGuide();
        _renderer.SetSeries(Plot.Multiplot, _series, viewportStartSeconds, viewportEndSeconds);
        // Focus is repaired after _series changes and before geometry, because UpdateStackGeometry
        // refreshes the automation text from the focused row.
        NormalizeFocusedChannel();
        UpdateStackGeometry(anchor, fallbackOffset);
        // When the active channel has just appeared in the rows it becomes the focused row.
        // Scrolling it into view waits for Loaded priority so the new canvas height and row
        // geometry are in effect first.
        if (!hadActiveRow && _activeChannelIndex is { } activeFromAuthority && RowForChannel(activeFromAuthority) >= 0)
        {
            _focusedChannelIndex = activeFromAuthority;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => BringChannelIntoView(activeFromAuthority));
        }
        AlignAndRefresh();
    }

    public void SetPresentationRows(
        IReadOnlyList<WaveformPresentationSeriesRow> rows,
        double viewportStartSeconds,
        double viewportEndSeconds)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Rows with no series cannot be plotted, so they are dropped before anything else. The
        // remaining order defines the row and subplot order.
        var orderedRows = rows.Where(row => row.Series.Count > 0).ToArray();
        var anchor = CaptureScrollAnchor();
        var fallbackOffset = WaveformScrollViewer.VerticalOffset;
        var hadActiveRow = _activeChannelIndex is { } activeIndex && RowForChannel(activeIndex) >= 0;
        _presentationRows = orderedRows;
        // Picks the series that represents each row. It is the series whose channel matches the
        // source channel of the row's active trace; if there is no active member or no match, it
        // is the row's first series.
        _series = orderedRows.Select(row =>
        {
            if (row.Presentation.ActiveMemberId is { } member)
            {
                var trace = row.Presentation.Traces.FirstOrDefault(item => item.PresentationId == member);
                // When no trace has the active member id, trace is null and the comparison is
                // against null, so no series matches and the first series is used.
                var active = row.Series.FirstOrDefault(item => item.ChannelIndex == trace?.SourceChannelIndex);
                if (active is not null)
                {
                    return active;
                }
            }

            return row.Series[0];
        }).ToArray();
        UpdateEffectiveLabelWidth();
        _windowStartSeconds = viewportStartSeconds;
        _windowEndSeconds = viewportEndSeconds;
        HideHoverGuide();
        // The presentation renderer takes the horizontal DPI scale in addition to the time window.
        var scale = VisualTreeHelper.GetDpi(this);
        _renderer.SetPresentationRows(Plot.Multiplot, orderedRows, viewportStartSeconds, viewportEndSeconds, scale.DpiScaleX);
        NormalizeFocusedChannel();
        UpdateStackGeometry(anchor, fallbackOffset);
        if (!hadActiveRow && _activeChannelIndex is { } activeChannel && RowForChannel(activeChannel) >= 0)
        {
            _focusedChannelIndex = activeChannel;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => BringChannelIntoView(activeChannel));
        }
        AlignAndRefresh();
    }

    public void SetActiveChannel(int? channelIndex)
    {
        // Re-applying the same active channel still repositions the indicators, which may be stale
        // after a layout change, but does not scroll.
        if (_activeChannelIndex == channelIndex)
        {
            UpdateRowIndicators();
            return;
        }
        _activeChannelIndex = channelIndex;
        // The new active channel becomes the keyboard focus row only when it is currently shown;
        // otherwise focus stays where it was.
        if (channelIndex is { } activeIndex && RowForChannel(activeIndex) >= 0)
        {
            _focusedChannelIndex = activeIndex;
            // Scrolls now against the current geometry and again once layout has settled, in case
            // geometry is rebuilt before the first scroll takes effect.
            BringChannelIntoView(activeIndex);
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => BringChannelIntoView(activeIndex));
        }
        UpdateRowIndicators();
        UpdateRowAutomation();
        UpdateRowLabels();
    }

    public void SetAnnotations(IReadOnlyList<AnnotationOverlay> annotations)
    {
        // The stored list is reused when the presentation changes, so it is kept even though the
        // renderer was already given it.
        _annotationOverlays = annotations ?? Array.Empty<AnnotationOverlay>();
        _renderer.SetAnnotations(Plot.Multiplot, _annotationOverlays, _annotationPresentation);
        Refresh();
    }

    public void SetAnnotationPresentation(AnnotationOverlayPresentation presentation)
    {
        _annotationPresentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
        _renderer.SetAnnotations(Plot.Multiplot, _annotationOverlays, _annotationPresentation);
        // A hidden annotation layer must not leave a tooltip describing an annotation that is no
        // longer drawn.
        if (_annotationPresentation.Mode == AnnotationOverlayMode.Hidden)
        {
            ClearAnnotationTooltip();
        }
        Refresh();
    }

    public void SetInteractionOverlays(InteractionOverlays overlays)
    {
        // Interaction overlays are not stored here; a null value draws the empty set.
        _renderer.SetInteractionOverlays(Plot.Multiplot, overlays ?? InteractionOverlays.Empty);
        Refresh();
    }

    public void SetMeasurementOverlays(MeasurementOverlays overlays)
    {
        _measurementOverlays = overlays ?? MeasurementOverlays.Empty;
        _renderer.SetMeasurementOverlays(Plot.Multiplot, _measurementOverlays);
        // The thumbs follow the measurement span, so they are repositioned whenever the overlays
        // change.
        UpdateRegionAdjustmentOverlay();
        Refresh();
    }

    private void HookRegionThumb(Thumb thumb, EDFStudio.Core.Measurements.RegionAdjustmentPart part)
    {
        thumb.Tag = part;
        thumb.DragStarted += OnRegionThumbDragStarted;
        thumb.DragDelta += OnRegionThumbDragDelta;
        thumb.DragCompleted += OnRegionThumbDragCompleted;
        thumb.PreviewKeyDown += OnRegionThumbKeyDown;
        thumb.LostMouseCapture += OnRegionThumbLostMouseCapture;
    }

    /// <summary>
    /// Shows the start, body and end thumbs over a finished measurement span, mapped from seconds
    /// to DIPs across the data area. The thumbs are hidden for no span, a draft span, an invalid
    /// data area or an empty time window.
    /// </summary>
    private void UpdateRegionAdjustmentOverlay()
    {
        var span = _measurementOverlays.Span;
        if (span is null || span.IsDraft || !_dataAreaDips.IsValid || _windowEndSeconds <= _windowStartSeconds)
        {
            RegionAdjustmentOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        var width = _dataAreaDips.Width;
        // Maps a time to an x position, clamped to the window so an edge outside it pins to the
        // side of the data area. Example: data left 100, width 800, window 10–20 s, time 12.5 s
        // gives 100 + 0.25 × 800 = 300.
        double X(double time) => _dataAreaDips.Left +
            (Math.Clamp(time, _windowStartSeconds, _windowEndSeconds) - _windowStartSeconds) /
            (_windowEndSeconds - _windowStartSeconds) * width;
        // The body spans the band times, while the start and end thumbs sit on the raw boundary
        // times, centred on them by subtracting half their width.
        var start = X(span.BandStartSeconds);
        var end = X(span.BandEndSeconds);
        RegionAdjustmentOverlay.Visibility = Visibility.Visible;
        RegionAdjustmentOverlay.Width = ActualWidth;
        // Height comes from the visible viewport rather than the full canvas, with a minimum of 34
        // DIPs.
        RegionAdjustmentOverlay.Height = Math.Max(34, WaveformScrollViewer.ViewportHeight);
        Canvas.SetLeft(RegionBodyThumb, start);
        Canvas.SetTop(RegionBodyThumb, 0);
        // At least one DIP wide, so a zero-length band still has a grabbable body.
        RegionBodyThumb.Width = Math.Max(1, end - start);
        Canvas.SetLeft(RegionStartThumb, X(span.RawStartSeconds) - RegionStartThumb.Width / 2);
        Canvas.SetTop(RegionStartThumb, 0);
        Canvas.SetLeft(RegionEndThumb, X(span.RawEndSeconds) - RegionEndThumb.Width / 2);
        Canvas.SetTop(RegionEndThumb, 0);
        RegionStartThumb.Visibility = span.StartBoundaryVisible ? Visibility.Visible : Visibility.Collapsed;
        RegionEndThumb.Visibility = span.EndBoundaryVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRegionThumbDragStarted(object sender, DragStartedEventArgs e)
    {
        // A drag starts only from a tagged thumb over a finished span, and only if the adjustment
        // state accepts it. Whether the mouse is currently captured is passed in for that
        // decision.
        if (sender is not Thumb thumb ||
            thumb.Tag is not EDFStudio.Core.Measurements.RegionAdjustmentPart part ||
            _measurementOverlays.Span is not { IsDraft: false } span ||
            !_regionAdjustment.TryBegin(Mouse.Captured is not null))
        {
            return;
        }
        _adjustmentPart = part;
        _adjustmentPixels = 0;
        // The end thumb measures from the raw end time. The start and body thumbs both measure
        // from the raw start time.
        _adjustmentOriginSeconds = part == EDFStudio.Core.Measurements.RegionAdjustmentPart.End
            ? span.RawEndSeconds
            : span.RawStartSeconds;
        RegionAdjustmentStarted?.Invoke(this, AdjustmentArgs(_adjustmentOriginSeconds));
    }

    private void OnRegionThumbDragDelta(object sender, DragDeltaEventArgs e)
    {
        // Deltas arriving after the adjustment ended, or with no valid data area, are ignored
        // rather than divided by a zero width.
        if (!_regionAdjustment.IsActive || !_dataAreaDips.IsValid)
        {
            return;
        }
        // Offsets are summed from the drag origin rather than applied to the previous target, so
        // rounding does not build up. Example: 40 px over an 800 DIP area showing 10 s moves the
        // boundary 0.5 s.
        _adjustmentPixels += e.HorizontalChange;
        var target = _adjustmentOriginSeconds +
            _adjustmentPixels / _dataAreaDips.Width * (_windowEndSeconds - _windowStartSeconds);
        RegionAdjustmentUpdated?.Invoke(this, AdjustmentArgs(target));
    }

    private void OnRegionThumbDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // End reports whether an adjustment was active; a drag already cancelled by Escape or
        // capture loss raises nothing further.
        if (!_regionAdjustment.End())
        {
            return;
        }
        if (e.Canceled)
        {
            RegionAdjustmentCancelled?.Invoke(this, EventArgs.Empty);
            return;
        }
        var target = _adjustmentOriginSeconds +
            _adjustmentPixels / _dataAreaDips.Width * (_windowEndSeconds - _windowStartSeconds);
        RegionAdjustmentCompleted?.Invoke(this, AdjustmentArgs(target));
    }

    private void OnRegionThumbKeyDown(object sender, KeyEventArgs e)
    {
        // Escape only matters while a drag is in progress; otherwise the key goes through to the
        // arrow handling below.
        if (e.Key == Key.Escape && _regionAdjustment.IsActive)
        {
            CancelRegionAdjustment();
            e.Handled = true;
            return;
        }
        // Arrow keys move the focused thumb's boundary without a mouse drag, but only over a
        // finished span and with a valid data area for the pixel conversion.
        if (sender is not Thumb thumb ||
            thumb.Tag is not EDFStudio.Core.Measurements.RegionAdjustmentPart part ||
            e.Key is not (Key.Left or Key.Right) ||
            _measurementOverlays.Span is not { IsDraft: false } span ||
            !_dataAreaDips.IsValid)
        {
            return;
        }
        var origin = part == EDFStudio.Core.Measurements.RegionAdjustmentPart.End
            ? span.RawEndSeconds
            : span.RawStartSeconds;
        // One key press moves the boundary by one DIP's worth of time, or ten with Shift. Example:
        // 800 DIPs showing 8 s gives 0.01 s per press, 0.1 s with Shift.
        var direction = e.Key == Key.Left ? -1 : 1;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            direction *= 10;
        }
        var target = origin + direction /
            _dataAreaDips.Width * (_windowEndSeconds - _windowStartSeconds);
        _adjustmentPart = part;
        // A key press is reported as a complete start, update and complete sequence, so listeners
        // handle it exactly like a one-step drag.
        RegionAdjustmentStarted?.Invoke(this, AdjustmentArgs(origin));
        RegionAdjustmentUpdated?.Invoke(this, AdjustmentArgs(target));
        RegionAdjustmentCompleted?.Invoke(this, AdjustmentArgs(target));
        e.Handled = true;
    }

    /// <summary>
    /// The Control flag is read from the live keyboard state each time an event is built, so it
    /// reflects the modifier at that moment, not at drag start.
    /// </summary>
    private WaveformRegionAdjustmentEventArgs AdjustmentArgs(double seconds) =>
        new(_adjustmentPart, seconds, (Keyboard.Modifiers & ModifierKeys.Control) != 0);

    private void OnRegionThumbLostMouseCapture(object sender, MouseEventArgs e)
    {
        // The check is deferred to Input priority, so a drag that completes normally ends the
        // adjustment first and a capture that is immediately re-taken does not cancel it.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (_regionAdjustment.IsActive && Mouse.Captured is null)
            {
                CancelRegionAdjustment();
            }
        });
    }

    public void CancelRegionAdjustment()
    {
        // Ends the adjustment and gives up any capture this surface holds; the cancelled event is
        // raised only when an adjustment was actually running.
        var wasActive = _regionAdjustment.End();
        ReleaseOwnedCaptureIfAny();
        if (wasActive)
        {
            RegionAdjustmentCancelled?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Clear()
    {
        // Resets the data, window, focus and overlays. The active channel, display preferences,
        // theme and interaction mode are kept.
        CancelRegionAdjustment();
        _measurementOverlays = MeasurementOverlays.Empty;
        _series = Array.Empty<WaveformSeries>();
        _presentationRows = Array.Empty<WaveformPresentationSeriesRow>();
        _windowStartSeconds = 0;
        _windowEndSeconds = 0;
        _focusedChannelIndex = null;
        HideHoverGuide();
        _renderer.Clear(Plot.Multiplot);
        RowLabelOverlay.Children.Clear();
        SharedTimeRulerCanvas.Children.Clear();
        SharedTimeRuler.Visibility = Visibility.Collapsed;
        // A null anchor with offset 0 rebuilds the empty stack scrolled to the top.
        UpdateStackGeometry(null, 0);
        Refresh();
    }

    public void Refresh() => Plot.Refresh();

    // -- Stacked layout, viewport and scroll-preservation geometry -------

    private WaveformScrollAnchor? CaptureScrollAnchor() =>
        WaveformScrollAnchoring.Capture(
            _series.Select(item => item.ChannelIndex).ToArray(),
            _stackGeometry,
            WaveformScrollViewer.VerticalOffset);

    /// <summary>
    /// Rebuilds row geometry from the viewport height, the density preference and the row count,
    /// then restores the scroll position from the anchor, or from fallbackOffset when the anchor
    /// cannot be placed.
    /// </summary>
    private void UpdateStackGeometry(WaveformScrollAnchor? anchor, double fallbackOffset)
    {
        var viewport = WaveformScrollViewer.ViewportHeight;
        // Before the scroll viewer has laid out, ViewportHeight can be zero or not finite, so its
        // actual height is used instead, never below zero.
        if (!double.IsFinite(viewport) || viewport <= 0)
        {
            viewport = Math.Max(0, WaveformScrollViewer.ActualHeight);
        }
        var rowHeight = WaveformDisplaySizing.MinimumRowHeight(
            _displayPreferences.Density,
            viewport,
            _series.Count);
        var geometry = WaveformStackGeometry.Create(_series.Count, viewport, rowHeight);
        var orderedIndices = _series.Select(item => item.ChannelIndex).ToArray();
        // The target offset is computed against the new geometry now but applied later, once the
        // canvas has its new height.
        var targetOffset = WaveformScrollAnchoring.Restore(
            anchor,
            orderedIndices,
            geometry,
            fallbackOffset);
        _stackGeometry = geometry;
        // Setting the canvas height gives the scroll viewer the new extent; offsets beyond the old
        // extent can only be reached after this is laid out.
        WaveformCanvas.Height = geometry.ContentHeight;
        _renderer.ApplyPresentationPolicy(Plot.Multiplot, CurrentPresentation());
        UpdateRowIndicators();
        UpdateRowLabels();
        UpdateRowAutomation();
        // Runs after layout at Loaded priority, and not at all if the control has been unloaded in
        // the meantime. The scroll restore is followed by indicator, alignment and viewport count
        // updates that depend on the scrolled position.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!IsLoaded)
            {
                return;
            }
            WaveformScrollViewer.ScrollToVerticalOffset(targetOffset);
            UpdateRowIndicators();
            AlignAndRefresh();
            UpdateViewportCount();
        });
        // The count is also updated at once, so listeners see the new row total without waiting
        // for the deferred pass.
        UpdateViewportCount();
    }

    private void OnWaveformScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateViewportCount();

    private void UpdateViewportCount()
    {
        var count = _stackGeometry.IntersectingRowCount(WaveformScrollViewer.VerticalOffset);
        if (count == _viewportChartCount)
        {
            return;
        }
        _viewportChartCount = count;
        ViewportChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keeps the focused channel if it still has a row. Otherwise it moves to the active channel if
    /// that is shown, then to the first row, and becomes null when there are no rows.
    /// </summary>
    private void NormalizeFocusedChannel()
    {
        if (_focusedChannelIndex is { } existing && RowForChannel(existing) >= 0)
        {
            return;
        }
        _focusedChannelIndex = _activeChannelIndex is { } active && RowForChannel(active) >= 0
            ? active
            : _series.Count > 0 ? _series[0].ChannelIndex : null;
    }

    /// <summary>
    /// Linear search for a channel's row; returns -1 when the channel is not shown.
    /// </summary>
    private int RowForChannel(int channelIndex)
    {
        for (var row = 0; row < _series.Count; row++)
        {
            if (_series[row].ChannelIndex == channelIndex)
            {
                return row;
            }
        }
        return -1;
    }

    private void BringChannelIntoView(int channelIndex)
    {
        var row = RowForChannel(channelIndex);
        // A geometry with a different row count is stale, for example between a data change and
        // its layout, and would scroll to a wrong offset, so nothing happens.
        if (row < 0 || _stackGeometry.RowCount != _series.Count)
        {
            return;
        }
        var target = _stackGeometry.OffsetToReveal(row, WaveformScrollViewer.VerticalOffset);
        WaveformScrollViewer.ScrollToVerticalOffset(target);
    }

    private void UpdateRowIndicators()
    {
        PositionRowIndicator(ActiveRowIndicator, _activeChannelIndex, alwaysVisible: true);
        // The focus outline is shown only while the plot or something inside it has keyboard
        // focus. The active outline is shown whenever its channel has a row.
        PositionRowIndicator(FocusedRowIndicator, _focusedChannelIndex, Plot.IsKeyboardFocusWithin);
    }

    /// <summary>
    /// Policy chosen from plot width, current row height and gutter width. It sets the minimum left
    /// gutter, tick count and related presentation choices.
    /// </summary>
    private WaveformRowPresentationPolicy CurrentPresentation() =>
        WaveformRowPresentationPolicy.ForSize(
            Math.Max(0, Plot.ActualWidth),
            Math.Max(0, _stackGeometry.RowHeight),
            _effectiveLabelGutterWidth);

    private void UpdateEffectiveLabelWidth()
    {
        _effectiveLabelGutterWidth = _displayPreferences.AutoFitLabels
            ? WaveformDisplaySizing.AutoFitLabelWidth(
                _series.Select(item => item.ChannelLabel),
                _displayPreferences.ShowSourceChannelNumber)
            : _displayPreferences.LabelGutterWidth;
        // Auto-fitted and manual widths alike are clamped, so a very long label cannot push the
        // gutter past the maximum.
        _effectiveLabelGutterWidth = Math.Clamp(_effectiveLabelGutterWidth, WaveformDisplayPreferences.MinimumLabelGutterWidth, WaveformDisplayPreferences.MaximumLabelGutterWidth);
    }

    private void OnLabelGutterDragDelta(object sender, DragDeltaEventArgs e)
    {
        // Drag deltas are added to the current effective width, so dragging an auto-fitted gutter
        // starts from its fitted width.
        ApplyManualLabelWidth(_effectiveLabelGutterWidth + e.HorizontalChange);
    }

    private void OnLabelGutterKeyDown(object sender, KeyEventArgs e)
    {
        // Left and Right resize the gutter in 8 DIP steps; other keys are left unhandled.
        var delta = e.Key switch
        {
            Key.Left => -8,
            Key.Right => 8,
            _ => 0
        };
        if (delta == 0)
        {
            return;
        }
        ApplyManualLabelWidth(_effectiveLabelGutterWidth + delta);
        e.Handled = true;
    }

    /// <summary>
    /// Any manual resize turns auto-fit off and records the clamped width. The record comparison
    /// skips the refresh and the event when nothing changes, for example when pushing past the
    /// maximum.
    /// </summary>
    private void ApplyManualLabelWidth(double requestedWidth)
    {
        var width = Math.Clamp(requestedWidth, WaveformDisplayPreferences.MinimumLabelGutterWidth, WaveformDisplayPreferences.MaximumLabelGutterWidth);
        var next = _displayPreferences with { LabelGutterWidth = width, AutoFitLabels = false };
        if (next == _displayPreferences)
        {
            return;
        }
        _displayPreferences = next;
        UpdateEffectiveLabelWidth();
        UpdateRowLabels();
        AlignAndRefresh();
        // Listeners receive the full updated preferences after the control has already applied
        // them.
        DisplayPreferencesChanged?.Invoke(this, new WaveformDisplayPreferencesChangedEventArgs(next));
    }

    /// <summary>
    /// Rebuilds the shared time ruler from scratch: a one-pixel rule across the data width, then a
    /// tick and a centred label for each tick position. The ruler is hidden when there are no rows,
    /// no valid area or no ticks.
    /// </summary>
    private void UpdateTimeRuler(WaveformHorizontalDataArea pixelArea, double dpiScaleX)
    {
        SharedTimeRulerCanvas.Children.Clear();
        if (_series.Count == 0 || !pixelArea.IsValid || !double.IsFinite(dpiScaleX) || dpiScaleX <= 0)
        {
            SharedTimeRuler.Visibility = Visibility.Collapsed;
            return;
        }
        // Pixel edges are converted back to DIPs here because the ruler canvas is laid out in
        // DIPs.
        var layout = WaveformTimeRulerLayout.Create(
            _windowStartSeconds,
            _windowEndSeconds,
            pixelArea.Left / dpiScaleX,
            pixelArea.Right / dpiScaleX,
            CurrentPresentation().MaximumTimeTickCount,
            _timeAxis);
        if (layout.Ticks.Count == 0)
        {
            SharedTimeRuler.Visibility = Visibility.Collapsed;
            return;
        }
        SharedTimeRuler.Visibility = Visibility.Visible;
        AutomationProperties.SetItemStatus(
            SharedTimeRuler,
            $"Visible {_timeAxis.ModeLabel.ToLowerInvariant()} {_timeAxis.Format(_windowStartSeconds)} to {_timeAxis.Format(_windowEndSeconds)}; {_timeAxis.BasisLabel}");
        var rule = new Border { Width = layout.DataWidth, Height = 1 };
        rule.SetResourceReference(Border.BackgroundProperty, "Brush.BorderStrong");
        Canvas.SetLeft(rule, layout.DataLeft);
        Canvas.SetTop(rule, 5);
        SharedTimeRulerCanvas.Children.Add(rule);
        // Absolute clock labels are longer than elapsed-time labels, so they get a wider fixed
        // box.
        var labelWidth = _timeAxis.Mode == WaveformTimeDisplayMode.Absolute ? 180.0 : 108.0;
        var labelMaximum = Math.Max(0, Plot.ActualWidth);
        foreach (var tick in layout.Ticks)
        {
            var marker = new Border { Width = 1, Height = 6 };
            marker.SetResourceReference(Border.BackgroundProperty, "Brush.BorderStrong");
            Canvas.SetLeft(marker, tick.X);
            SharedTimeRulerCanvas.Children.Add(marker);
            var label = new TextBlock
            {
                Text = tick.Label,
                Width = labelWidth,
                TextAlignment = TextAlignment.Center,
                FontSize = 11
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
            AutomationProperties.SetName(label, $"{_timeAxis.ModeLabel} {tick.Label}");
            // Labels are centred on their tick but kept inside the plot width. Example: a 108 DIP
            // label at x = 30 would start at −24 and is pinned to 0.
            Canvas.SetLeft(label, Math.Clamp(tick.X - labelWidth / 2, 0, Math.Max(0, labelMaximum - labelWidth)));
            Canvas.SetTop(label, 9);
            SharedTimeRulerCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Draws a vertical line at the pointer and a badge with the time under it. It is shown only in
    /// Navigate mode with no pan or measurement in progress and the pointer inside a subplot.
    /// </summary>
    private void UpdateHoverGuide(WpfMouseEventArgs e)
    {
        if (_interactionMode != WaveformInteractionMode.Navigate || _pan.IsActive || _measure.IsActive ||
            !TryGetPointerFraction(e, out var fraction))
        {
            HideHoverGuide();
            return;
        }
        // The pointer's fraction across the subplot's x limits is mapped onto the visible window.
        // Example: fraction 0.25 over 40–60 s gives 45 s.
        var time = _windowStartSeconds + fraction * (_windowEndSeconds - _windowStartSeconds);
        if (!double.IsFinite(time))
        {
            HideHoverGuide();
            return;
        }
        var pointerX = e.GetPosition(HoverGuideOverlay).X;
        HoverGuideLine.Height = Math.Max(0, HoverGuideOverlay.ActualHeight);
        Canvas.SetLeft(HoverGuideLine, pointerX);
        Canvas.SetTop(HoverGuideLine, 0);
        // Times before zero are shown as zero.
        HoverTimeText.Text = _timeAxis.Format(Math.Max(0, time));
        // The badge is measured with unbounded space first, so its width is known before deciding
        // which side of the line it goes on.
        HoverTimeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var badgeWidth = HoverTimeBadge.DesiredSize.Width;
        // Placed 8 DIPs right of the pointer when it fits, otherwise 8 DIPs to the left, and never
        // past the overlay's left edge.
        var placeToRight = pointerX + 8 + badgeWidth <= HoverGuideOverlay.ActualWidth;
        var desiredBadgeLeft = placeToRight ? pointerX + 8 : pointerX - badgeWidth - 8;
        var badgeLeft = Math.Max(0, desiredBadgeLeft);
        Canvas.SetLeft(HoverTimeBadge, badgeLeft);
        Canvas.SetTop(HoverTimeBadge, 6);
        HoverGuideLine.Visibility = Visibility.Visible;
        HoverTimeBadge.Visibility = Visibility.Visible;
        // The ruler's automation status follows the pointer while the guide is shown;
        // HideHoverGuide restores the visible range text.
        AutomationProperties.SetItemStatus(SharedTimeRuler, $"Pointer time {HoverTimeText.Text}");
    }

    private void HideHoverGuide()
    {
        HoverGuideLine.Visibility = Visibility.Collapsed;
        HoverTimeBadge.Visibility = Visibility.Collapsed;
        if (_series.Count > 0)
        {
            AutomationProperties.SetItemStatus(
                SharedTimeRuler,
                $"Visible {_timeAxis.ModeLabel.ToLowerInvariant()} {_timeAxis.Format(_windowStartSeconds)} to {_timeAxis.Format(_windowEndSeconds)}; {_timeAxis.BasisLabel}");
        }
    }

    /// <summary>
    /// Rebuilds every row label: the channel name, cut in the middle to fit the gutter, and the
    /// compact calibration range below it. Each label is a clickable border tagged with its source
    /// channel.
    /// </summary>
    private void UpdateRowLabels()
    {
        RowLabelOverlay.Children.Clear();
        RowLabelOverlay.Width = _effectiveLabelGutterWidth;
        LabelGutterResizeThumb.Margin = new Thickness(_effectiveLabelGutterWidth - 4, 0, 0, 0);
        // Labels are positioned from the row geometry, so with stale geometry only the gutter
        // width and resize thumb are updated.
        if (_stackGeometry.RowCount != _series.Count)
        {
            return;
        }
        for (var row = 0; row < _series.Count; row++)
        {
            var series = _series[row];
            var id = series.ChannelIndex;
            var isActive = id == _activeChannelIndex;
            // Rows that have a presentation row use its calibration; plain series use the series'
            // own.
            var presentation = row < _presentationRows.Count
                ? ChartCalibrationPresenter.ForRow(_presentationRows[row])
                : ChartCalibrationPresenter.ForSeries(series);
            var calibration = presentation.CompactRange;
            var channel = string.IsNullOrWhiteSpace(series.ChannelLabel) ? "Unnamed channel" : series.ChannelLabel.Trim();
            // Source channel numbers are shown one-based: channel index 4 labelled "EEG" reads "#5
            // EEG".
            var displayChannel = _displayPreferences.ShowSourceChannelNumber ? $"#{series.ChannelIndex + 1} {channel}" : channel;
            // Rough count of characters that fit the gutter, after 16 DIPs of padding at 7.2 DIPs
            // per character, with at least 3. Example: a 160 DIP gutter gives 144 / 7.2 = 20.
            var maxLabelCharacters = Math.Max(3, (int)Math.Floor((_effectiveLabelGutterWidth - 16) / 7.2));
            var name = new TextBlock
            {
                Text = WaveformDisplaySizing.MiddleEllipsis(displayChannel, maxLabelCharacters),
                TextTrimming = TextTrimming.None,
                TextWrapping = TextWrapping.NoWrap,
                FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextPrimary");
            var units = new TextBlock
            {
                Text = calibration,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 11
            };
            units.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
            var stack = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            stack.Children.Add(name);
            stack.Children.Add(units);
            var accessibleName = $"{displayChannel}; {calibration}";
            // The transparent background makes the whole row label hit-testable, not only its
            // text.
            var label = new Border
            {
                Width = _effectiveLabelGutterWidth,
                Height = _stackGeometry.RowHeight,
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.Transparent,
                Child = stack,
                ToolTip = accessibleName,
                Tag = series.ChannelIndex
            };
            label.MouseLeftButtonDown += OnRowLabelMouseLeftButtonDown;
            label.MouseMove += OnRowLabelMouseMove;
            label.MouseLeftButtonUp += OnRowLabelMouseLeftButtonUp;
            label.LostMouseCapture += OnRowLabelLostMouseCapture;
            AutomationProperties.SetName(label, displayChannel);
            AutomationProperties.SetHelpText(label, accessibleName + ". Click to select this channel.");
            AutomationProperties.SetItemStatus(label, isActive ? "Active channel" : "Visible channel");
            Canvas.SetTop(label, _stackGeometry.TopOfRow(row));
            RowLabelOverlay.Children.Add(label);
        }
    }

    /// <summary>
    /// A press on a row label starts a click, not a pan. It needs Navigate mode, no other gesture
    /// running and successful capture of the label; if the click cannot begin, any capture just
    /// taken is released.
    /// </summary>
    private void OnRowLabelMouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
    {
        if (_interactionMode != WaveformInteractionMode.Navigate || _pan.IsActive || _measure.IsActive || _click.IsActive ||
            sender is not Border label || label.Tag is not int channelIndex)
        {
            return;
        }
        // Keyboard focus moves to the plot, so Up and Down navigation works straight after
        // clicking a label.
        Plot.Focus();
        var position = e.GetPosition(RowLabelOverlay);
        var captured = label.CaptureMouse();
        if (!captured || !_click.TryBegin(channelIndex, position.X, position.Y))
        {
            if (captured)
            {
                label.ReleaseMouseCapture();
            }
            return;
        }
        e.Handled = true;
    }

    private void OnRowLabelMouseMove(object sender, WpfMouseEventArgs e)
    {
        // Only the label that owns the capture feeds the click tracker.
        if (!_click.IsActive || _pan.IsActive || sender is not Border label || !ReferenceEquals(Mouse.Captured, label))
        {
            return;
        }
        // A move with the button no longer down means the release was missed, so the click is
        // dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            CancelPan();
            return;
        }
        var position = e.GetPosition(RowLabelOverlay);
        // Movement is tracked against the system drag distances, so the release can tell a click
        // from a drag.
        _click.Update(
            position.X,
            position.Y,
            SystemParameters.MinimumHorizontalDragDistance,
            SystemParameters.MinimumVerticalDragDistance);
        e.Handled = true;
    }

    private void OnRowLabelMouseLeftButtonUp(object sender, WpfMouseButtonEventArgs e)
    {
        if (!_click.IsActive || _pan.IsActive || sender is not Border label || label.Tag is not int sourceChannelIndex)
        {
            return;
        }
        var position = e.GetPosition(RowLabelOverlay);
        _click.Update(
            position.X,
            position.Y,
            SystemParameters.MinimumHorizontalDragDistance,
            SystemParameters.MinimumVerticalDragDistance);
        // TryComplete decides from the tracked movement and the released label's channel whether
        // the press counts as a click, and gives the channel to activate.
        var clicked = _click.TryComplete(sourceChannelIndex, out var activationChannel);
        if (ReferenceEquals(Mouse.Captured, label))
        {
            label.ReleaseMouseCapture();
        }
        if (clicked)
        {
            ChannelActivationRequested?.Invoke(this, new WaveformChannelActivationEventArgs(activationChannel));
        }
        e.Handled = true;
    }

    private void OnRowLabelLostMouseCapture(object sender, WpfMouseEventArgs e)
    {
        // A label losing capture drops the click only when the shared capture rule says so, given
        // whether the label still holds the capture; a running pan keeps its click tracking.
        if (sender is Border label && !PanGestureState.ShouldCancelForLostCapture(ReferenceEquals(Mouse.Captured, label)))
        {
            return;
        }
        if (!_pan.IsActive)
        {
            _click.Cancel();
        }
    }

    /// <summary>
    /// The alwaysVisible argument acts as a show flag: false collapses the indicator regardless of
    /// the channel.
    /// </summary>
    private void PositionRowIndicator(Border indicator, int? channelIndex, bool alwaysVisible)
    {
        if (!alwaysVisible || channelIndex is not { } channel || _stackGeometry.RowCount == 0)
        {
            indicator.Visibility = Visibility.Collapsed;
            return;
        }
        var row = RowForChannel(channel);
        if (row < 0)
        {
            indicator.Visibility = Visibility.Collapsed;
            return;
        }
        indicator.Width = Math.Max(0, WaveformCanvas.ActualWidth);
        indicator.Height = _stackGeometry.RowHeight;
        Canvas.SetTop(indicator, _stackGeometry.TopOfRow(row));
        indicator.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Gives the plot an automation name and help text describing the focused row, its unit and
    /// whether it is the active channel.
    /// </summary>
    private void UpdateRowAutomation()
    {
        NormalizeFocusedChannel();
        var row = _focusedChannelIndex is { } channel ? RowForChannel(channel) : -1;
        if (row < 0)
        {
            AutomationProperties.SetName(Plot, "Waveform viewport, no visible channels");
            AutomationProperties.SetHelpText(Plot, "No visible waveform channel rows.");
            return;
        }
        var series = _series[row];
        var unitHint = series.HasUnit ? $", unit {series.PhysicalDimension}" : ", unit not specified";
        var activity = series.ChannelIndex == _activeChannelIndex ? "active channel" : "not active";
        AutomationProperties.SetName(Plot, $"{series.ChannelLabel} waveform, row {row + 1} of {_series.Count}");
        AutomationProperties.SetHelpText(
            Plot,
            $"Visible channel {series.ChannelLabel}{unitHint}; {activity}. Use Up and Down to move between visible channel rows.");
    }

    /// <summary>
    /// Drops any click tracking as well as the pan, so a cancelled press cannot later be reported
    /// as a click.
    /// </summary>
    public void CancelPan()
    {
        _click.Cancel();
        FinishPan();
    }

    /// <summary>
    /// Ends the measurement drag and releases owned capture; the cancelled event is raised only
    /// when a measurement was running.
    /// </summary>
    public void CancelMeasurementGesture()
    {
        var wasActive = _measure.End();
        ReleaseOwnedCaptureIfAny();
        if (wasActive)
        {
            MeasurementGestureCancelled?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnPlotPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modified keys are left to other handlers, and with no rows there is nothing to move
        // between.
        if (Keyboard.Modifiers != ModifierKeys.None || _series.Count == 0)
        {
            return;
        }
        // Page keys move by the number of whole rows that fit the viewport. Example: a 600 DIP
        // viewport with 80 DIP rows gives 7.
        var pageStep = _stackGeometry.RowHeight > 0
            ? Math.Max(1, (int)Math.Floor(_stackGeometry.ViewportHeight / _stackGeometry.RowHeight))
            : 1;
        var delta = e.Key switch
        {
            Key.Up => -1,
            Key.Down => 1,
            Key.PageUp => -pageStep,
            Key.PageDown => pageStep,
            _ => 0
        };
        if (delta == 0)
        {
            return;
        }
        var current = _focusedChannelIndex is { } channel ? RowForChannel(channel) : -1;
        // Without a visible focused row navigation starts from the first row; the target is
        // clamped to the first and last rows.
        current = current < 0 ? 0 : current;
        var target = Math.Clamp(current + delta, 0, _series.Count - 1);
        _focusedChannelIndex = _series[target].ChannelIndex;
        BringChannelIntoView(_focusedChannelIndex.Value);
        UpdateRowIndicators();
        UpdateRowAutomation();
        e.Handled = true;
    }

    private void OnPlotGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        NormalizeFocusedChannel();
        UpdateRowIndicators();
        UpdateRowAutomation();
    }

    private void OnPlotLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => UpdateRowIndicators();

    private void FocusRowUnderPointer(WpfMouseEventArgs e)
    {
        // Focuses the row under the pointer. A pointer outside every subplot, or on a subplot with
        // no matching row, changes nothing.
        if (Plot.Multiplot.Subplots.Count == 0)
        {
            return;
        }
        var pixel = Plot.GetPlotPixelPosition(e);
        var hit = Plot.Multiplot.GetPlotAtPixel(pixel);
        if (hit is null)
        {
            return;
        }
        var row = SubplotIndex(hit);
        if (row < 0 || row >= _series.Count)
        {
            return;
        }
        _focusedChannelIndex = _series[row].ChannelIndex;
        UpdateRowIndicators();
        UpdateRowAutomation();
    }

    /// <summary>
    /// Resolves the source channel of the row under the pointer; false when the pointer is over no
    /// subplot or no row.
    /// </summary>
    private bool TryGetChannelIndex(WpfMouseEventArgs e, out int channelIndex)
    {
        channelIndex = -1;
        if (Plot.Multiplot.Subplots.Count == 0)
        {
            return false;
        }
        var pixel = Plot.GetPlotPixelPosition(e);
        var hit = Plot.Multiplot.GetPlotAtPixel(pixel);
        if (hit is null)
        {
            return false;
        }
        var row = SubplotIndex(hit);
        if (row < 0 || row >= _series.Count)
        {
            return false;
        }
        channelIndex = _series[row].ChannelIndex;
        return channelIndex >= 0;
    }

    private void OnPlotMouseWheel(object sender, WpfMouseWheelEventArgs e)
    {
        // Wheel input is swallowed while a region measurement drag runs, so the window cannot
        // change under it.
        if (_measure.IsActive)
        {
            e.Handled = true;
            return;
        }
        // Only rows that come from presentation rows produce a wheel target; with plain series the
        // wheel is left unhandled.
        if (!TryGetWheelTarget(e, out var pointerFraction, out var pointerAmplitude, out var rowId))
        {
            return;
        }
        var notches = e.Delta / WheelDeltaPerNotch;
        if (notches == 0)
        {
            return;
        }
        // Control turns the wheel into a vertical amplitude zoom for that row instead of a time
        // zoom.
        var verticalZoom = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        WheelZoomRequested?.Invoke(
            this,
            new WaveformWheelZoomEventArgs(pointerFraction, pointerAmplitude, notches, rowId, verticalZoom));
        e.Handled = true;
    }

    private void OnPlotMouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
    {
        // The order of checks decides what a press does: an amplitude fit click first, then
        // nothing if a gesture is already running, then a point or region measurement depending on
        // mode, and otherwise a pan.
        HideHoverGuide();
        Plot.Focus();
        FocusRowUnderPointer(e);
        // The policy decides from the interaction mode and click count whether this press fits
        // amplitude. The press then activates the row and, for presentation rows, asks for a fit
        // of that row.
        if (WaveformAmplitudeGesturePolicy.FitsVisibleOnClick(_interactionMode, e.ClickCount) && TryGetChannelIndex(e, out var amplitudeChannel))
        {
            CancelPan();
            var activation = ActivationForPointer(e, amplitudeChannel);
            ChannelActivationRequested?.Invoke(this, activation);
            if (activation.RowId is { } amplitudeRowId)
            {
                FitVisibleAmplitudeRequested?.Invoke(this, new WaveformAmplitudeScaleEventArgs(amplitudeRowId));
            }
            e.Handled = true;
            return;
        }
        if (_pan.IsActive || _measure.IsActive || _click.IsActive) return;
        if (_interactionMode is WaveformInteractionMode.MeasurePoint or WaveformInteractionMode.MeasureTwoPoint)
        {
            if (TryGetMeasurementPoint(e, out var point))
            {
                Keyboard.Focus(Plot);
                // TryGetMeasurementPoint sets the point whenever it returns true, so the
                // null-forgiving operator applies only on that path.
                MeasurementPointRequested?.Invoke(this, point!);
            }
            // Measurement-mode presses are marked handled even when they miss a row, so they never
            // fall through to panning.
            e.Handled = true;
            return;
        }
        if (_interactionMode == WaveformInteractionMode.MeasureRegion)
        {
            BeginRegionGesture(e);
            e.Handled = true;
            return;
        }
        BeginPanGesture(e);
    }

    private void OnPlotMouseRightButtonDown(object sender, WpfMouseButtonEventArgs e)
    {
        // A right press activates the row under the pointer without starting any gesture; presses
        // outside the rows are ignored.
        if (!TryGetChannelIndex(e, out var channelIndex)) return;
        Plot.Focus();
        FocusRowUnderPointer(e);
        ChannelActivationRequested?.Invoke(this, ActivationForPointer(e, channelIndex));
    }

    /// <summary>
    /// A pan needs a time fraction and a row under the pointer. Click tracking starts before
    /// capture, so a press that never moves can still end as a row click.
    /// </summary>
    private void BeginPanGesture(WpfMouseButtonEventArgs e)
    {
        if (!TryGetPointerFraction(e, out var pressedFraction) ||
            !TryGetChannelIndex(e, out var pressedChannelIndex))
        {
            return;
        }
        Keyboard.Focus(Plot);
        var start = e.GetPosition(Plot);
        _click.TryBegin(pressedChannelIndex, start.X, start.Y);
        var captured = Plot.CaptureMouse();
        // If the pan state refuses the start, capture taken here is released. The press stays
        // handled only when click tracking began, so the release can still complete the click.
        if (!_pan.TryBegin(captured))
        {
            if (captured) ReleaseOwnedCaptureIfAny();
            e.Handled = _click.IsActive;
            return;
        }
        PanStarted?.Invoke(this, new WaveformPanEventArgs(pressedFraction));
        e.Handled = true;
    }

    private void BeginRegionGesture(WpfMouseButtonEventArgs e)
    {
        // A region measurement needs a resolvable time and a row. The row is activated before the
        // start event, so listeners see the right channel when the region begins.
        if (!TryGetMeasurementTime(e, out var time) ||
            !TryGetChannelIndex(e, out var pressedChannelIndex))
        {
            return;
        }
        Keyboard.Focus(Plot);
        var captured = Plot.CaptureMouse();
        if (!_measure.TryBegin(captured))
        {
            if (captured)
            {
                ReleaseOwnedCaptureIfAny();
            }
            return;
        }
        ChannelActivationRequested?.Invoke(this, ActivationForPointer(e, pressedChannelIndex));
        MeasurementRegionStarted?.Invoke(this, new WaveformMeasurementRegionEventArgs(time));
    }

    private void OnPlotMouseMove(object sender, WpfMouseEventArgs e)
    {
        // While a region measurement is dragged, moves update its end time, or cancel it when the
        // state helper says the gesture should not continue with the current button state.
        if (_measure.IsActive)
        {
            HideHoverGuide();
            if (PanGestureState.ShouldRecoverOnMove(
                _measure.IsActive,
                e.LeftButton == MouseButtonState.Pressed))
            {
                CancelMeasurementGesture();
                return;
            }
            if (TryGetMeasurementTime(e, out var time))
            {
                MeasurementRegionUpdated?.Invoke(this, new WaveformMeasurementRegionEventArgs(time));
            }
            return;
        }
        // During a pan, moves feed the click tracker first; the view only pans once the pointer
        // crosses the system drag threshold, so small jitter on a click causes no pan.
        if (_pan.IsActive)
        {
            HideHoverGuide();
            var position = e.GetPosition(Plot);
            _click.Update(
                position.X,
                position.Y,
                SystemParameters.MinimumHorizontalDragDistance,
                SystemParameters.MinimumVerticalDragDistance);
            if (PanGestureState.ShouldRecoverOnMove(
                _pan.IsActive,
                e.LeftButton == MouseButtonState.Pressed))
            {
                CancelPan();
                return;
            }
            if (!_click.HasCrossedDragThreshold)
            {
                return;
            }
            if (TryGetPointerFraction(e, out var fraction))
            {
                PanUpdated?.Invoke(this, new WaveformPanEventArgs(fraction));
            }
            return;
        }
        // With no gesture running, moves drive the hover guide and annotation tooltip.
        UpdateHoverGuide(e);
        UpdateAnnotationTooltip(e);
    }

    private void OnPlotMouseLeave(object sender, WpfMouseEventArgs e)
    {
        HideHoverGuide();
        ClearAnnotationTooltip();
        // Leaving the plot drops a pending click, but a pan keeps its click tracking because
        // capture keeps delivering its events.
        if (!_pan.IsActive)
        {
            _click.Cancel();
        }
    }

    /// <summary>
    /// Shows a tooltip with the text of every annotation near the pointer time. Instants match
    /// within the tolerance; duration events match anywhere in their span widened by the tolerance
    /// on each side.
    /// </summary>
    private void UpdateAnnotationTooltip(WpfMouseEventArgs e)
    {
        if (_annotationPresentation.Mode == AnnotationOverlayMode.Hidden ||
            _annotationOverlays.Count == 0 ||
            !TryGetPointerTime(e, out var time, out var secondsPerPixel))
        {
            ClearAnnotationTooltip();
            return;
        }

        // The tolerance is 5 pixels converted to seconds. Example: at 0.01 s per pixel,
        // annotations within 0.05 s of the pointer match.
        var tolerance = secondsPerPixel * AnnotationHitTestPixels;
        List<string>? matches = null;
        foreach (var annotation in _annotationOverlays)
        {
            var contains = annotation.IsDurationEvent
                ? time >= annotation.OnsetSeconds - tolerance && time <= annotation.EndSeconds + tolerance
                : Math.Abs(annotation.OnsetSeconds - time) <= tolerance;
            if (contains && annotation.HasText)
            {
                (matches ??= []).Add(annotation.Text.Trim());
            }
        }
        if (matches is null)
        {
            ClearAnnotationTooltip();
            return;
        }
        var text = string.Join(Environment.NewLine, matches);
        // The tooltip is only assigned when its text changes, so repeated moves over the same
        // annotations do not keep resetting it.
        if (!Equals(Plot.ToolTip, text))
        {
            Plot.ToolTip = text;
        }
    }

    private void ClearAnnotationTooltip()
    {
        if (Plot.ToolTip is not null)
        {
            Plot.ToolTip = null;
        }
    }

    private bool TryGetPointerTime(WpfMouseEventArgs e, out double timeSeconds, out double secondsPerPixel)
    {
        timeSeconds = double.NaN;
        secondsPerPixel = double.NaN;
        var multiplot = Plot.Multiplot;
        if (multiplot.Subplots.Count == 0)
        {
            return false;
        }
        var pixel = Plot.GetPlotPixelPosition(e);
        if (multiplot.GetPlotAtPixel(pixel) is not { } subplot)
        {
            return false;
        }
        var coordinates = subplot.GetCoordinates(pixel);
        timeSeconds = coordinates.X;
        // Seconds per pixel come from the subplot's last render, taken as an absolute value in
        // case the axis runs right to left.
        secondsPerPixel = Math.Abs(subplot.RenderManager.LastRender.UnitsPerPxX);
        return !double.IsNaN(timeSeconds) && !double.IsNaN(secondsPerPixel);
    }

    // A left-button release is authoritative even when the pointer leaves
    // the chart after Mouse.Capture.
    private void OnPlotMouseLeftButtonUp(object sender, WpfMouseButtonEventArgs e)
    {
        if (_measure.IsActive)
        {
            // A release ends a region measurement: it completes at the release time, or cancels
            // when no time can be resolved there, for example outside every subplot.
            if (TryGetMeasurementTime(e, out var time))
            {
                CompleteMeasurementGesture(time);
            }
            else
            {
                CancelMeasurementGesture();
            }
            e.Handled = true;
            return;
        }
        if (!_pan.IsActive && !_click.IsActive) return;
        var position = e.GetPosition(Plot);
        _click.Update(
            position.X,
            position.Y,
            SystemParameters.MinimumHorizontalDragDistance,
            SystemParameters.MinimumVerticalDragDistance);
        // A release away from every row gives a null channel, which TryComplete then judges
        // against the pressed channel.
        int? released = TryGetChannelIndex(e, out var releasedChannelIndex)
            ? releasedChannelIndex
            : null;
        var clicked = _click.TryComplete(released, out var channelIndex);
        // The pan finishes before the click is reported, so the capture is already released when
        // activation listeners run.
        if (_pan.IsActive) FinishPan();
        if (clicked)
        {
            ChannelActivationRequested?.Invoke(this, ActivationForPointer(e, channelIndex));
        }
        e.Handled = true;
    }

    /// <summary>
    /// For presentation rows, activation names the row id and a member: the active member if it is
    /// still among the row's traces, otherwise the first trace, plus that trace's source channel.
    /// Other rows report only the fallback channel.
    /// </summary>
    private WaveformChannelActivationEventArgs ActivationForPointer(WpfMouseEventArgs e, int fallbackSource)
    {
        var pixel = Plot.GetPlotPixelPosition(e);
        var hit = Plot.Multiplot.GetPlotAtPixel(pixel);
        var row = hit is null ? -1 : SubplotIndex(hit);
        if (row < 0 || row >= _presentationRows.Count)
        {
            return new WaveformChannelActivationEventArgs(fallbackSource);
        }

        var presentation = _presentationRows[row];
        var active = presentation.Presentation.ActiveMemberId;
        var member = active is { } activeMember && presentation.Presentation.Traces.Any(trace => trace.PresentationId == activeMember)
            ? activeMember
            : presentation.Presentation.Traces[0].PresentationId;
        return new WaveformChannelActivationEventArgs(
            presentation.Presentation.Traces.First(trace => trace.PresentationId == member).SourceChannelIndex,
            presentation.Presentation.Id,
            member);
    }

    private void CompleteMeasurementGesture(double time)
    {
        // End reports whether the measurement was running; the completed event is raised only in
        // that case.
        var wasActive = _measure.End();
        ReleaseOwnedCaptureIfAny();
        if (wasActive)
        {
            MeasurementRegionCompleted?.Invoke(this, new WaveformMeasurementRegionEventArgs(time));
        }
    }

    private void OnPlotLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture loss cancels both gestures only when the shared rule says so, given whether the
        // plot still holds capture.
        if (!PanGestureState.ShouldCancelForLostCapture(ReferenceEquals(Mouse.Captured, Plot)))
        {
            return;
        }
        CancelPan();
        CancelMeasurementGesture();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Geometry is rebuilt on load, since the viewport height is first known after layout.
        UpdateStackGeometry(CaptureScrollAnchor(), WaveformScrollViewer.VerticalOffset);
        var window = Window.GetWindow(this);
        // Loading again under the same window keeps the existing subscription; a different window
        // swaps it, so only one window's Deactivated event is ever hooked.
        if (ReferenceEquals(window, _hostWindow))
        {
            return;
        }
        if (_hostWindow is not null)
        {
            _hostWindow.Deactivated -= OnHostWindowDeactivated;
        }
        _hostWindow = window;
        if (_hostWindow is not null)
        {
            _hostWindow.Deactivated += OnHostWindowDeactivated;
        }
    }

    /// <summary>
    /// Leaving the window can swallow the button release, so every gesture is cancelled instead of
    /// being left holding capture.
    /// </summary>
    private void OnHostWindowDeactivated(object? sender, EventArgs e)
    {
        CancelPan();
        CancelMeasurementGesture();
        CancelRegionAdjustment();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CancelPan();
        CancelMeasurementGesture();
        CancelRegionAdjustment();
        HideHoverGuide();
        // Unhooking the window event on unload stops the window's event from keeping a reference
        // to this control.
        if (_hostWindow is not null)
        {
            _hostWindow.Deactivated -= OnHostWindowDeactivated;
            _hostWindow = null;
        }
    }

    private void FinishPan()
    {
        // End reports whether a pan was running; PanFinished is raised only in that case.
        var wasActive = _pan.End();
        ReleaseOwnedCaptureIfAny();
        if (wasActive)
        {
            PanFinished?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ReleaseOwnedCaptureIfAny()
    {
        var captured = Mouse.Captured;
        if (captured is null)
        {
            return;
        }
        // Releasing capture wakes the input manager and can synchronously raise routed
        // events, so only a capture held by this surface is released.
        if (!PanGestureState.MayReleaseCapture(
            ReferenceEquals(captured, Plot),
            IsSurfaceDescendant(captured)))
        {
            return;
        }
        captured.ReleaseMouseCapture();
        // Releasing can move capture to another element; if that element also belongs to this
        // surface, capture is cleared completely.
        if (Mouse.Captured is { } remainingCapture &&
            PanGestureState.MayReleaseCapture(
                ReferenceEquals(remainingCapture, Plot),
                IsSurfaceDescendant(remainingCapture)))
        {
            Mouse.Capture(null);
        }
    }

    private bool IsSurfaceDescendant(IInputElement element)
    {
        // True only for visual elements inside this control's visual tree.
        return element is Visual visual && IsAncestorOf(visual);
    }

    /// <summary>
    /// Gives the pointer's x position as a fraction of the hovered subplot's horizontal limits;
    /// false outside all subplots or when the helper cannot normalise it.
    /// </summary>
    private bool TryGetPointerFraction(WpfMouseEventArgs e, out double fraction)
    {
        fraction = double.NaN;
        var multiplot = Plot.Multiplot;
        if (multiplot.Subplots.Count == 0)
        {
            return false;
        }

        var pixel = Plot.GetPlotPixelPosition(e);
        if (multiplot.GetPlotAtPixel(pixel) is not { } subplot)
        {
            return false;
        }

        var limits = subplot.Axes.GetLimits();
        var coordinates = subplot.GetCoordinates(pixel);
        return WaveformPointerMath.TryNormalizeFraction(
            coordinates.X,
            limits.Left,
            limits.Right,
            out fraction);
    }

    private bool TryGetWheelTarget(
        WpfMouseEventArgs e,
        out double pointerFraction,
        out double pointerAmplitude,
        out PresentationItemId rowId)
    {
        pointerFraction = double.NaN;
        pointerAmplitude = double.NaN;
        rowId = default;
        var multiplot = Plot.Multiplot;
        if (multiplot.Subplots.Count == 0 ||
            multiplot.GetPlotAtPixel(Plot.GetPlotPixelPosition(e)) is not { } subplot)
        {
            return false;
        }
        var row = SubplotIndex(subplot);
        if (row < 0 || row >= _presentationRows.Count)
        {
            return false;
        }

        var limits = subplot.Axes.GetLimits();
        // Bottom and top are ordered first, so an inverted y axis still gives a valid range for
        // clamping the pointer amplitude.
        var coordinates = subplot.GetCoordinates(Plot.GetPlotPixelPosition(e));
        var bottom = Math.Min(limits.Bottom, limits.Top);
        var top = Math.Max(limits.Bottom, limits.Top);
        if (!WaveformPointerMath.TryNormalizeFraction(
                coordinates.X,
                limits.Left,
                limits.Right,
                out pointerFraction) ||
            !WaveformPointerMath.TryClampAmplitude(
                coordinates.Y,
                bottom,
                top,
                out pointerAmplitude))
        {
            return false;
        }

        // The target is the presentation row id, not a channel, so zoom acts on the whole row.
        rowId = _presentationRows[row].Presentation.Id;
        return true;
    }

    private bool TryGetMeasurementPoint(
        WpfMouseEventArgs e,
        out WaveformMeasurementPointEventArgs? pointArgs)
    {
        pointArgs = null;
        var multiplot = Plot.Multiplot;
        if (multiplot.Subplots.Count == 0)
        {
            return false;
        }
        var pixel = Plot.GetPlotPixelPosition(e);
        if (multiplot.GetPlotAtPixel(pixel) is not { } subplot)
        {
            return false;
        }
        var row = SubplotIndex(subplot);
        if (row < 0 || row >= _series.Count)
        {
            return false;
        }
        var series = _series[row];
        var limits = subplot.Axes.GetLimits();
        var coordinates = subplot.GetCoordinates(pixel);
        // The helper turns the pointer position into a time and a signal value within the
        // subplot's x limits. The event carries the row's channel and unit with them.
        if (!WaveformMeasurementMath.TryResolvePoint(
            coordinates.X,
            coordinates.Y,
            limits.Left,
            limits.Right,
            out var time,
            out var value))
        {
            return false;
        }
        pointArgs = new WaveformMeasurementPointEventArgs(
            series.ChannelIndex,
            time,
            value,
            series.PhysicalDimension);
        return true;
    }

    private bool TryGetMeasurementTime(WpfMouseEventArgs e, out double time)
    {
        time = double.NaN;
        var multiplot = Plot.Multiplot;
        if (multiplot.Subplots.Count == 0)
        {
            return false;
        }
        var pixel = Plot.GetPlotPixelPosition(e);
        if (multiplot.GetPlotAtPixel(pixel) is not { } subplot)
        {
            return false;
        }
        var limits = subplot.Axes.GetLimits();
        var coordinates = subplot.GetCoordinates(pixel);
        // Only the time is resolved for region measurements; the value axis is not used.
        return WaveformMeasurementMath.TryResolveTime(
            coordinates.X,
            limits.Left,
            limits.Right,
            out time);
    }

    /// <summary>
    /// Position of a subplot in the multiplot by reference, which the callers use as the row index
    /// into _series; -1 when it is not found.
    /// </summary>
    private int SubplotIndex(Plot subplot)
    {
        var subplots = Plot.Multiplot.Subplots.GetPlots();
        for (var index = 0; index < subplots.Length; index++)
        {
            if (ReferenceEquals(subplots[index], subplot))
            {
                return index;
            }
        }
        return -1;
    }
}
