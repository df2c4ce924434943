/*
 * Builds a single-channel EDF RecordingDocument with no file behind it. The length in seconds sets
 * both the record count and the sample total, so tests can make recordings of any duration, zero
 * included.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Tests.Core;

/// <summary>Builds recording documents of a given length without a file.</summary>
internal static class Documents
{
    public static RecordingDocument Create(string name, int seconds) => new(
        RecordingDocumentId.Create(),
        Path.Combine(Path.GetTempPath(), name + ".edf"),
        new RecordingMetadata
        {
            FileType = "EDF", Version = "0", PatientId = "", RecordingId = "", StartDate = "01.01.24",
            StartTime = "00.00.00", RecordCount = seconds, RecordDurationSeconds = 1, FileSizeBytes = 0, SignalCount = 1
        },
        [
            new ChannelMetadata
            {
                // At 100 samples per 1 s record, TotalSamples is 100 × seconds, for example 1000
                // for 10 s; the long literal keeps the product a long.
                Index = 0, Label = "EEG", TransducerType = "", PhysicalDimension = "uV", PhysicalMinimum = -500,
                PhysicalMaximum = 500, DigitalMinimum = -32768, DigitalMaximum = 32767, Prefiltering = "",
                SamplesPerRecord = 100, SampleRate = 100, TotalSamples = 100L * seconds
            }
        ]);
}
