/*
 * Holds an immutable record of what to draw for one recording: the document identity, an optional
 * time window, the sorted visible channels, the point budget, the theme, the amplitude scale
 * revision, and a presentation snapshot with the plan built from it. The constructor reads
 * document state once, and IsPresentationCurrent later checks whether that snapshot still matches
 * the live state. Equals compares the presentation plan. HasSamePreparedDataAs leaves the plan
 * out, so a request that differs only in presentation can reuse data already prepared for this
 * one.
 */
using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;
using System.Collections.ObjectModel;

namespace EDFStudio.Rendering;

public sealed class WaveformRenderRequest : IEquatable<WaveformRenderRequest>
{
    public WaveformRenderRequest(
        RecordingDocument document,
        ActiveTimeWindow? window,
        IEnumerable<int> visibleChannels,
        int pointBudget,
        WaveformTheme theme)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(visibleChannels);
        ArgumentNullException.ThrowIfNull(theme);

        // Zero is rejected as well as negative values, so every request asks for at least one
        // point.
        if (pointBudget <= 0)
            throw new ArgumentOutOfRangeException(nameof(pointBudget), pointBudget, "The point budget must be positive.");

        Document = document;
        DocumentId = document.Id;
        Window = window;
        PointBudget = pointBudget;
        Theme = theme;
        // The revision is captured at construction, so a later amplitude scale change makes a new
        // request unequal to this one even when every other field matches.
        ScaleRevision = document.State.AmplitudeScale.Revision;

        var channels = visibleChannels.ToList();
        // Sorting makes the caller's order irrelevant: channels {3, 1} and {1, 3} give the same
        // list and compare equal through SequenceEqual. Duplicates are kept.
        channels.Sort();
        VisibleChannels = new ReadOnlyCollection<int>(channels);
        // Signal stays null when there is no window or TryForDocument fails. The plan below is
        // still created, with a null signal.
        Signal = window is not null &&
                 VisibleSignalRequest.TryForDocument(document, VisibleChannels, out var signal)
            ? signal
            : null;
        // The snapshot is taken first so that the plan and IsPresentationCurrent both refer to the
        // same captured presentation state.
        PresentationSnapshot = document.State.Presentations.CaptureSnapshot();
        Presentation = WaveformPresentationPlan.Create(
            PresentationSnapshot,
            Signal,
            document.State.Channels.ActiveChannelIndex);
    }

    public RecordingDocumentId DocumentId { get; }
    public RecordingDocument Document { get; }
    public ActiveTimeWindow? Window { get; }
    public VisibleSignalRequest? Signal { get; }
    public ChannelPresentationTreeSnapshot PresentationSnapshot { get; }
    public WaveformPresentationPlan Presentation { get; }
    public PresentationRevision PresentationRevision => PresentationSnapshot.Revision;
    /// <summary>
    /// This reads the document's current state, so its value can change after the request is built.
    /// </summary>
    public bool IsPresentationCurrent => Document.State.Presentations.IsCurrent(PresentationSnapshot);

    /// <summary>
    /// Tests whether another request can reuse this request's prepared data. The presentation
    /// plan is not compared.
    /// </summary>
    public bool HasSamePreparedDataAs(WaveformRenderRequest? other) =>
        other is not null &&
        DocumentId.Equals(other.DocumentId) &&
        Equals(Window, other.Window) &&
        PointBudget == other.PointBudget &&
        ScaleRevision == other.ScaleRevision &&
        ReferenceEquals(Theme, other.Theme) &&
        VisibleChannels.SequenceEqual(other.VisibleChannels);

    public IReadOnlyList<int> VisibleChannels { get; }
    public int PointBudget { get; }
    public WaveformTheme Theme { get; }
    public long ScaleRevision { get; }

    public bool Equals(WaveformRenderRequest? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;

        return DocumentId.Equals(other.DocumentId) &&
               Equals(Window, other.Window) &&
               PointBudget == other.PointBudget &&
               ScaleRevision == other.ScaleRevision &&
               Presentation.Equals(other.Presentation) &&
               ReferenceEquals(Theme, other.Theme) &&
               VisibleChannels.SequenceEqual(other.VisibleChannels);
    }

    public override bool Equals(object? obj) => Equals(obj as WaveformRenderRequest);

    /// <summary>
    /// Theme is left out of the hash even though Equals compares it by reference, so equal requests
    /// still hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(DocumentId);
        hash.Add(Window);
        hash.Add(PointBudget);
        hash.Add(ScaleRevision);
        hash.Add(Presentation);
        foreach (var channel in VisibleChannels)
            hash.Add(channel);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Only the number of visible channels is printed, not their indices.
    /// </summary>
    public override string ToString() =>
        $"RenderRequest({DocumentId}, {Window}, {VisibleChannels.Count} sources, {Presentation.Rows.Count} rows, budget={PointBudget}, scaleRev={ScaleRevision}, presentationRev={PresentationRevision})";
}
