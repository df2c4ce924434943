/*
 * Adds a refresh call and a workspace-status event to the active-document pane.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

public interface IMeasurementsPane : IActiveDocumentPane
{
    void Refresh();

    event EventHandler<WorkspaceStatus>? StatusReported;
}
