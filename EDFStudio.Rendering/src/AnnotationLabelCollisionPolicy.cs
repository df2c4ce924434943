/*
 * Picks which annotation overlays get a text label in this frame and returns their source indexes.
 * Overlays without text are dropped, and overlays sharing an exact onset collapse to one. If more
 * remain than the limit, the visible window is cut into equal time buckets that each keep one
 * overlay, favouring the selected source, then the lowest source index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDFStudio.Rendering;

/// <summary>
/// Selects a small, deterministic label subset from already visible annotation
/// overlays. The decision is independent of ScottPlot and EDF access: rendering
/// supplies only the source indexes that should receive text for this frame.
/// </summary>
public static class AnnotationLabelCollisionPolicy
{
    public const int DefaultMaximumLabels = 8;

    public static IReadOnlySet<int> SelectLabelSources(
        IReadOnlyList<AnnotationOverlay> overlays,
        double windowStartSeconds,
        double windowEndSeconds,
        int? selectedSourceIndex = null,
        int maximumLabels = DefaultMaximumLabels)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        if (!double.IsFinite(windowStartSeconds)
            || !double.IsFinite(windowEndSeconds)
            || windowEndSeconds <= windowStartSeconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(windowEndSeconds),
                "The visible time range must be finite and positive.");
        }
        if (maximumLabels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumLabels));
        }

        // Sorting by onset then source index makes each group's fallback First() its lowest source
        // index and keeps the array onset-ordered; the selected source wins its group when
        // present.
        AnnotationOverlay[] labeled = overlays
            .Where(static overlay => overlay.HasText)
            .OrderBy(static overlay => overlay.OnsetSeconds)
            .ThenBy(static overlay => overlay.SourceIndex)
            .GroupBy(static overlay => overlay.OnsetSeconds)
            .Select(group =>
                group.FirstOrDefault(existing =>
                    existing.SourceIndex == selectedSourceIndex)
                    ?? group.First())
            .ToArray();

        // At or under the limit every surviving onset is labelled, with no bucketing.
        if (labeled.Length <= maximumLabels)
        {
            return labeled
                .Select(static overlay => overlay.SourceIndex)
                .ToHashSet();
        }

        double windowWidth = windowEndSeconds - windowStartSeconds;
        AnnotationOverlay?[] byBucket = new AnnotationOverlay?[maximumLabels];
        foreach (AnnotationOverlay overlay in labeled)
        {
            // Example: window 10..90 s with 8 labels gives 10 s buckets, so onset 35 s lands in
            // floor(25 / 80 * 8) = 2; onsets outside the window clamp into the first or last
            // bucket.
            int bucket = Math.Clamp(
                (int)Math.Floor(
                    (overlay.OnsetSeconds - windowStartSeconds)
                    / windowWidth * maximumLabels),
                0,
                maximumLabels - 1);
            AnnotationOverlay? existing = byBucket[bucket];
            // The occupant stays unless the newcomer is the selected source, or neither is
            // selected and the newcomer has a lower source index, so at most maximumLabels indexes
            // come back.
            if (existing is not null
                && overlay.SourceIndex != selectedSourceIndex
                && (existing.SourceIndex == selectedSourceIndex
                    || overlay.SourceIndex >= existing.SourceIndex))
            {
                continue;
            }

            byBucket[bucket] = overlay;
        }

        return byBucket
            .Where(static overlay => overlay is not null)
            .Select(static overlay => overlay!.SourceIndex)
            .ToHashSet();
    }
}
