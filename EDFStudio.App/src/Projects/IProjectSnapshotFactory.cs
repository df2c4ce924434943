using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Projects;

/// <summary>Captures the complete project state for one recording.</summary>
public interface IProjectSnapshotFactory
{
    /// <summary>
    /// Path and project id are passed separately. The token defaults to none when omitted.
    /// </summary>
    Task<EdfWorkbenchProject> CreateAsync(
        string projectPath,
        string projectId,
        RecordingWorkspace workspace,
        CancellationToken cancellationToken = default);
}
