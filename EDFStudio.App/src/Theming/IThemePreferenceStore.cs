using EDFStudio.App.Workbench;

namespace EDFStudio.App.Theming;

/// <summary>Persists the user's theme selection; null when none has been stored.</summary>
public interface IThemePreferenceStore
{
    /// <summary>
    /// Returns null when nothing was stored, so callers must choose a fallback theme.
    /// </summary>
    WorkbenchTheme? Read();

    void Write(WorkbenchTheme theme);
}
