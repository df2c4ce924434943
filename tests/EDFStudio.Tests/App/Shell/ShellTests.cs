/*
 * Tests shell rules that run without a window on real EDF files from RecordingFiles. They cover
 * opening through RecordingOpener with a layout session, closing through RecordingCloseCleanup,
 * waveform image export, the Y-scale status text, project save/open/recovery and close prompts,
 * and which update result is offered. Every layout session points at the same layouts.json, so a
 * layout saved on close is found by a later open. Commands wires ProjectCommands for any
 * RecordingFiles but always puts recovery.json in this test's folder, so a restarted instance
 * finds the copy the first one wrote.
 */
using EDFStudio.App.Export;
using EDFStudio.App.Projects;
using EDFStudio.App.Services;
using EDFStudio.App.Shell;
using EDFStudio.App.Updates;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;
using EDFStudio.Edf;
using EDFStudio.Rendering;
using EDFStudio.Tests.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.Shell;

/// <summary>
/// The shell's rules that need no window: opening and closing recordings, the project commands
/// with their recovery copy and close prompt, and which update results are offered.
/// </summary>
public sealed class ShellTests : IDisposable
{
    private readonly RecordingFiles _files = new();
    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Each call makes a new session over the same file, the way a separate open or close would.
    /// </summary>
    private ChannelLayoutSession Layouts() => new(new FileChannelLayoutStore(_files.PathOf("layouts.json")));

    [Fact]
    public async Task ClosedRecording_ReopensWithItsChannelLayout()
    {
        var path = _files.Write("night.edf");
        var released = new List<RecordingDocumentId>();
        var exports = new DocumentExportCoordinators();
        // Released document ids are collected in a list so the test can check the close reported
        // them.
        var cleanup = new RecordingCloseCleanup(_files.Workspace, Layouts(), exports, released.Add);
        var document = (await new RecordingOpener(_files.Loader, Layouts()).OpenAsync(path)).Document!;
        var items = document.State.Presentations.CaptureSnapshot().Items;
        document.State.Presentations.SetVisibility(items[0].Id, false);
        // Creates an export coordinator for the document, so the test can check that closing
        // removes it.
        exports.For(document.Id);

        // The assertions below show that Closed reports the id, drops the coordinator, removes the
        // document from the workspace, and saves the layout that the reopen restores.
        cleanup.Closed(document);
        var reopened = (await new RecordingOpener(_files.Loader, Layouts()).OpenAsync(path)).Document!;

        Assert.Equal([document.Id], released);
        Assert.False(exports.TryGet(document.Id, out _));
        Assert.Equal([reopened], _files.Workspace.OpenedDocuments);
        var snapshot = reopened.State.Presentations.CaptureSnapshot();
        Assert.False(snapshot.IsVisible(snapshot.Items[0].Id));
    }

    [Fact]
    public async Task UnreadableRecording_IsPresentedAsAnOpenFailure_AndOpensNothing()
    {
        var path = _files.PathOf("notes.edf");
        // The file has a recording's extension but text content, so only reading the header can
        // reject it.
        File.WriteAllText(path, "not a recording");

        var result = await new RecordingOpener(_files.Loader, Layouts()).OpenAsync(path);

        // An open failure is neither Opened nor Canceled; it carries the OpenFailed kind and just
        // the file name.
        Assert.False(result.Opened || result.Canceled);
        Assert.Equal(PresentationStateKind.OpenFailed, result.Failure!.Kind);
        Assert.Equal("notes.edf", result.Failure.FileName);
        Assert.Empty(_files.Workspace.OpenedDocuments);
    }

    [Fact]
    public async Task WaveformImage_CapturesTheShownChannelsOfTheWindow_AndWritesThePicture()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var items = document.State.Presentations.CaptureSnapshot().Items;
        // With the second channel hidden and the window set to 1–2 s, the capture should hold one
        // row spanning 1 to 2 seconds.
        document.State.Presentations.SetVisibility(items[1].Id, false);
        document.State.SetWindow(ActiveTimeWindow.Create(1, 2));
        var exports = new DocumentExports(new DocumentExportCoordinators(), _files.Sessions);

        var snapshot = await exports.CaptureVisibleWaveformAsync(document, RenderingFixtures.Theme, WaveformDisplayPreferences.Default, 1000);
        var result = await exports.RunAsync(document, new WaveformImageExporter(snapshot!, 640, 480, WaveformImageFormat.Png), _files.PathOf("night.png"));

