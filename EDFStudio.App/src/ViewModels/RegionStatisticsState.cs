/*
 * Builds immutable snapshots of what the region statistics panel shows: empty, loading,
 * unavailable, error or resolved. Instances come only from the shared Empty value or the static
 * factories, because the constructor is private. Loading, Unavailable and Error copy the selected
 * region's bounds and session revision but carry no channel rows. FromResult maps a computed
 * result into per-channel views and counts how many resolved. Summary turns the kind, counts and
 * region duration into header text, using TimeDeltaFormat for the duration.
 */
using EDFStudio.Core.Measurements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace EDFStudio.App.ViewModels;

/// <summary>Presentation of the Region Statistics panel.</summary>
public sealed class RegionStatisticsState
{
    /// <summary>
    /// NaN bounds make RegionDurationSeconds NaN, and a zero revision and zero counts mark "nothing
    /// selected"; Summary yields an empty string for this kind.
    /// </summary>
    public static readonly RegionStatisticsState Empty = new(
        RegionStatisticsKind.Empty,
        double.NaN,
        double.NaN,
        0,
        Array.Empty<ChannelStatisticsView>(),
        0,
        0,
        null);

    private RegionStatisticsState(
        RegionStatisticsKind kind,
        double regionStartSeconds,
        double regionEndSeconds,
        long sessionRevision,
        IReadOnlyList<ChannelStatisticsView> channels,
        int resolvedChannelCount,
        int requestedChannelCount,
        string? message)
    {
        Kind = kind;
        RegionStartSeconds = regionStartSeconds;
        RegionEndSeconds = regionEndSeconds;
        SessionRevision = sessionRevision;
        // The channel list is copied before wrapping, so later changes to the caller's list never
        // show through Channels.
        Channels = new ReadOnlyCollection<ChannelStatisticsView>(channels.ToList());
        ResolvedChannelCount = resolvedChannelCount;
        RequestedChannelCount = requestedChannelCount;
        Message = message;
    }

    public RegionStatisticsKind Kind { get; }
    public double RegionStartSeconds { get; }
    public double RegionEndSeconds { get; }
    /// <summary>
    /// The absolute value keeps the duration positive for a region selected right to left, e.g.
    /// start 12.5 and end 10.0 give 2.5.
    /// </summary>
    public double RegionDurationSeconds => Math.Abs(RegionEndSeconds - RegionStartSeconds);
    public long SessionRevision { get; }
    public IReadOnlyList<ChannelStatisticsView> Channels { get; }
    public int ResolvedChannelCount { get; }
    public int RequestedChannelCount { get; }
    public string? Message { get; }

    /// <summary>True when a statistics computation is in flight, completed, or failed — i.e. should occupy the panel rather than placeholder content.</summary>
    public bool HasContent => Kind != RegionStatisticsKind.Empty;

    /// <summary>
    /// RequestedChannelCount holds channelCount so Summary can say how many channels are being
    /// computed, while ResolvedChannelCount stays 0 and Channels stays empty.
    /// </summary>
    public static RegionStatisticsState Loading(SelectedTimeRegion region, long sessionRevision, int channelCount)
    {
        ArgumentNullException.ThrowIfNull(region);
        return new RegionStatisticsState(
            RegionStatisticsKind.Loading,
            region.Start.Seconds,
            region.End.Seconds,
            sessionRevision,
            Array.Empty<ChannelStatisticsView>(),
            0,
            channelCount,
            null);
    }

    /// <summary>
    /// The caller's message is kept as given and appended by Summary after the dash; both counts
    /// are zero.
    /// </summary>
    public static RegionStatisticsState Unavailable(SelectedTimeRegion region, long sessionRevision, string message)
    {
        ArgumentNullException.ThrowIfNull(region);
        return new RegionStatisticsState(
            RegionStatisticsKind.Unavailable,
            region.Start.Seconds,
            region.End.Seconds,
            sessionRevision,
            Array.Empty<ChannelStatisticsView>(),
            0,
            0,
            message);
    }

    /// <summary>
    /// Unlike an error built by FromResult, this factory carries no channel views, only the
    /// message.
    /// </summary>
    public static RegionStatisticsState Error(SelectedTimeRegion region, long sessionRevision, string message)
    {
        ArgumentNullException.ThrowIfNull(region);
        return new RegionStatisticsState(
            RegionStatisticsKind.Error,
            region.Start.Seconds,
            region.End.Seconds,
            sessionRevision,
            Array.Empty<ChannelStatisticsView>(),
            0,
            0,
            message);
    }

    public static RegionStatisticsState FromResult(RegionStatisticsResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var views = result.Channels.Select(c => new ChannelStatisticsView(c)).ToList();
        // Only views with Resolved status count toward ResolvedChannelCount, while
        // RequestedChannelCount is all views: 8 views with 6 resolved give 6 and 8.
        var resolved = views.Count(v => v.Status == ChannelStatisticsStatus.Resolved);
        // Any result status other than Resolved or Error maps to Unavailable.
        var kind = result.Status switch
        {
            RegionStatisticsStatus.Resolved => RegionStatisticsKind.Resolved,
            RegionStatisticsStatus.Error => RegionStatisticsKind.Error,
            _ => RegionStatisticsKind.Unavailable
        };
        // FromResult ignores any result text and picks a fixed message by kind; an Error here
        // still keeps every channel view for display.
        var message = kind switch
        {
            RegionStatisticsKind.Unavailable => "No statistics for the selected region.",
            RegionStatisticsKind.Error => "Some channels could not be read.",
            _ => null
        };
        return new RegionStatisticsState(
            kind,
            result.Region.Start.Seconds,
            result.Region.End.Seconds,
            result.SessionRevision,
            views,
            resolved,
            views.Count,
            message);
    }

    /// <summary>
    /// Loading shows the requested count and Resolved the resolved count, e.g. Loading with 4
    /// channels over 90 s gives "computing for 4 channel(s) over 01:30.000…".
    /// </summary>
    public string Summary => Kind switch
    {
        RegionStatisticsKind.Loading => $"Region statistics: computing for {RequestedChannelCount} channel(s) over {TimeDeltaFormat.ConciseDuration(RegionDurationSeconds)}…",
        RegionStatisticsKind.Resolved => $"Region statistics: {ResolvedChannelCount} channel(s) over {TimeDeltaFormat.ConciseDuration(RegionDurationSeconds)}",
        RegionStatisticsKind.Unavailable => "Region statistics unavailable — " + Message,
        RegionStatisticsKind.Error => "Region statistics error — " + Message,
        _ => string.Empty
    };
}
