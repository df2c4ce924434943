using System.Collections.ObjectModel;
using EDFStudio.Core.Edf;

namespace EDFStudio.Rendering;

/// <summary>
/// Pure mapping from source annotations into recording-time overlays. No EDF
/// access, no plot control, no navigation: the caller supplies the loaded
/// annotations and current recording duration.
/// </summary>
public static class AnnotationOverlayMapper
{
    /// <summary>
    /// Maps <paramref name="annotations"/> to onset-ordered overlays. An
    /// onset outside <c>[0, recordingDurationSeconds]</c> (or non-finite)
    /// omits the annotation; durations are clamped at the recording end.
    /// Instantaneous events use a zero rather than arbitrary width.
    /// </summary>
    public static IReadOnlyList<AnnotationOverlay> Map(
        IReadOnlyList<Annotation> annotations,
        double recordingDurationSeconds)
    {
        ArgumentNullException.ThrowIfNull(annotations);
        // A non-positive or non-finite duration yields no overlays, since no onset could be
        // validated against it.
        if (double.IsNaN(recordingDurationSeconds)
            || double.IsInfinity(recordingDurationSeconds)
            || recordingDurationSeconds <= 0)
        {
            return Array.Empty<AnnotationOverlay>();
        }

        var overlays = new List<AnnotationOverlay>(annotations.Count);
        // The index in the source list is kept as SourceIndex so later sorting and label selection
        // can refer back to it and break ties stably.
        for (int sourceIndex = 0; sourceIndex < annotations.Count; sourceIndex++)
        {
            Annotation? annotation = annotations[sourceIndex];
            if (annotation is null)
            {
                continue;
            }

            double onset = annotation.TimeSeconds;
            if (double.IsNaN(onset) || double.IsInfinity(onset))
            {
                continue;
            }

            // Onset exactly equal to the duration is kept, so a marker at the very end still
            // shows.
            if (onset < 0 || onset > recordingDurationSeconds)
            {
                // outside the recording; rendering in its lane would be
                // misleading (rather than guess a coordinate)
                continue;
            }

            double duration = annotation.DurationSeconds;
            if (double.IsNaN(duration) || double.IsInfinity(duration)
                || duration <= 0)
            {
                duration = 0;
            }
            else
            {
                // Duration is trimmed at the recording end; for example onset 95, duration 10,
                // recording 100 gives duration 5.
                double end = Math.Min(onset + duration, recordingDurationSeconds);
                duration = Math.Max(0, end - onset);
            }

            overlays.Add(new AnnotationOverlay(
                onsetSeconds: onset,
                durationSeconds: duration,
                text: annotation.Text ?? string.Empty,
                sourceIndex: sourceIndex));
        }

        // Ties in onset fall back to source order, making the result deterministic since List.Sort
        // alone is not stable.
        overlays.Sort((a, b) =>
        {
            int onsetComparison = a.OnsetSeconds.CompareTo(b.OnsetSeconds);
            if (onsetComparison != 0)
            {
                return onsetComparison;
            }

            return a.SourceIndex.CompareTo(b.SourceIndex);
        });
        return new ReadOnlyCollection<AnnotationOverlay>(overlays);
    }

    /// <summary>
    /// Overlays that intersect the inclusive recording-time window
    /// <c>[windowStartSeconds, windowEndSeconds]</c>; an overlay wholly
    /// before or after is omitted so the plot never draws it out of band.
    /// </summary>
    public static IReadOnlyList<AnnotationOverlay> VisibleOverlays(
        IReadOnlyList<AnnotationOverlay> overlays,
        double windowStartSeconds,
        double windowEndSeconds)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        if (double.IsNaN(windowStartSeconds) || double.IsNaN(windowEndSeconds)
            || windowEndSeconds < windowStartSeconds)
        {
            return Array.Empty<AnnotationOverlay>();
        }

        var visibles = new List<AnnotationOverlay>();
        foreach (AnnotationOverlay overlay in overlays)
        {
            // Both bounds are inclusive, so a zero-width event exactly at a window edge counts as
            // visible.
            if (overlay.OnsetSeconds <= windowEndSeconds
                && overlay.EndSeconds >= windowStartSeconds)
            {
                visibles.Add(overlay);
            }
        }

        return new ReadOnlyCollection<AnnotationOverlay>(visibles);
    }
}
