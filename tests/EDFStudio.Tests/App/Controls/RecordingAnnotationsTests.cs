/*
 * Exercises RecordingAnnotations, built per document over one shared sidecar store. A region
 * annotation is refused until LoadAsync has run; after that it is saved to the sidecar, and a
 * fresh instance reads it back beside the recording's own annotation. When the sidecar file
 * changed on disk after loading, the new annotation stays in memory as dirty, with a warning.
 */
using EDFStudio.App.Controls;
using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.Controls;

/// <summary>Recording and user annotations of a document, the user's kept in the sidecar.</summary>
public sealed class RecordingAnnotationsTests : IDisposable
{
    private readonly RecordingFiles _files = new();
    private readonly UserAnnotationSidecarStore _store = new();

    public void Dispose() => _files.Dispose();

    private RecordingAnnotations For(RecordingDocument document) => new(document, new AnnotationLoader(_files.Sessions), _store);

    private static SelectedTimeRegion Region(RecordingDocument document, double start, double end) =>
        new(document.Id, TimePosition.FromSeconds(start), TimePosition.FromSeconds(end));

    [Fact]
    public async Task AnnotationForARegion_IsSavedInTheSidecar_AndLoadsBackWithTheRecordingAnnotations()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var annotations = For(document);
        // Refused before loading, and not saved: the reloaded overlays later hold a single
        // "spike".
        Assert.Equal(StatusKind.Warning, annotations.AddForRegion(Region(document, 0.5, 1), "spike").Kind);
        await annotations.LoadAsync();

        // Surrounding spaces are dropped, since the reloaded text is "spike".
        var added = annotations.AddForRegion(Region(document, 0.5, 1), " spike ");
        var reloaded = For(document);
        var status = await reloaded.LoadAsync();

        Assert.Equal(StatusKind.Normal, added.Kind);
        Assert.False(annotations.UserAnnotations.IsDirty);
        Assert.Equal(StatusKind.Normal, status!.Kind);
        Assert.Equal(["spike", "Eyes closed"], reloaded.Overlays.Select(overlay => overlay.Text));
        // The 0.5–1 s region becomes onset 0.5 s with duration 0.5 s.
        Assert.Equal((true, 0.5, 0.5), (reloaded.Overlays[0].IsUserAnnotation, reloaded.Overlays[0].OnsetSeconds, reloaded.Overlays[0].DurationSeconds));
        Assert.Equal((1.5, 0.25), (reloaded.Overlays[1].OnsetSeconds, reloaded.Overlays[1].DurationSeconds));
    }

    [Fact]
    public async Task SidecarChangedOutside_KeepsTheAnnotationUnsaved_AndWarns()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var annotations = For(document);
        await annotations.LoadAsync();
        // Writing an empty annotation list straight to the default sidecar path makes the file
        // differ from the one this instance loaded.
        _store.Save(document.FilePath, _store.DefaultPath(document.FilePath), [], null);

        var added = annotations.AddForRegion(Region(document, 2, 2), "arousal");

        Assert.Equal(StatusKind.Warning, added.Kind);
        Assert.Contains("changed outside", added.Message);
        Assert.True(annotations.UserAnnotations.IsDirty);
        Assert.Contains(annotations.Overlays, overlay => overlay.Text == "arousal");
    }
}
