/*
 * Immutable results of measurement overlay mapping: point markers, an optional connector between
 * two points and an optional time span, grouped under the recording they belong to. Renderers read
 * these values and never change them.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// A straight segment between two samples drawn on one channel; the end time can be earlier than
/// the start time because the mapper keeps the points in click order.
/// </summary>
public sealed class MeasurementConnectorOverlay
{
    public MeasurementConnectorOverlay(int channelIndex, double startTimeSeconds,
        double startAmplitude, double endTimeSeconds, double endAmplitude)
    {
        ChannelIndex = channelIndex;
        StartTimeSeconds = startTimeSeconds;
        StartAmplitude = startAmplitude;
        EndTimeSeconds = endTimeSeconds;
        EndAmplitude = endAmplitude;
    }
    public int ChannelIndex { get; }
    public double StartTimeSeconds { get; }
    public double StartAmplitude { get; }
    public double EndTimeSeconds { get; }
    public double EndAmplitude { get; }
}
/// <summary>
/// Band values hold the span clipped to the visible window, while Raw values keep the unclipped
/// bounds. A renderer can fill the band and draw each boundary only where its flag is set.
/// </summary>
public sealed class MeasurementSpanOverlay
{
    public MeasurementSpanOverlay(double bandStartSeconds, double bandEndSeconds,
        double rawStartSeconds, double rawEndSeconds, bool startBoundaryVisible,
        bool endBoundaryVisible, bool isDraft)
    {
        BandStartSeconds = bandStartSeconds;
        BandEndSeconds = bandEndSeconds;
        RawStartSeconds = rawStartSeconds;
        RawEndSeconds = rawEndSeconds;
        StartBoundaryVisible = startBoundaryVisible;
        EndBoundaryVisible = endBoundaryVisible;
        IsDraft = isDraft;
    }

    public double BandStartSeconds { get; }
    public double BandEndSeconds { get; }
    public double RawStartSeconds { get; }
    public double RawEndSeconds { get; }
    public bool StartBoundaryVisible { get; }
    public bool EndBoundaryVisible { get; }
    public bool IsDraft { get; }
    /// <summary>
    /// False for a zero-width span, such as a region draft without a current position, where band
    /// start and end are equal.
    /// </summary>
    public bool HasBand => BandEndSeconds > BandStartSeconds;
}
public sealed class MeasurementOverlays
{
    /// <summary>
    /// Shared instance with no recording. Mapper results can also be empty while carrying a
    /// recording, so test IsEmpty rather than comparing against this instance.
    /// </summary>
    public static readonly MeasurementOverlays Empty = new(recording: null,
        Array.Empty<MeasurementPointOverlay>());

    public MeasurementOverlays(RecordingDocumentId? recording,
        IReadOnlyList<MeasurementPointOverlay> points,
        MeasurementConnectorOverlay? connector = null, MeasurementSpanOverlay? span = null)
    {
        // Points must not be null, while connector and span may be.
        ArgumentNullException.ThrowIfNull(points);
        Recording = recording;
        Points = points;
        Connector = connector;
        Span = span;
    }
    public RecordingDocumentId? Recording { get; }
    public IReadOnlyList<MeasurementPointOverlay> Points { get; }
    public MeasurementConnectorOverlay? Connector { get; }
    public MeasurementSpanOverlay? Span { get; }
    /// <summary>
    /// True only when nothing at all would be drawn.
    /// </summary>
    public bool IsEmpty => Points.Count == 0 && Connector is null && Span is null;
}
