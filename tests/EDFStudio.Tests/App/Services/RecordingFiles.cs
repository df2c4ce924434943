using EDFStudio.App.Services;
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;
using EDFStudio.Edf;
using SharpEDFlib;

namespace EDFStudio.Tests.App;

/// <summary>
/// A temporary folder of EDF+ recordings written with SharpEDFlib, opened the program's way: the
/// Edf readers behind a session manager bound to a workspace, and the file-loading service.
/// </summary>
internal sealed class RecordingFiles : IDisposable
{
    public RecordingFiles()
    {
        Folder = Directory.CreateTempSubdirectory("AppTests").FullName;
        Sessions = new EdfReaderSessionManager(new EdfReaderFactory(new EdfHeaderReader(), new ConsoleLogger("tests")), Workspace);
        Loader = new FileLoadingService(Sessions, Workspace);
    }

    public string Folder { get; }

    public RecordingWorkspace Workspace { get; } = new();

    public EdfReaderSessionManager Sessions { get; }

    public FileLoadingService Loader { get; }

    public string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// Two 10 Hz signals, "EEG Fp1" with value (second * 10 + i) * 1.5 + offset and "EEG Fp2" with
    /// its negation, plus the annotation "Eyes closed" at 1.5 s for 0.25 s.
    /// </summary>
    public string Write(string name, int seconds = 3, double offset = 0)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new EDFWriter(path, EDFileType.EDFPlus, 2);
        for (var signal = 0; signal < 2; signal++)
        {
            writer.SetSampleFrequency(signal, 10);
            writer.SetPhysicalMaximum(signal, 500);
            writer.SetPhysicalMinimum(signal, -500);
            writer.SetDigitalMaximum(signal, 32767);
            writer.SetDigitalMinimum(signal, -32768);
            writer.SetLabel(signal, signal == 0 ? "EEG Fp1" : "EEG Fp2");
            writer.SetPhysicalDimension(signal, "uV");
        }

        for (var second = 0; second < seconds; second++)
        {
            var values = Enumerable.Range(0, 10).Select(i => (second * 10 + i) * 1.5 + offset).ToArray();
            writer.WritePhysicalSamples(values);
            writer.WritePhysicalSamples(values.Select(v => -v).ToArray());
        }

        writer.WriteAnnotationUTF8("Eyes closed", 1_500_000, 250_000);
        return path;
    }

    public async Task<RecordingDocument> OpenAsync(string path)
    {
        var outcome = await Loader.TryLoad(path);
        return outcome.Result?.Document ?? throw new InvalidOperationException(outcome.Error?.DiagnosticMessage);
    }

    public void Dispose()
    {
        Sessions.Dispose();
        Directory.Delete(Folder, true);
    }
}
