using System;
using EDFStudio.App.Workbench;

namespace EDFStudio.App.Theming;

/// <summary>
/// Owns the live theme: which token dictionary is merged, what the shell
/// chrome and waveform colours are, and whether the choice survives a
/// restart.
/// </summary>
public sealed class WorkbenchThemeService
{
    private readonly IThemePreferenceStore _store;
    private readonly IWorkbenchThemeSurface _surface;

    public WorkbenchThemeService(
        IThemePreferenceStore store,
        IWorkbenchThemeSurface surface)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));

        // A missing or unreadable preference starts in Light, and the surface is styled before
        // anyone can subscribe.
        Current = _store.Read() ?? WorkbenchTheme.Light;
        _surface.ApplyPalette(Current);
        _surface.ApplyToWorkbench(Current);
    }

    public WorkbenchTheme Current { get; private set; }

    public bool IsLight => Current == WorkbenchTheme.Light;

    public bool IsDark => Current == WorkbenchTheme.Dark;

    /// <summary>Raised after the theme changes and has been persisted.</summary>
    public event EventHandler? ThemeChanged;

    /// <summary>
    /// Order matters: the palette is merged before chrome and views read colours from it, and
    /// listeners see the already persisted state.
    /// </summary>
    public void Apply(WorkbenchTheme theme)
    {
        Current = theme;
        _surface.ApplyPalette(theme);
        _surface.ApplyToWorkbench(theme);
        // Write swallows its own failures, so the event still fires when persistence fails.
        _store.Write(theme);
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }
}
