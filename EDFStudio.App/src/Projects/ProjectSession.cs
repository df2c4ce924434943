/*
 * Tracks one open project: its file path, project id, the store's revision token, the project as
 * last opened, recovered, relinked or saved, and which recordings map to opened files or remain
 * unresolved. Opening, recovery and relinking replace that state directly and raise Changed. Saves
 * and recovery snapshots build a fresh snapshot from the live workspace through the snapshot
 * factory, then merge it with the opened project so matched recordings keep their original ids and
 * extension data. A save changes session state only after the store reports success; failures
 * leave path, id and token as they were.
 */
using System.IO;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Projects;

public sealed class ProjectSession
{
    private readonly IProjectFileStore _store;
    private readonly IProjectSnapshotFactory _snapshots;
    /// <summary>
    /// Token from the last load, recovery or successful save; SaveAsync passes it to the store as
    /// the expected revision, while SaveAsAsync passes null.
    /// </summary>
    private string _revisionToken;
    /// <summary>
    /// Null until a project is adopted or saved; while null, merging returns the fresh snapshot
    /// unchanged.
    /// </summary>
    private EdfWorkbenchProject? _openedProject;
    /// <summary>
    /// Fresh id for a never-saved session; replaced by either adopt method and by a successful Save
    /// As.
    /// </summary>
    private string _projectId = NewProjectId();
    /// <summary>
    /// Maps opened-project recording ids to full paths of the files now open for them; merging uses
    /// these paths to find each recording's counterpart in a new snapshot.
    /// </summary>
    private Dictionary<string, string> _openedPathsByRecordingId = new(StringComparer.Ordinal);
    /// <summary>
    /// Recording ids whose files are not open; merging keeps these recordings verbatim, and they
    /// are the ones offered for relinking.
    /// </summary>
    private HashSet<string> _unresolvedRecordingIds = new(StringComparer.Ordinal);

