/*
 * Checks how RecordingTimeAxisFactory chooses a time axis. The absolute mode gives clock time from
 * the header's start date and time. The sample mode gives sample counts of the active channel when
 * that channel is a signal, and falls back to the shared Elapsed context otherwise. Also checks
 * TryParseRecordingStart on the header's day.month.year and hour.minute.second strings.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>The waveform time axis: clock time from the header, samples of the active channel, else elapsed time.</summary>
public sealed class TimeAxisTests
{
    [Fact]
    public void Create_GivesClockTimeAndActiveChannelSamples_FallingBackToElapsedTime()
    {
        var document = Recordings.InMemory();

        var clock = RecordingTimeAxisFactory.Create(document, WaveformTimeDisplayMode.Absolute);
        Assert.Equal(new DateTime(2024, 1, 1), clock.RecordingStart);
        // A fresh document has no active channel, so the sample mode falls back to Elapsed and
        // reports itself unavailable.
        Assert.Same(WaveformTimeAxisContext.Elapsed, RecordingTimeAxisFactory.Create(document, WaveformTimeDisplayMode.ActiveChannelSamples));
        Assert.False(RecordingTimeAxisFactory.IsAvailable(document, WaveformTimeDisplayMode.ActiveChannelSamples));

        document.State.Channels.SetActiveChannel(2);
        var samples = RecordingTimeAxisFactory.Create(document, WaveformTimeDisplayMode.ActiveChannelSamples);
        Assert.Equal((WaveformTimeDisplayMode.ActiveChannelSamples, 2, "ECG", 100d), (samples.Mode, samples.ChannelIndex, samples.ChannelLabel, samples.SampleRate));

        // Channel 3 is the annotation channel, which also falls back to Elapsed.
        document.State.Channels.SetActiveChannel(3);
        Assert.Same(WaveformTimeAxisContext.Elapsed, RecordingTimeAxisFactory.Create(document, WaveformTimeDisplayMode.ActiveChannelSamples));
        // The two-digit year 90 reads as 1990, while 24 earlier read as 2024. Month 13 is refused.
        Assert.True(RecordingTimeAxisFactory.TryParseRecordingStart("31.12.90", "23.59.58", out var nineties));
        Assert.Equal(new DateTime(1990, 12, 31, 23, 59, 58), nineties);
        Assert.False(RecordingTimeAxisFactory.TryParseRecordingStart("31.13.90", "00.00.00", out _));
    }
}
