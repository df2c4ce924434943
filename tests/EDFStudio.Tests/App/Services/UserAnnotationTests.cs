/*
 * Covers the user-annotation sidecar store and the CSV exporter. The store keeps annotations in a
 * file whose path is the recording path plus Extension. Each save or load yields a revision token,
 * and a save is refused unless its token matches what is on disk. A sidecar is tied to its
 * recording, so loading it against another recording reports Mismatch. The exporter writes the
 * header and one row per annotation, reporting progress as it goes.
 */
using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Annotations;
using Xunit;

namespace EDFStudio.Tests.App.Services;

/// <summary>User annotations kept in the sidecar beside the recording, and the annotation CSV export.</summary>
public sealed class UserAnnotationTests : IDisposable
{
    private readonly RecordingFiles _files = new();
    private readonly UserAnnotationSidecarStore _store = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Sidecar_SavedAnnotationsLoadBackForTheSameRecording()
    {
        var recording = _files.Write("night.edf");
        var sidecar = _store.DefaultPath(recording);
        // The second text contains a comma, so the round trip also covers text that needs
        // escaping.
        UserAnnotation[] annotations = [new(Guid.NewGuid(), 1, 1.5, 0, "spike"), new(Guid.NewGuid(), 3, 2, 0.5, "artefact, movement")];

        // A null token means no sidecar was loaded first; it succeeds here because the file does
        // not exist yet.
        var saved = _store.Save(recording, sidecar, annotations, null);
        var loaded = _store.Load(recording, sidecar);

        Assert.Equal(recording + UserAnnotationSidecarStore.Extension, sidecar);
        Assert.Equal(UserAnnotationSaveKind.Saved, saved.Kind);
        Assert.Equal(UserAnnotationLoadKind.Loaded, loaded.Kind);
        Assert.Equal(annotations, loaded.Annotations);
        Assert.Equal(saved.RevisionToken, loaded.RevisionToken);
        // With four seconds instead of three, other.edf differs from night.edf, so night's sidecar
        // does not belong to it.
        Assert.Equal(UserAnnotationLoadKind.Mismatch, _store.Load(_files.Write("other.edf", seconds: 4), sidecar).Kind);
    }

    [Fact]
    public void Sidecar_SaveWithAStaleRevision_IsAConflict_AndLeavesTheFile()
    {
        var recording = _files.Write("night.edf");
        var sidecar = _store.DefaultPath(recording);
        var first = _store.Save(recording, sidecar, [new(Guid.NewGuid(), 1, 1, 0, "a")], null);
        // This save uses the first token and moves the revision on, which leaves the first token
        // stale.
        _store.Save(recording, sidecar, [new(Guid.NewGuid(), 1, 2, 0, "b")], first.RevisionToken);
        var current = File.ReadAllBytes(sidecar);

        // A stale token and a null token (which claims no file exists) both conflict, and the
        // sidecar bytes stay as they were.
        var stale = _store.Save(recording, sidecar, [], first.RevisionToken);
        var neverLoaded = _store.Save(recording, sidecar, [], null);

        Assert.Equal((UserAnnotationSaveKind.Conflict, UserAnnotationSaveKind.Conflict), (stale.Kind, neverLoaded.Kind));
        Assert.Equal(current, File.ReadAllBytes(sidecar));
    }

    [Fact]
    public void Sidecar_WithBrokenJson_IsInvalid_ButCanBeReplacedWithItsToken()
    {
        var recording = _files.Write("night.edf");
        var sidecar = _store.DefaultPath(recording);
        File.WriteAllText(sidecar, "{ \"schemaVersion\": 1, ");

        // Broken JSON loads as Invalid but still returns a token for the current bytes. Passing
        // that token to Save lets it overwrite the damaged file.
        var invalid = _store.Load(recording, sidecar);
        var replaced = _store.Save(recording, sidecar, [new(Guid.NewGuid(), 1, 1, 0, "a")], invalid.RevisionToken);

        Assert.Equal(UserAnnotationLoadKind.Invalid, invalid.Kind);
        Assert.Equal(UserAnnotationSaveKind.Saved, replaced.Kind);
        Assert.Equal(UserAnnotationLoadKind.Loaded, _store.Load(recording, sidecar).Kind);
    }

    [Fact]
    public async Task AnnotationCsv_WritesRecordingAndUserRows()
    {
        var path = _files.PathOf("annotations.csv");
        var reports = new List<AnnotationExportProgress>();
        // The expected output shows the mapping: the fourth value picks "duration" or "point", and
        // the last value picks "recording" or "user". Text holding a comma and quotes is wrapped
        // in quotes, with each inner quote doubled.
        AnnotationExportRow[] rows =
        [
            new("recording-0", 1.5, 0.25, true, "Eyes closed", false),
            new("user-1", 2, 0, false, "spike, \"sharp\"", true)
        ];

        var result = await new AnnotationCsvExporter().ExportAsync(path, rows, new SyncProgress(reports), CancellationToken.None);

        Assert.Equal(2, result.Rows);
        // The final report is (2, 2), sent after both rows were written.
        Assert.Equal(new AnnotationExportProgress(2, 2), reports[^1]);
        var n = Environment.NewLine;
        Assert.Equal(
            AnnotationCsvExporter.Header + n +
            "recording-0,1.5,0.25,duration,Eyes closed,recording" + n +
            "user-1,2,0,point,\"spike, \"\"sharp\"\"\",user" + n,
            File.ReadAllText(path));
    }

    /// <summary>
    /// Appends each report straight away. Progress&lt;T&gt; would post reports through the captured
    /// context or the thread pool, so they might arrive after the await returns.
    /// </summary>
    private sealed class SyncProgress(List<AnnotationExportProgress> reports) : IProgress<AnnotationExportProgress>
    {
        public void Report(AnnotationExportProgress value) => reports.Add(value);
    }
}
