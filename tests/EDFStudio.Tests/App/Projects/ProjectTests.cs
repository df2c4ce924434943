/*
 * Tests projects end to end. A ProjectSession saves the open workspace through a FileProjectStore,
 * the store reopens the file, and a ProjectWorkspaceLoader opens the recordings into a fresh
 * RecordingFiles before the session adopts the result. Recordings that cannot be found stay
 * unresolved until ProjectRelinkService matches a file or folder and the loader completes the
 * relink. Further cases cover recovery snapshots, the close prompt, save conflicts, corrupt or
 * newer files and unknown JSON fields.
 */
using System.Text.Json.Nodes;
using EDFStudio.App.Projects;
using EDFStudio.App.Services;
using EDFStudio.Core.Workspace;
using EDFStudio.Edf;
using Xunit;

namespace EDFStudio.Tests.App.Projects;

/// <summary>
/// Projects saved, opened, relinked and recovered through the project session, the file store and
/// the workspace loader, over recordings opened the program's way.
/// </summary>
public sealed class ProjectTests : IDisposable
{
    private readonly RecordingFiles _files = new();
    private readonly FileProjectStore _store = new();
    /// <summary>
    /// Reads EDF headers to identify recordings; it is shared by the snapshot factory, the relink
    /// service and the loaders.
    /// </summary>
    private readonly RecordingReferenceService _references = new(new EdfHeaderReader());
    /// <summary>
    /// Holds workspaces opened by helpers and kept alive for the test; they are disposed together
    /// with the recording files.
    /// </summary>
    private readonly List<IDisposable> _disposables = [];

    public void Dispose()
    {
        _disposables.ForEach(item => item.Dispose());
        _files.Dispose();
    }

    /// <summary>
    /// The project sits beside the recordings, and the saved source path "night.edf" is relative to
    /// it.
    /// </summary>
    private string ProjectPath => _files.PathOf("study" + FileProjectStore.Extension);

    [Fact]
    public async Task SaveAsThenSave_WritesTheWorkspaceAndTracksTheRevision()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var session = NewSession();

        // SaveAsAsync sets the path. After a change and MarkDirty, SaveAsync writes to that path
        // and issues a new revision token, leaving the session clean.
        var first = await session.SaveAsAsync(ProjectPath, _files.Workspace);
        HideFirstChannel(document);
        session.MarkDirty();
        var second = await session.SaveAsync(_files.Workspace);

