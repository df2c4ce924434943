// Stand-in for Dirkster.AvalonDock's DocumentClosedEventArgs (the Document member that
// EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs reads).
using AvalonDock.Layout;

namespace AvalonDock;

/// <summary>Carries the document that <see cref="DockingManager.DocumentClosed"/> reports.</summary>
public class DocumentClosedEventArgs : EventArgs
{
    public DocumentClosedEventArgs(LayoutDocument document) => Document = document;

    public LayoutDocument Document { get; }
}
