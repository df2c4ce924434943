using EDFStudio.App.Projects;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Shell;

/// <summary>How a project command ended, with the line the status bar shows.</summary>
public sealed record ProjectCommandResult(bool Success, string Message);

/// <summary>
/// The File menu's project commands over the project session: open (with the last valid backup
/// offered for a damaged file), save and save as (a conflicting save offers Save As), locating
/// missing recordings by file or folder, the crash-recovery copy kept while the project has unsaved
/// work, and the save-before-close decision.
/// </summary>
public sealed class ProjectCommands
{
    private readonly ProjectSession _session;
    private readonly IProjectFileStore _store;
    private readonly ProjectWorkspaceLoader _loader;
    private readonly ProjectRelinkService _relink;
    private readonly RecordingWorkspace _workspace;
    private readonly FileProjectRecoveryStore _recovery;
    private readonly string _recoveryPath;
    private bool _recoveryPostponed;

    /// <param name="recoveryPath">
    /// The crash-recovery file; null uses <see cref="FileProjectRecoveryStore.DefaultPath"/>. An
    /// untitled project's recording references are made relative to it.
    /// </param>
    public ProjectCommands(
        ProjectSession session,
        IProjectFileStore store,
        ProjectWorkspaceLoader loader,
        ProjectRelinkService relink,
        RecordingWorkspace workspace,
        string? recoveryPath = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _relink = relink ?? throw new ArgumentNullException(nameof(relink));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _recoveryPath = recoveryPath ?? FileProjectRecoveryStore.DefaultPath();
        _recovery = new FileProjectRecoveryStore(_recoveryPath);
    }

    public ProjectSession Session => _session;

    /// <summary>
    /// Unsaved changes worth a prompt or a recovery copy: an untitled project with no recording
    /// open has nothing to lose.
    /// </summary>
    public bool HasUnsavedWork => _session.IsDirty && (_session.HasPath || _workspace.DocumentCount > 0);

    public bool CanLocateMissingRecordings => _session.HasUnresolvedRecordings;

    /// <summary>
    /// Opens the project at <paramref name="path"/> in place of the open recordings. A damaged file
    /// is replaced by its last valid backup when one exists and <paramref name="useBackup"/>
    /// (given the reason) agrees; the backup opens as unsaved work.
    /// </summary>
    public async Task<ProjectCommandResult> OpenAsync(
        string path,
        Func<string, bool> useBackup,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(useBackup);
        var opened = await _store.OpenAsync(path, cancellationToken);
        var project = opened.Project;
        var isDirty = opened.Kind == ProjectOpenFileKind.Migrated;
        if (opened.Kind == ProjectOpenFileKind.Invalid)
        {
            var backup = _store.ReadLastValidBackup(path);
            if (backup.Project is null || !useBackup(opened.Message))
                return new(false, opened.Message);
            project = backup.Project;
            isDirty = true;
        }

        if (project is null || opened.RevisionToken is null)
            return new(false, opened.Message);

        _workspace.CloseAllDocuments();
        var load = await _loader.LoadAsync(path, project, cancellationToken);
        _session.AdoptOpenedProject(path, project, opened.RevisionToken, load.OpenedPathsByRecordingId, load.UnresolvedRecordingIds, isDirty);
        return new(true, WithMissing("Project opened.", load.UnresolvedRecordingIds.Count));
    }

    /// <summary>
    /// Saves to the project's file, or asks for one first. When the file changed elsewhere,
    /// <paramref name="chooseSaveAsPath"/> is asked again with the reason, to save under another name.
    /// </summary>
    /// <param name="chooseSaveAsPath">Given the reason to ask (null for a plain Save As); null cancels.</param>
    public async Task<ProjectCommandResult> SaveAsync(
        Func<string?, string?> chooseSaveAsPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(chooseSaveAsPath);
        if (!_session.HasPath)
            return await SaveAsAsync(chooseSaveAsPath, cancellationToken);

        var result = await _session.SaveAsync(_workspace, cancellationToken);
        if (result.Kind == ProjectSaveKind.Conflict)
            return await SaveAsAsync(chooseSaveAsPath, cancellationToken, result.Message);
        return Finish(result);
    }

    public Task<ProjectCommandResult> SaveAsAsync(
        Func<string?, string?> chooseSaveAsPath,
        CancellationToken cancellationToken = default)
        => SaveAsAsync(chooseSaveAsPath, cancellationToken, reason: null);

