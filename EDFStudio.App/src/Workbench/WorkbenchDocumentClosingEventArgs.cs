using System.ComponentModel;

namespace EDFStudio.App.Workbench;

/// <summary>
/// Raised before a document closes; a listener that sets <see cref="CancelEventArgs.Cancel"/>
/// keeps it open.
/// </summary>
public sealed class WorkbenchDocumentClosingEventArgs : CancelEventArgs
{
    public WorkbenchDocumentClosingEventArgs(WorkbenchItemId id) => Id = id;

    /// <summary>The document about to close.</summary>
    public WorkbenchItemId Id { get; }
}
