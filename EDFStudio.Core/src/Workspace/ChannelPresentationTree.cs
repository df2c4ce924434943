/*
 * Defines immutable presentation nodes and a snapshot that reads them. A channel node points at a
 * source channel index. A group node holds only channel nodes, so groups cannot nest. The snapshot
 * copies its items, sets and scale and style maps when it is built, so later changes to the
 * caller's collections do not reach it. Lookups return built-in defaults for ids the snapshot does
 * not hold.
 */
namespace EDFStudio.Core.Workspace;

using System.Collections.ObjectModel;
using EDFStudio.Core.Scale;

/// <summary>
/// Base for both node kinds; only the id is shared between a channel and a group.
/// </summary>
public abstract class ChannelPresentationNode
{
    protected ChannelPresentationNode(PresentationItemId id)
    {
        Id = id;
    }

    public PresentationItemId Id { get; }
}

public sealed class ChannelPresentationChannel : ChannelPresentationNode
{
    public ChannelPresentationChannel(
        PresentationItemId id,
        int sourceChannelIndex,
        bool isCanonical = false) : base(id)
    {
        SourceChannelIndex = sourceChannelIndex;
        IsCanonical = isCanonical;
    }

    public int SourceChannelIndex { get; }

    public bool IsCanonical { get; }

    public override string ToString()
    {
        return $"channel-presentation:{Id.Value}/source:{SourceChannelIndex}/canonical:{IsCanonical}";
    }
}

public sealed class ChannelPresentationGroup : ChannelPresentationNode
{
    private readonly ReadOnlyCollection<ChannelPresentationChannel> _children;

    public ChannelPresentationGroup(
        PresentationItemId id,
        IEnumerable<ChannelPresentationChannel> children,
        string? displayName = null,
        bool isCopy = false) : base(id)
    {
        // A null, empty or whitespace name falls back to a label built from the id. For example,
        // an id whose value is 3 gives "Group 3"; any other name is stored trimmed.
        DisplayName = string.IsNullOrWhiteSpace(displayName)
            ? $"Group {id.Value}"
            : displayName.Trim();
        ArgumentNullException.ThrowIfNull(children);
        // The input is copied to a list once, so a lazy sequence is enumerated a single time and
        // later edits to the source do not change the group.
        var copied = children.ToList();
        // Null children are rejected here, so code that walks Children never needs a null check.
        if (copied.Any(child => child is null))
        {
            throw new ArgumentException(
                "A presentation group cannot contain a null child.", nameof(children));
        }

        _children = new ReadOnlyCollection<ChannelPresentationChannel>(copied);
        IsCopy = isCopy;
    }

    public IReadOnlyList<ChannelPresentationChannel> Children => _children;

    public string DisplayName { get; }

    public bool IsCopy { get; }

    public override string ToString()
    {
        return $"channel-group:{Id.Value}/children:{Children.Count}";
    }
}

public sealed class ChannelPresentationTreeSnapshot
{
    private readonly ReadOnlyCollection<ChannelPresentationNode> _items;
    private readonly HashSet<PresentationItemId> _visibleChannels;
    private readonly HashSet<PresentationItemId> _pinnedRows;
    private readonly HashSet<PresentationItemId> _selectedItems;
    private readonly IReadOnlyDictionary<PresentationItemId, ChannelScaleSetting> _rowScales;
    private readonly IReadOnlyDictionary<PresentationItemId, ChannelVisualizationStyle> _visualizationStyles;

    /// <summary>
    /// Internal, so only code in this assembly can build a snapshot.
    /// </summary>
    internal ChannelPresentationTreeSnapshot(
        PresentationDocumentId documentId,
        PresentationRevision revision,
        IEnumerable<ChannelPresentationNode> items,
        IEnumerable<PresentationItemId> visibleChannels,
        IEnumerable<PresentationItemId> pinnedRows,
        IEnumerable<PresentationItemId> selectedItems,
        PresentationItemId? activeRowId,
        PresentationItemId? activeMemberId,
        IReadOnlyDictionary<PresentationItemId, ChannelScaleSetting> rowScales,
        IReadOnlyDictionary<PresentationItemId, ChannelVisualizationStyle> visualizationStyles)
    {
        DocumentId = documentId;
        Revision = revision;
        _items = new ReadOnlyCollection<ChannelPresentationNode>(items.ToList());
        // ToHashSet drops duplicate ids, and lookups on these sets cost constant time.
        _visibleChannels = visibleChannels.ToHashSet();
        _pinnedRows = pinnedRows.ToHashSet();
        _selectedItems = selectedItems.ToHashSet();
        ActiveRowId = activeRowId;
        ActiveMemberId = activeMemberId;
        // The dictionaries are copied before wrapping, so the snapshot keeps its own maps even if
        // the caller's maps change.
        _rowScales = new ReadOnlyDictionary<PresentationItemId, ChannelScaleSetting>(
            new Dictionary<PresentationItemId, ChannelScaleSetting>(rowScales));
        _visualizationStyles = new ReadOnlyDictionary<PresentationItemId, ChannelVisualizationStyle>(
            new Dictionary<PresentationItemId, ChannelVisualizationStyle>(visualizationStyles));
    }

    public PresentationDocumentId DocumentId { get; }

    public PresentationRevision Revision { get; }

    public IReadOnlyList<ChannelPresentationNode> Items => _items;

    public PresentationItemId? ActiveRowId { get; }

    public PresentationItemId? ActiveMemberId { get; }

    public IReadOnlyCollection<PresentationItemId> SelectedItems
    {
        // Each read returns a new array copy of the set, so callers cannot change the snapshot's
        // selection through it.
        get => _selectedItems.ToArray();
    }

    public bool IsVisible(PresentationItemId channelId)
    {
        return _visibleChannels.Contains(channelId);
    }

    public bool IsPinned(PresentationItemId rowId)
    {
        // A row counts as pinned if its own id is pinned, or if any top-level group that contains
        // it is pinned. For example, if group G is pinned and holds channel C, IsPinned(C) is true
        // even when C is not in the pinned set. The group check scans all items on every call.
        return _pinnedRows.Contains(rowId) || Items
            .OfType<ChannelPresentationGroup>()
            .Any(group => _pinnedRows.Contains(group.Id) && group.Children.Any(child => child.Id == rowId));
    }

    public bool IsSelected(PresentationItemId itemId)
    {
        return _selectedItems.Contains(itemId);
    }

    public ChannelScaleSetting GetScaleSetting(PresentationItemId rowId)
    {
        // Rows with no stored setting report ChannelScaleSetting.Automatic.
        return _rowScales.GetValueOrDefault(rowId, ChannelScaleSetting.Automatic);
    }

    public ChannelVisualizationStyle GetVisualizationStyle(PresentationItemId presentationId)
    {
        // Ids with no stored style report ChannelVisualizationStyle.Default.
        return _visualizationStyles.GetValueOrDefault(presentationId, ChannelVisualizationStyle.Default);
    }

    public override string ToString()
    {
        return $"channel-presentation-snapshot:{DocumentId}/revision:{Revision}/items:{Items.Count}";
    }
}