    private async Task<ProjectCommandResult> SaveAsAsync(
        Func<string?, string?> chooseSaveAsPath,
        CancellationToken cancellationToken,
        string? reason)
    {
        ArgumentNullException.ThrowIfNull(chooseSaveAsPath);
        if (chooseSaveAsPath(reason) is not { } path)
            return new(false, reason ?? "The project was not saved.");
        return Finish(await _session.SaveAsAsync(path, _workspace, cancellationToken));
    }

    /// <summary>A saved project needs no recovery copy.</summary>
    private ProjectCommandResult Finish(ProjectSaveResult result)
    {
        if (result.Success)
            DeleteRecovery();
        return new(result.Success, result.Message);
    }

    public async Task<ProjectCommandResult> LocateMissingRecordingAsync(
        string candidatePath,
        CancellationToken cancellationToken = default)
    {
        var unresolved = _session.GetUnresolvedRecordings();
        if (unresolved.Count == 0)
            return new(false, "No recording of this project is missing.");
        var match = await _relink.MatchFileAsync(unresolved, candidatePath, cancellationToken);
        if (match.Kind != ProjectRelinkMatchKind.Matched)
            return new(false, match.Message);
        return await _loader.CompleteRelinkAsync(_session, match, cancellationToken)
            ? new(true, match.Message)
            : new(false, "The selected recording could not be opened into the project.");
    }

    public async Task<ProjectCommandResult> LocateMissingRecordingsInFolderAsync(
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        var unresolved = _session.GetUnresolvedRecordings();
        if (unresolved.Count == 0)
            return new(false, "No recording of this project is missing.");
        var found = await _relink.MatchFolderAsync(unresolved, folderPath, cancellationToken);
        var relinked = 0;
        foreach (var match in found.Matches.Where(match => match.Kind == ProjectRelinkMatchKind.Matched))
        {
            if (await _loader.CompleteRelinkAsync(_session, match, cancellationToken))
                relinked++;
        }

        return new(relinked > 0, $"{relinked} of {unresolved.Count} missing recordings found among {found.CandidateCount} files.");
    }

    /// <summary>
    /// Asks how to handle unsaved work before the project closes (exit, or another project
    /// opening); true when it may close. Choosing Save runs <see cref="SaveAsync"/>.
    /// </summary>
    public async Task<bool> ConfirmCloseAsync(
        Func<ProjectCloseChoice> prompt,
        Func<string?, string?> chooseSaveAsPath)
    {
        var outcome = await ProjectCloseWorkflow.ConfirmAsync(
            HasUnsavedWork,
            prompt,
            async () => (await SaveAsync(chooseSaveAsPath)).Success);
        return outcome == ProjectCloseOutcome.Close;
    }

    /// <summary>The recovery copy left by a run that ended with unsaved work, if any.</summary>
    public ProjectRecoverySnapshot? ReadPendingRecovery() => _recovery.Read();

    /// <summary>Reopens the recovered project's recordings; it stays unsaved work.</summary>
    public async Task<ProjectCommandResult> RecoverAsync(
        ProjectRecoverySnapshot pending,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pending);
        var load = await _loader.LoadAsync(pending.ProjectPath ?? _recoveryPath, pending.Project, cancellationToken);
        _session.AdoptRecoveredProject(pending, load.OpenedPathsByRecordingId, load.UnresolvedRecordingIds);
        return new(true, WithMissing("The unsaved project was restored.", load.UnresolvedRecordingIds.Count));
    }

    public void DiscardRecovery() => DeleteRecovery();

    /// <summary>
    /// "Not now": the pending copy is left as it is for the next start, so this run neither
    /// overwrites nor deletes it.
    /// </summary>
    public void PostponeRecovery() => _recoveryPostponed = true;

    /// <summary>Writes the crash-recovery copy while there is unsaved work.</summary>
    public async Task WriteRecoveryAsync(CancellationToken cancellationToken = default)
    {
        if (_recoveryPostponed || !HasUnsavedWork)
            return;
        var project = await _session.CreateRecoverySnapshotAsync(_session.CurrentPath ?? _recoveryPath, _workspace, cancellationToken);
        _recovery.Write(new ProjectRecoverySnapshot(_session.CurrentPath, _session.ProjectId, _session.RevisionToken, project));
    }

    /// <summary>A clean exit leaves no recovery copy.</summary>
    public void ExitedCleanly() => DeleteRecovery();

    private void DeleteRecovery()
    {
        if (_recoveryPostponed)
            return;
        try
        {
            _recovery.Delete();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A copy that cannot be deleted is offered again on the next start.
        }
    }

    private static string WithMissing(string message, int missing) => missing == 0
        ? message
        : $"{message} {missing} recording(s) could not be found: use Locate Missing Recording.";
}