    public ProjectSession(IProjectFileStore store, IProjectSnapshotFactory snapshots)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
    }

    public string? CurrentPath { get; private set; }

    public string ProjectId => _projectId;

    public string? RevisionToken => _revisionToken;

    public bool IsDirty { get; private set; }

    /// <summary>
    /// Incremented by adopting, MarkDirty and relinking, but not by saving.
    /// </summary>
    public long ChangeVersion { get; private set; }

    public bool HasPath => CurrentPath is not null;

    public bool HasUnresolvedRecordings => _unresolvedRecordingIds.Count > 0;

    public event EventHandler? Changed;

    public IReadOnlyList<ProjectRelinkEntry> GetUnresolvedRecordings()
    {
        if (_openedProject is null)
        {
            return Array.Empty<ProjectRelinkEntry>();
        }

        // Unresolved recordings without a Source are skipped, so the result can be shorter than
        // the unresolved set.
        return _openedProject.Workspace.Recordings
            .Where(recording => _unresolvedRecordingIds.Contains(recording.Id) && recording.Source is not null)
            .Select(
                recording => new ProjectRelinkEntry(
                    recording.Id,
                    recording.Source!,
                    recording.Presentation))
            .ToArray();
    }

    public void AdoptOpenedProject(
        string path,
        EdfWorkbenchProject project,
        string revisionToken,
        IReadOnlyDictionary<string, string> openedPathsByRecordingId,
        IReadOnlyCollection<string> unresolvedRecordingIds,
        bool isDirty)
    {
        ArgumentNullException.ThrowIfNull(project);
        CurrentPath = Path.GetFullPath(path);
        _projectId = project.ProjectId;
        _revisionToken = revisionToken;
        _openedProject = project;
        // Builds a new dictionary with full paths, so later changes to the caller's map do not
        // reach the session.
        _openedPathsByRecordingId = openedPathsByRecordingId.ToDictionary(
            pair => pair.Key,
            pair => Path.GetFullPath(pair.Value),
            StringComparer.Ordinal);
        _unresolvedRecordingIds = new HashSet<string>(unresolvedRecordingIds, StringComparer.Ordinal);
        IsDirty = isDirty;
        ChangeVersion++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkDirty()
    {
        var wasDirty = IsDirty;
        IsDirty = true;
        ChangeVersion++;
        // Changed fires only on the clean-to-dirty transition; ChangeVersion still rises on every
        // call, so repeated edits are visible by comparing versions.
        if (!wasDirty)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool CompleteRelink(
        string recordingId,
        string openedPath,
        ProjectRecordingReference updatedReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingId);
        ArgumentException.ThrowIfNullOrWhiteSpace(openedPath);
        ArgumentNullException.ThrowIfNull(updatedReference);

        // Only ids currently unresolved can be relinked; anything else returns false with no state
        // change.
        if (_openedProject is null || !_unresolvedRecordingIds.Contains(recordingId))
        {
            return false;
        }

        var original = _openedProject.Workspace.Recordings
            .FirstOrDefault(recording => StringComparer.Ordinal.Equals(recording.Id, recordingId));
        // The chosen file must carry the same ReferenceId, identity algorithm, fingerprint,
        // structure fingerprint and file length as the original, and its absolute fallback must
        // name openedPath. A missing identity on either side or any mismatch rejects the relink.
        if (original?.Source?.Identity is not { } originalIdentity
            || updatedReference.Identity is not { } selectedIdentity
            || !StringComparer.Ordinal.Equals(original.Source!.ReferenceId, updatedReference.ReferenceId)
            || !StringComparer.Ordinal.Equals(originalIdentity.Algorithm, selectedIdentity.Algorithm)
            || !StringComparer.Ordinal.Equals(originalIdentity.Fingerprint, selectedIdentity.Fingerprint)
            || !StringComparer.Ordinal.Equals(originalIdentity.StructureFingerprint, selectedIdentity.StructureFingerprint)
            || originalIdentity.FileLength != selectedIdentity.FileLength
            || updatedReference.AbsolutePathFallback is null
            || !SamePath(openedPath, updatedReference.AbsolutePathFallback))
        {
            return false;
        }

        bool found = false;
        // ToArray runs the projection immediately, so found is set before it is checked below;
        // only the matching entry's Source is replaced.
        var recordings = _openedProject.Workspace.Recordings.Select(recording =>
        {
            if (!StringComparer.Ordinal.Equals(recording.Id, recordingId))
            {
                return recording;
            }

            found = true;
            return new ProjectRecording
            {
                Id = recording.Id,
                Source = updatedReference,
                Presentation = recording.Presentation,
                Extensions = recording.Extensions
            };
        }).ToArray();
        if (!found)
        {
            return false;
        }

        // A new project object is built around the rebuilt recordings; id, active recording and
        // extension data are carried over.
        _openedProject = new EdfWorkbenchProject
        {
            ProjectId = _openedProject.ProjectId,
            Workspace = new ProjectWorkspace
            {
                ActiveRecordingId = _openedProject.Workspace.ActiveRecordingId,
                Recordings = recordings,
                Extensions = _openedProject.Workspace.Extensions
            },
            Extensions = _openedProject.Extensions
        };
        // The recording moves from unresolved to opened, so the next merge matches it through this
        // path instead of keeping it verbatim.
        _openedPathsByRecordingId[recordingId] = Path.GetFullPath(openedPath);
        _unresolvedRecordingIds.Remove(recordingId);
        IsDirty = true;
        ChangeVersion++;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public Task<ProjectSaveResult> SaveAsync(
        RecordingWorkspace workspace,
        CancellationToken cancellationToken = default)
    {
        if (CurrentPath is null)
        {
            throw new InvalidOperationException("Save As is required before the first project save.");
        }

        return SaveCoreAsync(
            CurrentPath,
            _projectId,
            workspace,
            _revisionToken,
            establishIdentity: false,
            cancellationToken);
    }

    /// <summary>
    /// The fresh project id and the new path become the session's only if the store reports
    /// success.
    /// </summary>
    public Task<ProjectSaveResult> SaveAsAsync(
        string path,
        RecordingWorkspace workspace,
        CancellationToken cancellationToken = default)
        => SaveCoreAsync(
            path,
            NewProjectId(),
            workspace,
            expectedRevisionToken: null,
            establishIdentity: true,
            cancellationToken);

    /// <summary>
    /// Built and merged exactly like a save snapshot, but nothing is written and no session state
    /// changes.
    /// </summary>
    public async Task<EdfWorkbenchProject> CreateRecoverySnapshotAsync(
        string referenceBasePath,
        RecordingWorkspace workspace,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await _snapshots.CreateAsync(
            referenceBasePath,
            _projectId,
            workspace,
            cancellationToken).ConfigureAwait(false);
        return MergeOpenedProjectState(snapshot, workspace);
    }

    public void AdoptRecoveredProject(
        ProjectRecoverySnapshot recovery,
        IReadOnlyDictionary<string, string> openedPathsByRecordingId,
        IReadOnlyCollection<string> unresolvedRecordingIds)
    {
        ArgumentNullException.ThrowIfNull(recovery);
        // The recovery path is taken as given, and the session is marked dirty because the
        // recovered content differs from the saved file.
        CurrentPath = recovery.ProjectPath;
        _projectId = recovery.ProjectId;
        _revisionToken = recovery.BaseRevisionToken;
        _openedProject = recovery.Project;
        _openedPathsByRecordingId = openedPathsByRecordingId.ToDictionary(
            pair => pair.Key,
            pair => Path.GetFullPath(pair.Value),
            StringComparer.Ordinal);
        _unresolvedRecordingIds = new HashSet<string>(unresolvedRecordingIds, StringComparer.Ordinal);
        IsDirty = true;
        ChangeVersion++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<ProjectSaveResult> SaveCoreAsync(
        string path,
        string candidateProjectId,
        RecordingWorkspace workspace,
        string? expectedRevisionToken,
        bool establishIdentity,
        CancellationToken cancellationToken)
    {
        try
        {
            // The snapshot is built against the target path, so Save As resolves relative
            // references from the new location.
            var snapshot = await _snapshots.CreateAsync(path, candidateProjectId, workspace, cancellationToken)
                .ConfigureAwait(false);
            snapshot = MergeOpenedProjectState(snapshot, workspace);
            var result = await _store.SaveAsync(path, snapshot, expectedRevisionToken, cancellationToken)
                .ConfigureAwait(false);
            // A failed store result is returned before any field changes, keeping the previous
            // path, id and token.
            if (!result.Success)
            {
                return result;
            }

            if (establishIdentity)
            {
                CurrentPath = Path.GetFullPath(path);
                _projectId = candidateProjectId;
            }

            _revisionToken = result.RevisionToken;
            _openedProject = snapshot;
            // Rebuilds the opened-path map from the saved snapshot: a recording stays mapped when
            // its absolute fallback names an opened document, compared as case-insensitive full
            // paths, and the value stored is that document's FilePath as given.
            _openedPathsByRecordingId = snapshot.Workspace.Recordings
                .Where(recording => recording.Source?.AbsolutePathFallback is { Length: > 0 } path
                    && workspace.OpenedDocuments.Any(document => SamePath(document.FilePath, path)))
                .ToDictionary(
                    recording => recording.Id,
                    recording => workspace.OpenedDocuments.First(document =>
                        SamePath(document.FilePath, recording.Source!.AbsolutePathFallback!)).FilePath,
                    StringComparer.Ordinal);
            IsDirty = false;
            // Changed fires so listeners see the clean state, but ChangeVersion is left as it was.
            Changed?.Invoke(this, EventArgs.Empty);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a Cancelled result; IO, access and argument errors become
            // Failed below, and any other exception propagates.
            return new ProjectSaveResult(
                ProjectSaveKind.Cancelled,
                null,
                "Project saving stopped. No project was replaced.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new ProjectSaveResult(
                ProjectSaveKind.Failed,
                null,
                "The project could not be prepared for saving. The current project is unchanged.");
        }
    }

    private EdfWorkbenchProject MergeOpenedProjectState(
        EdfWorkbenchProject snapshot,
        RecordingWorkspace workspace)
    {
        if (_openedProject is null)
        {
            return snapshot;
        }

        // Snapshot recordings are keyed by id; the loop looks them up by
        // ProjectSnapshotFactory.StableRecordingId of each opened path.
        var currentByStableId = snapshot.Workspace.Recordings.ToDictionary(
            recording => recording.Id,
            StringComparer.Ordinal);
        var consumed = new HashSet<string>(StringComparer.Ordinal);
        var merged = new List<ProjectRecording>();
        // Walks the opened project in its order: opened recordings found in the snapshot are
        // replaced by their counterpart under the original id, unresolved ones are kept as they
        // were, and all others are dropped. For original [A opened at x, B unresolved, C neither]
        // and snapshot [S(x), S(y)], the result is [A', B, S(y)].
        foreach (var original in _openedProject.Workspace.Recordings)
        {
            if (_openedPathsByRecordingId.TryGetValue(original.Id, out var openedPath))
            {
                var stableId = ProjectSnapshotFactory.StableRecordingId(openedPath);
                if (currentByStableId.TryGetValue(stableId, out var current))
                {
                    consumed.Add(stableId);
                    merged.Add(CloneWithOriginalIdentity(current, original));
                }
            }
            else if (_unresolvedRecordingIds.Contains(original.Id))
            {
                merged.Add(original);
            }
        }

        // Recordings not matched to the opened project are appended in snapshot order.
        merged.AddRange(snapshot.Workspace.Recordings.Where(recording => !consumed.Contains(recording.Id)));
        // Defaults to the snapshot's active id, but prefers the original id whose opened path
        // matches the active document. FirstOrDefault on a dictionary yields a default pair with a
        // null key when nothing matches, hence the empty check.
        var activeRecordingId = snapshot.Workspace.ActiveRecordingId;
        if (workspace.ActiveDocument is { } active)
        {
            var activePair = _openedPathsByRecordingId.FirstOrDefault(
                pair => StringComparer.OrdinalIgnoreCase.Equals(
                    Path.GetFullPath(pair.Value),
                    Path.GetFullPath(active.FilePath)));
            if (!string.IsNullOrEmpty(activePair.Key))
            {
                activeRecordingId = activePair.Key;
            }
        }

        return new EdfWorkbenchProject
        {
            ProjectId = snapshot.ProjectId,
            Workspace = new ProjectWorkspace
            {
                ActiveRecordingId = activeRecordingId,
                Recordings = merged,
                Extensions = _openedProject.Workspace.Extensions
            },
            Extensions = _openedProject.Extensions
        };
    }

    /// <summary>
    /// Keeps the original id, reference id and extension data, while path, identity and
    /// presentation come from the fresh snapshot; Source stays null when the snapshot has none.
    /// </summary>
    private static ProjectRecording CloneWithOriginalIdentity(
        ProjectRecording current,
        ProjectRecording original)
        => new()
        {
            Id = original.Id,
            Source = current.Source is null
                ? null
                : new ProjectRecordingReference
                {
                    ReferenceId = original.Source?.ReferenceId ?? current.Source.ReferenceId,
                    RelativePath = current.Source.RelativePath,
                    AbsolutePathFallback = current.Source.AbsolutePathFallback,
                    Identity = current.Source.Identity,
                    Extensions = original.Source?.Extensions ?? current.Source.Extensions
                },
            Presentation = current.Presentation,
            Extensions = original.Extensions
        };

    /// <summary>
    /// Case-insensitive comparison of full paths, so relative and absolute forms of one file are
    /// treated as equal.
    /// </summary>
    private static bool SamePath(string left, string right)
        => StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(left), Path.GetFullPath(right));

    /// <summary>
    /// The N format yields 32 hex digits without hyphens.
    /// </summary>
    private static string NewProjectId() => $"project-{Guid.NewGuid():N}";
}
