/*
 * Declares project file persistence: an asynchronous save guarded by an expected revision token,
 * an asynchronous open, and a synchronous read of the last valid backup.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Projects;

/// <summary>Reads and writes project files.</summary>
public interface IProjectFileStore
{
    Task<ProjectSaveResult> SaveAsync(
        string path,
        EdfWorkbenchProject project,
        string expectedRevisionToken,
        CancellationToken cancellationToken = default);

    Task<ProjectOpenFileResult> OpenAsync(string path, CancellationToken cancellationToken = default);

    ProjectReadResult ReadLastValidBackup(string path);
}
