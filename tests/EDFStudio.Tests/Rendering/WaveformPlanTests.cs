/*
 * Tests the read planner, which turns a channel's visible window into a start sample and a count,
 * and the row rules of the presentation plan, using three 100 Hz, 10 s channels. The first test
 * checks that both edge samples are kept and that a read is cut at the recording end or refused
 * past it. The second merges two channels into a group and checks that they form one row spanning
 * both members' scale ranges.
 */
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.Rendering;

/// <summary>The read planner and the presentation plan's row rules.</summary>
public sealed class WaveformPlanTests
{
    private static readonly EDFStudio.Core.Edf.ChannelMetadata[] Channels = RenderingFixtures.Channels(3);

    [Fact]
    public void ReadPlan_KeepsTheEdgeSamples_AndStopsAtTheRecordingEnd()
    {
        // 1..2 s at 100 Hz starts at sample 100 and keeps both edges, samples 100 through 200, so
        // 101 samples.
        Assert.True(WaveformReadPlanner.TryCreate(Window(1, 2), ActiveTimeWindow.Create(1, 2), out var inside));
        Assert.Equal((100L, 101), (inside!.StartSample, inside.SampleCount));

        // 9.5..12 s runs past the 10 s end, so it starts at 950, stops at sample 999 (50 samples),
        // and the read window ends at 10 s.
        Assert.True(WaveformReadPlanner.TryCreate(Window(9.5, 12), ActiveTimeWindow.Create(9.5, 12), out var pastEnd));
        Assert.Equal((950L, 50), (pastEnd!.StartSample, pastEnd.SampleCount));
        Assert.Equal(10, pastEnd.ReadWindow.EndTimeSeconds, 9);

        // With the active window at 10..11 s, wholly past the end, no plan is made.
        Assert.False(WaveformReadPlanner.TryCreate(Window(0, 1), ActiveTimeWindow.Create(10, 11), out _));
    }

    [Fact]
    public void Plan_DropsChannelsOutsideTheRequest_AndAGroupRowSpansItsMembersRanges()
    {
        var presentation = new ChannelPresentationState(Channels);
        var ids = presentation.CaptureSnapshot().Items.Select(item => item.Id).ToArray();
        Assert.True(presentation.TryMerge([ids[0], ids[1]], out var groupId));

        var first = RenderingFixtures.Samples(0, -50, 150);
        var second = RenderingFixtures.Samples(1, -200, 0, 100);
        // Only channels 0 and 1 have series, so channel 2 is outside the request and gets no row,
        // leaving only the group row.
        var rows = RenderingFixtures.Rows(presentation, Channels, first, second);

        var group = Assert.Single(rows);
        Assert.Equal(groupId, group.Presentation.Id);
        Assert.True(group.Presentation.IsGroup);
        Assert.Equal(2, group.Series.Count);
        // The lower end comes from the second member's scale, the upper end from the first's.
        Assert.Equal(
            (ChannelScaleMapper.Map(second).RangeMin, ChannelScaleMapper.Map(first).RangeMax),
            (group.EffectiveRange!.Value.Minimum, group.EffectiveRange.Value.Maximum));
    }

    /// <summary>
    /// Always built for channel 0, the first fixture channel.
    /// </summary>
    private static EDFStudio.Core.Signals.VisibleChannelWindow Window(double start, double end) =>
        EDFStudio.Core.Signals.VisibleChannelWindow.ForChannel(0, Channels[0], ActiveTimeWindow.Create(start, end));
}
