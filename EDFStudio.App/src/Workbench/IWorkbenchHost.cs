/*
 * The workbench's hosting surface, which opens, activates and closes documents and other content
 * by WorkbenchItemId. It also registers tool panes into a dock zone, shows or hides them, and
 * applies a theme. Its events report a document closing, a document closed, a change of active
 * document whose id may be null, and tool panes being hidden or activated.
 */
using System.Windows;

namespace EDFStudio.App.Workbench;

public interface IWorkbenchHost
{
    event EventHandler<WorkbenchDocumentClosingEventArgs>? DocumentClosing;

    event EventHandler<WorkbenchItemId>? DocumentClosed;

    event EventHandler<WorkbenchItemId?>? ActiveDocumentChanged;

    void OpenDocument(WorkbenchDocument document, FrameworkElement view, string? toolTip = null);

    void OpenContent(
        WorkbenchItemId id,
        string title,
        FrameworkElement view,
        bool canClose,
        string? toolTip = null);

    void ActivateDocument(WorkbenchItemId id);

    void CloseDocument(WorkbenchItemId id);

    bool IsHosting(WorkbenchItemId id);

    void ApplyTheme(WorkbenchTheme theme);

    event EventHandler<WorkbenchItemId>? ToolPaneHidden;

    event EventHandler<WorkbenchItemId>? ToolPaneActivated;

    void OpenToolPane(
        WorkbenchToolPane pane,
        FrameworkElement view,
        WorkbenchDockZone zone,
        string? toolTip = null,
        bool isVisibleByDefault = true);

    void ShowToolPane(WorkbenchItemId id);

    void HideToolPane(WorkbenchItemId id);

    bool IsToolPaneRegistered(WorkbenchItemId id);

    bool IsToolPaneVisible(WorkbenchItemId id);
}
