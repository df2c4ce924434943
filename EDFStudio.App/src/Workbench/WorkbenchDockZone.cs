/*
 * The three dock zones a tool pane can be placed in.
 */
namespace EDFStudio.App.Workbench;

public enum WorkbenchDockZone
{
    Right,
    Bottom,
    Left,
}
