using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EDFStudio.Core.Calibration;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Signals;

/// <summary>
/// One visible, non-annotation channel's resolved half of a
/// <see cref="VisibleSignalRequest"/>: its identity, rate, baseline total length,
/// own aligned sample window (derived via
/// <see cref="AlignedChannelWindow.ForChannel"/>, never from request-global state),
/// and static physical-unit calibration metadata.
/// </summary>
public sealed class VisibleChannelWindow
{
    private VisibleChannelWindow(
        int channelIndex,
        string label,
        double sampleRate,
        long totalSamples,
        AlignedChannelWindow alignment,
        string physicalDimension,
        SignalCalibration calibration)
    {
        ChannelIndex = channelIndex;
        Label = label;
        SampleRate = sampleRate;
        TotalSamples = totalSamples;
        Alignment = alignment;
        PhysicalDimension = physicalDimension;
        Calibration = calibration;
    }

    public int ChannelIndex { get; }

    public string Label { get; }

    public double SampleRate { get; }

    /// <summary>Baseline-recording total sample count, not visible-window count.</summary>
    public long TotalSamples { get; }

    /// <summary>
    /// This channel's own projection of the request's logical window.
    /// Per-channel window geometry lives here, not on the enclosing request.
    /// </summary>
    public AlignedChannelWindow Alignment { get; }

    public SampleRange SampleRange => Alignment.SampleRange;

    public string PhysicalDimension { get; }

    public SignalCalibration Calibration { get; }

    public long SampleCount => SampleRange.Count;

    /// <summary>
    /// The window geometry comes only from this channel's own rate and length, never from the
    /// request. For example, a 1-second window covers 256 samples on a 256 Hz channel and 100
    /// samples on a 100 Hz channel.
    /// </summary>
    public static VisibleChannelWindow ForChannel(
        int channelIndex,
        ChannelMetadata channel,
        ActiveTimeWindow window)
    {
        if (channelIndex < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(channelIndex),
                channelIndex,
                "Channel index cannot be negative.");
        }

        System.ArgumentNullException.ThrowIfNull(channel);
        System.ArgumentNullException.ThrowIfNull(window);

        var alignment = AlignedChannelWindow.ForChannel(
            channelIndex,
            channel.SampleRate,
            channel.TotalSamples,
            window);

        var calibration = SignalCalibration.FromChannel(channel);
        return new VisibleChannelWindow(
            channelIndex,
            channel.Label,
            channel.SampleRate,
            channel.TotalSamples,
            alignment,
            channel.PhysicalDimension,
            calibration);
    }

    public override string ToString() =>
        $"Channel {ChannelIndex} '{Label}' {SampleRate:0.###}Hz {SampleRange} [{PhysicalDimension}]";
}

/// <summary>
/// The seam between the workspace (document, active time window, visibility,
/// order) and the signal pipeline: everything a document's visible,
/// non-annotation channels need to load, calibrate, filter, and downsample for
/// its one active window. Per-channel geometry lives on each
/// <see cref="VisibleChannelWindow"/>, derived independently per channel rate —
/// there is deliberately no request-global range that would misrepresent the
/// actual per-channel window widths/counts.
/// </summary>
public sealed class VisibleSignalRequest
{
    private VisibleSignalRequest(
        RecordingDocumentId documentId,
        ActiveTimeWindow window,
        IReadOnlyList<VisibleChannelWindow> channels)
    {
        DocumentId = documentId;
        Window = window;
        Channels = channels;
    }

    public RecordingDocumentId DocumentId { get; }

    public ActiveTimeWindow Window { get; }

    public IReadOnlyList<VisibleChannelWindow> Channels { get; }

    public bool IsEmpty => Channels.Count == 0;

    /// <summary>
    /// Builds a request for the specified visible channel indices against
    /// <paramref name="window"/>, in ascending channel-index order (a stable,
    /// order-independent-of-input-sequence contract independent of the
    /// document's display order).
    /// </summary>
    public static VisibleSignalRequest Create(
        RecordingDocumentId documentId,
        ActiveTimeWindow window,
        IReadOnlyList<ChannelMetadata> channels,
        IEnumerable<int> visibleChannelIndices)
    {
        System.ArgumentNullException.ThrowIfNull(documentId);
        System.ArgumentNullException.ThrowIfNull(window);
        System.ArgumentNullException.ThrowIfNull(channels);
        System.ArgumentNullException.ThrowIfNull(visibleChannelIndices);

        var windows = BuildWindows(window, channels, visibleChannelIndices);
        // Sorting after the build makes Create's order independent of the input sequence, unlike
        // CreateInOrder, which keeps the caller's order.
        windows.Sort((a, b) => a.ChannelIndex.CompareTo(b.ChannelIndex));
        return new VisibleSignalRequest(documentId, window, new ReadOnlyCollection<VisibleChannelWindow>(windows));
    }

