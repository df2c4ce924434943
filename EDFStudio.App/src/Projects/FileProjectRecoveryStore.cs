using System.Text.Json;
using EDFStudio.App.Services;

namespace EDFStudio.App.Projects;

/// <summary>
/// Keeps the crash-recovery copy of the unsaved project in a file beside the other preference
/// files. The shell writes it while the project has unsaved changes, offers it on the next start
/// when it is still there, and deletes it after a save, a discard or a clean exit.
/// </summary>
public sealed class FileProjectRecoveryStore
{
    private readonly string _path;

    /// <summary>
    /// A null path uses the per-user local application data folder; tests can pass their own file.
    /// </summary>
    public FileProjectRecoveryStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath() => PreferenceFile.DefaultPath("project-recovery.json");

    /// <summary>Replaces the recovery copy; written beside the target and moved over it.</summary>
    public void Write(ProjectRecoverySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var document = new RecoveryDocument(
            snapshot.ProjectPath,
            snapshot.ProjectId,
            snapshot.BaseRevisionToken,
            JsonSerializer.SerializeToElement(snapshot.Project, FileProjectStore.JsonOptions));
        PreferenceFile.WriteAtomically(_path, JsonSerializer.Serialize(document, FileProjectStore.JsonOptions));
    }

    /// <summary>The recovery copy, or null when there is none or it cannot be read.</summary>
    public ProjectRecoverySnapshot? Read()
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            var document = JsonSerializer.Deserialize<RecoveryDocument>(File.ReadAllBytes(_path), FileProjectStore.JsonOptions);
            var project = document?.Project.Deserialize<EdfWorkbenchProject>(FileProjectStore.JsonOptions);
            return document is null || project is null || string.IsNullOrWhiteSpace(document.ProjectId)
                ? null
                : new ProjectRecoverySnapshot(document.ProjectPath, document.ProjectId, document.BaseRevisionToken, project);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public void Delete()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }

    private sealed record RecoveryDocument(string? ProjectPath, string ProjectId, string? BaseRevisionToken, JsonElement Project);
}
