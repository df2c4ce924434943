/*
 * Keeps the display tree for one EDF document's source channels: an ordered list of top-level
 * rows, each either a single channel instance or a group of channel instances, along with
 * visibility, pinning, selection, an active row and member, per-row amplitude scales and
 * per-channel styles. Structural edits (merge, split, duplicate, remove copy, move, pin, rename)
 * each build a complete candidate list and pass it to Replace. Replace validates the candidate,
 * carries visibility, scales, the active pair and styles over to the new IDs, and advances the
 * revision. Other edits change only their own set and then go through Complete or advance the
 * revision directly. IDs come from one counter scoped to DocumentId, and CaptureSnapshot with
 * IsCurrent lets asynchronous callers detect later changes by comparing revisions.
 */
namespace EDFStudio.Core.Workspace;

using System.Collections.ObjectModel;
using EDFStudio.Core.Scale;

/// <summary>
/// Owns display presentation and presentation-scoped scale workflows for one EDF document.
/// </summary>
public sealed class ChannelPresentationState
{
    /// <summary>
    /// The active pair is the top-level row and the channel instance inside it that scale and
    /// analysis callers use. The two fields are written together, and NormalizeActivePresentation
    /// re-derives the row from the member after the tree or visibility changes.
    /// </summary>
    private PresentationItemId? _activeRowId;
    private PresentationItemId? _activeMemberId;
    /// <summary>
    /// Holds the per-source facts the tree rules need: whether the source is an annotation channel,
    /// and its trimmed physical-dimension text, which is compared case-insensitively.
    /// </summary>
    private readonly record struct SourceDescriptor(bool IsAnnotation, string UnitKey);
    /// <summary>
    /// Indexed by SourceChannelIndex. Its length is fixed at construction and is the bound that
    /// ValidateSourceIndex enforces.
    /// </summary>
    private readonly SourceDescriptor[] _sources;
    /// <summary>
    /// Keyed by top-level row ID, never by member ID, so all members of a group share one scale. A
    /// row without an entry is Automatic. Replace rebuilds this map so that it holds only current
    /// rows.
    /// </summary>
    private readonly Dictionary<PresentationItemId, ChannelScaleSetting> _rowScales = [];
    /// <summary>
    /// Contains channel-instance IDs only. Group visibility is derived from its members. ShowOnly,
    /// InvertVisibility and Replace swap in a new set rather than editing this one.
    /// </summary>
    private HashSet<PresentationItemId> _visibleChannels = [];
    /// <summary>
    /// Top-level row IDs only. SetPinned reorders the tree so that pinned rows come before unpinned
    /// ones.
    /// </summary>
    private HashSet<PresentationItemId> _pinnedRows = [];
    /// <summary>
    /// May hold top-level, group or member IDs. Replace drops any ID that leaves the tree.
    /// </summary>
    private HashSet<PresentationItemId> _selectedItems = [];
    /// <summary>
    /// Keyed by channel-instance ID. Only non-default styles are stored.
    /// </summary>
    private readonly Dictionary<PresentationItemId, ChannelVisualizationStyle> _visualizationStyles = [];
    /// <summary>
    /// The current tree. Only the constructor and Replace assign it, and Replace does so only after
    /// the candidate has passed validation.
    /// </summary>
    private ReadOnlyCollection<ChannelPresentationNode> _items;
    /// <summary>
    /// Pre-incremented by NextId, so the first ID has value 1. Values are never reused, even when
    /// an ID from CreateChannelInstance or CreateGroup is never inserted.
    /// </summary>
    private long _nextItemValue;
    /// <summary>
    /// Backing value for Revision. Every bump uses checked arithmetic, so an overflow throws
    /// instead of wrapping.
    /// </summary>
    private long _revision;

    /// <summary>
    /// Runs the same checks as TryMerge without building a group or touching state.
    /// </summary>
    public bool CanMerge(IReadOnlyCollection<PresentationItemId> presentationIds) =>
        TryResolveMergeMembers(presentationIds, out _, out _);

    /// <summary>
    /// Members keep their IDs, so their visibility, styles and selection survive the merge. The new
    /// group row has a fresh ID and gets its scale from the former row of its first member, through
    /// ReconcileScientificState.
    /// </summary>
    public bool TryMerge(
        IReadOnlyCollection<PresentationItemId> presentationIds,
        out PresentationItemId groupId)
    {
        groupId = default;
        if (!TryResolveMergeMembers(presentationIds, out var members, out var firstIndex))
        {
            return false;
        }

        var group = new ChannelPresentationGroup(
            NextId(),
            members,
            NextGroupDisplayName(),
            isCopy: false);
        // Every row above the first selected row is unselected, so after the selected rows are
        // filtered out, firstIndex still points at the same slot.
        var selected = presentationIds.ToHashSet();
        var candidate = _items.Where(item => !selected.Contains(item.Id)).ToList();
        // Keep the first selected member at its original top-level row.
        candidate.Insert(firstIndex, group);
        // The candidate already satisfies the merge rules, so this Replace only fails when the
        // tree is unchanged.
        if (!Replace(candidate))
        {
            return false;
        }

        groupId = group.Id;
        return true;
    }

    /// <summary>
    /// Returns false for an ID from another document, an unknown ID, or a top-level single channel.
    /// Only top-level groups can be split.
    /// </summary>
    public bool Unmerge(PresentationItemId groupId)
    {
        if (groupId.DocumentId != DocumentId)
        {
            return false;
        }

        var index = _items.ToList().FindIndex(item => item.Id == groupId);
        if (index < 0 || _items[index] is not ChannelPresentationGroup group)
        {
            return false;
        }

        // Preserve the complete internal order. Do not deduplicate or consolidate duplicate source
        // channels: duplicate instances are independently movable presentation rows.
        var candidate = _items.ToList();
        candidate.RemoveAt(index);
        // The members take the group's slot in their group order. Their IDs persist, so visibility
        // and styles carry over, while the group's own ID, pin flag and scale entry are dropped by
        // Replace.
        candidate.InsertRange(index, group.Children);
        return Replace(candidate);
    }

    /// <summary>
    /// Only group members qualify. A top-level channel or an unknown ID falls through to false.
    /// </summary>
    public bool RemoveFromGroup(PresentationItemId memberId)
    {
        if (memberId.DocumentId != DocumentId)
        {
            return false;
        }

        for (var groupIndex = 0; groupIndex < _items.Count; groupIndex++)
        {
            if (_items[groupIndex] is not ChannelPresentationGroup group)
            {
                continue;
            }

            var memberIndex = group.Children.ToList().FindIndex(child => child.Id == memberId);
            if (memberIndex < 0)
            {
                continue;
            }

            var removed = group.Children[memberIndex];
            // A validated group has at least two children, so at least one member remains here.
            var remaining = group.Children.Where(child => child.Id != memberId).ToList();
            var candidate = _items.ToList();
            // Place the removed channel directly below what remains of the group.
            candidate.RemoveAt(groupIndex);
            // Example: removing B from group [A, B] leaves rows A then B where the group stood.
            // The group ID disappears, and A and B each inherit the scale of the first earlier row
            // that held their source.
            if (remaining.Count == 1)
            {
                candidate.Insert(groupIndex, remaining[0]);
                candidate.Insert(groupIndex + 1, removed);
            }
            else
            {
                // Reusing group.Id keeps the group's scale, pin and selection, because all three
                // are keyed by that ID.
                candidate.Insert(groupIndex, new ChannelPresentationGroup(
                    group.Id,
                    remaining,
                    group.DisplayName,
                    group.IsCopy));
                candidate.Insert(groupIndex + 1, removed);
            }

            return Replace(candidate);
        }

        return false;
    }

