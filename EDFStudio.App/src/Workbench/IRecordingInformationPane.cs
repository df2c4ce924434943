/*
 * An active-document pane that can also refresh its inspector.
 */
namespace EDFStudio.App.Workbench;

public interface IRecordingInformationPane : IActiveDocumentPane
{
    void RefreshInspector();
}
