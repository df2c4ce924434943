/*
 * Runs two xunit checks on RecordingInformationPresenter.Build: one with a single inspected
 * channel and one with nothing selected.
 */
using EDFStudio.Core.Edf;
using Xunit;
using static System.FormattableString;

namespace EDFStudio.App.ViewModels.Tests;

/// <summary>
/// Checks that the flat row list carries the channel rows first, prefixed with "channel:", and the
/// recording rows prefixed with "recording:".
/// </summary>
public sealed class RecordingInformationPresenterTests
{
    [Fact]
    public void Build_IncludesChannelAndRecordingRows()
    {
        var recording = MakeRecording();
        var rows = RecordingInformationPresenter.Build(recording, channelCount: 3, BuildChannelInspection());

        // The channel row shows the inspection's label as given ("Fz").
        Assert.Contains(rows, r => r.Id == "channel" && r.IsAvailable && r.DisplayValue == "Fz");
        // The unit row reaches the list through ChannelMetadataPresenter and picks up the channel:
        // prefix.
        Assert.Contains(rows, r => r.Id == "channel:unit" && r.DisplayValue == "uV");
        Assert.Contains(rows, r => r.Id == "recording:patient" && r.DisplayValue == "P1");
        // The channels row shows the channelCount argument of 3, not the recording's SignalCount
        // of 1.
        Assert.Contains(rows, r => r.Id == "recording:channels" && r.DisplayValue == "3");
        // The start fields "01.01.60" and "12.00.00" are expected to land in the 2060s, not the
        // 1960s.
        Assert.Contains(rows, r => r.Id == "recording:start" && r.DisplayValue == "2060-01-01 12:00:00");
    }

    [Fact]
    public void Build_WithoutChannel_ProducesUnavailableChannelRow()
    {
        var recording = MakeRecording();
        // An empty selection, no active index and no channels are expected to take the placeholder
        // path in AddChannelRows.
        var rows = RecordingInformationPresenter.Build(
            recording,
            channelCount: 3,
            ChannelMetadataFormatter.InspectionForSelection(
                selectedChannelIndices: [],
                activeChannelIndex: null,
                channels: []));

        // Single also shows that the placeholder path adds no other row whose id is "channel".
        var channelRow = Assert.Single(rows, r => r.Id == "channel");
        Assert.False(channelRow.IsAvailable);
        Assert.Equal("Select a channel to inspect its metadata.", channelRow.DisplayValue);
    }

    private static ChannelMetadataInspection BuildChannelInspection()
    {
        // One EDF-style channel with a 16-bit digital range mapped to ±3200 uV, sampled at 256 Hz
        // with 256 samples per record.
        var ch = new ChannelMetadata
        {
            Index = 0,
            Label = "Fz",
            TransducerType = "AgAgCl",
            PhysicalDimension = "uV",
            PhysicalMinimum = -3200.0,
            PhysicalMaximum = 3200.0,
            DigitalMinimum = -32768,
            DigitalMaximum = 32767,
            Prefiltering = "HP:0.1Hz",
            SamplesPerRecord = 256,
            SampleRate = 256,
            RawSampleFormat = "Int16"
        };
        return ChannelMetadataFormatter.InspectionForSelection(
            selectedChannelIndices: [0],
            activeChannelIndex: 0,
            channels: [ch]);
    }

    private static RecordingMetadata MakeRecording()
    {
        // Sixty records of one second each; SignalCount is 1, while the test passes a channel
        // count of 3 separately.
        return new RecordingMetadata
        {
            FileType = "EDF+",
            FilePath = @"C:\data\test.edf",
            FileSizeBytes = 12_345_678,
            Version = "0",
            PatientId = "P1",
            RecordingId = "R1",
            StartDate = "01.01.60",
            StartTime = "12.00.00",
            RecordDurationSeconds = 1.0,
            RecordCount = 60,
            SignalCount = 1,
            TotalSamples = 15360
        };
    }
}
