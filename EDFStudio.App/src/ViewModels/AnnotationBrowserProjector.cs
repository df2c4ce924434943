using System;
using System.Collections.Generic;
using System.Linq;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Pure deterministic projection.
/// No WPF, file-system, preference, or ambient time
/// source dependency — every input is an explicit argument and the result is fully determined by
/// the inputs, so identical inputs yield byte-identical outputs. Drill-down stability deliberately
/// relies on the owner's original core-validated list; a prepared rendering snapshot is never
/// accepted as a replacement core list.
/// </summary>
public static class AnnotationBrowserProjector
{
    /// <summary>Minimum number of members required to represent a group as one row.</summary>
    public const int RepeatedGroupMinimum = 3;

    /// <summary>
    /// Applies search, event type, optional visible window, time range, and sort order in that
    /// deterministic order. Without an explicit sort mode the result is ordered by
    /// onset; equal primary keys fall back to the original recording order.
    /// </summary>
    public static IReadOnlyList<AnnotationBrowserItem> Project(
        IReadOnlyList<AnnotationBrowserItem> source, AnnotationBrowserQuery query, ActiveTimeWindow? window)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(query);

        IEnumerable<AnnotationBrowserItem> filtered = source;
        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            // Whitespace-only search text means no text filter. Otherwise the trimmed text must
            // appear as a case-insensitive ordinal substring, so " spike " matches "Spike-wave".
            filtered = filtered.Where(
                x => x.Text.Contains(query.SearchText.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // Any filter value other than Point or Duration keeps both kinds.
        filtered = query.EventFilter switch
        {
            AnnotationEventFilter.Point => filtered.Where(x => !x.Overlay.IsDurationEvent),
            AnnotationEventFilter.Duration => filtered.Where(x => x.Overlay.IsDurationEvent),
            _ => filtered
        };

        // When no window is supplied, the visible-window flag is ignored rather than excluding
        // everything.
        if (query.VisibleWindowOnly && window is not null)
        {
            filtered = filtered.Where(x => Intersects(x.Overlay, window));
        }

        // This applies after the visible-window filter, so with both enabled an item must
        // intersect both windows.
        if (query.TimeRange is { } range)
        {
            filtered = filtered.Where(x => Intersects(x.Overlay, range.Window));
        }

        // Every sort is ascending. Text ordering ignores case, so "arousal" and "Arousal" tie and
        // fall through to source order.
        IOrderedEnumerable<AnnotationBrowserItem> ordered = query.SortField switch
        {
            AnnotationSortField.Duration => filtered.OrderBy(x => x.DurationSeconds),
            AnnotationSortField.Text => filtered.OrderBy(x => x.Text, StringComparer.OrdinalIgnoreCase),
            _ => filtered.OrderBy(x => x.OnsetSeconds)
        };

        // Source index is the total-order tie-breaker so logically identical inputs always yield
        // byte-identical output regardless of any prior grouping.
        return ordered.ThenBy(x => x.SourceIndex).ToList();
    }

    /// <summary>
    /// Projects <paramref name="source"/> under <paramref name="query"/> into the row list a
    /// virtualized surface should show. Groups of at least
    /// <see cref="RepeatedGroupMinimum"/> members collapse into one
    /// <see cref="AnnotationBrowserGroup"/> when <see cref="AnnotationBrowserQuery.SummarizeRepeated"/>
    /// is enabled; smaller groups and detailed-mode projections stay expanded. When
    /// <paramref name="drillDownGroup"/> is supplied the result instead contains exactly that
    /// group's members, in projected order, with no group rows.
    /// </summary>
    public static AnnotationBrowserProjection ProjectRows(
        IReadOnlyList<AnnotationBrowserItem> source,
        AnnotationBrowserQuery query,
        ActiveTimeWindow? window,
        AnnotationGroupKey? drillDownGroup = null)
    {
        IReadOnlyList<AnnotationBrowserItem> members = Project(source, query, window);

        if (drillDownGroup is { } group)
        {
            // Drill-down returns the group's members in projected order. The result is empty when
            // the current filters remove every member.
            AnnotationBrowserItem[] groupMembers = members.Where(x => GroupKey(x) == group).ToArray();
            return new AnnotationBrowserProjection(groupMembers, groupMembers, group);
        }

        if (!query.SummarizeRepeated)
        {
            // In detailed mode the rows are the same list as the members.
            return new AnnotationBrowserProjection(members, members, null);
        }

        // First pass: aggregate every group so the second pass can decide between a
        // group row and individual rows independently of where the group began.
        Dictionary<AnnotationGroupKey, GroupAggregate> aggregates = [];
        foreach (AnnotationBrowserItem item in members)
        {
            AnnotationGroupKey key = GroupKey(item);
            // GroupAggregate is an immutable value, so the updated copy must be stored back.
            aggregates[key] = aggregates.TryGetValue(key, out GroupAggregate aggregate)
                ? aggregate.Add(item)
                : GroupAggregate.Create(item);
        }

        HashSet<AnnotationGroupKey> emitted = [];
        // Each group yields at least one row and no member yields more than one, so the row count
        // lies between these two values.
        List<IAnnotationBrowserRow> rows = new(Math.Min(members.Count, aggregates.Count));
        foreach (AnnotationBrowserItem item in members)
        {
            AnnotationGroupKey key = GroupKey(item);
            GroupAggregate aggregate = aggregates[key];

            // A group of two members stays as two rows in place. A group of three becomes one row
            // at the position of its first projected member.
            if (aggregate.Count < RepeatedGroupMinimum)
            {
                rows.Add(item);
                continue;
            }

            // Emit a group once, at its first member, as an aggregate rather than N rows.
            if (emitted.Add(key))
            {
                rows.Add(aggregate.ToGroup(key));
            }
        }

        return new AnnotationBrowserProjection(members, rows, null);
    }

    /// <summary>
    /// A group's reversible-filter key: origin, event kind, and text, without the duration value
    /// so a single-event group can still enter drill-down. Empty text is a legal literal group.
    /// </summary>
    public static AnnotationGroupKey GroupKey(AnnotationBrowserItem item)
    {
        // Origin is part of the key, so a user annotation and a recording annotation with the same
        // text form separate groups.
        return new AnnotationGroupKey(item.IsUserAnnotation, item.Overlay.IsDurationEvent, item.Text);
    }

    /// <summary>True when <paramref name="item"/> is a member of the repeated-text <paramref name="group"/>.</summary>
    public static bool BelongsTo(AnnotationBrowserItem item, AnnotationGroupKey group)
    {
        return GroupKey(item) == group;
    }

    /// <summary>
    /// The window intersection used by the browser's "visible window only"
    /// filter: a point at the exclusive window end is excluded, and a duration event touching
    /// the window by its boundary alone is excluded because its end is exclusive.
    /// </summary>
    public static bool Intersects(AnnotationOverlay annotation, ActiveTimeWindow window)
    {
        // For a window of [10, 20), a point at 10 is kept and a point at 20 is dropped. A duration
        // event spanning 5 to 10 is dropped, while one spanning 5 to 10.01 is kept.
        return annotation.IsDurationEvent
            ? annotation.OnsetSeconds < window.EndSeconds && annotation.EndSeconds > window.StartSeconds
            : annotation.OnsetSeconds >= window.StartSeconds && annotation.OnsetSeconds < window.EndSeconds;
    }

    /// <summary>
    /// Everything needed to seed or extend a <see cref="AnnotationBrowserGroup"/> in a single
    /// pass. <see cref="Add"/> is pure, so aggregation depends only on ordered inputs and never
    /// on mutable UI state or wall-clock time.
    /// </summary>
    private readonly record struct GroupAggregate(
        int Count,
        double FirstOnset,
        double LastOnset,
        double MinimumDuration,
        double MaximumDuration,
        int FirstSourceIndex)
    {
        public static GroupAggregate Create(AnnotationBrowserItem item)
        {
            return new GroupAggregate(
                1,
                item.OnsetSeconds,
                item.OnsetSeconds,
                item.DurationSeconds,
                item.DurationSeconds,
                item.SourceIndex);
        }

        /// <summary>
        /// FirstSourceIndex is never updated here, so it stays with the first member in projected
        /// order. Under text or duration sorting, that member need not have the lowest source
        /// index.
        /// </summary>
        public GroupAggregate Add(AnnotationBrowserItem item)
        {
            return this with
            {
                Count = Count + 1,
                FirstOnset = Math.Min(FirstOnset, item.OnsetSeconds),
                LastOnset = Math.Max(LastOnset, item.OnsetSeconds),
                MinimumDuration = Math.Min(MinimumDuration, item.DurationSeconds),
                MaximumDuration = Math.Max(MaximumDuration, item.DurationSeconds),
            };
        }

        public AnnotationBrowserGroup ToGroup(AnnotationGroupKey key)
        {
            return new AnnotationBrowserGroup(key, Count, FirstOnset, LastOnset, MinimumDuration, MaximumDuration, FirstSourceIndex);
        }
    }
}
