using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

/// <summary>
/// The context a command executes against: tracks the recording whose document is focused (the top-most
/// document window) so a command can resolve its target recording without hard-coding it.
/// </summary>
public sealed class ActiveDocumentContext
{
    public RecordingDocument? ActiveDocument { get; private set; }

    public IRecordingDocumentView? ActiveView { get; private set; }

    public event EventHandler? ActiveChanged;

    internal void Set(IRecordingDocumentView? view)
    {
        // Comparing by reference means re-focusing the same view raises no event; a different view
        // over the same document still counts as a change.
        if (ReferenceEquals(ActiveView, view))
        {
            return;
        }

        ActiveView = view;
        // Null view clears both properties.
        ActiveDocument = view?.Document;
        ActiveChanged?.Invoke(this, EventArgs.Empty);
    }
}
