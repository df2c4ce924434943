/*
 * Projects the ordered presentation snapshot onto a flat list of tree rows, filtered by a channel
 * query. Standalone channels become depth-0 rows. Each group becomes a header row, followed by its
 * matching members at depth 1 unless it is collapsed. Visibility, selection, pinning, active state
 * and styles are read from the snapshot. Visibility changes are routed through the supplied
 * callbacks. The result also reports how many distinct source channels matched, out of all sources
 * passed in.
 */
using System.Collections.ObjectModel;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Its constructor is internal, so instances come only from this assembly, such as the projection
/// below.
/// </summary>
public sealed class ChannelPresentationTreeResult
{
    internal ChannelPresentationTreeResult(
        IReadOnlyList<ChannelTreeRow> rows,
        int matchedSources,
        int totalSources)
    {
        Rows = rows;
        MatchedSources = matchedSources;
        TotalSources = totalSources;
    }

    public IReadOnlyList<ChannelTreeRow> Rows { get; }

    public int MatchedSources { get; }

    public int TotalSources { get; }
}

public static class ChannelPresentationTreeProjection
{
    public static ChannelPresentationTreeResult Create(
        ChannelPresentationTreeSnapshot snapshot,
        IReadOnlyList<ChannelRow> sources,
        ChannelQuery query,
        Func<PresentationItemId, bool> isCollapsed,
        Action<PresentationItemId, bool> setPresentationVisibility,
        Action<PresentationItemId, string>? renameGroup = null,
        int? activeSourceIndex = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(isCollapsed);
        ArgumentNullException.ThrowIfNull(setPresentationVisibility);

        // Keys rows by their Index; ToDictionary throws if two sources share an index.
        var byIndex = sources.ToDictionary(r => r.Index);
        var matchedSourceIndices = new HashSet<int>();
        var rows = new List<ChannelTreeRow>();
        // Rows follow the snapshot order, which is the order the waveform draws.
        foreach (var node in snapshot.Items)
        {
            // A channel node whose source index is missing from sources falls through to the group
            // test, fails it, and is skipped.
            if (node is ChannelPresentationChannel channel && byIndex.TryGetValue(channel.SourceChannelIndex, out var row))
            {
                if (!MatchesChannel(channel, row))
                {
                    continue;
                }

                rows.Add(ChannelRow(channel, row, ChannelTreeRowKind.StandaloneChannel, 0));
                matchedSourceIndices.Add(row.Index);
                continue;
            }

            if (node is not ChannelPresentationGroup group)
            {
                continue;
            }

            // allChildren keeps every member with a known source for the header's visibility
            // state; childRows keeps only members that pass the query, which decides what is shown
            // and counted.
            var allChildren = group.Children.Where(c => byIndex.ContainsKey(c.SourceChannelIndex)).ToArray();
            var childRows = allChildren.Where(c => MatchesChannel(c, byIndex[c.SourceChannelIndex])).ToArray();
            // Matches count before the collapse check, so members hidden inside a collapsed group
            // still add to MatchedSources. The HashSet counts a source reached through several
            // nodes only once.
            foreach (var child in childRows)
            {
                matchedSourceIndices.Add(child.SourceChannelIndex);
            }

            // A group with no matching members is dropped entirely, header included.
            if (childRows.Length == 0)
            {
                continue;
            }

            var collapsed = isCollapsed(group.Id);
            // The header takes its dimension from the first matching member and passes !collapsed
            // as its expanded state. It is active when the snapshot's ActiveRowId is this group.
            rows.Add(new ChannelTreeRow(
                group.Id,
                ChannelTreeRowKind.Group,
                null,
                group.DisplayName,
                byIndex[childRows[0].SourceChannelIndex].PhysicalDimension,
                0,
                group.IsCopy,
                !collapsed,
                snapshot.ActiveRowId == group.Id,
                snapshot.IsPinned(group.Id),
                () =>
                {
                    // Tri-state over all known members, not just the matching ones: true when all
                    // are visible, false when none are, and null when mixed. It is evaluated when
                    // called, so it reflects the snapshot at that moment.
                    var visibility = allChildren.Select(child => snapshot.IsVisible(child.Id)).ToArray();
                    if (visibility.All(value => value))
                        return true;
                    if (visibility.All(value => !value))
                        return false;
                    return null;
                },
                shown => setPresentationVisibility(group.Id, shown),
                ChannelVisualizationStyle.Default,
                name => renameGroup?.Invoke(group.Id, name)));
            if (!collapsed)
            {
                rows.AddRange(childRows.Select(c => ChannelRow(c, byIndex[c.SourceChannelIndex], ChannelTreeRowKind.GroupMember, 1)));
            }
        }

        return new ChannelPresentationTreeResult(
            new ReadOnlyCollection<ChannelTreeRow>(rows),
            matchedSourceIndices.Count,
            sources.Count);

        // Checks are applied in order. Annotation rows fail unless system channels are shown. Then
        // the visibility, selected-only and pinned-only filters apply, and finally the text search
        // runs on a ChannelRowData built from the row and its snapshot state.
        bool MatchesChannel(ChannelPresentationChannel item, ChannelRow row)
        {
            if (row.IsAnnotation && !query.ShowSystemChannels)
            {
                return false;
            }
            var visible = snapshot.IsVisible(item.Id);
            var selected = snapshot.IsSelected(item.Id);
            var pinned = snapshot.IsPinned(item.Id);
            var rowData = new ChannelRowData(
                row.Index,
                row.Label,
                row.PhysicalDimension,
                row.TransducerType,
                row.Prefiltering,
                row.IsAnnotation ? ChannelRowKind.Annotation : ChannelRowKind.Signal,
                visible,
                selected,
                pinned);
            // All lets any state through; Visible requires a visible channel, and any other filter
            // value requires a hidden one.
            if (query.Visibility != ChannelVisibilityFilter.All
                && (query.Visibility == ChannelVisibilityFilter.Visible) != visible)
            {
                return false;
            }
            if (query.SelectedOnly && !selected)
            {
                return false;
            }
            if (query.PinnedOnly && !pinned)
            {
                return false;
            }
            return ChannelSearch.Matches(query.SearchText, rowData);
        }

        // Builds a leaf row: non-canonical items are flagged as copies, false is passed where the
        // group header passes its expanded state, and active state comes from ActiveMemberId
        // rather than ActiveRowId. Leaf rows get no rename callback.
        ChannelTreeRow ChannelRow(
            ChannelPresentationChannel item,
            ChannelRow row,
            ChannelTreeRowKind kind,
            int depth) =>
            new(
                item.Id,
                kind,
                row,
                row.Label,
                row.PhysicalDimension,
                depth,
                !item.IsCanonical,
                false,
                snapshot.ActiveMemberId == item.Id,
                snapshot.IsPinned(item.Id),
                () => snapshot.IsVisible(item.Id),
                shown => setPresentationVisibility(item.Id, shown),
                snapshot.GetVisualizationStyle(item.Id),
                null);
    }
}
