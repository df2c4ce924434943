/*
 * A tool pane with a dock zone and a view that can show a recording document.
 */
using System.Windows;

using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

public interface IActiveDocumentPane
{
    WorkbenchToolPane Pane { get; }

    WorkbenchDockZone Zone { get; }

    FrameworkElement View { get; }

    void ShowDocument(RecordingDocument document);
}
