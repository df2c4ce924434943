using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Applies overview timeline clicks and committed drags to one detached per-view state.
/// It has no UI framework dependency.
/// </summary>
public sealed class OverviewTimelineController
{
    /// <summary>
    /// Null whenever no gesture is in flight; a begin on an unviewable state or a non-finite press
    /// position also leaves it null.
    /// </summary>
    private DragGesture? _drag;

    public bool IsDragging => _drag is not null;

    /// <summary>
    /// Recenters the current-length window on the selected overview point without changing its
    /// duration. Returns true only when the state changed.
    /// </summary>
    public bool Click(RecordingDocumentState state, double normalized)
    {
        if (state is null || !state.HasViewableDuration || state.Window is null)
        {
            return false;
        }

        if (double.IsNaN(normalized) || double.IsInfinity(normalized))
        {
            return false;
        }

        var window = state.Window;
        // The clamped fraction becomes an absolute time: 0.25 on a 120 s recording targets 30 s.
        var target = Math.Clamp(normalized, 0, 1) * state.RecordingDurationSeconds;
        var center = window.StartSeconds + window.DurationSeconds / 2;
        var before = state.NavigationVersion;
        // The window shifts by the offset between target and current center, so a 10 s window
        // centered at 15 s moves by +15 s to center on 30 s.
        state.MoveWindow(target - center);
        // Change is detected from NavigationVersion, so a move that the state absorbs or clamps to
        // no effect reports false.
        return state.NavigationVersion != before;
    }

    /// <summary>
    /// Captures the detached state's committed window and normalized press position.
    /// </summary>
    public void BeginDrag(RecordingDocumentState state, RecordingDocumentId documentId, double normalized)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(documentId);

        if (!state.HasViewableDuration || state.Window is null
            || double.IsNaN(normalized) || double.IsInfinity(normalized))
        {
            _drag = null;
            return;
        }

        // The window, recording duration and press position are captured once; every later move is
        // measured from this snapshot, not from the last move, so deltas never accumulate
        // rounding.
        _drag = new DragGesture(documentId, state.Window, state.RecordingDurationSeconds, Math.Clamp(normalized, 0, 1));
    }

    /// <summary>
    /// Moves the captured window by the normalized pointer delta, scaled by the recording duration.
    /// Preserves window duration and clamps startSeconds >= 0. Returns false unless a drag is
    /// active for the same document; a different document ends the drag. A dropped move (NaN or
    /// unviewable) returns false while the gesture stays active for later moves or EndDrag.
    /// Returns true when the committed state actually changed.
    /// </summary>
    public bool UpdateDrag(RecordingDocumentState state, RecordingDocumentId documentId, double normalized)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(documentId);

        if (_drag is null)
        {
            return false;
        }

        // A move for another document ends the gesture, because the captured window belongs to the
        // first document.
        if (!_drag.DocumentId.Equals(documentId))
        {
            _drag = null;
            return false;
        }

        if (!state.HasViewableDuration || state.Window is null
            || double.IsNaN(normalized) || double.IsInfinity(normalized))
        {
            // The gesture stays active here so a later valid move or EndDrag can still finish it.
            return false;
        }

        var start = _drag.StartWindow;
        var duration = start.DurationSeconds;
        // Pointer travel is scaled by the duration captured at press: moving from 0.2 to 0.3 on a
        // 200 s recording shifts the window by 20 s.
        var delta = (Math.Clamp(normalized, 0, 1) - _drag.StartNormalized) * _drag.RecordingDurationSeconds;
        // Only the lower bound is clamped here; any upper bound is left to SetWindow.
        var newStart = Math.Max(0, start.StartSeconds + delta);
        var before = state.NavigationVersion;
        state.SetWindow(ActiveTimeWindow.FromStartAndDuration(newStart, duration));
        return state.NavigationVersion != before;
    }

    public void EndDrag()
    {
        _drag = null;
    }

    /// <summary>Cancels an in-flight drag without committing anything further.</summary>
    public void CancelDrag()
    {
        _drag = null;
    }

    private sealed class DragGesture
    {
        public DragGesture(
            RecordingDocumentId documentId,
            ActiveTimeWindow startWindow,
            double recordingDurationSeconds,
            double startNormalized)
        {
            DocumentId = documentId;
            StartWindow = startWindow;
            RecordingDurationSeconds = recordingDurationSeconds;
            StartNormalized = startNormalized;
        }

        public RecordingDocumentId DocumentId { get; }

        public ActiveTimeWindow StartWindow { get; }

        public double RecordingDurationSeconds { get; }

        public double StartNormalized { get; }
    }
}
