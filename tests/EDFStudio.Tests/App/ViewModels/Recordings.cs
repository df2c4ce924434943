/*
 * Provides the recording used by view-model tests in two forms. InMemory builds a
 * RecordingDocument from metadata alone. OpenFileAsync writes a real file with SharpEDFlib's
 * EDFWriter and loads it through the same RecordingWorkspace, EdfReaderSessionManager and
 * FileLoadingService chain the app uses. Fp1 and Fp2 give sample values by index, so tests can
 * compute the readings they expect. The returned OpenRecording owns the reader sessions and the
 * temporary folder, so callers must dispose it to release both.
 */
using EDFStudio.App.Services;
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;
using EDFStudio.Edf;
using SharpEDFlib;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>
/// Recordings for the view-model tests: three signals (Fp1 and Fp2 in uV, ECG in mV) and an
/// annotation channel, 4 s at 100 Hz; in memory, or written with SharpEDFlib and opened the way
/// the workbench opens files.
/// </summary>
internal static class Recordings
{
    /// <summary>
    /// Every channel in both forms uses this rate, and the file writer casts it to int, so it has
    /// to stay a whole number.
    /// </summary>
    public const double SampleRate = 100;

    /// <summary>
    /// Each of the four channels has 100 samples per 1 s record over 4 records, 400 in all. Channel
    /// 3 is the annotation channel, with an empty unit. The path points into the temp folder, but
    /// nothing is written there, and FileSizeBytes is 0.
    /// </summary>
    public static RecordingDocument InMemory() => new(
        RecordingDocumentId.Create(),
        Path.Combine(Path.GetTempPath(), "memory.edf"),
        new RecordingMetadata
        {
            FileType = "EDF+", Version = "0", PatientId = "", RecordingId = "", StartDate = "01.01.24",
            StartTime = "00.00.00", RecordCount = 4, RecordDurationSeconds = 1, FileSizeBytes = 0, SignalCount = 4
        },
        [Channel(0, "EEG Fp1", "uV", 500), Channel(1, "EEG Fp2", "uV", 200), Channel(2, "ECG", "mV", 5),
         Channel(3, "EDF Annotations", "", 1)]);

    /// <summary>
    /// All channels share the digital range -32768..32767 with a physical range symmetric about
    /// zero, so a range of 500 gives -500..500.
    /// </summary>
    private static ChannelMetadata Channel(int index, string label, string unit, double range) => new()
    {
        Index = index, Label = label, TransducerType = "", PhysicalDimension = unit, PhysicalMinimum = -range,
        PhysicalMaximum = range, DigitalMinimum = -32768, DigitalMaximum = 32767, Prefiltering = "",
        SamplesPerRecord = 100, SampleRate = SampleRate, TotalSamples = 400
    };

    /// <summary>
    /// Fp1 holds a 10 Hz sine of amplitude 100 uV, Fp2 the ramp 0, 0.5, 1, … uV, ECG a constant
    /// 1 mV.
    /// </summary>
    public static double Fp1(int sample) => 100 * Math.Sin(2 * Math.PI * 10 * sample / SampleRate);

    /// <summary>
    /// Sample 100, the first of the second record, is 50 uV. Sample 399, the last, is 199.5 uV.
    /// </summary>
    public static double Fp2(int sample) => 0.5 * sample;

    public static async Task<OpenRecording> OpenFileAsync()
    {
        // Each call gets its own temp subfolder, so tests never share a file;
        // OpenRecording.Dispose deletes it.
        var folder = Directory.CreateTempSubdirectory("ViewModelTests").FullName;
        var path = Path.Combine(folder, "recording.edf");
        // The using block disposes the writer before loading starts, so the file is complete and
        // closed when the reader opens it. The 3 matches the three signals set up below.
        using (var writer = new EDFWriter(path, EDFileType.EDFPlus, 3))
        {
            string[] labels = ["EEG Fp1", "EEG Fp2", "ECG"];
            string[] units = ["uV", "uV", "mV"];
            for (var signal = 0; signal < 3; signal++)
            {
                writer.SetSampleFrequency(signal, (int)SampleRate);
                // All three signals share a ±500 physical range here, unlike the in-memory form,
                // where Fp2 has ±200 and ECG ±5. The ramp peaks at 199.5 and the sine at 100, both
                // inside it.
                writer.SetPhysicalMaximum(signal, 500);
                writer.SetPhysicalMinimum(signal, -500);
                writer.SetDigitalMaximum(signal, 32767);
                writer.SetDigitalMinimum(signal, -32768);
                writer.SetLabel(signal, labels[signal]);
                writer.SetPhysicalDimension(signal, units[signal]);
            }

            // Each pass writes one record: 100 samples per signal, in signal order. For example,
            // pass 2 writes Fp1 and Fp2 for samples 200..299.
            for (var second = 0; second < 4; second++)
            {
                var first = second * (int)SampleRate;
                writer.WritePhysicalSamples(Enumerable.Range(first, 100).Select(Fp1).ToArray());
                writer.WritePhysicalSamples(Enumerable.Range(first, 100).Select(Fp2).ToArray());
                writer.WritePhysicalSamples(Enumerable.Repeat(1.0, 100).ToArray());
            }
        }

        // The session manager is bound to this workspace, and FileLoadingService uses both, as
        // opening a file in the app does.
        var workspace = new RecordingWorkspace();
        var sessions = new EdfReaderSessionManager(
            new EdfReaderFactory(new EdfHeaderReader(), new ConsoleLogger("tests")), workspace);
        var outcome = await new FileLoadingService(sessions, workspace).TryLoad(path);
        // The load is expected to succeed; if Result is null, reading Document throws and the test
        // fails.
        return new OpenRecording(folder, sessions, outcome.Result!.Document);
    }
}

/// <summary>
/// Owns the reader sessions and the temp folder that OpenFileAsync created.
/// </summary>
internal sealed class OpenRecording(string folder, EdfReaderSessionManager sessions, RecordingDocument document) : IDisposable
{
    public RecordingDocument Document { get; } = document;

    /// <summary>The reader access the measurement and analysis services read through.</summary>
    public IEdfReaderAccess Readers { get; } = sessions;

    public void Dispose()
    {
        // Sessions are closed before the folder is deleted, so no reader still holds the file
        // while it is removed.
        sessions.Dispose();
        Directory.Delete(folder, true);
    }
}