        Assert.Equal((1, 1d, 2d), (snapshot!.RowCount, snapshot.StartSeconds, snapshot.EndSeconds));
        Assert.True(result.Success);
        // 0x89 is the first byte of the PNG signature, so the image was written in the chosen
        // format.
        Assert.Equal(0x89, File.ReadAllBytes(_files.PathOf("night.png"))[0]);
    }

    [Fact]
    public async Task YScaleStatus_NamesTheActiveChart_ItsScaleState_AndTheRangeItDraws()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var presentations = document.State.Presentations;
        var first = presentations.CaptureSnapshot().Items[0].Id;
        presentations.SetScaleManual(first, -100, 100);
        presentations.Activate(first);
        AmplitudeRange.TryCreate(-100, 100, out var drawn);
        // Only the second dictionary has an entry: the first channel mapped to the same −100..100
        // range set on it above.
        var context = new AmplitudeScaleDialogContext(new Dictionary<PresentationItemId, AmplitudeRange>(), new Dictionary<PresentationItemId, AmplitudeRange> { [first] = drawn });

        // With no dialog context, the status is the formatter's Empty text.
        Assert.Equal(AmplitudeScaleStatusFormatter.Empty, AmplitudeScaleStatus.For(document, null));
        // The status names the channel label and its Manual mode, and ends with the recording's
        // physical dimension, "uV".
        Assert.StartsWith("Y scale (EEG Fp1): Manual · ", AmplitudeScaleStatus.For(document, context));
        Assert.EndsWith(" uV", AmplitudeScaleStatus.For(document, context));
    }

    [Fact]
    public async Task UntitledProject_SavesWhereTheUserChooses_AndReopensInAFreshWorkspace()
    {
        var commands = Commands(_files);
        await _files.OpenAsync(_files.Write("night.edf"));
        // Marking the session dirty gives Save something to write.
        commands.Session.MarkDirty();
        var asked = new List<string?>();

        // An untitled project asks for a path once, with a null reason, and the answer becomes the
        // save location.
        var saved = await commands.SaveAsync(reason => { asked.Add(reason); return _files.PathOf("study.edfworkbench"); });
        using var restarted = new RecordingFiles();
        var opened = await Commands(restarted).OpenAsync(_files.PathOf("study.edfworkbench"), _ => false);

        Assert.True(saved.Success && opened.Success);
        Assert.Equal([null], asked);
        Assert.False(commands.Session.IsDirty);
        Assert.Equal("night.edf", Assert.Single(restarted.Workspace.OpenedDocuments).DisplayName);
    }

    [Fact]
    public async Task UnsavedWork_LeavesARecoveryCopy_ThatTheNextStartRestoresAsUnsaved()
    {
        var commands = Commands(_files);
        await _files.OpenAsync(_files.Write("night.edf"));
        commands.Session.MarkDirty();

        // The recovery copy goes to recovery.json. A new ProjectCommands reads it, restores the
        // same ProjectId and recording, and keeps the work flagged unsaved. DiscardRecovery
        // removes the copy, so a later read returns null.
        await commands.WriteRecoveryAsync();
        using var restarted = new RecordingFiles();
        var next = Commands(restarted);
        var pending = next.ReadPendingRecovery()!;
        var restored = await next.RecoverAsync(pending);

        Assert.True(restored.Success);
        Assert.True(next.HasUnsavedWork);
        Assert.Equal(commands.Session.ProjectId, next.Session.ProjectId);
        Assert.Single(restarted.Workspace.OpenedDocuments);
        next.DiscardRecovery();
        Assert.Null(next.ReadPendingRecovery());
    }

    [Fact]
    public async Task Close_PromptsOnlyForUnsavedWork_AndStaysOpenWhenTheSaveIsAbandoned()
    {
        var commands = Commands(_files);
        var prompts = 0;
        commands.Session.MarkDirty();

        // The session is dirty but no recording is open, so close goes ahead without a prompt.
        // With a recording open, the prompt answers Save but the path chooser returns null, so
        // close is refused. That gives one prompt in total.
        var emptyCloses = await commands.ConfirmCloseAsync(() => { prompts++; return ProjectCloseChoice.Cancel; }, _ => null);
        await _files.OpenAsync(_files.Write("night.edf"));
        var abandonedCloses = await commands.ConfirmCloseAsync(() => { prompts++; return ProjectCloseChoice.Save; }, _ => null);

        Assert.True(emptyCloses);
        Assert.False(abandonedCloses);
        Assert.Equal(1, prompts);
    }

    [Fact]
    public void ScheduledCheck_StaysSilentAboutASkippedVersion_WhileAUserCheckOffersIt()
    {
        var preferences = new FileUpdatePreferencesStore(_files.PathOf("updates.json"));
        var commands = new UpdateCommands(new NoDiscovery(), preferences, new AssemblyApplicationVersionProvider());
        var release = new UpdateRelease(new SemanticUpdateVersion(9, 0, 0), new Uri("http://127.0.0.1/x.msi"), 1, "", "", null, "", false);
        UpdateCheckResult Found(UpdateCheckIntent intent) =>
            new(Guid.NewGuid(), UpdateChannel.Stable, intent, UpdateCheckStatus.UpdateAvailable, DateTimeOffset.Now, "", "", release);

        // The skip is kept in the preferences file. A scheduled check then offers nothing for that
        // version, while a user check returns the same release instance.
        commands.SkipVersion(release);

        Assert.Null(commands.ReleaseToOffer(Found(UpdateCheckIntent.Scheduled)));
        Assert.Same(release, commands.ReleaseToOffer(Found(UpdateCheckIntent.UserInitiated)));
    }

    private ProjectCommands Commands(RecordingFiles files)
    {
        var references = new RecordingReferenceService(new EdfHeaderReader());
        var store = new FileProjectStore();
        return new ProjectCommands(
            new ProjectSession(store, new ProjectSnapshotFactory(references)),
            store,
            new ProjectWorkspaceLoader(references, files.Loader, files.Workspace, Layouts()),
            new ProjectRelinkService(references),
            files.Workspace,
            _files.PathOf("recovery.json"));
    }

    /// <summary>
    /// CheckAsync throws because these tests only give ReleaseToOffer results they build
    /// themselves.
    /// </summary>
    private sealed class NoDiscovery : IUpdateDiscoveryService
    {
        public UpdateCheckResult? LastPublishedResult => null;

        public Task<UpdateCheckResult> CheckAsync(UpdateCheckRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }
}
