using EDFStudio.App.Services;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Projects;

/// <summary>Which project recordings were opened, from which file, and which could not be found.</summary>
public sealed record ProjectLoadResult(
    IReadOnlyDictionary<string, string> OpenedPathsByRecordingId,
    IReadOnlyList<string> UnresolvedRecordingIds);

/// <summary>
/// Opens the recordings of an opened or recovered project into the workspace and restores their
/// presentation, and opens a relinked recording. Recordings whose file is missing or no longer the
/// same file stay in the project as unresolved entries for <see cref="ProjectRelinkService"/>.
/// </summary>
public sealed class ProjectWorkspaceLoader
{
    private readonly RecordingReferenceService _references;
    private readonly IFileLoadingService _files;
    private readonly RecordingWorkspace _workspace;
    private readonly ChannelLayoutSession _layouts;

    public ProjectWorkspaceLoader(
        RecordingReferenceService references,
        IFileLoadingService files,
        RecordingWorkspace workspace,
        ChannelLayoutSession layouts)
    {
        _references = references ?? throw new ArgumentNullException(nameof(references));
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
    }

    /// <summary>
    /// Resolves and opens every recording of <paramref name="project"/>, saved at
    /// <paramref name="projectPath"/>, then activates the project's active recording. The result
    /// is what <see cref="ProjectSession.AdoptOpenedProject"/> and
    /// <see cref="ProjectSession.AdoptRecoveredProject"/> take.
    /// </summary>
    public async Task<ProjectLoadResult> LoadAsync(
        string projectPath,
        EdfWorkbenchProject project,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        var opened = new Dictionary<string, string>(StringComparer.Ordinal);
        var unresolved = new List<string>();
        RecordingDocument? active = null;
        foreach (var recording in project.Workspace.Recordings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var document = recording.Source is null
                ? null
                : await OpenVerifiedAsync(projectPath, recording.Source, cancellationToken).ConfigureAwait(false);
            if (document is null)
            {
                unresolved.Add(recording.Id);
                continue;
            }

            ApplyPresentation(document, recording.Presentation);
            opened[recording.Id] = document.FilePath;
            if (StringComparer.Ordinal.Equals(recording.Id, project.Workspace.ActiveRecordingId))
                active = document;
        }

        if (active is not null)
            _workspace.SetActiveDocument(active.Id);
        return new(opened, unresolved);
    }

    /// <summary>
    /// Opens the file a relink matched, restores the entry's presentation and records the new
    /// location in the session. Returns false when the file does not open or the session refuses
    /// the relink; a document opened for a refused relink is closed again.
    /// </summary>
    public async Task<bool> CompleteRelinkAsync(
        ProjectSession session,
        ProjectRelinkMatch match,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(match);
        if (match is not { Kind: ProjectRelinkMatchKind.Matched, Entry: { } entry, FullPath: { } path } || session.CurrentPath is null)
            return false;

        var outcome = await _files.TryLoad(path, cancellationToken).ConfigureAwait(false);
        if (outcome.Result?.Document is not { } document)
            return false;

        var created = await _references.CreateAsync(
            session.CurrentPath,
            document.FilePath,
            RecordingReferenceService.Describe(document),
            entry.RecordingId,
            cancellationToken).ConfigureAwait(false);
        // The entry keeps its reference id and extensions; only where and what the file is are new.
        var updated = new ProjectRecordingReference
        {
            ReferenceId = entry.Source.ReferenceId,
            RelativePath = created.RelativePath,
            AbsolutePathFallback = created.AbsolutePathFallback,
            Identity = created.Identity,
            Extensions = entry.Source.Extensions
        };
        if (!session.CompleteRelink(entry.RecordingId, document.FilePath, updated))
        {
            _workspace.CloseDocument(document.Id);
            return false;
        }

        ApplyPresentation(document, entry.Presentation);
        return true;
    }

    private async Task<RecordingDocument?> OpenVerifiedAsync(
        string projectPath,
        ProjectRecordingReference reference,
        CancellationToken cancellationToken)
    {
        var resolved = await _references.ResolveAsync(projectPath, reference, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success)
            return null;
        var outcome = await _files.TryLoad(resolved.FullPath!, cancellationToken).ConfigureAwait(false);
        return outcome.Result?.Document;
    }

    /// <summary>
    /// Restores the channel tree through the channel-layout restore (the saved channel ids are the
    /// layout channel keys), then the window, cursor and completed region.
    /// </summary>
    private void ApplyPresentation(RecordingDocument document, ProjectRecordingPresentation? presentation)
    {
        if (presentation is null)
            return;

        _layouts.Restore(document, new ChannelLayoutRecord(
            ChannelLayoutSession.RecordingKey(document.FilePath),
            presentation.Nodes.Select(node => new ChannelLayoutNodeRecord(
                node.Kind,
                node.DisplayName,
                node.IsCopy,
                node.IsPinned,
                node.IsSelected,
                node.Scale is { Mode: "manual" } scale ? new ChannelLayoutScaleRecord(scale.Mode, scale.Minimum, scale.Maximum) : null,
                node.Channels.Select(channel => new ChannelLayoutChannelRecord(
                    channel.SourceChannelId,
                    channel.IsCanonical,
                    channel.IsVisible,
                    channel.IsSelected,
                    channel.Style is { } style
                        ? new ChannelLayoutStyleRecord(style.DisplayType, style.UsesDefaultColor, style.Red, style.Green, style.Blue, style.LineWidth, style.PointSize)
                        : null)).ToArray())).ToArray()));

        if (presentation.Navigation is not { } navigation)
            return;
        var state = document.State;
        if (navigation.WindowStartSeconds is { } start && navigation.WindowDurationSeconds is { } duration &&
            double.IsFinite(start) && start >= 0 && double.IsFinite(duration) && duration > 0)
        {
            // The cursor can only be placed by a jump, which recentres the window; the saved window
            // is set afterwards.
            if (navigation.CursorSeconds is { } cursor && double.IsFinite(cursor) && cursor >= 0)
                state.JumpToTime(TimePosition.FromSeconds(cursor));
            state.SetWindow(ActiveTimeWindow.FromStartAndDuration(start, duration));
        }

        if (navigation.SelectionStartSeconds is { } from && navigation.SelectionEndSeconds is { } to &&
            double.IsFinite(from) && from >= 0 && double.IsFinite(to) && to >= 0)
        {
            state.Measurements.ActivateTool(MeasurementTool.Region);
            state.Measurements.BeginRegion(TimePosition.FromSeconds(from));
            state.Measurements.CompleteRegion(TimePosition.FromSeconds(to));
        }
    }
}
