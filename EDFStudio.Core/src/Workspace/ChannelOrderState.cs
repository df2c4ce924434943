using System;
using System.Collections.Generic;
using System.Linq;

namespace EDFStudio.Core.Workspace;

/// <summary>
/// Ordering for workspace channel rows. Pinned channels are always shown before
/// unpinned channels, but each group keeps its own independent order — so pinning
/// a channel never disturbs the relative order of the other channels.
/// </summary>
public sealed class ChannelOrderState
{
    private readonly int _channelCount;
    /// <summary>
    /// Every index in [0, channelCount) sits in exactly one of these two lists. Pinned and unpinned
    /// are separate lists so that moves in one group never shift the other.
    /// </summary>
    private readonly List<int> _pinned = [];
    private readonly List<int> _unpinned = [];

    /// <param name="channelCount">Number of channels; indices run [0, channelCount).</param>
    public ChannelOrderState(int channelCount)
    {
        if (channelCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channelCount), channelCount, "Channel count cannot be negative.");
        }

        _channelCount = channelCount;
        // Every channel starts unpinned, in ascending index order. A count of zero leaves both
        // lists empty.
        for (var i = 0; i < channelCount; i++)
        {
            _unpinned.Add(i);
        }
    }

    public int ChannelCount => _channelCount;

    /// <summary>Pinned channel indices, in display order (top first).</summary>
    public IReadOnlyList<int> PinnedChannels => _pinned.ToList();

    /// <summary>Unpinned channel indices, in display order (top first).</summary>
    public IReadOnlyList<int> UnpinnedChannels => _unpinned.ToList();

    /// <summary>The full display order: every pinned channel, then every unpinned one.</summary>
    public IReadOnlyList<int> EffectiveOrder => _pinned.Concat(_unpinned).ToList();

    /// <summary>
    /// Validate returns its argument, so an out-of-range index throws here instead of quietly
    /// reporting false.
    /// </summary>
    public bool IsPinned(int index) => _pinned.Contains(Validate(index));

    /// <summary>Pins a channel to the end of the pinned group. Returns false if already pinned.</summary>
    public bool Pin(int index)
    {
        Validate(index);
        if (_pinned.Contains(index))
        {
            return false;
        }

        // Removing from unpinned before adding to pinned keeps the index in only one group.
        _unpinned.Remove(index);
        _pinned.Add(index);
        return true;
    }

    /// <summary>
    /// Unpins a channel, inserting it into the unpinned group at the position given by
    /// the number of unpinned channels with a lower index. Returns false if not pinned.
    /// </summary>
    public bool Unpin(int index)
    {
        Validate(index);
        if (!_pinned.Remove(index))
        {
            return false;
        }

        // Unpinned channels return near their natural spot: the slot equals how many unpinned
        // indices are lower. With unpinned [0, 2, 5], unpinning 3 counts 2 and gives [0, 2, 3, 5].
        // If the group was reordered, say [5, 0, 2], the count is still 2 and gives [5, 0, 3, 2].
        var insertAt = _unpinned.Count(existing => existing < index);
        _unpinned.Insert(insertAt, index);
        return true;
    }

    /// <summary>Moves a channel one step up within its own group. Returns false at the group's top.</summary>
    public bool MoveUp(int index) => MoveWithinRegion(index, -1);

    /// <summary>Moves a channel one step down within its own group. Returns false at the group's bottom.</summary>
    public bool MoveDown(int index) => MoveWithinRegion(index, 1);

    /// <summary>Moves a channel to the top of its own group. Returns false if already there.</summary>
    public bool MoveToTop(int index)
    {
        Validate(index);
        var region = RegionOf(index);
        var oldPos = region.IndexOf(index);
        if (oldPos <= 0)
        {
            return false;
        }

        // Removing first and then inserting at 0 shifts every channel above the old position down
        // by one.
        region.RemoveAt(oldPos);
        region.Insert(0, index);
        return true;
    }

    private bool MoveWithinRegion(int index, int delta)
    {
        Validate(index);
        var region = RegionOf(index);
        var oldPos = region.IndexOf(index);
        var newPos = oldPos + delta;
        if (oldPos < 0 || newPos < 0 || newPos >= region.Count)
        {
            return false;
        }

        // Remove then insert at the new position, so a one-step move swaps the channel with its
        // neighbour.
        region.RemoveAt(oldPos);
        region.Insert(newPos, index);
        return true;
    }

    /// <summary>
    /// An index that is not pinned is taken to be in the unpinned list.
    /// </summary>
    private List<int> RegionOf(int index) => _pinned.Contains(index) ? _pinned : _unpinned;

    private int Validate(int index)
    {
        if (index < 0 || index >= _channelCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"Channel index must be in [0, {_channelCount}).");
        }

        return index;
    }
}
