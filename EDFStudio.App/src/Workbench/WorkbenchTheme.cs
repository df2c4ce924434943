/*
 * The two workbench themes, light and dark, passed to ApplyTheme.
 */
namespace EDFStudio.App.Workbench;

public enum WorkbenchTheme
{
    Light,
    Dark,
}
