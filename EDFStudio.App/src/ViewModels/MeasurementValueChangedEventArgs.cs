/*
 * Carries the id of the document whose measurement values changed to handlers of a change event.
 */
using System;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>Raised when a document's measurement values change.</summary>
public sealed class MeasurementValueChangedEventArgs : EventArgs
{
    public MeasurementValueChangedEventArgs(RecordingDocumentId documentId)
    {
        DocumentId = documentId;
    }

    public RecordingDocumentId DocumentId { get; }
}
