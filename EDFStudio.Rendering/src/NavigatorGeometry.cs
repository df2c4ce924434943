/*
 * Lays out the navigator handle on its track from the visible window's normalised start and end,
 * and converts handle drags back into recording time. Compute widens handles that would be
 * narrower than a minimum width, then places them over the remaining free track.
 * PixelDeltaToTimeDelta applies the same widening, so a drag moves the window by the matching
 * amount of time. Invalid or non-finite input gives a zero-size layout or a zero time delta rather
 * than an exception.
 */
namespace EDFStudio.Rendering;

public static class NavigatorGeometry
{
    public const double MinHandleWidth = 24;

    public static NavigatorLayout Compute(double trackWidth, double normalizedStart,
        double normalizedEnd, double minHandleWidth = MinHandleWidth)
    {
        // A non-positive or non-finite track width, or a negative minimum width, yields a
        // zero-size layout.
        if (!double.IsFinite(trackWidth) || trackWidth <= 0
            || !double.IsFinite(minHandleWidth) || minHandleWidth < 0)
            return new NavigatorLayout(0, 0, IsMinHandle: false);

        // Start must be at least 0, end at most 1, and end strictly after start; an empty or
        // reversed window gets no handle.
        if (!double.IsFinite(normalizedStart) || !double.IsFinite(normalizedEnd)
            || normalizedStart < 0 || normalizedEnd > 1 || normalizedEnd <= normalizedStart)
            return new NavigatorLayout(0, 0, IsMinHandle: false);

        var fraction = normalizedEnd - normalizedStart;   // (0, 1]
        var unclampedWidth = fraction * trackWidth;

        // A handle that is wide enough sits at its proportional position, clamped so it never runs
        // past the right edge; e.g. track 400 and window 0.25..0.5 give left 100, width 100.
        if (unclampedWidth >= minHandleWidth)
        {
            var width = unclampedWidth;
            var left = Math.Clamp(Math.Clamp(normalizedStart, 0, 1) * trackWidth, 0, Math.Max(0, trackWidth - width));
            return new NavigatorLayout(left, width, IsMinHandle: false);
        }

        var start = Math.Clamp(normalizedStart, 0, 1);
        // The fraction of the track the window does not cover; the start is rescaled over this
        // range.
        var freeFraction = Math.Max(0, 1 - fraction);
        // Reached when the window covers the whole recording but the track is narrower than the
        // minimum width; the handle then fills the track.
        if (freeFraction <= 0)
            return new NavigatorLayout(0, trackWidth, IsMinHandle: false);

        var freeWidth = trackWidth - minHandleWidth;
        // On a track no wider than the minimum, the handle takes the whole track and is flagged as
        // minimum-size.
        if (freeWidth <= 0)
            return new NavigatorLayout(0, Math.Min(minHandleWidth, trackWidth), IsMinHandle: true);

        // The start is rescaled from the uncovered fraction onto the free pixels. Example: track
        // 200, minimum 24 and window 0.9..0.95 give freeFraction 0.95, freeWidth 176 and left
        // 0.9/0.95*176 ≈ 166.7, so the widened handle stays on the track.
        var handleLeft = Math.Clamp(start / freeFraction * freeWidth, 0, freeWidth);
        return new NavigatorLayout(handleLeft, minHandleWidth, IsMinHandle: true);
    }

    /// <summary>
    /// Both handle edges count as inside.
    /// </summary>
    public static bool IsOverHandle(double pointerX, NavigatorLayout layout)
        => double.IsFinite(pointerX)
           && pointerX >= layout.HandleLeft && pointerX <= layout.HandleLeft + layout.HandleWidth;

    /// <summary>The recording time span a pointer travels as it moves
    /// <paramref name="pixelDelta"/> across the navigator track, mirroring
    /// where <see cref="Compute"/> positions a window of
    /// <paramref name="windowDurationSeconds"/> on a recording of
    /// <paramref name="recordingDurationSeconds"/>.</summary>
    public static double PixelDeltaToTimeDelta(double pixelDelta, double trackWidth,
        double windowDurationSeconds, double recordingDurationSeconds,
        double minHandleWidth = MinHandleWidth)
    {
        if (!double.IsFinite(pixelDelta) || !double.IsFinite(trackWidth) || trackWidth <= 0)
            return 0;
        if (!double.IsFinite(windowDurationSeconds) || !double.IsFinite(recordingDurationSeconds)
            || !double.IsFinite(minHandleWidth) || minHandleWidth < 0)
            return 0;
        if (recordingDurationSeconds <= 0 || windowDurationSeconds < 0
            || windowDurationSeconds > recordingDurationSeconds)
            return 0;

        // The same width Compute derives from the window's share of the recording.
        var unclampedWidth = windowDurationSeconds / recordingDurationSeconds * trackWidth;
        // Capped at the track width, matching Compute when the track is narrower than the minimum.
        var effectiveMinHandleWidth = Math.Min(minHandleWidth, trackWidth);

        double freeTrackWidth;
        double timeSpan;
        if (unclampedWidth < effectiveMinHandleWidth)
        {
            // Same clamped branch as Compute: the handle is wider than its true
            // fraction, so the free track (and therefore the mapping) shrinks.
            freeTrackWidth = trackWidth - effectiveMinHandleWidth;
            // Here the free pixels map onto the time the window does not cover; e.g. track 200,
            // minimum 24 and a 10 s window on 1000 s give 176 px for 990 s, about 5.625 s per
            // pixel.
            timeSpan = recordingDurationSeconds - windowDurationSeconds;
        }
        else
        {
            freeTrackWidth = trackWidth;
            // Otherwise the whole track maps to the whole recording, e.g. 400 px over 1000 s gives
            // 2.5 s per pixel.
            timeSpan = recordingDurationSeconds;
        }
        // A handle that fills the track leaves no room to drag, so no time moves.
        if (freeTrackWidth <= 0)
            return 0;
        return pixelDelta * timeSpan / freeTrackWidth;
    }
}