    /// <summary>
    /// On success, members lists the chosen channels in display order, not input order, and
    /// firstIndex is the top-level index of the topmost one. At least two IDs are required.
    /// </summary>
    private bool TryResolveMergeMembers(
        IReadOnlyCollection<PresentationItemId> presentationIds,
        out IReadOnlyList<ChannelPresentationChannel> members,
        out int firstIndex)
    {
        members = [];
        firstIndex = -1;
        if (presentationIds is null || presentationIds.Count < 2)
        {
            return false;
        }

        var selected = presentationIds.ToHashSet();
        // A smaller set than the input means that an ID was repeated, and such a request is
        // refused.
        if (selected.Count != presentationIds.Count ||
            selected.Any(id => id.DocumentId != DocumentId))
        {
            return false;
        }

        // Only separate top-level, non-annotation channels of distinct sources that share one unit
        // can be merged.
        var matched = _items.Select((item, index) => (Item: item, Index: index))
            .Where(pair => selected.Contains(pair.Item.Id))
            .ToList();
        // Only top-level rows are searched, so a group ID or a member ID inside a group leaves the
        // match incomplete.
        if (matched.Count != selected.Count || matched.Any(pair => pair.Item is not ChannelPresentationChannel))
        {
            return false;
        }

        var ordered = matched.Select(pair => (ChannelPresentationChannel)pair.Item).ToList();
        // Two instances of one source are refused, which mirrors the rule in ValidateGroup that a
        // source appears once per group.
        if (ordered.Any(channel => _sources[channel.SourceChannelIndex].IsAnnotation) ||
            ordered.Select(channel => channel.SourceChannelIndex).Distinct().Count() != ordered.Count)
        {
            return false;
        }

        // The units are compared case-insensitively, so "uV" and "UV" may share a group.
        var unit = _sources[ordered[0].SourceChannelIndex].UnitKey;
        if (ordered.Skip(1).Any(channel =>
            !StringComparer.OrdinalIgnoreCase.Equals(
                unit,
                _sources[channel.SourceChannelIndex].UnitKey)))
        {
            return false;
        }

        members = ordered;
        firstIndex = matched[0].Index;
        return true;
    }

    /// <summary>
    /// Returns the smallest unused "Group N". For example, if "Group 1" and "group 3" exist, the
    /// result is "Group 2", since the name check ignores case.
    /// </summary>
    private string NextGroupDisplayName()
    {
        var existingNames = _items.OfType<ChannelPresentationGroup>()
            .Select(group => group.DisplayName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ordinal = 1;
        while (true)
        {
            var candidate = $"Group {ordinal}";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }

            ordinal++;
        }
    }

    /// <summary>
    /// Accepts top-level channels and group members alike. Groups and foreign IDs are refused.
    /// </summary>
    public bool CanDuplicateChannel(PresentationItemId presentationId) =>
        TryFindChannel(presentationId, out _, out _, out _);

    /// <summary>
    /// The copy is a new non-canonical top-level row placed directly below the row that holds the
    /// original. When the original sits inside a group, that means below the whole group.
    /// </summary>
    public bool TryDuplicateChannel(
        PresentationItemId presentationId,
        out PresentationItemId duplicateId)
    {
        duplicateId = default;
        if (!TryFindChannel(
            presentationId,
            out var original,
            out var topLevelIndex,
            out _))
        {
            return false;
        }

        // Capture the original's visibility and style before creating the copy. Only this presentation
        // instance is inserted and marked non-canonical; the original row and source channel are untouched.
        var wasVisible = _visibleChannels.Contains(original.Id);
        var visualizationStyle = GetVisualizationStyle(original.Id);
        var duplicate = new ChannelPresentationChannel(
            NextId(),
            original.SourceChannelIndex,
            isCanonical: false);
        var candidate = _items.ToList();
        candidate.Insert(topLevelIndex + 1, duplicate);
        if (!Replace(candidate))
        {
            return false;
        }

        // Replace has already shown the new ID if any instance of the same source was visible.
        // This step overrides that with the original's own state, so a hidden original gives a
        // hidden copy even when another instance of the source is showing.
        if (wasVisible)
        {
            _visibleChannels.Add(duplicate.Id);
        }
        else
        {
            _visibleChannels.Remove(duplicate.Id);
        }
        InheritVisualizationStyle(
            original.Id,
            duplicate.Id,
            visualizationStyle);

        duplicateId = duplicate.Id;
        return true;
    }

    /// <summary>
    /// Canonical instances are excluded, because ValidateCandidate needs exactly one of them per
    /// source.
    /// </summary>
    public bool CanRemoveCopy(PresentationItemId presentationId) =>
        TryFindChannel(presentationId, out var channel, out _, out _) && !channel.IsCanonical;

    /// <summary>
    /// Works both for top-level copies and for copies inside a group. Removing the active copy
    /// moves the active pair to another instance of the same source during Replace.
    /// </summary>
    public bool RemoveCopy(PresentationItemId presentationId)
    {
        if (!TryFindChannel(
            presentationId,
            out var copy,
            out var topLevelIndex,
            out var parentGroup) ||
            copy.IsCanonical)
        {
            return false;
        }

        var candidate = _items.ToList();
        if (parentGroup is null)
        {
            candidate.RemoveAt(topLevelIndex);
        }
        else
        {
            // Preserve group structure. A group left with one member is replaced by that member,
            // because a group needs at least two channels.
            var remaining = parentGroup.Children.Where(child => child.Id != presentationId).ToList();
            candidate.RemoveAt(topLevelIndex);
            if (remaining.Count == 1)
            {
                candidate.Insert(topLevelIndex, remaining[0]);
            }
            else
            {
                candidate.Insert(
                    topLevelIndex,
                    new ChannelPresentationGroup(
                        parentGroup.Id,
                        remaining,
                        parentGroup.DisplayName,
                        parentGroup.IsCopy));
            }
        }

        return Replace(candidate);
    }

