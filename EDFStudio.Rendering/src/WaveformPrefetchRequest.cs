using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Pairs a recording document with a visible signal request of the same
/// document for background prefetching.
/// </summary>
public sealed class WaveformPrefetchRequest
{
    public WaveformPrefetchRequest(
        RecordingDocument document,
        VisibleSignalRequest signal)
    {
        Document = document
            ?? throw new ArgumentNullException(nameof(document));
        Signal = signal
            ?? throw new ArgumentNullException(nameof(signal));
        // Both identities must agree, so a prefetch can never warm one file's cache from another
        // document's channel request.
        if (!document.Id.Equals(signal.DocumentId))
        {
            throw new ArgumentException(
                "The prefetch signal request belongs to another document.",
                nameof(signal));
        }
    }

    public RecordingDocument Document { get; }

    public VisibleSignalRequest Signal { get; }

    /// <summary>
    /// True when this request targets the same document, window and visible
    /// channels as the given foreground render request.
    /// </summary>
    public bool MatchesForeground(WaveformRenderRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Channel indexes are sorted before comparing, so the request's VisibleChannels must
        // already be in ascending order or an identical set will not match.
        return Document.Id.Equals(request.DocumentId)
            && Signal.Window.Equals(request.Window)
            && Signal.Channels
                .Select(channel => channel.ChannelIndex)
                .Order()
                .SequenceEqual(request.VisibleChannels);
    }
}
