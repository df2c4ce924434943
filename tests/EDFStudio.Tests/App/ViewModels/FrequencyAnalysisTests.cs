/*
 * Tests frequency analysis of a selected time region read from a recording file. The request
 * factory needs an active region tool and a completed region. It takes one primary ordinary
 * channel, and the service result becomes a state used for the summary, the pane and the clipboard
 * text and TSV.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Analysis;
using EDFStudio.Core.Measurements;
using Xunit;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>The frequency analysis request, state and clipboard for the selected region.</summary>
public sealed class FrequencyAnalysisTests
{
    [Fact]
    public async Task SelectedRegionOfTheSineChannel_GivesItsSpectrumWithTheDominantBin_AndItsCopy()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var router = new MeasurementGestureRouter();
        document.State.Measurements.ActivateTool(MeasurementTool.Region);
        // The selection holds annotation channel 3 and ordinary channels 0 and 1.
        document.State.Channels.SetSelection([3, 0, 1]);

        // With no region yet, no request can be made.
        Assert.Null(FrequencyAnalysisRequestFactory.TryCreate(document));
        router.BeginRegion(document, 0.5);
        router.CompleteRegion(document, 3.5);
        var request = FrequencyAnalysisRequestFactory.TryCreate(document)!;
        var state = FrequencyAnalysisState.FromResult(
            await new FrequencyAnalysisService(recording.Readers).AnalyzeAsync(request),
            FrequencyAnalysisRequestFactory.SelectedOrdinaryChannelCount(document));

        // Only channel 0 is analysed, although two ordinary channels are selected.
        Assert.Equal([0], request.Channels.Select(channel => channel.ChannelIndex));
        // 300 samples over the 3 s region (0.5 to 3.5) means 100 samples per second. The selected
        // count is 2 because the annotation channel is left out.
        Assert.Equal((FrequencyAnalysisKind.Resolved, 2, 300L), (state.Kind, state.SelectedChannelCount, state.SampleCount));
        // The dominant peak must fall within one frequency bin of 10 Hz.
        Assert.InRange(state.Dominant.FrequencyHz, 10 - state.FrequencyResolutionHz, 10 + state.FrequencyResolutionHz);
        Assert.StartsWith("Frequency analysis: EEG Fp1 (#0) over 3 s — dominant", state.Summary);
        Assert.Equal(AuxiliaryPaneContentKind.Populated, AuxiliaryPanePresentationPolicy.ClassifyFrequency(state));

        var payload = FrequencyAnalysisClipboard.Build(state, document.DisplayName, document.FilePath);
        Assert.Contains("Channel: EEG Fp1 (#0)", payload.Text);
        Assert.Contains("Selected range: 0.5 s to 3.5 s (duration 3 s)", payload.Text);
        var table = payload.Tsv.TrimEnd('\n').Split('\n');
        Assert.StartsWith("Frequency (Hz)\tValue (", table[0]);
        // The TSV has a header line plus one line per frequency.
        Assert.Equal(state.Frequencies.Count + 1, table.Length);
    }

    [Fact]
    public void PrimaryChannel_IsTheActiveOrdinaryChannel_ElseTheFirstSelectedOrdinaryOne()
    {
        var document = Recordings.InMemory();
        document.State.Channels.SetSelection([3, 2, 1]);

        // Returns 1, not 2, although 2 comes first in the selection.
        Assert.Equal(1, FrequencyAnalysisRequestFactory.PrimaryOrdinaryChannel(document));
        document.State.Channels.SetActiveChannel(3);
        // The active channel is the annotation channel, so it is passed over.
        Assert.Equal(1, FrequencyAnalysisRequestFactory.PrimaryOrdinaryChannel(document));
        document.State.Presentations.ActivateSource(2);
        // An active ordinary source takes priority over the selection.
        Assert.Equal(2, FrequencyAnalysisRequestFactory.PrimaryOrdinaryChannel(document));
        document.State.Presentations.ActivateSource(null);
        document.State.Channels.SetSelection([3]);
        // Once only the annotation channel is selected, there is no primary channel.
        Assert.Null(FrequencyAnalysisRequestFactory.PrimaryOrdinaryChannel(document));
        // An empty state gives an empty clipboard payload.
        Assert.True(FrequencyAnalysisClipboard.Build(FrequencyAnalysisState.Empty, "a.edf", "/a.edf").IsEmpty);
    }
}
