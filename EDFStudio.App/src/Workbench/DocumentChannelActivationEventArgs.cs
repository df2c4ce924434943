using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

/// <summary>
/// A channel picked in a document's waveform view, for the Channels pane to select: the source
/// channel, and the presentation row (and composite member) it was picked on, when known.
/// </summary>
public sealed class DocumentChannelActivationEventArgs : EventArgs
{
    public DocumentChannelActivationEventArgs(
        RecordingDocumentId documentId,
        int channelIndex,
        PresentationItemId? rowId = null,
        PresentationItemId? memberId = null)
    {
        DocumentId = documentId ?? throw new ArgumentNullException(nameof(documentId));
        ChannelIndex = channelIndex;
        RowId = rowId;
        MemberId = memberId;
    }

    public RecordingDocumentId DocumentId { get; }

    public int ChannelIndex { get; }

    public PresentationItemId? RowId { get; }

    public PresentationItemId? MemberId { get; }
}