        Assert.True(first.Success && second.Success);
        Assert.NotEqual(first.RevisionToken, second.RevisionToken);
        Assert.Equal((Path.GetFullPath(ProjectPath), second.RevisionToken, false), (session.CurrentPath, session.RevisionToken, session.IsDirty));
        // The store opens the saved file independently of the session, which checks what actually
        // reached disk.
        var saved = (await _store.OpenAsync(ProjectPath)).Project!;
        Assert.Equal(session.ProjectId, saved.ProjectId);
        var recording = Assert.Single(saved.Workspace.Recordings);
        Assert.Equal(recording.Id, saved.Workspace.ActiveRecordingId);
        Assert.Equal("night.edf", recording.Source!.RelativePath);
        Assert.False(recording.Presentation!.Nodes[0].Channels[0].IsVisible);
    }

    [Fact]
    public async Task Open_ReopensTheRecordingsWithTheirPresentation()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        HideFirstChannel(document);
        // The window and the hidden channel are the presentation that opening must restore.
        document.State.SetWindow(ActiveTimeWindow.Create(1, 2));
        await NewSession().SaveAsAsync(ProjectPath, _files.Workspace);

        // A separate RecordingFiles stands for a new workspace, so the document is opened again
        // from disk rather than reused.
        using var reopened = new RecordingFiles();
        var opened = await _store.OpenAsync(ProjectPath);
        var load = await Loader(reopened).LoadAsync(ProjectPath, opened.Project!);
        var session = NewSession();
        // The session takes the loader's opened paths and unresolved ids; with the file still in
        // place, nothing is unresolved.
        session.AdoptOpenedProject(ProjectPath, opened.Project!, opened.RevisionToken!, load.OpenedPathsByRecordingId, load.UnresolvedRecordingIds, isDirty: false);

        Assert.Equal(ProjectOpenFileKind.Opened, opened.Kind);
        var restored = Assert.Single(reopened.Workspace.OpenedDocuments);
        Assert.Equal(document.FilePath, restored.FilePath);
        Assert.Equal(ActiveTimeWindow.Create(1, 2), restored.State.Window);
        var snapshot = restored.State.Presentations.CaptureSnapshot();
        Assert.False(snapshot.IsVisible(snapshot.Items[0].Id));
        Assert.False(session.HasUnresolvedRecordings);
        // Saving straight after adoption succeeds, so the adopted revision token matches the file.
        Assert.True((await session.SaveAsync(reopened.Workspace)).Success);
    }

    [Fact]
    public async Task LocateMissingRecording_ByFile_RelinksTheEntry()
    {
        var (session, reopened, moved) = await OpenWithMovedRecordingAsync();

        // MatchFileAsync checks the chosen file against the unresolved entries, and
        // CompleteRelinkAsync opens it in the reopened workspace.
        var match = await new ProjectRelinkService(_references).MatchFileAsync(session.GetUnresolvedRecordings(), moved);
        var relinked = await Loader(reopened).CompleteRelinkAsync(session, match);

        Assert.Equal(ProjectRelinkMatchKind.Matched, match.Kind);
        Assert.True(relinked);
        Assert.False(session.HasUnresolvedRecordings);
        // Relinking changes the saved source, so the session becomes dirty and the next save
        // stores the new relative path.
        Assert.True(session.IsDirty);
        Assert.Equal(moved, Assert.Single(reopened.Workspace.OpenedDocuments).FilePath);
        Assert.True((await session.SaveAsync(reopened.Workspace)).Success);
        var source = Assert.Single((await _store.OpenAsync(ProjectPath)).Project!.Workspace.Recordings).Source!;
        // Path.Combine keeps the expected separator right on any platform.
        Assert.Equal(Path.Combine("moved", "night.edf"), source.RelativePath);
    }

    [Fact]
    public async Task LocateMissingRecording_ByFolder_MatchesOnlyTheSameRecording()
    {
        var (session, _, moved) = await OpenWithMovedRecordingAsync();
        // Same size and structure, different samples: found by the scan but not verified.
        _files.Write(Path.Combine("moved", "other.edf"), offset: 0.5);

        var result = await new ProjectRelinkService(_references).MatchFolderAsync(session.GetUnresolvedRecordings(), _files.PathOf("moved"));

        // CandidateCount counts both files scanned, while Matches keeps only the moved night.edf.
        Assert.Equal(2, result.CandidateCount);
        var match = Assert.Single(result.Matches);
        Assert.Equal((ProjectRelinkMatchKind.Matched, moved), (match.Kind, match.FullPath));
    }

    [Fact]
    public async Task CrashRecovery_RestoresTheUnsavedProjectAsDirty_AndSavesOverItsBase()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var session = NewSession();
        await session.SaveAsAsync(ProjectPath, _files.Workspace);
        HideFirstChannel(document);
        session.MarkDirty();
        // Recovery writes the session's path, id and revision token, with a snapshot of the
        // unsaved workspace, to a JSON file.
        var recovery = new FileProjectRecoveryStore(_files.PathOf("recovery.json"));
        recovery.Write(new ProjectRecoverySnapshot(
            session.CurrentPath, session.ProjectId, session.RevisionToken,
            await session.CreateRecoverySnapshotAsync(session.CurrentPath!, _files.Workspace)));

        // The next start.
        using var restarted = new RecordingFiles();
        var pending = recovery.Read()!;
        var load = await Loader(restarted).LoadAsync(pending.ProjectPath!, pending.Project);
        var recovered = NewSession();
        // The recovered session is dirty and saves as Saved over the project it was based on,
        // because that file is unchanged since the snapshot's revision token.
        recovered.AdoptRecoveredProject(pending, load.OpenedPathsByRecordingId, load.UnresolvedRecordingIds);

        Assert.True(recovered.IsDirty);
        Assert.Equal(session.ProjectId, recovered.ProjectId);
        var snapshot = Assert.Single(restarted.Workspace.OpenedDocuments).State.Presentations.CaptureSnapshot();
        Assert.False(snapshot.IsVisible(snapshot.Items[0].Id));
        Assert.Equal(ProjectSaveKind.Saved, (await recovered.SaveAsync(restarted.Workspace)).Kind);
    }

    [Fact]
    public async Task SaveBeforeClose_ClosesOnlyWhenNothingIsLost()
    {
        var prompts = 0;
        // Counts how often the close prompt is shown and answers with the given choice.
        ProjectCloseChoice Prompt(ProjectCloseChoice choice) { prompts++; return choice; }

        // A clean project closes without prompting. When dirty, DontSave closes, Save closes only
        // if the save succeeds, and Cancel keeps the project open even though the save delegate
        // would succeed.
        Assert.Equal(ProjectCloseOutcome.Close, await ProjectCloseWorkflow.ConfirmAsync(false, () => Prompt(ProjectCloseChoice.Cancel), () => Task.FromResult(false)));
        Assert.Equal(0, prompts);
        Assert.Equal(ProjectCloseOutcome.Close, await ProjectCloseWorkflow.ConfirmAsync(true, () => Prompt(ProjectCloseChoice.DontSave), () => Task.FromResult(false)));
        Assert.Equal(ProjectCloseOutcome.Close, await ProjectCloseWorkflow.ConfirmAsync(true, () => Prompt(ProjectCloseChoice.Save), () => Task.FromResult(true)));
        Assert.Equal(ProjectCloseOutcome.KeepOpen, await ProjectCloseWorkflow.ConfirmAsync(true, () => Prompt(ProjectCloseChoice.Save), () => Task.FromResult(false)));
        Assert.Equal(ProjectCloseOutcome.KeepOpen, await ProjectCloseWorkflow.ConfirmAsync(true, () => Prompt(ProjectCloseChoice.Cancel), () => Task.FromResult(true)));
    }

    [Fact]
    public async Task Save_OverAFileChangedElsewhere_IsAConflict_AndLeavesTheFile()
    {
        await _files.OpenAsync(_files.Write("night.edf"));
        var session = NewSession();
        await session.SaveAsAsync(ProjectPath, _files.Workspace);
        // Appending a space changes the file after its revision token was taken, so the next save
        // is a Conflict and writes nothing.
        File.AppendAllText(ProjectPath, " ");
        var changed = File.ReadAllBytes(ProjectPath);

        var result = await session.SaveAsync(_files.Workspace);

        Assert.Equal(ProjectSaveKind.Conflict, result.Kind);
        Assert.Equal(changed, File.ReadAllBytes(ProjectPath));
        // Save As onto the EDF recording itself is refused as UnsupportedExistingProject.
        Assert.Equal(ProjectSaveKind.UnsupportedExistingProject, (await NewSession().SaveAsAsync(_files.PathOf("night.edf"), _files.Workspace)).Kind);
    }

    [Fact]
    public async Task CorruptOrNewerProject_IsNotOpened_AndTheLastValidBackupRemains()
    {
        await _files.OpenAsync(_files.Write("night.edf"));
        var session = NewSession();
        await session.SaveAsAsync(ProjectPath, _files.Workspace);
        // Two saves leave a valid project behind. The file is then overwritten with truncated
        // JSON, and ReadLastValidBackup still returns that project.
        session.MarkDirty();
        await session.SaveAsync(_files.Workspace);
        File.WriteAllText(ProjectPath, "{ \"format\": \"edfworkbench-project\", ");

        var corrupt = await _store.OpenAsync(ProjectPath);
        var backup = _store.ReadLastValidBackup(ProjectPath);

        Assert.Equal(ProjectOpenFileKind.Invalid, corrupt.Kind);
        // Even an invalid file yields a revision token.
        Assert.NotNull(corrupt.RevisionToken);
        Assert.Equal(ProjectReadKind.Loaded, backup.Kind);
        Assert.Equal(session.ProjectId, backup.Project!.ProjectId);
        // A well-formed file with schemaVersion 2 is reported as newer than supported rather than
        // as invalid.
        File.WriteAllText(ProjectPath, "{ \"format\": \"edfworkbench-project\", \"schemaVersion\": 2 }");
        Assert.Equal(ProjectOpenFileKind.UnsupportedNewerVersion, (await _store.OpenAsync(ProjectPath)).Kind);
    }

    [Fact]
    public async Task UnknownFields_SurviveOpenAndSave()
    {
        await _files.OpenAsync(_files.Write("night.edf"));
        var session = NewSession();
        await session.SaveAsAsync(ProjectPath, _files.Workspace);
        var json = JsonNode.Parse(File.ReadAllText(ProjectPath))!;
        // A top-level field and a field nested in the recording source, neither known to the
        // format, must both come back after the session saves.
        json["comment"] = "kept";
        json["workspace"]!["recordings"]![0]!["source"]!["tag"] = 7;
        File.WriteAllText(ProjectPath, json.ToJsonString());

        var opened = await _store.OpenAsync(ProjectPath);
        // The one recording id maps straight to the EDF path, with no unresolved recordings.
        session.AdoptOpenedProject(ProjectPath, opened.Project!, opened.RevisionToken!,
            new Dictionary<string, string> { [opened.Project!.Workspace.Recordings[0].Id] = _files.PathOf("night.edf") }, [], isDirty: false);
        await session.SaveAsync(_files.Workspace);

        var saved = JsonNode.Parse(File.ReadAllText(ProjectPath))!;
        Assert.Equal("kept", (string?)saved["comment"]);
        Assert.Equal(7, (int?)saved["workspace"]!["recordings"]![0]!["source"]!["tag"]);
    }

    private ProjectSession NewSession() => new(_store, new ProjectSnapshotFactory(_references));

    /// <summary>
    /// Each loader uses the given workspace's recording loader and a layout store file inside the
    /// test folder.
    /// </summary>
    private ProjectWorkspaceLoader Loader(RecordingFiles files) =>
        new(_references, files.Loader, files.Workspace, new ChannelLayoutSession(new FileChannelLayoutStore(files.PathOf("layouts.json"))));

    /// <summary>Saves a project over night.edf, moves the file into moved/ and opens the project again.</summary>
    private async Task<(ProjectSession Session, RecordingFiles Reopened, string Moved)> OpenWithMovedRecordingAsync()
    {
        var path = _files.Write("night.edf");
        var document = await _files.OpenAsync(path);
        await NewSession().SaveAsAsync(ProjectPath, _files.Workspace);
        // Closing the document and moving the file leave the saved relative path pointing at
        // nothing.
        _files.Workspace.CloseDocument(document.Id);
        var moved = _files.PathOf(Path.Combine("moved", "night.edf"));
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        File.Move(path, moved);

        var reopened = new RecordingFiles();
        var opened = await _store.OpenAsync(ProjectPath);
        var load = await Loader(reopened).LoadAsync(ProjectPath, opened.Project!);
        var session = NewSession();
        session.AdoptOpenedProject(ProjectPath, opened.Project!, opened.RevisionToken!, load.OpenedPathsByRecordingId, load.UnresolvedRecordingIds, isDirty: false);
        Assert.True(session.HasUnresolvedRecordings);
        Assert.Empty(reopened.Workspace.OpenedDocuments);
        // The reopened workspace outlives this helper and is disposed with the test class.
        _disposables.Add(reopened);
        return (session, reopened, moved);
    }

    private static void HideFirstChannel(RecordingDocument document)
    {
        var state = document.State.Presentations;
        // Hides the first item of the current presentation snapshot, looked up by its id.
        state.SetVisibility(state.CaptureSnapshot().Items[0].Id, false);
    }
}
