using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Pure mapping from recording-time interaction state to absolute-second
/// overlay values relative to the active window: the cursor position when
/// inside the window, the selected region clipped to the window. Isolated so
/// it is unit-testable without WPF or ScottPlot.
/// </summary>
public static class InteractionOverlayMapper
{
    public static InteractionOverlays Map(
        RecordingDocumentId? activeDocument,
        TimePosition? cursor,
        SelectedTimeRegion? selection,
        double recordingDurationSeconds,
        ActiveTimeWindow visibleWindow)
    {
        // A null window or a zero, negative or non-finite duration yields no overlays at all.
        if (visibleWindow is null || !IsViewable(recordingDurationSeconds))
        {
            return InteractionOverlays.Empty;
        }

        var windowStart = visibleWindow.StartSeconds;
        var windowEnd = visibleWindow.EndSeconds;

        var cursorSeconds = MapCursor(cursor, windowStart, windowEnd);
        var (selectionStart, selectionEnd, selectionOutsideWindow) =
            MapSelection(activeDocument, selection, recordingDurationSeconds, windowStart, windowEnd);

        // Empty is returned only when nothing is to be drawn, including no out-of-window chrome.
        if (cursorSeconds is null && selectionStart is null && !selectionOutsideWindow)
        {
            return InteractionOverlays.Empty;
        }

        return new InteractionOverlays(
            activeDocument,
            cursorSeconds,
            selectionStart,
            selectionEnd,
            selectionOutsideWindow);
    }

    private static double? MapCursor(
        TimePosition? cursor,
        double windowStart,
        double windowEnd)
    {
        if (cursor is not { } position)
        {
            return null;
        }

        var seconds = position.Seconds;
        // Both window edges are inclusive, so a cursor exactly on the boundary still shows.
        return seconds >= windowStart && seconds <= windowEnd ? seconds : null;
    }

    private static (double? Start, double? End, bool OutsideWindow) MapSelection(
        RecordingDocumentId? activeDocument,
        SelectedTimeRegion? selection,
        double recordingDurationSeconds,
        double windowStart,
        double windowEnd)
    {
        if (selection is null or { IsEmpty: true })
        {
            return (null, null, false);
        }

        // With no active document the selection is not filtered by recording.
        if (activeDocument is not null && !selection.Recording.Equals(activeDocument))
        {
            return (null, null, false);
        }

        // Clamping to the recording first keeps a selection that overhangs the recording end from
        // filling past the data.
        var start = Math.Clamp(selection.Start.Seconds, 0, recordingDurationSeconds);
        var end = Math.Clamp(selection.End.Seconds, 0, recordingDurationSeconds);
        var clippedStart = Math.Max(start, windowStart);
        var clippedEnd = Math.Min(end, windowEnd);

        // A strictly positive width is required; a selection touching the window only at an edge
        // counts as outside.
        if (clippedEnd > clippedStart)
        {
            return (clippedStart, clippedEnd, OutsideWindow: false);
        }

        // Whole selection lies outside the window (a preserved
        // out-of-window selection): draw no fill, show the retained
        // extent as chrome instead.
        return (null, null, OutsideWindow: true);
    }

    private static bool IsViewable(double durationSeconds) =>
        !double.IsNaN(durationSeconds) && !double.IsInfinity(durationSeconds) && durationSeconds > 0;
}
