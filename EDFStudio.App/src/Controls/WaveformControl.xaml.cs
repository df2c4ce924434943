using System;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

/// <summary>Raised when the exact region of a recording document changes.</summary>
public sealed class ExactRegionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Only the document is identified; handlers must read the new region from that document.
    /// </summary>
    public ExactRegionChangedEventArgs(RecordingDocumentId documentId)
    {
        DocumentId = documentId;
    }

    /// <summary>Document whose exact region changed.</summary>
    public RecordingDocumentId DocumentId { get; }
}
