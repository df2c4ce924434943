using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Annotations;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.Controls;

/// <summary>
/// The annotations of one open recording that its waveform view draws and the annotations pane
/// browses: the recording's own, read through the annotation loader, and the user's, kept in the
/// sidecar file beside the recording. Adding a user annotation saves the sidecar at once, against
/// the revision it was loaded at.
/// </summary>
public sealed class RecordingAnnotations
{
    private readonly RecordingDocument _document;
    private readonly IAnnotationLoader _loader;
    private readonly IUserAnnotationSidecarStore _sidecar;
    private IReadOnlyList<AnnotationOverlay> _recording = [];
    private string? _sidecarPath;
    private string? _revisionToken;

    public RecordingAnnotations(RecordingDocument document, IAnnotationLoader loader, IUserAnnotationSidecarStore sidecar)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _sidecar = sidecar ?? throw new ArgumentNullException(nameof(sidecar));
        UserAnnotations = new UserAnnotationCollection(document.State.RecordingDurationSeconds);
    }

    public UserAnnotationCollection UserAnnotations { get; }

    /// <summary>True once both the recording's annotations and the sidecar were read.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>Recording and user annotations together, in onset order.</summary>
    public IReadOnlyList<AnnotationOverlay> Overlays { get; private set; } = [];

    /// <summary>Raised after a load or an added annotation changed <see cref="Overlays"/>.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Reads both sources and reports what the user should hear about: a failed read or sidecar,
    /// or restored user annotations; null when there is nothing to say.
    /// </summary>
    public async Task<WorkspaceStatus?> LoadAsync(CancellationToken cancellationToken = default)
    {
        WorkspaceStatus? status = null;
        try
        {
            var annotations = await _loader.LoadAsync(_document, cancellationToken);
            _recording = AnnotationOverlayMapper.Map(annotations, _document.State.RecordingDurationSeconds);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            status = WorkspaceStatus.Warning($"The recording's annotations could not be read: {exception.Message}");
        }

        _sidecarPath = _sidecar.DefaultPath(_document.FilePath);
        var loaded = _sidecar.Load(_document.FilePath, _sidecarPath);
        // The token is kept whatever the outcome, so a later save can replace an unreadable file.
        _revisionToken = loaded.RevisionToken;
        if (loaded.Kind == UserAnnotationLoadKind.Loaded)
        {
            var replaced = UserAnnotations.ReplaceFromStorage(loaded.Annotations);
            status ??= replaced.Success ? WorkspaceStatus.Info(loaded.Message) : WorkspaceStatus.Warning(replaced.Message);
        }
        else if (loaded.Kind != UserAnnotationLoadKind.Missing)
        {
            status ??= WorkspaceStatus.Warning(loaded.Message);
        }

        IsLoaded = true;
        Rebuild();
        return status;
    }

    /// <summary>Adds a user annotation spanning the region and saves the sidecar.</summary>
    public WorkspaceStatus AddForRegion(SelectedTimeRegion region, string text)
    {
        ArgumentNullException.ThrowIfNull(region);
        // Saving before the sidecar was read would meet an existing file without its token.
        if (!IsLoaded)
        {
            return WorkspaceStatus.Warning("Annotations are still loading; try again in a moment.");
        }

        var added = UserAnnotations.Add(new UserAnnotationDraft(
            region.Start.Seconds, region.End.Seconds - region.Start.Seconds, text));
        if (!added.Success)
        {
            return WorkspaceStatus.Warning(added.Message);
        }

        Rebuild();
        var revision = UserAnnotations.Revision;
        var saved = _sidecar.Save(_document.FilePath, _sidecarPath!, UserAnnotations.Items, _revisionToken!);
        if (saved.Kind != UserAnnotationSaveKind.Saved)
        {
            // The annotation stays in the session, unsaved.
            return WorkspaceStatus.Warning($"{added.Message} {saved.Message}");
        }

        _revisionToken = saved.RevisionToken;
        UserAnnotations.MarkSaved(revision);
        return WorkspaceStatus.Info($"{added.Message} {saved.Message}");
    }

    private void Rebuild()
    {
        var user = UserAnnotations.Items.Select((annotation, index) => new AnnotationOverlay(
            annotation.OnsetSeconds, annotation.DurationSeconds, annotation.Text, index, annotation.Id, annotation.Version));
        // OrderBy is stable: at equal onsets recording annotations come first, each in its order.
        Overlays = _recording.Concat(user).OrderBy(overlay => overlay.OnsetSeconds).ToArray();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
