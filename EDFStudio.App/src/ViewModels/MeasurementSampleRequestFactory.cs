using System;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Builds the sample-value request for a measurement point on one of a
/// document's channels.
/// </summary>
public static class MeasurementSampleRequestFactory
{
    /// <summary>Label reported when the point does not target a known channel.</summary>
    public const string UnknownChannelLabel = "Channel";

    public const string InvalidChannelMessage = "Measurement target is not a valid channel.";

    /// <summary>
    /// Creates a request for the point's channel; returns false when the
    /// channel index lies outside the document's channels.
    /// </summary>
    public static bool TryCreate(
        RecordingDocument document,
        MeasurementPoint point,
        long sessionRevision,
        out SampleValueRequest? request,
        out string channelLabel)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(point);

        int channelIndex = point.Channel.ChannelIndex;
        // The range check is done here so that an index outside the document's channels cannot
        // reach the channel lookup below and throw.
        if (channelIndex < 0 || channelIndex >= document.Channels.Count)
        {
            request = null;
            // Even on failure the label is set to the generic "Channel", the same fallback the
            // formatter uses, so callers can always show it.
            channelLabel = UnknownChannelLabel;
            return false;
        }

        ChannelMetadata channel = document.Channels[channelIndex];
        // The request copies rate, dimension, sample count and the annotation flag from the
        // channel metadata, so it can be resolved without the document.
        channelLabel = channel.Label;
        request = new SampleValueRequest(
            document.Id,
            document.FilePath,
            point.Channel,
            point.Time,
            channel.SampleRate,
            channel.PhysicalDimension,
            channel.TotalSamples,
            channel.IsAnnotation,
            sessionRevision);
        return true;
    }
}
