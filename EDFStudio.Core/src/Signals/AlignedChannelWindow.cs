using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Signals;

/// <summary>
/// One channel's own projection of a logical time window: the sample range its rate gives for
/// that window, limited to the samples the channel has.
/// </summary>
public sealed class AlignedChannelWindow
{
    private AlignedChannelWindow(int channelIndex, SampleRange sampleRange)
    {
        ChannelIndex = channelIndex;
        SampleRange = sampleRange;
    }

    public int ChannelIndex { get; }

    public SampleRange SampleRange { get; }

    /// <summary>
    /// Example: a 1-second window covers 256 samples on a 256 Hz channel and 100 samples on a
    /// 100 Hz channel; a window past the channel's end is cut at its last sample.
    /// </summary>
    public static AlignedChannelWindow ForChannel(
        int channelIndex,
        double sampleRate,
        long totalSamples,
        ActiveTimeWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var range = WindowAlignment.RangeFor(SampleClock.FromSampleRate(sampleRate), window);
        return new AlignedChannelWindow(channelIndex, range.ClampTo(totalSamples));
    }

    public override string ToString() => $"Channel {ChannelIndex} {SampleRange}";
}
