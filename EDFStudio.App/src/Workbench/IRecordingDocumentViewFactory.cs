/*
 * Builds a recording document view for a given recording document.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

public interface IRecordingDocumentViewFactory
{
    IRecordingDocumentView Create(RecordingDocument document);
}
