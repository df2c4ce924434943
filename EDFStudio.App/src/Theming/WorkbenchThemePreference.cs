using System;
using EDFStudio.App.Workbench;

namespace EDFStudio.App.Theming;

/// <summary>
/// Maps the user's stored theme preference to the closed
/// <see cref="WorkbenchTheme"/> set.
///
/// Choice logic — parsing what the user saved, naming what we write — lives
/// here rather than inline in the shell commands or the preference store.
/// </summary>
public static class WorkbenchThemePreference
{
    public const string Light = "light";
    public const string Dark = "dark";

    /// <summary>
    /// Canonical string for <paramref name="theme"/>. Kept beside
    /// <see cref="TryParse"/> so writing and reading agree on one vocabulary
    /// instead of restating the literals.
    /// </summary>
    public static string Serialize(WorkbenchTheme theme) => theme switch
    {
        WorkbenchTheme.Dark => Dark,
        _ => Light
    };

    /// <summary>
    /// Parses a stored preference. Returns <c>null</c> for anything that does
    /// not name a theme, so the caller falls back to its default.
    /// </summary>
    public static WorkbenchTheme? TryParse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Matching ignores case and surrounding whitespace, so " Dark " parses as Dark.
        return value.Trim().ToLowerInvariant() switch
        {
            Light => WorkbenchTheme.Light,
            Dark => WorkbenchTheme.Dark,
            _ => null
        };
    }
}
