using System.Collections.Generic;
using System.Collections.ObjectModel;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Signals;

/// <summary>
/// A set of per-channel visible sample windows that all share one logical
/// <see cref="ActiveTimeWindow"/>: each element is that channel's own rate's
/// projection of the same logical interval, computed by
/// <see cref="AlignedChannelWindow.ForChannel"/>. Per-channel sample counts
/// may legitimately differ between elements when channel rates differ.
/// </summary>
public sealed class ChannelWindowAlignment
{
    private ChannelWindowAlignment(
        ActiveTimeWindow window,
        IReadOnlyList<AlignedChannelWindow> channels)
    {
        Window = window;
        Channels = channels;
    }

    public ActiveTimeWindow Window { get; }

    public IReadOnlyList<AlignedChannelWindow> Channels { get; }

    public bool IsEmpty => Channels.Count == 0;

    /// <summary>
    /// Each channel is projected onto its own sample grid, so Channels may hold different sample
    /// counts for one window. An empty source list yields an empty, valid alignment.
    /// </summary>
    public static ChannelWindowAlignment Create(
        ActiveTimeWindow window,
        IEnumerable<ChannelSource> channels)
    {
        System.ArgumentNullException.ThrowIfNull(window);
        System.ArgumentNullException.ThrowIfNull(channels);

        // Duplicate indices are rejected rather than skipped, since two projections for one
        // channel would make the alignment ambiguous.
        var seen = new HashSet<int>();
        var aligned = new List<AlignedChannelWindow>();

        foreach (var source in channels)
        {
            if (!seen.Add(source.ChannelIndex))
            {
                throw new System.ArgumentException(
                    $"Duplicate channel index {source.ChannelIndex} in alignment sources.",
                    nameof(channels));
            }

            aligned.Add(AlignedChannelWindow.ForChannel(
                source.ChannelIndex,
                source.SampleRate,
                source.TotalSamples,
                window));
        }

        // Output is always in ascending channel-index order, whatever order the sources arrive in,
        // so two alignments over the same channels compare element by element.
        aligned.Sort((a, b) => a.ChannelIndex.CompareTo(b.ChannelIndex));
        return new ChannelWindowAlignment(window, new ReadOnlyCollection<AlignedChannelWindow>(aligned));
    }

    /// <summary>
    /// Build from channel windows already aligned against <paramref name="window"/>
    /// elsewhere (e.g. <see cref="VisibleChannelWindow.Alignment"/>), without
    /// recomputing each channel's projection from raw rate/count inputs.
    /// </summary>
    public static ChannelWindowAlignment FromAligned(
        ActiveTimeWindow window,
        IEnumerable<AlignedChannelWindow> alignedChannels)
    {
        System.ArgumentNullException.ThrowIfNull(window);
        System.ArgumentNullException.ThrowIfNull(alignedChannels);

        var list = new List<AlignedChannelWindow>();
        // Unlike Create, duplicate channel indices are not checked here; the caller's aligned
        // windows are taken as given, apart from rejecting nulls.
        foreach (var channel in alignedChannels)
        {
            System.ArgumentNullException.ThrowIfNull(channel);
            list.Add(channel);
        }

        list.Sort((a, b) => a.ChannelIndex.CompareTo(b.ChannelIndex));
        return new ChannelWindowAlignment(window, new ReadOnlyCollection<AlignedChannelWindow>(list));
    }

    public override string ToString() => $"ChannelWindowAlignment({Window}, {Channels.Count} channels)";

    public readonly record struct ChannelSource(int ChannelIndex, double SampleRate, long TotalSamples);
}