    /// <summary>
    /// Builds a request in the given document display order. Annotation channels
    /// are skipped and a channel listed more than once is counted only once.
    /// </summary>
    public static VisibleSignalRequest CreateInOrder(
        RecordingDocumentId documentId,
        ActiveTimeWindow window,
        IReadOnlyList<ChannelMetadata> channels,
        IEnumerable<int> orderedVisibleChannelIndices)
    {
        System.ArgumentNullException.ThrowIfNull(documentId);
        System.ArgumentNullException.ThrowIfNull(window);
        System.ArgumentNullException.ThrowIfNull(channels);
        System.ArgumentNullException.ThrowIfNull(orderedVisibleChannelIndices);

        var windows = BuildWindows(window, channels, orderedVisibleChannelIndices);
        return new VisibleSignalRequest(documentId, window, new ReadOnlyCollection<VisibleChannelWindow>(windows));
    }

    private static System.Collections.Generic.List<VisibleChannelWindow> BuildWindows(
        ActiveTimeWindow window,
        IReadOnlyList<ChannelMetadata> channels,
        IEnumerable<int> indices)
    {
        var seen = new HashSet<int>();
        var windows = new System.Collections.Generic.List<VisibleChannelWindow>();

        foreach (int index in indices)
        {
            // Range checks come before the duplicate and annotation filters, so an out-of-range
            // index throws even when it is repeated or would otherwise be skipped.
            if (index < 0 || index >= channels.Count)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(indices),
                    index,
                    $"Visible channel index must be in [0, {channels.Count}).");
            }

            // Only the first occurrence of an index is kept, which fixes that channel's position
            // in display order.
            if (!seen.Add(index))
            {
                continue;
            }

            var channel = channels[index];

            // Annotation channels are structurally excluded from signal requests.
            if (channel.IsAnnotation)
            {
                continue;
            }

            windows.Add(VisibleChannelWindow.ForChannel(index, channel, window));
        }

        return windows;
    }

    /// <summary>
    /// Builds a request from a document's current visible signal channels in
    /// display order. Throws when the document has no active window; use
    /// <see cref="TryForDocument(RecordingDocument,out VisibleSignalRequest)"/>
    /// when missing geometry should be a handled state.
    /// </summary>
    public static VisibleSignalRequest ForDocument(RecordingDocument document)
    {
        System.ArgumentNullException.ThrowIfNull(document);

        var window = document.State.Window
            ?? throw new System.InvalidOperationException(
                "The document has no active time window; a visible-signal request requires one.");

        return CreateInOrder(document.Id, window, document.Channels, EffectiveVisibleOrder(document));
    }

    /// <summary>
    /// Builds a request only when the document has an active window. A missing
    /// window is ordinary application state and does not throw.
    /// </summary>
    public static bool TryForDocument(RecordingDocument document, out VisibleSignalRequest? request)
    {
        System.ArgumentNullException.ThrowIfNull(document);

        var window = document.State.Window;
        if (window is null)
        {
            request = null;
            return false;
        }

        request = CreateInOrder(document.Id, window, document.Channels, EffectiveVisibleOrder(document));
        return true;
    }

    /// <summary>
    /// Builds a request from a state snapshot's visible set, using the document
    /// for immutable metadata. Callers must pass the document that owns
    /// <paramref name="visibleChannels"/>. A missing window is ordinary state.
    /// </summary>
    public static bool TryForDocument(
        RecordingDocument document,
        IEnumerable<int> visibleChannels,
        out VisibleSignalRequest? request)
    {
        System.ArgumentNullException.ThrowIfNull(document);
        System.ArgumentNullException.ThrowIfNull(visibleChannels);

        var window = document.State.Window;
        if (window is null)
        {
            request = null;
            return false;
        }

        request = CreateInOrder(
            document.Id,
            window,
            document.Channels,
            visibleChannels.Distinct());
        return true;
    }

    private static IEnumerable<int> EffectiveVisibleOrder(RecordingDocument document)
    {
        // The channel order supplies the sequence and the visible set filters it, so a visible
        // index that is missing from the effective order is left out.
        var visible = new HashSet<int>(document.State.Channels.VisibleChannels);
        return document.State.ChannelOrder.EffectiveOrder.Where(visible.Contains);
    }

    /// <summary>
    /// Every <see cref="AlignedChannelWindow"/> embedded in this request as a
    /// <see cref="ChannelWindowAlignment"/>, for callers that want to reason
    /// about cross-channel alignment as one unit without re-deriving it from
    /// <see cref="Channels"/> themselves.
    /// </summary>
    public ChannelWindowAlignment ToAlignment() =>
        ChannelWindowAlignment.FromAligned(Window, Channels.Select(c => c.Alignment));

    public override string ToString() =>
        $"VisibleSignalRequest({DocumentId}, {Window}, {Channels.Count} channels)";
}
