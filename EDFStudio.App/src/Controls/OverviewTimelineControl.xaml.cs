/*
 * Draws an overview track for the whole recording: a handle for the visible window, optional
 * annotation-density bars and a selected-region marker, all placed on TrackCanvas from normalized
 * 0–1 positions. Callers push state through Model, SetContext, SetAnnotationOnsets and
 * SetSelectedRegion; each rebuilds the density bins when they may be stale and then calls
 * Reposition, which lays out every visual and refreshes tooltip and automation text. Mouse input
 * never moves the window itself: clicks, handle drags and wheel notches are raised as events with
 * normalized positions for the host to act on. A drag is held in PanGestureState plus values
 * captured at mouse down, and FinishDrag ends it on button up, capture loss, host window
 * deactivation, unload or CancelInteraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using EDFStudio.Rendering;

namespace EDFStudio.App.Controls;

/// <summary>
/// Event data for track clicks and drag progress. Click positions are clamped to 0–1, but drag
/// updates are passed on without clamping by this control.
/// </summary>
public sealed class OverviewInteractionEventArgs : EventArgs
{
    public OverviewInteractionEventArgs(double normalized)
    {
        Normalized = normalized;
    }

    public double Normalized { get; }
}

/// <summary>
/// Event data for wheel zoom: the pointer's clamped 0–1 position on the track and the signed number
/// of whole wheel notches.
/// </summary>
public sealed class OverviewWheelZoomEventArgs : EventArgs
{
    public OverviewWheelZoomEventArgs(double recordingNormalized, int notches)
    {
        RecordingNormalized = recordingNormalized;
        Notches = notches;
    }

    public double RecordingNormalized { get; }

    public int Notches { get; }
}

public partial class OverviewTimelineControl : UserControl
{
    private TimelineOverview _model = TimelineOverview.Empty;
    private IReadOnlyList<double> _annotationOnsets = Array.Empty<double>();
    private OverviewAnnotationDensity _density = OverviewAnnotationDensity.Empty;
    private OverviewSelectedRegion _selectedRegion = OverviewSelectedRegion.Empty;
    /// <summary>
    /// Values captured when a drag begins. Each move is measured against these, not against the
    /// current model, so model updates made by the host during the drag do not shift the reference
    /// point.
    /// </summary>
    private readonly PanGestureState _drag = new();
    private double _dragStartPixelX;
    private double _dragStartNormalized;
    private double _dragStartWindowDuration;
    private double _dragStartRecordingDuration;
    private double _dragStartTrackWidth;
    /// <summary>
    /// Window whose Deactivated event is subscribed, so that switching away from the window ends
    /// any drag in progress.
    /// </summary>
    private Window? _hostWindow;
    private const string InteractionHelp =
        "Click the track to center the visible window. Drag the handle to pan. Use the mouse wheel to zoom. Page Up and Page Down pan by one window.";

    public OverviewTimelineControl()
    {
        InitializeComponent();
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        LostMouseCapture += OnLostMouseCapture;
        MouseWheel += OnMouseWheel;
        // The canvas width is passed to the density builder, so a resize rebuilds the bins before
        // the layout is refreshed.
        SizeChanged += (_, _) => { RebuildDensity(); Reposition(); };
        ShowAnnotationDensity.Checked += OnDensityVisibilityChanged;
        ShowAnnotationDensity.Unchecked += OnDensityVisibilityChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public event EventHandler<OverviewInteractionEventArgs>? TrackClicked;
    public event EventHandler<OverviewInteractionEventArgs>? SelectionDragStarted;
    public event EventHandler<OverviewInteractionEventArgs>? SelectionDragUpdated;
    public event EventHandler? SelectionDragFinished;
    public event EventHandler<OverviewWheelZoomEventArgs>? WheelZoomRequested;

    /// <summary>
    /// Lets the host abort a drag. SelectionDragFinished is raised only if a drag was actually
    /// active.
    /// </summary>
    public void CancelInteraction()
    {
        FinishDrag();
    }

    public TimelineOverview Model
    {
        get => _model;
        // A null value falls back to Empty, and the control is disabled when there is no window.
        // Density is rebuilt only when the recording duration changes, because the onsets are
        // binned against that duration. Layout is refreshed on every set.
        set
        {
            var previousDuration = _model.RecordingDurationSeconds;
            _model = value ?? TimelineOverview.Empty;
            IsEnabled = _model.HasWindow;
            if (!previousDuration.Equals(_model.RecordingDurationSeconds))
            {
                RebuildDensity();
            }
            Reposition();
        }
    }

    public void SetContext(
        IReadOnlyList<double> annotationOnsetsSeconds,
        OverviewSelectedRegion selectedRegion)
    {
        // The onsets are copied into a new array so later changes to the caller's list cannot
        // alter the bins. Null becomes an empty list.
        _annotationOnsets = annotationOnsetsSeconds is null
            ? Array.Empty<double>()
            : annotationOnsetsSeconds.ToArray();
        _selectedRegion = selectedRegion ?? OverviewSelectedRegion.Empty;
        RebuildDensity();
        Reposition();
    }

    public void SetAnnotationOnsets(IReadOnlyList<double> annotationOnsetsSeconds)
    {
        _annotationOnsets = annotationOnsetsSeconds is null
            ? Array.Empty<double>()
            : annotationOnsetsSeconds.ToArray();
        RebuildDensity();
        Reposition();
    }

    public void SetSelectedRegion(OverviewSelectedRegion selectedRegion)
    {
        var value = selectedRegion ?? OverviewSelectedRegion.Empty;
        // Layout is skipped when Equals reports the same region as before.
        if (_selectedRegion.Equals(value))
        {
            return;
        }

        _selectedRegion = value;
        Reposition();
    }

    public OverviewAnnotationDensity DensitySnapshot => _density;

    public OverviewSelectedRegion SelectedRegionSnapshot => _selectedRegion;

    /// <summary>
    /// Density bars and the selected region are laid out before the window check, so they still
    /// show when there is no window. The handle is hidden while the canvas has no measured size,
    /// such as before the first layout pass.
    /// </summary>
    private void Reposition()
    {
        RangeText.Text = ElapsedTimeFormatter.FormatRange(_model);
        var width = TrackCanvas.ActualWidth;
        var height = TrackCanvas.ActualHeight;
        RepositionDensity(width, height);
        RepositionSelectedRegion(width, height);
        if (!_model.HasWindow || width <= 0 || height <= 0)
        {
            Selection.Visibility = Visibility.Collapsed;
            UpdateAccessibleStatus(ElapsedTimeFormatter.FormatRangeTooltip(_model));
            return;
        }
        // Handle position and width come from the normalized window bounds, with MinHandleWidth
        // passed as the minimum width.
        var layout = NavigatorGeometry.Compute(
            width, _model.NormalizedStart, _model.NormalizedEnd, minHandleWidth: NavigatorGeometry.MinHandleWidth);
        Canvas.SetLeft(Selection, layout.HandleLeft);
        Selection.Width = layout.HandleWidth;
        Selection.Height = height;
        Selection.Visibility = Visibility.Visible;
        UpdateAccessibleStatus(ElapsedTimeFormatter.FormatRangeTooltip(_model));
    }

    private void RebuildDensity()
    {
        _density = OverviewAnnotationDensityBinner.Build(
            _annotationOnsets,
            _model.RecordingDurationSeconds,
            TrackCanvas.ActualWidth);
    }

    /// <summary>
    /// Draws one filled rectangle per non-empty bin into a single geometry, with heights scaled to
    /// the peak count. For example, with height 40 and peak 8, a count of 2 gives a 10 px bar. Very
    /// small counts are raised to at least 1 px.
    /// </summary>
    private void RepositionDensity(double width, double height)
    {
        if (ShowAnnotationDensity.IsChecked != true
            || _density.BinCount == 0
            || width <= 0
            || height <= 0)
        {
            AnnotationDensityPath.Visibility = Visibility.Collapsed;
            // Data is cleared only on this path. The peak-zero path below only hides the path and
            // keeps the old data.
            AnnotationDensityPath.Data = null;
            return;
        }
        var peak = _density.PeakCount;
        if (peak <= 0)
        {
            AnnotationDensityPath.Visibility = Visibility.Collapsed;
            return;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var binWidth = width / _density.BinCount;
            for (var index = 0; index < _density.BinCount; index++)
            {
                var count = _density.Counts[index];
                if (count == 0)
                {
                    continue;
                }
                var barHeight = Math.Max(1d, height * count / peak);
                var startX = index * binWidth;
                // For example, 300 px over 600 bins gives bins 0.5 px wide, so each bar is widened
                // to 1 px and then kept within the track.
                var endX = Math.Min(width, startX + Math.Max(1d, binWidth));
                var top = height - barHeight;
                context.BeginFigure(new Point(startX, height), isFilled: true, isClosed: true);
                context.LineTo(new Point(startX, top), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(endX, top), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(endX, height), isStroked: true, isSmoothJoin: false);
            }
        }

        // Freezing makes the finished geometry read-only, so WPF does not need to track changes to
        // it.
        geometry.Freeze();
        AnnotationDensityPath.Data = geometry;
        AnnotationDensityPath.Visibility = Visibility.Visible;
        ToolTipService.SetToolTip(AnnotationDensityPath, _density.Describe());
        AutomationProperties.SetHelpText(AnnotationDensityPath, _density.Describe());
    }

    /// <summary>
    /// Keeps a tiny region visible by drawing it at least 3 px wide, widened evenly about its true
    /// center and kept inside the track. For example, at width 500 with a region from 0.5 to 0.501,
    /// the actual width is 0.5 px, the drawn width is 3 px, and the left edge is 250 − 1.25 =
    /// 248.75.
    /// </summary>
    private void RepositionSelectedRegion(double width, double height)
    {
        if (!_selectedRegion.HasRegion || width <= 0 || height <= 0)
        {
            SelectedRegion.Visibility = Visibility.Collapsed;
            return;
        }
        var left = _selectedRegion.NormalizedStart * width;
        var actualRegionWidth = (_selectedRegion.NormalizedEnd - _selectedRegion.NormalizedStart) * width;
        var regionWidth = Math.Max(3d, actualRegionWidth);
        var visualLeft = Math.Clamp(
            left - ((regionWidth - actualRegionWidth) / 2d),
            0,
            Math.Max(0, width - regionWidth));
        Canvas.SetLeft(SelectedRegion, visualLeft);
        SelectedRegion.Width = Math.Min(regionWidth, width);
        SelectedRegion.Height = height;
        SelectedRegion.Visibility = Visibility.Visible;
        ToolTipService.SetToolTip(SelectedRegion, _selectedRegion.Describe());
        AutomationProperties.SetHelpText(SelectedRegion, _selectedRegion.Describe());
    }

    private void OnDensityVisibilityChanged(object sender, RoutedEventArgs e)
    {
        Reposition();
    }

    /// <summary>
    /// The tooltip joins the range text, the region description and either the density description
    /// or a note that density is hidden. The same text becomes the automation status.
    /// </summary>
    private void UpdateAccessibleStatus(string range)
    {
        var density = ShowAnnotationDensity.IsChecked == true
            ? _density.Describe()
            : "Annotation density hidden";
        var tooltip = range + ". " + _selectedRegion.Describe() + ". " + density;
        ToolTip = tooltip;
        SetAutomationStatus(tooltip);
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses are ignored during a drag, when there is no window, or when the pointer is
        // outside Track.
        if (_drag.IsActive || !_model.HasWindow || !Track.IsMouseOver)
        {
            return;
        }
        var width = TrackCanvas.ActualWidth;
        if (width <= 0)
        {
            return;
        }
        var pixelX = e.GetPosition(TrackCanvas).X;
        Focus();
        var layout = NavigatorGeometry.Compute(
            width, _model.NormalizedStart, _model.NormalizedEnd, minHandleWidth: NavigatorGeometry.MinHandleWidth);
        // A press on the handle starts a drag, unless the window already spans the whole recording
        // and so cannot pan. A press anywhere else reports a click instead.
        if (NavigatorGeometry.IsOverHandle(pixelX, layout) && !_model.IsFullSpan)
        {
            // Capture keeps move and release events arriving even outside the control. If the
            // gesture state refuses to begin, any capture just taken is released again.
            var captured = CaptureMouse();
            if (!_drag.TryBegin(captured))
            {
                if (captured)
                {
                    ReleaseOwnedCaptureIfAny();
                }
                return;
            }
            _dragStartPixelX = pixelX;
            _dragStartNormalized = _model.NormalizedStart;
            _dragStartWindowDuration = _model.VisibleDurationSeconds;
            _dragStartRecordingDuration = _model.RecordingDurationSeconds;
            _dragStartTrackWidth = width;
            SelectionDragStarted?.Invoke(this, new OverviewInteractionEventArgs(_model.NormalizedStart));
        }
        else
        {
            // For example, a press at 150 px on a 600 px track reports 0.25.
            var normalized = Math.Clamp(pixelX / width, 0d, 1d);
            TrackClicked?.Invoke(this, new OverviewInteractionEventArgs(normalized));
        }
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_drag.IsActive)
        {
            return;
        }
        // PanGestureState decides from the button state whether the drag should be abandoned,
        // covering a release that was never delivered here.
        if (PanGestureState.ShouldRecoverOnMove(_drag.IsActive, e.LeftButton == MouseButtonState.Pressed))
        {
            FinishDrag();
            return;
        }
        // Guards the divisions below against a zero width or zero duration.
        if (_dragStartTrackWidth <= 0 || _dragStartRecordingDuration <= 0)
        {
            return;
        }
        var pixelDelta = e.GetPosition(TrackCanvas).X - _dragStartPixelX;
        var dragTimeDelta = NavigatorGeometry.PixelDeltaToTimeDelta(
            pixelDelta,
            _dragStartTrackWidth,
            _dragStartWindowDuration,
            _dragStartRecordingDuration,
            minHandleWidth: NavigatorGeometry.MinHandleWidth);
        // Converts the time shift back into a normalized start. For example, start 0.2 plus 30 s
        // on a 600 s recording gives 0.25.
        var normalized = _dragStartNormalized + (dragTimeDelta / _dragStartRecordingDuration);
        SelectionDragUpdated?.Invoke(this, new OverviewInteractionEventArgs(normalized));
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no drag in progress is left unhandled for other handlers.
        if (!_drag.IsActive)
        {
            return;
        }
        FinishDrag();
        e.Handled = true;
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        FinishDrag();
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_model.HasWindow || !Track.IsMouseOver)
        {
            return;
        }
        var width = TrackCanvas.ActualWidth;
        if (width <= 0)
        {
            return;
        }
        var focal = Math.Clamp(e.GetPosition(TrackCanvas).X / width, 0d, 1d);
        // Divides by 120, the standard wheel delta per notch. For example, −240 gives −2. Smaller
        // high-resolution deltas give 0 and are left unhandled.
        var notches = e.Delta / 120;
        if (notches != 0)
        {
            WheelZoomRequested?.Invoke(this, new OverviewWheelZoomEventArgs(focal, notches));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Loaded can fire more than once. Handlers are moved only when the host window has changed, so
    /// the old window is unsubscribed and no duplicate handler is added.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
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

    private void OnHostWindowDeactivated(object? sender, EventArgs e)
    {
        FinishDrag();
    }

    /// <summary>
    /// Ends any drag and detaches from the window, so the window no longer holds a handler that
    /// points back at this control.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        FinishDrag();
        if (_hostWindow is not null)
        {
            _hostWindow.Deactivated -= OnHostWindowDeactivated;
            _hostWindow = null;
        }
    }

    /// <summary>
    /// Can be called whether or not a drag is active. Capture is released if it is held, and
    /// SelectionDragFinished is raised only when End reports that a drag was in progress.
    /// </summary>
    private void FinishDrag()
    {
        var wasDragging = _drag.End();
        ReleaseOwnedCaptureIfAny();
        if (wasDragging)
        {
            SelectionDragFinished?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ReleaseOwnedCaptureIfAny()
    {
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// The item status holds the range text, and the help text adds the usage instructions on a new
    /// line.
    /// </summary>
    private void SetAutomationStatus(string range)
    {
        AutomationProperties.SetItemStatus(this, range);
        AutomationProperties.SetHelpText(this, range + Environment.NewLine + InteractionHelp);
    }
}
