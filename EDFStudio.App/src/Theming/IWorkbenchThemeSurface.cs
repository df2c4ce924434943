using EDFStudio.App.Workbench;

namespace EDFStudio.App.Theming;

/// <summary>
/// UI surface that can apply workbench themes at runtime.
/// </summary>
public interface IWorkbenchThemeSurface
{
    /// <summary>Applies the palette for the given theme.</summary>
    void ApplyPalette(WorkbenchTheme theme);

    /// <summary>Applies the given theme to the workbench.</summary>
    void ApplyToWorkbench(WorkbenchTheme theme);
}