    /// <summary>
    /// For a group member, topLevelIndex is the index of the group that holds it, and parentGroup
    /// is that group. For a top-level channel, parentGroup stays null. The first match in display
    /// order wins.
    /// </summary>
    private bool TryFindChannel(
        PresentationItemId presentationId,
        out ChannelPresentationChannel channel,
        out int topLevelIndex,
        out ChannelPresentationGroup? parentGroup)
    {
        channel = null!;
        topLevelIndex = -1;
        parentGroup = null;
        if (presentationId.DocumentId != DocumentId)
        {
            return false;
        }

        for (var itemIndex = 0; itemIndex < _items.Count; itemIndex++)
        {
            if (_items[itemIndex] is ChannelPresentationChannel topLevel &&
                topLevel.Id == presentationId)
            {
                channel = topLevel;
                topLevelIndex = itemIndex;
                return true;
            }

            if (_items[itemIndex] is ChannelPresentationGroup group)
            {
                var child = group.Children.FirstOrDefault(candidate => candidate.Id == presentationId);
                if (child is not null)
                {
                    channel = child;
                    topLevelIndex = itemIndex;
                    parentGroup = group;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Any top-level group qualifies, including groups that are themselves copies.
    /// </summary>
    public bool CanDuplicateGroup(PresentationItemId groupId) =>
        FindGroupIndex(groupId) >= 0;

    /// <summary>
    /// The copy takes NextGroupCopyName's name, has IsCopy set, holds fresh non-canonical members
    /// in the same source order, and is inserted right below the original.
    /// </summary>
    public bool TryDuplicateGroup(
        PresentationItemId groupId,
        out PresentationItemId duplicateGroupId)
    {
        duplicateGroupId = default;
        var groupIndex = FindGroupIndex(groupId);
        if (groupIndex < 0 || _items[groupIndex] is not ChannelPresentationGroup original)
        {
            return false;
        }

        // Keyed by source index, which is unambiguous because a group holds each source at most
        // once.
        var wasVisible = original.Children
            .Where(child => _visibleChannels.Contains(child.Id))
            .Select(child => child.SourceChannelIndex)
            .ToHashSet();
        var visualizationStyles = original.Children
            .Select(child => GetVisualizationStyle(child.Id))
            .ToArray();
        // The group ID is drawn before the child IDs, so the copy's children get higher numbers
        // than the copy itself.
        var copyGroupId = NextId();
        var copiedChildren = original.Children
            .Select(child => new ChannelPresentationChannel(
                NextId(),
                child.SourceChannelIndex,
                isCanonical: false))
            .ToArray();
        var duplicate = new ChannelPresentationGroup(
            copyGroupId,
            copiedChildren,
            NextGroupCopyName(original.DisplayName),
            isCopy: true);
        var candidate = _items.ToList();
        candidate.Insert(groupIndex + 1, duplicate);
        if (!Replace(candidate))
        {
            return false;
        }

        // Each copied child takes the visibility of its source in the original group and the style
        // of the original child at the same position.
        for (var childIndex = 0; childIndex < copiedChildren.Length; childIndex++)
        {
            var copiedChild = copiedChildren[childIndex];
            if (wasVisible.Contains(copiedChild.SourceChannelIndex))
            {
                _visibleChannels.Add(copiedChild.Id);
            }
            else
            {
                _visibleChannels.Remove(copiedChild.Id);
            }
            InheritVisualizationStyle(
                original.Children[childIndex].Id,
                copiedChild.Id,
                visualizationStyles[childIndex]);
        }

        duplicateGroupId = duplicate.Id;
        return true;
    }

    /// <summary>
    /// The "is var index" pattern always matches. It only binds the index so the later checks can
    /// use it.
    /// </summary>
    public bool CanRemoveGroupCopy(PresentationItemId groupId) =>
        FindGroupIndex(groupId) is var index && index >= 0 &&
        _items[index] is ChannelPresentationGroup { IsCopy: true };

    /// <summary>
    /// Only groups flagged IsCopy are removed, and their whole row goes. Original groups have to be
    /// split with Unmerge instead.
    /// </summary>
    public bool RemoveGroupCopy(PresentationItemId groupId)
    {
        var groupIndex = FindGroupIndex(groupId);
        if (groupIndex < 0 || _items[groupIndex] is not ChannelPresentationGroup { IsCopy: true })
        {
            return false;
        }

        var candidate = _items.ToList();
        // Removing a non-canonical group leaves every overlapping source channel remaining
        // independently visible elsewhere, as copies are not the amplitude authorities.
        candidate.RemoveAt(groupIndex);
        return Replace(candidate);
    }

    /// <summary>
    /// Matches top-level groups only, and returns -1 for foreign IDs, members and single channels.
    /// </summary>
    private int FindGroupIndex(PresentationItemId groupId)
    {
        if (groupId.DocumentId != DocumentId)
        {
            return -1;
        }

        return _items.ToList().FindIndex(item =>
            item.Id == groupId && item is ChannelPresentationGroup);
    }

    /// <summary>
    /// Example: for "Group 1" the result is "Group 1 copy" if that is free, and otherwise "Group 1
    /// copy 2", "Group 1 copy 3", and so on. Names are compared without regard to case.
    /// </summary>
    private string NextGroupCopyName(string displayName)
    {
        var existingNames = _items.OfType<ChannelPresentationGroup>()
            .Select(group => group.DisplayName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var baseName = $"{displayName} copy";
        if (!existingNames.Contains(baseName))
        {
            return baseName;
        }

        var ordinal = 2;
        while (true)
        {
            var candidate = $"{baseName} {ordinal}";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }

            ordinal++;
        }
    }

    /// <summary>
    /// True for top-level rows and group members alike.
    /// </summary>
    public bool Contains(PresentationItemId id) =>
        id.DocumentId == DocumentId && _items.Any(n => NodeIds(n).Contains(id));

    /// <summary>
    /// Always false for a group ID, because groups are not in the visible set.
    /// </summary>
    public bool IsChannelVisible(PresentationItemId id) =>
        FindChannel(id) is not null && _visibleChannels.Contains(id);

    /// <summary>
    /// Returns null for an unknown ID. For a group it returns false when no member is shown, true
    /// when all are, and null when they differ.
    /// </summary>
    public bool? GetVisibility(PresentationItemId id)
    {
        if (FindChannel(id) is not null)
        {
            return _visibleChannels.Contains(id);
        }

        var group = FindGroup(id);
        if (group is null)
        {
            return null;
        }

        // A group reports a visibility only when all its members agree.
        var visibleCount = group.Children.Count(c => _visibleChannels.Contains(c.Id));
        // Example: three members with two visible gives visibleCount 2, which is neither 0 nor 3,
        // so the result is null.
        return visibleCount == 0 ? false : visibleCount == group.Children.Count ? true : null;
    }

    /// <summary>
    /// A group ID applies the change to all of its members. Annotation channels are skipped, so an
    /// annotation or unknown ID returns false.
    /// </summary>
    public bool SetVisibility(PresentationItemId id, bool visible)
    {
        var channels = ChannelsFor(id)
            .Where(c => !_sources[c.SourceChannelIndex].IsAnnotation)
            .ToArray();
        if (channels.Length == 0)
        {
            return false;
        }

        var changed = false;
        foreach (var channel in channels)
        {
            // HashSet.Add and Remove report whether the set changed, so changed becomes true only
            // if at least one channel actually flipped.
            changed |= visible
                ? _visibleChannels.Add(channel.Id)
                : _visibleChannels.Remove(channel.Id);
        }

        // Complete may still report a change when no channel flipped but hiding a channel moved
        // the active member.
        return Complete(changed);
    }

    public bool SetVisibility(IEnumerable<PresentationItemId> ids, bool visible)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Listing a group together with one of its members counts that member once.
        var channels = ids.SelectMany(ChannelsFor)
            .Where(c => !_sources[c.SourceChannelIndex].IsAnnotation)
            .DistinctBy(c => c.Id)
            .ToArray();
        if (channels.Length == 0)
        {
            return false;
        }

        var changed = false;
        foreach (var channel in channels)
        {
            changed |= visible
                ? _visibleChannels.Add(channel.Id)
                : _visibleChannels.Remove(channel.Id);
        }

        return Complete(changed);
    }

    // Show Only over several rows keeps every non-annotation channel they own visible and hides
    // all other channels.
    public bool ShowOnly(IEnumerable<PresentationItemId> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var visibleIds = ids.SelectMany(ChannelsFor)
            .Where(c => !_sources[c.SourceChannelIndex].IsAnnotation)
            .Select(c => c.Id)
            .ToHashSet();
        if (visibleIds.Count == 0 || _visibleChannels.SetEquals(visibleIds))
        {
            return false;
        }

        _visibleChannels = visibleIds;
        return Complete(true);
    }

    // Returns every top-level and member ID in display order.
    public IReadOnlyList<PresentationItemId> AllItemIds() =>
        _items.SelectMany(NodeIds).ToArray();

    /// <summary>
    /// Handles one ID: a group keeps all of its non-annotation members visible, and a channel keeps
    /// just itself visible.
    /// </summary>
    public bool ShowOnly(PresentationItemId id)
    {
        var selected = ChannelsFor(id)
            .Where(c => !_sources[c.SourceChannelIndex].IsAnnotation)
            .ToArray();
        if (selected.Length == 0)
        {
            return false;
        }

        var visibleIds = selected.Select(c => c.Id).ToHashSet();
        if (_visibleChannels.SetEquals(visibleIds))
        {
            return false;
        }

        _visibleChannels = visibleIds;
        return Complete(true);
    }

    /// <summary>
    /// The universe is every non-annotation channel in the tree, so annotation IDs never end up in
    /// the new set, even if they were in the old one.
    /// </summary>
    public bool InvertVisibility()
    {
        var visibleIds = EnumerateChannels(_items)
            .Where(c => !_sources[c.SourceChannelIndex].IsAnnotation)
            .Select(c => c.Id)
            .ToHashSet()
            .Where(id => !_visibleChannels.Contains(id))
            .ToHashSet();
        if (_visibleChannels.SetEquals(visibleIds))
        {
            return false;
        }

        _visibleChannels = visibleIds;
        return Complete(true);
    }

    /// <summary>
    /// Lists source indices, not instances, once each in ascending order. For example, visible
    /// instances of sources 3, 1 and 3 give [1, 3].
    /// </summary>
    public IReadOnlyList<int> VisibleSourceChannels() => EnumerateChannels(_items)
        .Where(c => _visibleChannels.Contains(c.Id))
        .Select(c => c.SourceChannelIndex)
        .Distinct()
        .OrderBy(i => i)
        .ToArray();

    public bool IsTopLevel(PresentationItemId id) =>
        id.DocumentId == DocumentId && _items.Any(node => node.Id == id);

    /// <summary>
    /// A member counts as pinned when its group row is pinned.
    /// </summary>
    public bool IsPinned(PresentationItemId id)
    {
        var topLevel = FindTopLevel(id)?.Id;
        return topLevel is PresentationItemId value && _pinnedRows.Contains(value);
    }

    /// <summary>
    /// A member ID pins or unpins the group that holds it.
    /// </summary>
    public bool Pin(PresentationItemId id) => SetPinned(id, true);
    public bool Unpin(PresentationItemId id) => SetPinned(id, false);

    public bool MoveUp(PresentationItemId id) => Move(id, -1);
    public bool MoveDown(PresentationItemId id) => Move(id, 1);

    /// <summary>
    /// A top-level row moves to the first position of its own region: a pinned row goes to the very
    /// top, and an unpinned row goes just below the last pinned row.
    /// </summary>
    public bool MoveToTop(PresentationItemId id)
    {
        var location = Locate(id);
        if (location is null)
        {
            return false;
        }

        // Inside a group, a member moves to the group's first position.
        if (location.Value.Parent is ChannelPresentationGroup group)
        {
            return MoveChild(group, location.Value.ChildIndex, 0);
        }

        var region = Region(location.Value.Node.Id);
        var localIndex = region.FindIndex(node => node.Id == location.Value.Node.Id);
        // A localIndex of 0 means the row is already first in its region, so nothing changes.
        return localIndex > 0 && MoveTopLevel(location.Value.Node.Id, -localIndex);
    }

    /// <summary>
    /// Only steps of -1 and 1 are accepted. Members move within their group, and top-level rows
    /// move within their pinned or unpinned region.
    /// </summary>
    public bool CanMove(PresentationItemId id, int delta)
    {
        var location = delta is -1 or 1 ? Locate(id) : null;
        if (location is null)
        {
            return false;
        }

        if (location.Value.Parent is ChannelPresentationGroup group)
        {
            var target = location.Value.ChildIndex + delta;
            return target >= 0 && target < group.Children.Count;
        }

        var region = Region(location.Value.Node.Id);
        var localIndex = region.FindIndex(node => node.Id == location.Value.Node.Id);
        return localIndex >= 0 && localIndex + delta >= 0 && localIndex + delta < region.Count;
    }

    /// <summary>
    /// All-or-nothing: if any ID is not in the tree, the selection stays as it is and false is
    /// returned.
    /// </summary>
    public bool SetSelected(IEnumerable<PresentationItemId> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var selected = ids.Distinct().ToHashSet();
        if (selected.Any(id => !Contains(id)) || _selectedItems.SetEquals(selected))
        {
            return false;
        }

        _selectedItems = selected;
        return Complete(true);
    }

    public bool IsSelected(PresentationItemId id) => _selectedItems.Contains(id);

    /// <summary>
    /// Returns null for group IDs and unknown IDs.
    /// </summary>
    public int? GetSourceChannelIndex(PresentationItemId id) => FindChannel(id)?.SourceChannelIndex;

    /// <summary>
    /// A member ID resolves to its group row. Pinning an already pinned row, or unpinning an
    /// unpinned one, returns false.
    /// </summary>
    private bool SetPinned(PresentationItemId id, bool pin)
    {
        var row = FindTopLevel(id);
        if (row is null || _pinnedRows.Contains(row.Id) == pin)
        {
            return false;
        }

        if (pin)
        {
            _pinnedRows.Add(row.Id);
        }
        else
        {
            _pinnedRows.Remove(row.Id);
        }

        // A stable partition: pinned rows first, then the rest, each in its existing order. For
        // example, pinning C in [A, B, C] gives [C, A, B].
        var candidate = _items.Where(n => _pinnedRows.Contains(n.Id))
            .Concat(_items.Where(n => !_pinnedRows.Contains(n.Id))).ToArray();
        // If the order is already right, Replace returns false even though the pin set changed, so
        // Complete(true) still advances the revision.
        return Replace(candidate) || Complete(true);
    }

    private bool Move(PresentationItemId id, int delta)
    {
        if (!CanMove(id, delta))
        {
            return false;
        }

        // The null-forgiving operator is justified because CanMove has just located the ID.
        var location = Locate(id)!.Value;
        if (location.Parent is ChannelPresentationGroup group)
        {
            return MoveChild(group, location.ChildIndex, location.ChildIndex + delta);
        }

        return MoveTopLevel(location.Node.Id, delta);
    }

    /// <summary>
    /// Example: to move A down in [A, B, C], the target is B. Removing A at 0 gives [B, C], and
    /// inserting A at 1 gives [B, A, C]. To move C up, removing C at 2 and inserting it at 1 gives
    /// [A, C, B].
    /// </summary>
    private bool MoveTopLevel(PresentationItemId id, int delta)
    {
        var region = Region(id);
        var local = region.FindIndex(node => node.Id == id);
        // The row moves to the position of the target row in the same region, and the rows between
        // shift by one. Because pinned rows are contiguous, every row between them is in the same
        // region too.
        var targetId = region[local + delta].Id;
        var candidate = _items.ToList();
        var left = candidate.FindIndex(node => node.Id == id);
        var right = candidate.FindIndex(node => node.Id == targetId);
        var moved = candidate[left];
        candidate.RemoveAt(left);
        candidate.Insert(right, moved);
        return Replace(candidate);
    }

    /// <summary>
    /// Returns false when from equals to, which is how MoveToTop reports that a member is already
    /// first.
    /// </summary>
    private bool MoveChild(ChannelPresentationGroup parent, int from, int to)
    {
        if (from == to)
        {
            return false;
        }

        var children = parent.Children.ToList();
        var child = children[from];
        children.RemoveAt(from);
        children.Insert(to, child);
        // The group is rebuilt with its own ID, name and copy flag, so its scale, pin and
        // selection stay attached to it.
        return Replace(_items.Select(n => n.Id == parent.Id
            ? new ChannelPresentationGroup(
                parent.Id,
                children,
                parent.DisplayName,
                parent.IsCopy)
            : n));
    }

    /// <summary>
    /// Returns every top-level row with the same pinned state as the row holding id, in display
    /// order.
    /// </summary>
    private List<ChannelPresentationNode> Region(PresentationItemId id)
    {
        var pinned = IsPinned(id);
        return _items.Where(n => _pinnedRows.Contains(n.Id) == pinned).ToList();
    }

    /// <summary>
    /// Returns the top-level row that is id or that contains id as a member.
    /// </summary>
    private ChannelPresentationNode? FindTopLevel(PresentationItemId id) => id.DocumentId != DocumentId
        ? null
        : _items.FirstOrDefault(
            n => n.Id == id ||
                (n is ChannelPresentationGroup group && group.Children.Any(c => c.Id == id)));

    /// <summary>
    /// Searches top-level channels and group members in display order.
    /// </summary>
    private ChannelPresentationChannel? FindChannel(PresentationItemId id) =>
        id.DocumentId != DocumentId ? null : EnumerateChannels(_items).FirstOrDefault(c => c.Id == id);

    private ChannelPresentationGroup? FindGroup(PresentationItemId id) =>
        id.DocumentId != DocumentId ? null : _items.OfType<ChannelPresentationGroup>()
            .FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// A channel ID yields that channel, a group ID yields its members, and anything else yields an
    /// empty list.
    /// </summary>
    private IReadOnlyList<ChannelPresentationChannel> ChannelsFor(PresentationItemId id)
    {
        var channel = FindChannel(id);
        if (channel is not null)
        {
            return [channel];
        }

        var group = FindGroup(id);
        return group?.Children ?? [];
    }

    /// <summary>
    /// For a top-level node, ChildIndex carries its top-level index and Parent is null. For a
    /// member, ChildIndex is its position in the group.
    /// </summary>
    private (ChannelPresentationNode Node, ChannelPresentationGroup? Parent, int ChildIndex)? Locate(PresentationItemId id)
    {
        if (id.DocumentId != DocumentId)
        {
            return null;
        }

        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == id)
            {
                return (_items[i], null, i);
            }

            if (_items[i] is ChannelPresentationGroup group)
            {
                for (var c = 0; c < group.Children.Count; c++)
                {
                    if (group.Children[c].Id == id)
                    {
                        return (group.Children[c], group, c);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Common tail for visibility and selection edits: it re-derives the active pair and advances
    /// the revision once if anything changed.
    /// </summary>
    private bool Complete(bool changed)
    {
        changed |= NormalizeActivePresentation();
        if (changed)
        {
            _revision = checked(_revision + 1);
        }

        return changed;
    }

    /// <summary>
    /// Yields the node's own ID, then its members' IDs when it is a group.
    /// </summary>
    private static IEnumerable<PresentationItemId> NodeIds(ChannelPresentationNode node)
    {
        yield return node.Id;
        if (node is ChannelPresentationGroup group)
        {
            foreach (var child in group.Children)
            {
                yield return child.Id;
            }
        }
    }

    // ------- analysis source / scale-setting compatibility surface -------

    public PresentationItemId? ActiveRowId => _activeRowId;

    public PresentationItemId? ActiveMemberId => _activeMemberId;

    /// <summary>
    /// Null when nothing is active, or when the active member is no longer in the tree.
    /// </summary>
    public int? ActiveSourceChannelIndex => _activeMemberId is PresentationItemId member
        ? FindChannel(member)?.SourceChannelIndex
        : null;

    public PresentationItemId? GetTopLevelId(PresentationItemId id) => FindTopLevel(id)?.Id;

    /// <summary>
    /// A group ID activates the member chosen by PreferredVisibleMember. A channel ID, whether
    /// top-level or a member, activates that exact channel, even if it is hidden.
    /// </summary>
    public bool Activate(PresentationItemId id)
    {
        var row = FindTopLevel(id);
        if (row is null)
        {
            return false;
        }

        var member = id == row.Id && row is ChannelPresentationGroup group
            ? PreferredVisibleMember(group)
            : FindChannel(id);
        if (member is null)
        {
            return false;
        }

        if (_activeRowId == row.Id && _activeMemberId == member.Id)
        {
            return false;
        }

        _activeRowId = row.Id;
        _activeMemberId = member.Id;
        // The revision is advanced directly, without Complete, so a hidden channel chosen here
        // stays active until the next normalization.
        _revision = checked(_revision + 1);
        return true;
    }

    /// <summary>
    /// A null or out-of-range index clears the active pair rather than failing.
    /// </summary>
    public bool ActivateSource(int? sourceChannelIndex)
    {
        if (sourceChannelIndex is not int source || source < 0 || source >= SourceChannelCount)
        {
            return ClearActivePresentation();
        }

        // If the active member already shows this source, the result is false, so a repeated call
        // does not advance the revision.
        if (_activeMemberId is PresentationItemId active &&
            FindChannel(active) is { } activeChannel &&
            activeChannel.SourceChannelIndex == source)
        {
            return false;
        }

        // Candidates are ranked in display order: the first visible instance, then the canonical
        // one, then any instance at all.
        var candidates = EnumerateChannels(_items).Where(channel => channel.SourceChannelIndex == source).ToArray();
        var member = candidates.FirstOrDefault(channel => _visibleChannels.Contains(channel.Id)) ??
            candidates.FirstOrDefault(channel => channel.IsCanonical) ??
            candidates.FirstOrDefault();
        return member is not null && Activate(member.Id);
    }

    public bool ClearActivePresentation()
    {
        if (_activeRowId is null && _activeMemberId is null)
        {
            return false;
        }

        _activeRowId = null;
        _activeMemberId = null;
        _revision = checked(_revision + 1);
        return true;
    }

    /// <summary>
    /// A member ID reads its group's scale. Unknown IDs and rows without an entry read Automatic.
    /// </summary>
    public ChannelScaleSetting GetScaleSetting(PresentationItemId id) =>
        FindTopLevel(id) is { } node
            ? _rowScales.GetValueOrDefault(node.Id, ChannelScaleSetting.Automatic)
            : ChannelScaleSetting.Automatic;

    public ScaleUpdateResult SetScaleAutomatic(PresentationItemId id) =>
        SetScale(id, ChannelScaleSetting.Automatic);

    /// <summary>
    /// The validation text describes the range AmplitudeRange.TryCreate must accept. Nothing is
    /// stored on failure.
    /// </summary>
    public ScaleUpdateResult SetScaleManual(PresentationItemId id, double minimum, double maximum)
    {
        if (!AmplitudeRange.TryCreate(minimum, maximum, out var range))
        {
            return ScaleUpdateResult.Fail("Minimum and maximum must be finite, and minimum must be less than maximum.");
        }

        return SetScale(id, ChannelScaleSetting.Manual(range));
    }

    /// <summary>
    /// For a group, the first member's unit is used, and validation makes every member share it. An
    /// unknown ID gives an empty string.
    /// </summary>
    public string UnitFor(PresentationItemId id)
    {
        var channel = FindChannel(id) ?? ChannelsFor(id).FirstOrDefault();
        return channel is null ? string.Empty : _sources[channel.SourceChannelIndex].UnitKey;
    }

    private ScaleUpdateResult SetScale(PresentationItemId id, ChannelScaleSetting setting)
    {
        var row = FindTopLevel(id);
        // A top-level annotation channel is refused. Groups cannot contain annotation channels, so
        // they pass this check.
        if (row is null || ChannelsFor(row.Id).Any(channel => _sources[channel.SourceChannelIndex].IsAnnotation))
        {
            return ScaleUpdateResult.Fail("Select an ordinary channel or composite chart first.");
        }

        // Setting an equal value reports success without a change and does not advance the
        // revision.
        if (_rowScales.GetValueOrDefault(row.Id, ChannelScaleSetting.Automatic).Equals(setting))
        {
            return ScaleUpdateResult.Ok(false);
        }

        _rowScales[row.Id] = setting;
        _revision = checked(_revision + 1);
        return ScaleUpdateResult.Ok(true);
    }

    /// <summary>
    /// Keeps the current active member if it is a visible child of this group. Otherwise it takes
    /// the first visible child, and if there is none, the first child even though it is hidden.
    /// </summary>
    private ChannelPresentationChannel? PreferredVisibleMember(ChannelPresentationGroup group)
    {
        if (_activeMemberId is { } active)
        {
            var prior = group.Children.FirstOrDefault(child => child.Id == active && _visibleChannels.Contains(child.Id));
            if (prior is not null)
            {
                return prior;
            }
        }

        return group.Children.FirstOrDefault(child => _visibleChannels.Contains(child.Id)) ?? group.Children.FirstOrDefault();
    }

    /// <summary>
    /// Returns true when the active pair changed. A missing member clears both fields, and a hidden
    /// member inside a group is swapped for a visible sibling.
    /// </summary>
    private bool NormalizeActivePresentation()
    {
        if (_activeMemberId is not PresentationItemId memberId)
        {
            return false;
        }

        var member = FindChannel(memberId);
        var row = member is not null ? FindTopLevel(member.Id) : null;
        if (member is null || row is null)
        {
            _activeMemberId = null;
            _activeRowId = null;
            return true;
        }

        // A hidden top-level single channel stays active, because only a group has siblings to
        // fall back to.
        if (!_visibleChannels.Contains(member.Id) && FindGroup(row.Id) is { } group)
        {
            member = PreferredVisibleMember(group);
        }

        if (member is null)
        {
            _activeMemberId = null;
            _activeRowId = null;
            return true;
        }

        // The row is always re-derived, since a move, merge or split can put the same member under
        // a different top-level row.
        var changed = _activeRowId != row.Id || _activeMemberId != member.Id;
        _activeRowId = row.Id;
        _activeMemberId = member.Id;
        return changed;
    }

    /// <summary>
    /// Runs inside Replace after _items and _visibleChannels hold the candidate. It rebuilds the
    /// scale map and restores the active pair.
    /// </summary>
    private void ReconcileScientificState(
        IReadOnlyList<ChannelPresentationNode> oldItems,
        IReadOnlyList<ChannelPresentationNode> candidate,
        int? oldActiveSource)
    {
        var oldSettings = new Dictionary<PresentationItemId, ChannelScaleSetting>(_rowScales);
        // Maps each source index to the first old top-level row, in display order, that held it.
        // For example, if source 4 was in group G at row 0 and also had a copy row at row 5,
        // source 4 maps to G.
        var oldTopLevel = oldItems
            .SelectMany(node => (node is ChannelPresentationChannel single
                    ? [single]
                    : ((ChannelPresentationGroup)node).Children)
                .Select(channel => (channel.SourceChannelIndex, node.Id)))
            .GroupBy(pair => pair.SourceChannelIndex)
            .ToDictionary(group => group.Key, group => group.First().Id);
        _rowScales.Clear();
        foreach (var row in candidate)
        {
            // A row that already existed keeps its own setting, including an explicit Automatic.
            if (oldSettings.TryGetValue(row.Id, out var exact))
            {
                _rowScales[row.Id] = exact;
                continue;
            }

            // A new row inherits the scale of the old row that held its first channel's source. A
            // merged group therefore takes its first member's former scale, and a split member
            // takes its old group's scale.
            var child = row is ChannelPresentationChannel oneChannel
                ? oneChannel
                : ((ChannelPresentationGroup)row).Children[0];
            if (oldTopLevel.TryGetValue(child.SourceChannelIndex, out var oldRow) &&
                oldSettings.TryGetValue(oldRow, out var inherited))
            {
                _rowScales[row.Id] = inherited;
            }
        }

        NormalizeActivePresentation();
        // If the active member vanished, another instance of the same source is chosen, a visible
        // one first, so removing an active copy keeps that source active.
        if (_activeMemberId is null && oldActiveSource is int source)
        {
            var member = EnumerateChannels(candidate).FirstOrDefault(channel => channel.SourceChannelIndex == source && _visibleChannels.Contains(channel.Id)) ??
                EnumerateChannels(candidate).FirstOrDefault(channel => channel.SourceChannelIndex == source);
            if (member is not null)
            {
                _activeMemberId = member.Id;
                _activeRowId = FindTopLevel(member.Id) is { } row ? row.Id : null;
            }
        }
    }

    /// <summary>
    /// Captures the current validated tree and display projection for an asynchronous caller.
    /// </summary>
    public ChannelPresentationTreeSnapshot CaptureSnapshot() => new(
        DocumentId,
        Revision,
        _items,
        _visibleChannels,
        _pinnedRows,
        _selectedItems,
        _activeRowId,
        _activeMemberId,
        _rowScales,
        _visualizationStyles);

    /// <summary>
    /// Reports whether a captured tree still belongs to this document at the current revision.
    /// </summary>
    public bool IsCurrent(ChannelPresentationTreeSnapshot snapshot) =>
        snapshot is not null &&
        snapshot.DocumentId == DocumentId &&
        snapshot.Revision == Revision;
    /// <summary>
    /// Every source gets the same descriptor: no annotation flag and one shared unit key.
    /// </summary>
    public ChannelPresentationState(int sourceChannelCount, PresentationDocumentId? documentId = null) :
        this(CreateDefaultDescriptors(sourceChannelCount), documentId)
    {
    }

    /// <summary>
    /// Throws if the list or any entry in it is null.
    /// </summary>
    public ChannelPresentationState(
        IReadOnlyList<EDFStudio.Core.Edf.ChannelMetadata> channels,
        PresentationDocumentId? documentId = null) :
        this(CreateDescriptors(channels), documentId)
    {
    }

    /// <summary>
    /// Starts with one canonical top-level row per source, in source order, with every
    /// non-annotation row visible and the revision at zero.
    /// </summary>
    private ChannelPresentationState(
        SourceDescriptor[] sources,
        PresentationDocumentId? documentId)
    {
        _sources = sources;
        // DocumentId must be set before the loop, because NextId stamps each ID with it.
        DocumentId = documentId ?? PresentationDocumentId.Create();
        var initial = new List<ChannelPresentationNode>(sources.Length);
        for (var source = 0; source < sources.Length; source++)
        {
            var channel = new ChannelPresentationChannel(NextId(), source, isCanonical: true);
            initial.Add(channel);
            if (!sources[source].IsAnnotation)
            {
                _visibleChannels.Add(channel.Id);
            }
        }

        _items = new ReadOnlyCollection<ChannelPresentationNode>(initial);
    }

    /// <summary>Identifies the document namespace in which every presentation item ID belongs.</summary>
    public PresentationDocumentId DocumentId { get; }

    /// <summary>The immutable number of source-channel authorities in this presentation state.</summary>
    public int SourceChannelCount => _sources.Length;

    /// <summary>Monotonically increases whenever the presentation tree content changes.</summary>
    public PresentationRevision Revision => new(_revision);

    /// <summary>Top-level rows in display order. Groups own their ordered member channels.</summary>
    public IReadOnlyList<ChannelPresentationNode> Items => _items;

    /// <summary>The current multi-selection of presentation/group/channel-instance IDs.</summary>
    public IReadOnlyCollection<PresentationItemId> SelectedItems => _selectedItems.ToArray();

    /// <summary>
    /// Creates a non-canonical presentation instance for a visualization-only duplicate.
    /// The source remains unchanged until the returned node is inserted by <see cref="Replace"/>.
    /// </summary>
    public ChannelPresentationChannel CreateChannelInstance(int sourceChannelIndex)
    {
        // Draws a real ID from the counter, but the instance joins the tree only once it is passed
        // to Replace.
        ValidateSourceIndex(sourceChannelIndex);
        return new ChannelPresentationChannel(NextId(), sourceChannelIndex, isCanonical: false);
    }

    /// <summary>Creates a group wrapper using a document-owned ID and the candidate child order.</summary>
    public ChannelPresentationGroup CreateGroup(IEnumerable<ChannelPresentationChannel> children) =>
        new(NextId(), children, NextGroupDisplayName(), isCopy: false);

    /// <summary>Renames one composite group without changing its document ownership or child order.</summary>
    public bool RenameGroup(PresentationItemId groupId, string displayName)
    {
        // Foreign and blank arguments throw rather than returning false. Only an unknown or
        // non-group ID returns false.
        if (groupId.DocumentId != DocumentId)
        {
            throw new ArgumentException("The presentation group belongs to another document.", nameof(groupId));
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException("A group display name cannot be empty.", nameof(displayName));
        }

        var topLevelIndex = _items.ToList().FindIndex(item =>
            item.Id == groupId && item is ChannelPresentationGroup);
        if (topLevelIndex < 0)
        {
            return false;
        }

        var group = (ChannelPresentationGroup)_items[topLevelIndex];
        var normalizedName = displayName.Trim();
        // The comparison is ordinal, so renaming "Group 1" to "group 1" counts as a change.
        if (StringComparer.Ordinal.Equals(group.DisplayName, normalizedName))
        {
            return false;
        }

        var candidate = _items.ToList();
        candidate[topLevelIndex] = new ChannelPresentationGroup(
            group.Id,
            group.Children,
            normalizedName,
            group.IsCopy);
        return Replace(candidate);
    }

    /// <summary>Returns the unique canonical top-level presentation ID for a source channel index.</summary>
    public PresentationItemId GetCanonicalItemId(int sourceChannelIndex)
    {
        // Group members are searched too, so the canonical instance is found even inside a group.
        // Single succeeds because validation keeps exactly one canonical instance per source.
        ValidateSourceIndex(sourceChannelIndex);
        return EnumerateChannels(_items).Single(item =>
            item.SourceChannelIndex == sourceChannelIndex && item.IsCanonical).Id;
    }

    /// <summary>
    /// Replaces the tree only after every structural invariant passes in one validation pass.
    /// </summary>
    /// <param name="items">Complete top-level tree to install atomically.</param>
    /// <returns><see langword="false"/> for a structurally identical tree; otherwise <see langword="true"/>.</returns>
    public bool Replace(IEnumerable<ChannelPresentationNode> items)
    {
        // Either throws from validation with nothing changed, returns false for an identical tree,
        // or installs the candidate and reconciles all dependent state.
        ArgumentNullException.ThrowIfNull(items);
        var candidate = items.ToList();
        ValidateCandidate(candidate);
        if (StructurallyEqual(_items, candidate))
        {
            return false;
        }

        var oldItems = _items.ToArray();
        // Must be read before _items is reassigned, because FindChannel searches the current tree.
        var oldActiveSource = ActiveSourceChannelIndex;
        var oldChannels = EnumerateChannels(oldItems).ToArray();
        // Example: source 2 has a hidden canonical instance and a visible copy, so
        // visibleBySource[2] is true.
        var visibleBySource = oldChannels.GroupBy(channel => channel.SourceChannelIndex)
            .ToDictionary(group => group.Key, group => group.Any(channel => _visibleChannels.Contains(channel.Id)));
        var candidateChannels = EnumerateChannels(candidate).ToArray();
        var candidateIds = candidate.SelectMany(EnumerateNodeIds).ToHashSet();

        // The new candidate is already valid, so computing both masks before assignment leaves no state exposed.
        var oldById = oldChannels.ToDictionary(channel => channel.Id, channel => channel);
        // Existing IDs keep their own state, removed IDs drop out, and new IDs are shown if any
        // old instance of their source was visible. With the source 2 example, a new instance of
        // source 2 starts visible.
        _visibleChannels = candidateChannels
            .Where(channel => _visibleChannels.Contains(channel.Id) ||
                (!oldById.ContainsKey(channel.Id) &&
                    visibleBySource.GetValueOrDefault(channel.SourceChannelIndex)))
            .Select(channel => channel.Id)
            .ToHashSet();

        // _items is swapped in before reconciliation, because the reconcile steps look up channels
        // through the current tree.
        _items = new ReadOnlyCollection<ChannelPresentationNode>(candidate);
        // Pins survive only on IDs that are still top-level rows, so a split group's pin is
        // dropped.
        _pinnedRows.IntersectWith(candidate.Select(item => item.Id));
        _selectedItems.IntersectWith(candidateIds);
        ReconcileScientificState(oldItems, candidate, oldActiveSource);
        ReconcileVisualizationStyles(candidate);
        _revision = checked(_revision + 1);
        return true;
    }

    /// <summary>
    /// Rules: no null nodes, every ID owned by this document and used once across rows and members,
    /// valid source indices, groups that obey ValidateGroup, and exactly one canonical instance per
    /// source.
    /// </summary>
    private void ValidateCandidate(IReadOnlyList<ChannelPresentationNode> candidate)
    {
        var ids = new HashSet<PresentationItemId>();
        var canonicalCounts = new int[_sources.Length];
        foreach (var node in candidate)
        {
            if (node is null)
            {
                throw new ArgumentException("A presentation tree cannot contain a null item.", nameof(candidate));
            }

            // A top-level channel's ID is recorded here, so ValidateChannel is told not to add it
            // a second time.
            ValidateOwnedUniqueId(node.Id, ids);
            switch (node)
            {
                case ChannelPresentationChannel topLevelChannel:
                    ValidateChannel(topLevelChannel, ids, canonicalCounts, true);
                    break;

                case ChannelPresentationGroup group:
                    ValidateGroup(group, ids, canonicalCounts);
                    break;

                default:
                    throw new ArgumentException("Unknown presentation item type.", nameof(candidate));
            }
        }

        // Example: with three sources, a tree whose canonical counts are [1, 0, 1] throws for
        // source 1, and so does a tree holding two canonical instances of one source.
        for (var sourceIndex = 0; sourceIndex < canonicalCounts.Length; sourceIndex++)
        {
            if (canonicalCounts[sourceIndex] != 1)
            {
                throw new ArgumentException(
                    $"Source channel {sourceIndex} must have exactly one canonical presentation.",
                    nameof(candidate));
            }
        }
    }

    /// <summary>
    /// A group needs at least two members, distinct sources, no annotation sources, and one unit
    /// compared case-insensitively. The first member's unit sets the reference.
    /// </summary>
    private void ValidateGroup(
        ChannelPresentationGroup group,
        HashSet<PresentationItemId> ids,
        int[] canonicalCounts)
    {
        if (group.Children.Count < 2)
        {
            throw new ArgumentException("A presentation group must contain at least two channels.");
        }

        var sourcesInGroup = new HashSet<int>();
        string? groupUnit = null;
        foreach (var child in group.Children)
        {
            // ValidateChannel runs first so that an out-of-range source index throws before it is
            // used to index _sources.
            ValidateChannel(child, ids, canonicalCounts, false);
            if (!sourcesInGroup.Add(child.SourceChannelIndex))
            {
                throw new ArgumentException(
                    "A source channel cannot occur more than once inside one group.");
            }

            var sourceDescriptor = _sources[child.SourceChannelIndex];
            if (sourceDescriptor.IsAnnotation)
            {
                throw new ArgumentException(
                    "Annotation channels cannot belong to composite waveform groups.");
            }
            groupUnit ??= sourceDescriptor.UnitKey;
            if (!StringComparer.OrdinalIgnoreCase.Equals(
                groupUnit,
                sourceDescriptor.UnitKey))
            {
                throw new ArgumentException(
                    "Every channel in a group must have the same physical dimension.");
            }
        }
    }

    /// <summary>
    /// The source index is checked before it is used to index canonicalCounts, which turns a bad
    /// index into an ArgumentOutOfRangeException.
    /// </summary>
    private void ValidateChannel(
        ChannelPresentationChannel channel,
        HashSet<PresentationItemId> ids,
        int[] canonicalCounts,
        bool idAlreadyAdded)
    {
        if (!idAlreadyAdded)
        {
            ValidateOwnedUniqueId(channel.Id, ids);
        }
        ValidateSourceIndex(channel.SourceChannelIndex);
        if (channel.IsCanonical)
        {
            canonicalCounts[channel.SourceChannelIndex]++;
        }
    }

    /// <summary>
    /// Adds the ID to the running set. A second occurrence anywhere in the tree throws.
    /// </summary>
    private void ValidateOwnedUniqueId(PresentationItemId id, HashSet<PresentationItemId> ids)
    {
        if (id.DocumentId != DocumentId)
        {
            throw new ArgumentException("A presentation item belongs to a different document.");
        }

        if (!ids.Add(id))
        {
            throw new ArgumentException("Every presentation item must occur exactly once in the tree.");
        }
    }

    private void ValidateSourceIndex(int sourceChannelIndex)
    {
        if (sourceChannelIndex < 0 || sourceChannelIndex >= _sources.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceChannelIndex), sourceChannelIndex,
            $"Source channel index must be in [0, {_sources.Length}).");
        }
    }

    /// <summary>
    /// The checked increment throws on overflow rather than reusing a value.
    /// </summary>
    private PresentationItemId NextId() => new(DocumentId, checked(++_nextItemValue));

    /// <summary>
    /// Yields top-level channels and group members in display order. Group nodes themselves are not
    /// yielded.
    /// </summary>
    private static IEnumerable<ChannelPresentationChannel> EnumerateChannels(
        IEnumerable<ChannelPresentationNode> items)
    {
        foreach (var item in items)
        {
            if (item is ChannelPresentationChannel channel)
            {
                yield return channel;
                continue;
            }

            if (item is ChannelPresentationGroup group)
            {
                foreach (var child in group.Children)
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Yields the node's ID, followed by its members' IDs if it is a group.
    /// </summary>
    private static IEnumerable<PresentationItemId> EnumerateNodeIds(ChannelPresentationNode node)
    {
        yield return node.Id;
        if (node is ChannelPresentationGroup group)
        {
            foreach (var child in group.Children)
            {
                yield return child.Id;
            }
        }
    }

    /// <summary>
    /// Trees are equal when they match position by position on node type, ID, source index,
    /// canonical flag, group name, copy flag and member order.
    /// </summary>
    private static bool StructurallyEqual(
        IReadOnlyList<ChannelPresentationNode> left,
        IReadOnlyList<ChannelPresentationNode> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Count; i++)
        {
            if (!NodeEqual(left[i], right[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool NodeEqual(ChannelPresentationNode left, ChannelPresentationNode right)
    {
        // Comparing types first makes the later casts to ChannelPresentationGroup safe.
        if (left.GetType() != right.GetType() || left.Id != right.Id)
        {
            return false;
        }

        if (left is ChannelPresentationChannel leftChannel &&
            right is ChannelPresentationChannel rightChannel)
        {
            return ChannelEqual(leftChannel, rightChannel);
        }

        var leftGroup = (ChannelPresentationGroup)left;
        var rightGroup = (ChannelPresentationGroup)right;
        // The name is compared ordinally, so a case-only rename counts as a structural change.
        if (!StringComparer.Ordinal.Equals(leftGroup.DisplayName, rightGroup.DisplayName) ||
            leftGroup.IsCopy != rightGroup.IsCopy ||
            leftGroup.Children.Count != rightGroup.Children.Count)
        {
            return false;
        }

        for (var i = 0; i < leftGroup.Children.Count; i++)
        {
            if (!ChannelEqual(leftGroup.Children[i], rightGroup.Children[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ChannelEqual(
        ChannelPresentationChannel left,
        ChannelPresentationChannel right) =>
        left.Id == right.Id &&
        left.SourceChannelIndex == right.SourceChannelIndex &&
        left.IsCanonical == right.IsCanonical;

    /// <summary>
    /// A negative count throws. A count of zero gives a document with no rows.
    /// </summary>
    private static SourceDescriptor[] CreateDefaultDescriptors(int sourceChannelCount)
    {
        if (sourceChannelCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceChannelCount),
                sourceChannelCount, "Source channel count cannot be negative.");
        }

        return Enumerable.Range(0, sourceChannelCount)
            .Select(_ => new SourceDescriptor(false, string.Empty))
            .ToArray();
    }

    /// <summary>
    /// Each descriptor takes its entry's annotation flag and its physical dimension, trimmed, with
    /// a null dimension treated as empty.
    /// </summary>
    private static SourceDescriptor[] CreateDescriptors(
        IReadOnlyList<EDFStudio.Core.Edf.ChannelMetadata> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        return channels
            .Select(channel => channel is null
                ? throw new ArgumentException("Channel metadata cannot contain null entries.", nameof(channels))
                : new SourceDescriptor(channel.IsAnnotation, NormalizeUnit(channel.PhysicalDimension)))
            .ToArray();
    }

    /// <summary>
    /// Only trims. Case is handled by the case-insensitive comparers at each comparison site.
    /// </summary>
    private static string NormalizeUnit(string? unit) => (unit ?? string.Empty).Trim();

    /// <summary>
    /// Unknown IDs, group IDs and annotation channels all read the default style.
    /// </summary>
    public ChannelVisualizationStyle GetVisualizationStyle(PresentationItemId presentationId)
    {
        if (!IsStyleableChannel(presentationId))
        {
            return ChannelVisualizationStyle.Default;
        }

        return _visualizationStyles.GetValueOrDefault(
            presentationId,
            ChannelVisualizationStyle.Default);
    }

    /// <summary>
    /// Returns false for non-styleable IDs and for a style equal to the stored one. Otherwise it
    /// stores the style and advances the revision.
    /// </summary>
    public bool SetVisualizationStyle(
        PresentationItemId presentationId,
        ChannelVisualizationStyle visualizationStyle)
    {
        ArgumentNullException.ThrowIfNull(visualizationStyle);
        if (!IsStyleableChannel(presentationId))
        {
            return false;
        }

        var oldStyle = _visualizationStyles.GetValueOrDefault(
            presentationId,
            ChannelVisualizationStyle.Default);
        if (oldStyle == visualizationStyle)
        {
            return false;
        }

        StoreVisualizationStyle(presentationId, visualizationStyle);
        _revision = checked(_revision + 1);
        return true;
    }

    /// <summary>
    /// Goes through SetVisualizationStyle, so storing Default removes the entry.
    /// </summary>
    public bool ResetVisualizationStyle(PresentationItemId presentationId) =>
        SetVisualizationStyle(presentationId, ChannelVisualizationStyle.Default);

    /// <summary>
    /// True only for channel instances, whether top-level or members, whose source is not an
    /// annotation channel.
    /// </summary>
    private bool IsStyleableChannel(PresentationItemId presentationId) =>
        TryFindChannel(presentationId, out var channel, out _, out _) &&
        !_sources[channel.SourceChannelIndex].IsAnnotation;

    private void StoreVisualizationStyle(
        PresentationItemId presentationId,
        ChannelVisualizationStyle visualizationStyle)
    {
        // Default styles do not create dictionary entries. This keeps the map bounded by the number
        // of presentation items that actually have a non-default retained style.
        if (visualizationStyle.IsDefault)
        {
            _visualizationStyles.Remove(presentationId);
        }
        else
        {
            _visualizationStyles[presentationId] = visualizationStyle;
        }
    }

    /// <summary>
    /// Called from Replace after the swap, this drops styles for channel IDs no longer in the tree.
    /// Surviving IDs keep their styles through any move, merge or split.
    /// </summary>
    private void ReconcileVisualizationStyles(
        IReadOnlyList<ChannelPresentationNode> candidate)
    {
        var retainedChannelIds = EnumerateChannels(candidate)
            .Select(channel => channel.Id)
            .ToHashSet();

        foreach (var staleId in _visualizationStyles.Keys
            .Where(id => !retainedChannelIds.Contains(id))
            .ToArray())
        {
            _visualizationStyles.Remove(staleId);
        }
    }

    /// <summary>
    /// Does nothing unless both the source and the duplicate are styleable channels in the current
    /// tree, so copies of annotation channels get no entry.
    /// </summary>
    private void InheritVisualizationStyle(
        PresentationItemId sourcePresentationId,
        PresentationItemId duplicatePresentationId,
        ChannelVisualizationStyle sourceStyle)
    {
        if (!IsStyleableChannel(sourcePresentationId) ||
            !IsStyleableChannel(duplicatePresentationId))
        {
            return;
        }

        StoreVisualizationStyle(duplicatePresentationId, sourceStyle);
    }
}
