/*
 * Builds a statistics request for the selected channels over the recording's completed time
 * region. TryCreate returns null when there is no completed region, when the region belongs to
 * another recording, or when no selected channel survives filtering. Otherwise each kept channel
 * gets a sample range aligned to its own rate.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

public static class RegionStatisticsRequestFactory
{
    public static RegionStatisticsRequest? TryCreate(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.State.Measurements.Snapshot.CompletedRegion is not { } completedRegion)
        {
            return null;
        }

        if (!completedRegion.Recording.Equals(document.Id))
        {
            return null;
        }

        var channels = new List<RegionStatisticsChannel>();
        foreach (var channelIndex in document.State.Channels.SelectedChannels)
        {
            // Selected indices outside the channel list are skipped, as are annotation channels,
            // rather than being reported.
            if (channelIndex < 0 || channelIndex >= document.Channels.Count)
            {
                continue;
            }

            var channel = document.Channels[channelIndex];
            if (channel.IsAnnotation)
            {
                continue;
            }

            channels.Add(new RegionStatisticsChannel(
                channel.Index,
                channel.Label,
                channel.PhysicalDimension,
                channel.SampleRate,
                channel.TotalSamples,
                channel.IsAnnotation,
                AlignedRange(channel.SampleRate, channel.TotalSamples, completedRegion)));
        }

        if (channels.Count == 0)
        {
            return null;
        }

        return new RegionStatisticsRequest(
            document.Id,
            document.FilePath,
            completedRegion,
            document.State.Measurements.Revision,
            channels);
    }

    private static SampleRange AlignedRange(double sampleRate, long totalSampleCount, SelectedTimeRegion region)
    {
        // A non-finite or non-positive rate, or a channel without samples, gets an empty range
        // instead of a sample clock.
        if (!double.IsFinite(sampleRate) || sampleRate <= 0 || totalSampleCount <= 0)
        {
            return SampleRange.Empty(0);
        }

        var clock = SampleClock.FromSampleRate(sampleRate);
        // The region's start and end seconds are snapped to the channel's sample clock, then
        // clamped so the range never runs past the channel's total sample count.
        return WindowAlignment.RangeFor(clock, region.Start.Seconds, region.End.Seconds)
            .ClampTo(totalSampleCount);
    }
}
