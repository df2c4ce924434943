/*
 * Adds to the active-document pane a status event, a way to show a document view and a way to
 * release a document by its id.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

public interface IAnnotationsPane : IActiveDocumentPane
{
    event EventHandler<WorkspaceStatus>? StatusReported;

    void ShowView(IRecordingDocumentView view);

    void ReleaseDocument(RecordingDocumentId documentId);
}
