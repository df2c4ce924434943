using EDFStudio.App.Export;
using EDFStudio.App.Services;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Shell;

/// <summary>
/// What closing a recording document leaves behind: its channel layout saved for the next time the
/// file is opened, its running export stopped, the panes' state for it dropped and the document
/// gone from the workspace (which releases its reader session).
/// </summary>
public sealed class RecordingCloseCleanup
{
    private readonly RecordingWorkspace _workspace;
    private readonly ChannelLayoutSession _layouts;
    private readonly DocumentExportCoordinators _exports;
    private readonly Action<RecordingDocumentId> _releasePanes;

    public RecordingCloseCleanup(
        RecordingWorkspace workspace,
        ChannelLayoutSession layouts,
        DocumentExportCoordinators exports,
        Action<RecordingDocumentId> releasePanes)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
        _exports = exports ?? throw new ArgumentNullException(nameof(exports));
        _releasePanes = releasePanes ?? throw new ArgumentNullException(nameof(releasePanes));
    }

    /// <summary>
    /// Runs once the document's tab has closed, whether the tab or a close command closed it.
    /// The workspace close is skipped when the workspace already closed the document.
    /// </summary>
    public void Closed(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _layouts.Save(document);
        _exports.Close(document.Id);
        _releasePanes(document.Id);
        _workspace.CloseDocument(document.Id);
    }

    /// <summary>On exit the layouts of the documents still open are saved.</summary>
    public void SaveOpenLayouts()
    {
        foreach (var document in _workspace.OpenedDocuments)
            _layouts.Save(document);
    }
}
