/*
 * Tests measurements over a recording read from file. Gestures routed into the document's
 * measurement session produce snapshots. Sample values resolved for those snapshots feed time and
 * amplitude deltas and region statistics. All of these are assembled into a results state that is
 * formatted, copied and exported. The last test covers the exact region editor's formatting and
 * parsing in seconds, elapsed time and samples.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>
/// Measurement tools and the Measurements pane's model — values, time and amplitude deltas,
/// region statistics, copy formatting and the exact region editor — over a recording read from file.
/// </summary>
public sealed class MeasurementsTests
{
    /// <summary>
    /// Fake clipboard that keeps the last text and always reports success.
    /// </summary>
    private sealed class Clipboard : IClipboardService
    {
        public string? Text { get; private set; }

        public bool TrySetText(string text)
        {
            Text = text;
            return true;
        }
    }

    [Fact]
    public async Task TwoPointGesture_GivesValueTimeAndAmplitudeDeltas_AndTheirCopy()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var session = document.State.Measurements;
        var router = new MeasurementGestureRouter();
        session.ActivateTool(MeasurementTool.TwoPoint);

        // The first point goes on channel 1 at 0.5 s.
        Assert.True(router.RoutePoint(document, new WaveformMeasurementPointEventArgs(1, 0.5, 0, "uV")).Accepted);
        // Results captured while only one point exists, used for the waiting note and the empty
        // copy.
        var waiting = MeasurementResultsState.For(document.Id, document.DisplayName, document.FilePath, null,
            TimeDeltaState.FromSnapshot(document.Id, document.State.RecordingDurationSeconds, session.Snapshot),
            AmplitudeDeltaState.FromPhase(session.Snapshot), null, 1, "EEG Fp2");
        Assert.Equal("Waiting for the second point.", MeasurementResultsFormatter.BuildSections(waiting)[1].Note);
        Assert.True(router.RoutePoint(document, new WaveformMeasurementPointEventArgs(1, 1.5, 0, "uV")).Accepted);

        var snapshot = session.Snapshot;
        var resolver = new SampleValueResolver(recording.Readers);
        // Each sample request carries the snapshot's revision.
        async Task<SampleValueResult> Resolve(MeasurementPoint point)
        {
            Assert.True(MeasurementSampleRequestFactory.TryCreate(document, point, snapshot.Revision, out var request, out _));
            return await resolver.ResolveAsync(request!);
        }
        var first = await Resolve(snapshot.FirstPoint!);
        var second = await Resolve(snapshot.SecondPoint!);
        var time = TimeDeltaState.FromSnapshot(document.Id, document.State.RecordingDurationSeconds, snapshot);
        var amplitude = AmplitudeDeltaState.Resolved(
            TwoPointAmplitudeDeltaCalculator.Calculate(document.Id, snapshot.Revision, first, second), "EEG Fp2");
        var results = MeasurementResultsState.For(document.Id, document.DisplayName, document.FilePath,
            InstantValueState.Resolved(second, "EEG Fp2"), time, amplitude, null, 1, "EEG Fp2");

        // 1.5 s minus 0.5 s gives +1 s, forward.
        Assert.Equal((1.0, TimeDeltaDirection.Forward), (time.DirectedSeconds, time.Direction));
        // At 100 samples per second, 0.5 s and 1.5 s are samples 50 and 150.
        Assert.Equal(Recordings.Fp2(150) - Recordings.Fp2(50), amplitude.SignedDelta, 0.05);
        Assert.Equal(Recordings.Fp2(150), results.Instant.Value, 0.05);
        var clipboard = new Clipboard();
        var outcome = MeasurementResultsCopyCoordinator.Copy(results, MeasurementCopyKind.Table, clipboard);
        Assert.Equal("Measurement results copied (table).", outcome.Message);
        var lines = clipboard.Text!.Split('\n');
        Assert.Equal(MeasurementResultsFormatter.TsvHeader, lines[0]);
        Assert.Contains("recording.edf\tTwo-point measurement\tCH1 EEG Fp2\tTime delta (second-first)\t+1\ts\t", lines);
        Assert.Single(lines, line => line.Contains("\tAmplitude delta (second-first)\t+"));
        // The waiting state's summary has nothing to copy.
        Assert.Equal("Nothing to copy.", MeasurementResultsCopyCoordinator.Copy(waiting, MeasurementCopyKind.Summary, clipboard).Message);
    }

    [Fact]
    public async Task RegionGesture_GivesStatisticsOfTheSelectedChannels_InTheResults()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var router = new MeasurementGestureRouter();
        document.State.Measurements.ActivateTool(MeasurementTool.Region);
        // Channel 3 is the annotation channel, so only channel 0 gets statistics.
        document.State.Channels.SetSelection([0, 3]);

        // No region has been drawn yet, so there is no request.
        Assert.Null(RegionStatisticsRequestFactory.TryCreate(document));
        router.BeginRegion(document, 1.0);
        router.UpdateRegion(document, 1.5);
        Assert.True(router.CompleteRegion(document, 2.0).Accepted);
        var request = RegionStatisticsRequestFactory.TryCreate(document)!;
        var state = RegionStatisticsState.FromResult(
            await new RegionStatisticsService(recording.Readers).CalculateAsync(request));
        var results = MeasurementResultsState.For(document.Id, document.DisplayName, document.FilePath,
            null, null, null, state, -1, "");

        var channel = Assert.Single(state.Channels);
        // From 1.0 s to 2.0 s at 100 samples per second gives 100 samples, so the sample at 2.0 s
        // is not counted.
        Assert.Equal((0, 100L), (channel.ChannelIndex, channel.Count));
        Assert.Equal(Recordings.Fp1(2), channel.Maximum, 0.05);
        Assert.Equal(Recordings.Fp1(7), channel.Minimum, 0.05);
        Assert.Equal(100 / Math.Sqrt(2), channel.Rms, 0.05);
        Assert.Equal(AuxiliaryPaneContentKind.Populated, AuxiliaryPanePresentationPolicy.ClassifyMeasurements(results));
        var region = MeasurementResultsFormatter.BuildSections(results)[2];
        Assert.Equal(["Region", "CH0 EEG Fp1"], region.Rows.Select(row => row.Label));
        Assert.StartsWith("n=100 min=", region.Rows[1].Value);

        var exported = MeasurementResultsExportProjection.Project(results);
        var rms = Assert.Single(exported, row => row.Metric == "RMS");
        // Region bounds are exported as plain seconds text.
        Assert.Equal(("Region statistics", "CH0 EEG Fp1", "uV", "1", "2", "resolved"),
            (rms.Section, rms.Channel, rms.Unit, rms.RegionStartSeconds, rms.RegionEndSeconds, rms.Status));
        Assert.True(MeasurementResultsExportProjection.SectionHasResolvedResult(results, "Region statistics"));
        Assert.False(MeasurementResultsExportProjection.SectionHasResolvedResult(results, "Instant value"));

        // The sample at 2.00 s lies inside a region that ends partway past it.
        router.BeginRegion(document, 1.0);
        Assert.True(router.CompleteRegion(document, 2.005).Accepted);
        // Ending at 2.005 s takes in sample 200 as well: 101 samples.
        Assert.Equal(101, RegionStatisticsRequestFactory.TryCreate(document)!.Channels[0].AlignedRange.Count);
    }

    [Fact]
    public void ToolPalette_AndWaveformMode_FollowTheToolAndItsPhase()
    {
        Assert.StartsWith("First point placed;",
            InteractionToolPresenter.Present(InteractionTool.TwoPoint, MeasurementPhase.TwoPointDraft, true).GestureHint);
        Assert.StartsWith("Finish the drag",
            InteractionToolPresenter.Present(InteractionTool.Region, MeasurementPhase.RegionDraft, true).GestureHint);
        var unavailable = InteractionToolPresenter.Present(InteractionTool.Point, MeasurementPhase.PointCompleted, false);
        Assert.Equal(("Point measurement", "Ctrl+2"), (unavailable.Title, unavailable.Shortcut));
        Assert.StartsWith("Open a recording", unavailable.GestureHint);
        // The tools map to interaction modes in enum order.
        Assert.Equal(
            [WaveformInteractionMode.Navigate, WaveformInteractionMode.MeasurePoint, WaveformInteractionMode.MeasureTwoPoint, WaveformInteractionMode.MeasureRegion],
            Enum.GetValues<MeasurementTool>().Select(MeasurementGestureRouter.ToInteractionMode));
    }

    [Fact]
    public void ExactRegionEditor_FormatsAndAppliesSecondsElapsedTimeAndSamples_AndRejectsBadInput()
    {
        var document = Recordings.InMemory();
        var region = new SelectedTimeRegion(document.Id, TimePosition.FromSeconds(1), TimePosition.FromSeconds(2.5));
        // The recording is 4 s long. Fp1 has 100 samples per second and 400 samples in all; Fp2
        // has zeros, so it has no usable sample axis.
        ExactRegionEditorContext Context(int? active, SelectedTimeRegion? selected = null) => new(document.Id, 4, selected ?? region,
            [new RegionSampleAxis(0, "EEG Fp1", 100, 400), new RegionSampleAxis(1, "EEG Fp2", 0, 0)], active);

        var samples = ExactRegionEditorModel.Format(Context(0), RegionTimeDisplayMode.ActiveChannelSamples, RegionEditBasis.StartAndDuration);
        var elapsed = ExactRegionEditorModel.Format(Context(0), RegionTimeDisplayMode.ElapsedTime, RegionEditBasis.StartAndEnd);
        var noAxis = ExactRegionEditorModel.Format(Context(1), RegionTimeDisplayMode.ActiveChannelSamples, RegionEditBasis.StartAndEnd);

        // 1 s gives sample 100 and 2.5 s gives 250, a span of 150. With start and duration as the
        // basis, the end is read-only.
        Assert.Equal(("100", "250", "150", true, false, true), (samples.Start, samples.End, samples.Duration, samples.StartEditable, samples.EndEditable, samples.DurationEditable));
        Assert.Equal(("00:00:01", "00:00:02.5"), (elapsed.Start, elapsed.End));
        // With no valid axis, the display falls back to seconds.
        Assert.Equal("1", noAxis.Start);
        Assert.StartsWith("Select an ordinary active channel", noAxis.ModeDescription);
        var endingPartwayPastASample = new SelectedTimeRegion(document.Id, TimePosition.FromSeconds(1), TimePosition.FromSeconds(2.005));
        var partSample = ExactRegionEditorModel.Format(Context(0, endingPartwayPastASample), RegionTimeDisplayMode.ActiveChannelSamples, RegionEditBasis.StartAndEnd);
        // The partial sample past 2.00 s pushes the end up to 201.
        Assert.Equal(("100", "201", "101"), (partSample.Start, partSample.End, partSample.Duration));

        // The end at sample 300 is 3.0 s and a duration of 50 samples is 0.5 s, so the start is
        // 2.5 s.
        var bySamples = ExactRegionEditorModel.TryApply(Context(0), RegionTimeDisplayMode.ActiveChannelSamples, RegionEditBasis.EndAndDuration, "", "300", "50");
        // A start of 0.5 s plus 1 s gives an end of 1.5 s.
        var bySeconds = ExactRegionEditorModel.TryApply(Context(0), RegionTimeDisplayMode.Seconds, RegionEditBasis.StartAndDuration, "0.5", "", "1");
        Assert.Equal((2.5, 3.0), (bySamples.Region!.Start.Seconds, bySamples.Region.End.Seconds));
        Assert.Equal((0.5, 1.5), (bySeconds.Region!.Start.Seconds, bySeconds.Region.End.Seconds));

        // An end of 5 s is past the 4 s recording.
        Assert.Equal("Region boundaries must stay inside the recording.",
            ExactRegionEditorModel.TryApply(Context(0), RegionTimeDisplayMode.Seconds, RegionEditBasis.StartAndEnd, "3", "5", "").Error);
        Assert.Equal("Region start must be earlier than region end.",
            ExactRegionEditorModel.TryApply(Context(0), RegionTimeDisplayMode.Seconds, RegionEditBasis.StartAndEnd, "2", "1", "").Error);
        // Sample 401 exceeds the 400 samples.
        Assert.Equal("Sample boundaries must stay between 0 and 400.",
            ExactRegionEditorModel.TryApply(Context(0), RegionTimeDisplayMode.ActiveChannelSamples, RegionEditBasis.StartAndEnd, "100", "401", "").Error);
        Assert.Equal("Select an active ordinary channel with a valid sample rate first.",
            ExactRegionEditorModel.TryApply(Context(null), RegionTimeDisplayMode.ActiveChannelSamples, RegionEditBasis.StartAndEnd, "1", "2", "").Error);
        Assert.StartsWith("Invalid end:",
            ExactRegionEditorModel.TryApply(Context(0), RegionTimeDisplayMode.Seconds, RegionEditBasis.StartAndEnd, "1", "soon", "").Error);
    }
}
