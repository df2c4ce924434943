using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// A shared visible-pane controller. All rows use one retained window.
/// </summary>
public sealed class WaveformNavigationController
{
    /// <summary>
    /// Each notch scales the window by 1.2, so three notches give 1.2^3 = 1.728; the direction
    /// depends on how ZoomAt treats factors above and below one.
    /// </summary>
    public const double ZoomFactorPerNotch = 1.2;

    private readonly NavigationZoomLimits _limits;
    private DragGesture? _drag;

    public WaveformNavigationController(
        NavigationZoomLimits? limits = null)
    {
        _limits = limits ?? NavigationZoomLimits.Default;
    }

    public bool IsDragging => _drag is not null;

    /// <summary>
    /// Zooms around the exact pointer fraction anywhere in the tile.
    /// </summary>
    public bool Wheel(
        RecordingDocumentState state,
        double pointerFraction,
        int notches)
    {
        if (state is null || !state.HasViewableDuration || state.Window is null)
        {
            return false;
        }
        // Zero notches or a non-finite pointer is a no-op and reports no change.
        if (notches == 0 ||
            double.IsNaN(pointerFraction) ||
            double.IsInfinity(pointerFraction))
        {
            return false;
        }

        // A pointer slightly outside the tile is pinned to the nearest edge. For example, at
        // fraction 0.25 on a 10 s window starting at 40 s, the anchor is 42.5 s.
        var fraction = Math.Clamp(pointerFraction, 0.0, 1.0);
        var window = state.Window;
        var anchor = TimePosition.FromSeconds(
            window.StartSeconds + fraction * window.DurationSeconds);
        return ZoomAt(state, anchor, notches);
    }

    /// <summary>
    /// Zooms around a recording-time fraction (navigation-row input), moving
    /// the window with the pointer when the pointer lies off-window first.
    /// </summary>
    public bool WheelAtRecordingFraction(
        RecordingDocumentState state,
        double recordingFraction,
        int notches)
    {
        if (state is null || !state.HasViewableDuration || state.Window is null)
        {
            return false;
        }
        if (notches == 0 || !double.IsFinite(recordingFraction))
        {
            return false;
        }

        // Here the fraction spans the whole recording, not the visible window, e.g. 0.5 of 3600 s
        // gives an anchor of 1800 s.
        var anchor = TimePosition.FromSeconds(
            Math.Clamp(recordingFraction, 0.0, 1.0)
                * state.RecordingDurationSeconds);
        var before = state.NavigationVersion;
        var window = state.Window;
        // An off-window anchor first recenters the window on it, so the zoom keeps the anchor in
        // view. Both steps count towards the returned change.
        if (anchor.Seconds < window.StartSeconds
            || anchor.Seconds > window.EndSeconds)
        {
            var center =
                window.StartSeconds + window.DurationSeconds / 2.0;
            state.MoveWindow(anchor.Seconds - center);
        }
        var factor = Math.Pow(ZoomFactorPerNotch, notches);
        state.ZoomAt(anchor, factor, _limits);
        // The result is true only if the state's navigation version moved, so a zoom clamped by
        // the limits reports false.
        return state.NavigationVersion != before;
    }

    private bool ZoomAt(
        RecordingDocumentState state,
        TimePosition anchor,
        int notches)
    {
        var factor = Math.Pow(ZoomFactorPerNotch, notches);
        var before = state.NavigationVersion;
        state.ZoomAt(anchor, factor, _limits);
        return state.NavigationVersion != before;
    }

    /// <summary>
    /// Begin a drag-pan. The start fraction is the pointer's fraction across
    /// the visible window at press time. Horizontal motion translates the
    /// same window.
    /// </summary>
    public void BeginDrag(
        RecordingDocumentState state,
        RecordingDocumentId documentId,
        double pointerFraction)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(documentId);
        if (!state.HasViewableDuration ||
            state.Window is null ||
            double.IsNaN(pointerFraction) ||
            double.IsInfinity(pointerFraction))
        {
            _drag = null;
            return;
        }

        // The window at press time is kept, so each update measures from the press, not from the
        // last step; rounding errors do not pile up.
        _drag = new DragGesture(
            documentId,
            state.Window,
            Math.Clamp(pointerFraction, 0.0, 1.0));
    }

    /// <summary>
    /// Update the drag. Nonzero movement from the captured start fraction
    /// pans the window horizontally by the equivalent retained time span.
    /// Vertical movement is ignored for a single shared time axis.
    /// </summary>
    public bool UpdateDrag(
        RecordingDocumentState state,
        RecordingDocumentId documentId,
        double pointerFraction)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(documentId);
        if (_drag is null)
        {
            return false;
        }
        // A drag that started on another document is dropped and not resumed.
        if (!_drag.DocumentId.Equals(documentId))
        {
            _drag = null;
            return false;
        }
        // Invalid input skips this step but keeps the drag alive for later updates.
        if (!state.HasViewableDuration ||
            state.Window is null ||
            double.IsNaN(pointerFraction) ||
            double.IsInfinity(pointerFraction))
        {
            return false;
        }

        var current = Math.Clamp(pointerFraction, 0.0, 1.0);
        var startWindow = _drag.StartWindow;
        var duration = startWindow.DurationSeconds;
        // Dragging right moves the window earlier. For example, on a 10 s window starting at 40 s,
        // moving from 0.5 to 0.7 gives a start of 38 s.
        var deltaFraction = current - _drag.StartFraction;
        var deltaSeconds = deltaFraction * duration;
        // Only the start is clamped at zero; the duration is kept, and any end limit is left to
        // SetWindow.
        var newStart = Math.Max(
            0.0,
            startWindow.StartSeconds - deltaSeconds);
        var before = state.NavigationVersion;
        state.SetWindow(
            ActiveTimeWindow.FromStartAndDuration(newStart, duration));
        return state.NavigationVersion != before;
    }

    /// <summary>
    /// Finish the drag. Does nothing else — the controller never restores
    /// saved window or measurement state.
    /// </summary>
    public void EndDrag()
    {
        _drag = null;
    }

    /// <summary>
    /// Same effect as EndDrag. Neither ever restores the window from before the drag.
    /// </summary>
    public void CancelDrag()
    {
        _drag = null;
    }

    private sealed class DragGesture
    {
        public DragGesture(
            RecordingDocumentId documentId,
            ActiveTimeWindow startWindow,
            double startFraction)
        {
            DocumentId = documentId;
            StartWindow = startWindow;
            StartFraction = startFraction;
        }

        public RecordingDocumentId DocumentId { get; }
        public ActiveTimeWindow StartWindow { get; }
        public double StartFraction { get; }
    }
}
