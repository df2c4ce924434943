namespace EDFStudio.Core.Workspace;

/// <summary>Names the document a <see cref="RecordingWorkspace"/> event is about.</summary>
public sealed class RecordingDocumentEventArgs : EventArgs
{
    public RecordingDocumentEventArgs(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Document = document;
    }

    public RecordingDocument Document { get; }
}
