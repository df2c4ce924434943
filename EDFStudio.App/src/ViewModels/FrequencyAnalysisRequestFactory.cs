using EDFStudio.Core.Analysis;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Builds a frequency-analysis request for the selected region. Both hosts use it, so a selection
/// from either one requests the same spectrum. The reader attempts only the one channel chosen by
/// <see cref="PrimaryOrdinaryChannel"/>.
/// </summary>
public static class FrequencyAnalysisRequestFactory
{
    /// <summary>
    /// Null when no current region exists for the document or no ordinary channel is selected;
    /// annotation/marker channels never make a useful numeric spectrum.
    /// </summary>
    public static FrequencyAnalysisRequest? TryCreate(RecordingDocument document)
        => TryCreate(document, FrequencyAnalysisConfig.Default);

    public static FrequencyAnalysisRequest? TryCreate(RecordingDocument document, FrequencyAnalysisConfig config)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(config);

        // No completed region means nothing to analyze yet.
        if (document.State.Measurements.Snapshot.CompletedRegion is not { } region)
        {
            return null;
        }

        // A region that belongs to another recording is ignored, so one document never analyzes
        // another document's selection.
        if (!region.Recording.Equals(document.Id))
        {
            return null;
        }

        var primary = PrimaryOrdinaryChannel(document);
        if (primary is null)
        {
            return null;
        }

        var channel = document.Channels[primary.Value];
        // Sample indices come from this channel's own rate, so the range is correct for that
        // channel even when channels differ in rate.
        var range = AlignedRange(channel.SampleRate, channel.TotalSamples, region);

        // The whole intended work rides the request — the current region, the measurement revision,
        // and the primary channel whose samples are read — so a late background completion
        // can be recognized as stale rather than overwriting analysis for a different selection.
        var request = new FrequencyAnalysisChannel(
            channel.Index,
            channel.Label,
            channel.PhysicalDimension,
            channel.SampleRate,
            channel.TotalSamples,
            channel.IsAnnotation,
            range);

        // Exactly one channel goes into the request, the primary one chosen below.
        return new FrequencyAnalysisRequest(
            document.Id,
            document.FilePath,
            region,
            document.State.Measurements.Revision,
            [request],
            config);
    }

    /// <summary>
    /// The single ordinary channel the analysis computes: the active EDF data/native channel first,
    /// else the first selected ordinary (non-annotation) channel.
    /// </summary>
    public static int? PrimaryOrdinaryChannel(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The active source channel from presentations takes priority over the channel list's
        // active index; either is used only when it is in range and not an annotation.
        var active = document.State.Presentations.ActiveSourceChannelIndex ?? document.State.Channels.ActiveChannelIndex;
        if (active is { } current && IsOrdinary(document, current))
        {
            return current;
        }

        // Falls back to selection order, taking the first ordinary channel found.
        foreach (var selected in document.State.Channels.SelectedChannels)
        {
            if (IsOrdinary(document, selected))
            {
                return selected;
            }
        }

        return null;
    }

    public static int SelectedOrdinaryChannelCount(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Counts only in-range, non-annotation selections, so out-of-range indices and annotation
        // channels are not included.
        return document.State.Channels.SelectedChannels.Count(i => IsOrdinary(document, i));
    }

    private static bool IsOrdinary(RecordingDocument document, int index)
        => index >= 0 && index < document.Channels.Count && !document.Channels[index].IsAnnotation;

    // The region is stored in seconds; every channel needs sample indices, derived once here with the
    // analysis package's own half-open policy so a late result cannot be re-timed to another clock.
    private static SampleRange AlignedRange(double sampleRate, long totalSampleCount, SelectedTimeRegion region)
    {
        // An unusable rate or an empty channel gives an empty range rather than letting the clock
        // be built from a zero or NaN rate.
        if (!double.IsFinite(sampleRate) || sampleRate <= 0 || totalSampleCount <= 0)
        {
            return SampleRange.Empty(0);
        }

        // Clamping keeps the range inside the channel when the region runs past the recording's
        // end.
        return WindowAlignment.RangeFor(SampleClock.FromSampleRate(sampleRate), region.Start.Seconds, region.End.Seconds)
            .ClampTo(totalSampleCount);
    }
}
