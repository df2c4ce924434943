namespace EDFStudio.App.Projects;

/// <summary>
/// The outcome of a project save; <see cref="RevisionToken"/> is the saved file's token, or on a
/// conflict the token of the file now on disk.
/// </summary>
public sealed record ProjectSaveResult(ProjectSaveKind Kind, string? RevisionToken, string Message)
{
    public bool Success => Kind == ProjectSaveKind.Saved;
}

/// <summary>
/// The outcome of opening a project file. The token is set whenever the file's bytes were read,
/// also for invalid or newer files, so a later save can replace them deliberately.
/// </summary>
public sealed record ProjectOpenFileResult(ProjectOpenFileKind Kind, EdfWorkbenchProject? Project, string? RevisionToken, string Message);

/// <summary>The outcome of reading a project backup.</summary>
public sealed record ProjectReadResult(ProjectReadKind Kind, EdfWorkbenchProject? Project, string Message);

/// <summary>
/// Unsaved project state kept for crash recovery: the project file it belongs to (null for a
/// project never saved) and the revision that file had when the state was captured.
/// </summary>
public sealed record ProjectRecoverySnapshot(string? ProjectPath, string ProjectId, string? BaseRevisionToken, EdfWorkbenchProject Project);

/// <summary>A project recording whose file was not found, offered for relinking.</summary>
public sealed record ProjectRelinkEntry(string RecordingId, ProjectRecordingReference Source, ProjectRecordingPresentation? Presentation);

/// <summary>
/// The association of a candidate file with an unresolved entry; <see cref="FullPath"/> is set
/// only when <see cref="Kind"/> is <see cref="ProjectRelinkMatchKind.Matched"/>.
/// </summary>
public sealed record ProjectRelinkMatch(ProjectRelinkMatchKind Kind, ProjectRelinkEntry? Entry, string? FullPath, string Message);

/// <summary>One match per unresolved entry, and how many supported files the folder held.</summary>
public sealed record ProjectFolderRelinkResult(IReadOnlyList<ProjectRelinkMatch> Matches, int CandidateCount);
