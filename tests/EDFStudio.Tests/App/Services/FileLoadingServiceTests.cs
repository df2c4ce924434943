/*
 * Tests file loading end to end. Each test writes a one-signal EDF+ or BDF+ recording with
 * SharpEDFlib into a temp folder and loads it through FileLoadingService. It then reads samples or
 * annotations back through the session manager, keyed by the document's id and path. The service
 * and the session manager share one RecordingWorkspace, so a successful load can be checked as the
 * active document and a failed one as adding no document. Dispose disposes the session manager
 * first and then deletes the folder.
 */
using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;
using EDFStudio.Edf;
using SharpEDFlib;
using Xunit;

namespace EDFStudio.Tests.App.Services;

/// <summary>
/// Opens files the way the workbench does: the Edf part's readers behind a session manager bound to
/// the workspace, and the file-loading service on top. The files are written with SharpEDFlib.
/// </summary>
public sealed class FileLoadingServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and workspace.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("FileLoadingTests").FullName;
    private readonly RecordingWorkspace _workspace = new();
    private readonly EdfReaderSessionManager _sessions;
    private readonly FileLoadingService _service;

    public FileLoadingServiceTests()
    {
        var factory = new EdfReaderFactory(new EdfHeaderReader(), new ConsoleLogger("tests"));
        _sessions = new EdfReaderSessionManager(factory, _workspace);
        _service = new FileLoadingService(_sessions, _workspace);
    }

    public void Dispose()
    {
        _sessions.Dispose();
        // The true flag deletes the written recordings along with the folder.
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task TryLoad_EdfPlus_OpensDocumentWithChannelsMetadataSamplesAndAnnotations()
    {
        var path = Write("night.edf", EDFileType.EDFPlus, writer =>
        {
            for (var second = 0; second < 3; second++)
            {
                // Second s writes (s*10+i)*1.5, so sample n across the whole file is n*1.5, from 0
                // to 43.5.
                writer.WritePhysicalSamples(Enumerable.Range(0, 10).Select(i => (second * 10 + i) * 1.5).ToArray());
            }
            // The test expects 1.5 s onset and 0.25 s duration from these values, so they are
            // microseconds.
            writer.WriteAnnotationUTF8("Eyes closed", 1_500_000, 250_000);
        });

        var outcome = await _service.TryLoad(path);

        Assert.True(outcome.Success);
        var document = outcome.Result!.Document;
        Assert.Same(document, _workspace.ActiveDocument);
        Assert.Equal("night.edf", document.DisplayName);
        // The signal count is 2 because the EDF+ file carries an annotation signal next to the one
        // written channel.
        Assert.Equal(("EDF+", 3, 2), (document.Recording.FileType, document.Recording.RecordCount, document.Recording.SignalCount));
        Assert.Equal(["EEG Fp1", "EDF Annotations"], document.Channels.Select(c => c.Label));
        Assert.Equal(10, document.Channels[0].SampleRate);

        var window = new SignalWindow { StartTimeSeconds = 1, EndTimeSeconds = 2 };
        var samples = await _sessions.ExecuteAsync(document.Id, path, (reader, ct) => reader.ReadPhysicalSamples(0, window, ct));
        Assert.Equal(10, samples.Length);
        // A window from 1 s to 2 s at 10 Hz covers samples 10 to 19, so the values are 10*1.5=15
        // and 19*1.5=28.5. The tolerance allows for the 16-bit quantization of the ±500 range,
        // whose step is about 0.015.
        Assert.Equal(15, samples[0], 0.05);
        Assert.Equal(28.5, samples[9], 0.05);

        var annotations = await _sessions.ExecuteAsync(document.Id, path, (reader, ct) => reader.ReadAnnotations(ct));
        var annotation = Assert.Single(annotations, a => a.Text == "Eyes closed");
        Assert.Equal((1.5, 0.25), (annotation.TimeSeconds, annotation.DurationSeconds));
    }

    [Fact]
    public async Task ReadAnnotations_SubSecondStart_OnsetsCountFromTheFirstSample()
    {
        var path = Write("late.edf", EDFileType.EDFPlus, writer =>
        {
            // The start time has a 250 ms fraction. The annotation written at 1.25 s must still
            // read as 1.25 s and not be shifted by that fraction.
            writer.SetStartDateTime(2024, 1, 1, 22, 0, 0, 250);
            for (var second = 0; second < 3; second++)
            {
                writer.WritePhysicalSamples(new double[10]);
            }
            writer.WriteAnnotationUTF8("Lights off", 1_250_000);
        });

        var document = (await _service.TryLoad(path)).Result!.Document;
        var annotations = await _sessions.ExecuteAsync(document.Id, path, (reader, ct) => reader.ReadAnnotations(ct));

        Assert.Equal(1.25, Assert.Single(annotations).TimeSeconds, 6);
    }

    [Fact]
    public async Task TryLoad_Bdf_ReadsThreeByteSamples()
    {
        var path = Write("wide.bdf", EDFileType.BDFPlus, writer =>
            writer.WritePhysicalSamples(Enumerable.Range(0, 10).Select(i => -400.0 + i * 90).ToArray()));

        var document = (await _service.TryLoad(path)).Result!.Document;
        var samples = await _sessions.ExecuteAsync(document.Id, path, (reader, ct) =>
            reader.ReadPhysicalSamples(0, new SignalWindow { StartTimeSeconds = 0, EndTimeSeconds = 1 }, ct));

        Assert.Equal("BDF+", document.Recording.FileType);
        // With 24-bit samples the step is about 1000/16777216, so rounding to 3 decimals recovers
        // the exact written values.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => -400.0 + i * 90), samples.Select(s => Math.Round(s, 3)));
    }

    [Fact]
    public async Task TryLoad_UnreadableFiles_GiveTheirDiagnosticThroughLoadErrorPresentation()
    {
        var notEdf = Path.Combine(_folder, "notes.edf");
        // A plain text file fails header parsing, while the second path is never created.
        File.WriteAllText(notEdf, "this is not a recording");
        var missing = Path.Combine(_folder, "gone.edf");

        var invalid = await _service.TryLoad(notEdf);
        var notFound = await _service.TryLoad(missing);

        Assert.Equal(EdfDiagnosticKind.InvalidHeader, invalid.Error!.DiagnosticKind);
        Assert.Equal("Malformed recording header", LoadErrorPresentation.Map(invalid.Error, notEdf).Title);
        Assert.Equal(EdfDiagnosticKind.FileNotFound, notFound.Error!.DiagnosticKind);
        var presentation = LoadErrorPresentation.Map(notFound.Error, missing);
        Assert.Equal(("File not found", "gone.edf"), (presentation.Title, presentation.FileName));
        // Neither failed load may add a document to the workspace.
        Assert.Equal(0, _workspace.DocumentCount);

        // This reader is used directly, outside the session manager, to check that a failed Open
        // keeps the file opened before it readable.
        using var reader = new EdfReaderFactory(new EdfHeaderReader(), new ConsoleLogger("tests")).Create();
        await reader.Open(Write("kept.edf", EDFileType.EDFPlus, writer => writer.WritePhysicalSamples(Enumerable.Range(0, 10).Select(i => i * 1.5).ToArray())));
        await Assert.ThrowsAsync<EdfLoadException>(() => reader.Open(notEdf));
        var keptSamples = await reader.ReadPhysicalSamples(0, new SignalWindow { StartTimeSeconds = 0, EndTimeSeconds = 1 });
        // Sample 9 was written as 9*1.5=13.5.
        Assert.Equal(13.5, keptSamples[9], 0.05);
    }

    private string Write(string name, EDFileType fileType, Action<EDFWriter> writeData)
    {
        var path = Path.Combine(_folder, name);
        using var writer = new EDFWriter(path, fileType, 1);
        writer.SetSampleFrequency(0, 10);
        writer.SetPhysicalMaximum(0, 500);
        writer.SetPhysicalMinimum(0, -500);
        // BDF+ stores 24-bit samples and EDF+ 16-bit ones, so the digital range is
        // -8388608..8388607 or -32768..32767.
        var digitalMaximum = fileType == EDFileType.BDFPlus ? 8388607 : 32767;
        writer.SetDigitalMaximum(0, digitalMaximum);
        writer.SetDigitalMinimum(0, -digitalMaximum - 1);
        writer.SetLabel(0, "EEG Fp1");
        writer.SetPhysicalDimension(0, "uV");
        // The writer is disposed when the method returns, so the file is complete before its path
        // is used.
        writeData(writer);
        return path;
    }
}
