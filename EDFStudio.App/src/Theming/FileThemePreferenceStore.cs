using System;
using System.IO;
using System.Text.Json;
using EDFStudio.App.Workbench;

namespace EDFStudio.App.Theming;

/// <summary>
/// Persists the user's theme preference so the next launch opens in the same
/// palette. Choice logic stays in <see cref="WorkbenchThemePreference"/>; this
/// class only moves the resulting string across a disk boundary.
/// </summary>
public sealed class FileThemePreferenceStore : IThemePreferenceStore
{
    private const string ThemeProperty = "theme";
    private readonly string _path;

    /// <summary>
    /// A null path uses the per-user roaming location; tests can pass their own file.
    /// </summary>
    public FileThemePreferenceStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath()
    {
        string appData = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "EDFWorkbench", "preferences.json");
    }

    public WorkbenchTheme? Read()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            string json = File.ReadAllText(_path);
            using JsonDocument document = JsonDocument.Parse(json);
            // Valid JSON that is not an object, lacks "theme" or holds a non-string yields no
            // preference, not an error.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            if (!document.RootElement.TryGetProperty(ThemeProperty, out JsonElement theme))
                return null;
            if (theme.ValueKind != JsonValueKind.String)
                return null;

            // Unknown strings also map to null, so a hand-edited file falls back to the default.
            return WorkbenchThemePreference.TryParse(theme.GetString());
        }
        catch (Exception)
        {
            // A missing or corrupt setting file falls back to the default
            // theme, same as a first launch; never crash startup over a UI
            // preference.
            return null;
        }
    }

    public void Write(WorkbenchTheme theme)
    {
        try
        {
            // GetDirectoryName is empty for a bare file name, in which case the current directory
            // is used as is.
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var document = new System.Collections.Generic.Dictionary<string, string>
            {
                [ThemeProperty] = WorkbenchThemePreference.Serialize(theme)
            };
            string json = JsonSerializer.Serialize(document, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // The whole file is rewritten with only the theme key, so any other keys in it are
            // dropped.
            File.WriteAllText(_path, json);
        }
        catch (Exception)
        {
            // Theme persistence is best-effort. The live application still
            // switched; only the next launch missed the preference.
        }
    }
}
