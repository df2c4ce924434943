using EDFStudio.App.Services;

namespace EDFStudio.App.Workbench;

/// <summary>
/// Keeps the workbench layout envelope in a file beside the other preference files, so the dock
/// layout saved on exit is restored on the next start. Failures reach the caller;
/// <see cref="WorkbenchLayoutService"/> treats them as "nothing saved" or "not saved".
/// </summary>
public sealed class FileLayoutStore : ILayoutStore
{
    private readonly string _path;

    /// <summary>
    /// A null path uses the per-user local application data folder; tests can pass their own file.
    /// </summary>
    public FileLayoutStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath() => PreferenceFile.DefaultPath("workbench-layout.json");

    public string? Read() => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Write(string envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        PreferenceFile.WriteAtomically(_path, envelope);
    }

    public void Delete()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
