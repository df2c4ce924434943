using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Signals;

/// <summary>
/// Projects a time range onto one channel's own sample clock, producing the
/// sample range to load for that channel.
/// </summary>
public static class WindowAlignment
{
    /// <summary>Rounding applied to a window's start edge.</summary>
    public const SampleRounding StartRounding = SampleRounding.Floor;

    /// <summary>Rounding applied to a window's end edge.</summary>
    public const SampleRounding EndRounding = SampleRounding.Ceiling;

    /// <summary>
    /// Align a bare time range — different rates, different <c>nSamples</c>,
    /// one shared time axis.
    /// </summary>
    public static SampleRange RangeFor(
        SampleClock clock,
        double startSeconds,
        double endSeconds) =>
        clock.ToSampleRange(startSeconds, endSeconds, StartRounding, EndRounding);

    /// <summary>
    /// Align an active time window onto the channel's sample clock.
    /// </summary>
    public static SampleRange RangeFor(
        SampleClock clock,
        ActiveTimeWindow window)
    {
        System.ArgumentNullException.ThrowIfNull(window);

        // Start uses floor and end uses ceiling rounding, per StartRounding and EndRounding; the returned range's
        // exact boundary behaviour is defined by SampleClock.ToSampleRange.
        return clock.ToSampleRange(window, StartRounding, EndRounding);
    }
}
