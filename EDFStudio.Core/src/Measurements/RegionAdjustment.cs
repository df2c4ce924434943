/*
 * Moves one edge or the whole of a selected time region to a candidate time and returns a new
 * region for the same recording. Adjust checks its inputs, snaps the candidate through Snap unless
 * snapping is switched off for this call, and then applies it to the chosen part. Snap clamps the
 * time into [0, duration], applies the chosen grid or boundary list, and clamps again.
 * ValidateContext guards both public methods against a duration that is not positive and finite.
 */
using EDFStudio.Core.Timing;

namespace EDFStudio.Core.Measurements;

public static class RegionAdjustment
{
    public static SelectedTimeRegion Adjust(
        SelectedTimeRegion original,
        RegionAdjustmentPart part,
        double candidateSeconds,
        RegionSnapMode snapMode,
        RegionAdjustmentContext context,
        bool temporarilyDisableSnapping = false)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(context);
        ValidateContext(context);
        if (!double.IsFinite(candidateSeconds)) throw new ArgumentException("The candidate time must be finite.", nameof(candidateSeconds));
        var duration = context.RecordingDurationSeconds;
        // With snapping switched off, the candidate is only clamped to the recording, so it can
        // land between samples or grid lines.
        var candidate = temporarilyDisableSnapping
            ? Math.Clamp(candidateSeconds, 0.0, duration)
            : Snap(candidateSeconds, snapMode, context);
        var start = original.Start.Seconds;
        var end = original.End.Seconds;
        switch (part)
        {
            case RegionAdjustmentPart.Start:
                // A start dragged past the end is pinned to the end, which gives a zero-width
                // region instead of swapping the edges. For example, with end 5 and candidate 7
                // the start becomes 5. The End case mirrors this.
                start = Math.Min(candidate, end);
                break;
            case RegionAdjustmentPart.End:
                end = Math.Max(candidate, start);
                break;
            case RegionAdjustmentPart.Body:
                // The body drag keeps the width and treats the candidate as the new start. The
                // start is clamped so the end stays inside the recording: with duration 60, region
                // 10–20 and candidate 55, the start becomes 50 and the end 60. The Max(0, …)
                // forces the start to 0 when the width exceeds the duration.
                var width = end - start;
                start = Math.Clamp(candidate, 0.0, Math.Max(0.0, duration - width));
                end = start + width;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(part));
        }
        // The end is trimmed to the duration here, which covers a body whose width is larger than
        // the recording.
        return new SelectedTimeRegion(
            original.Recording,
            TimePosition.FromSeconds(start),
            TimePosition.FromSeconds(Math.Min(duration, end)));
    }

    public static double Snap(double seconds, RegionSnapMode mode, RegionAdjustmentContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ValidateContext(context);
        if (!double.IsFinite(seconds)) throw new ArgumentException("The time must be finite.", nameof(seconds));
        // Clamping before snapping keeps the grid on in-range times. The clamp on the return line
        // catches rounding past the end: with duration 95 and 10 s epochs, 96 clamps to 95, 9.5
        // rounds to 10, and 100 clamps back to 95.
        var clamped = Math.Clamp(seconds, 0.0, context.RecordingDurationSeconds);
        var snapped = mode switch
        {
            RegionSnapMode.None => clamped,
            RegionSnapMode.ActiveChannelSamples => SnapToSample(clamped, context.ActiveChannelSampleRate),
            RegionSnapMode.WholeSeconds => SnapToInterval(clamped, 1.0),
            RegionSnapMode.Epoch10Seconds => SnapToInterval(clamped, 10.0),
            RegionSnapMode.Epoch30Seconds => SnapToInterval(clamped, 30.0),
            RegionSnapMode.AnnotationBoundaries => SnapToNearestBoundary(clamped, context.AnnotationBoundaries),
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
        return Math.Clamp(snapped, 0.0, context.RecordingDurationSeconds);
    }

    private static double SnapToSample(double seconds, double? sampleRate)
    {
        // A missing, non-positive or non-finite rate leaves the time unsnapped. At 256 Hz, 1.001 s
        // gives 256.256, which rounds to 256 and then to 1.0 s.
        if (sampleRate is not { } rate || rate <= 0 || !double.IsFinite(rate)) return seconds;
        return Math.Round(seconds * rate, MidpointRounding.AwayFromZero) / rate;
    }

    /// <summary>
    /// Halves round away from zero, so 15 s on a 10 s grid gives 1.5, which rounds to 2 and so to
    /// 20 s.
    /// </summary>
    private static double SnapToInterval(double seconds, double interval) =>
        Math.Round(seconds / interval, MidpointRounding.AwayFromZero) * interval;

    /// <summary>
    /// Returns the nearest finite boundary, and on equal distance the earlier boundary wins. An
    /// empty list, or one with only non-finite entries, returns the input unchanged. Snap clamps
    /// afterwards, so a boundary outside the recording is pulled back inside it.
    /// </summary>
    private static double SnapToNearestBoundary(double seconds, IReadOnlyList<double> boundaries)
    {
        var best = seconds;
        var bestDistance = double.PositiveInfinity;
        foreach (var boundary in boundaries)
        {
            if (!double.IsFinite(boundary)) continue;
            var distance = Math.Abs(boundary - seconds);
            if (distance < bestDistance || (distance == bestDistance && boundary < best))
            {
                best = boundary;
                bestDistance = distance;
            }
        }
        return best;
    }

    private static void ValidateContext(RegionAdjustmentContext context)
    {
        if (!double.IsFinite(context.RecordingDurationSeconds) || context.RecordingDurationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(context), "Recording duration must be positive and finite.");
    }
}
