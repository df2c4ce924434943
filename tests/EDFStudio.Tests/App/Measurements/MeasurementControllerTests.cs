/*
 * Drives the measurement controllers over a recording opened from file. The gesture router writes
 * points or a region into the document's measurement session, each Reschedule resolves the current
 * session state, and StateFor reads the result per document. Track records the state kind after
 * every StateChanged event, and HeldResolver stalls the first resolution so that a stale result
 * can arrive after a newer one.
 */
using EDFStudio.App.Measurements;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using EDFStudio.Tests.App.ViewModels;
using Xunit;

namespace EDFStudio.Tests.App.Measurements;

/// <summary>
/// The controllers behind the Measurements pane resolve the point value, the two-point
/// amplitude delta and the region statistics of a recording read from file, through Core's
/// services, and keep them current as the measurement session changes.
/// </summary>
public sealed class MeasurementControllerTests
{
    /// <summary>Holds the first resolution until released, then resolves it without cancellation.</summary>
    private sealed class HeldResolver(ISampleValueResolver inner) : ISampleValueResolver
    {
        /// <summary>
        /// Counts calls so that only the first is held.
        /// </summary>
        private int _calls;

        /// <summary>
        /// Continuations run asynchronously, so SetResult does not resume the held resolution
        /// inline inside the test's call.
        /// </summary>
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<SampleValueResult> ResolveAsync(SampleValueRequest request, CancellationToken cancellationToken = default)
        {
            if (++_calls == 1)
            {
                await Release.Task;
            }

            // Any cancellation of the held request is ignored here, which lets its late result
            // reach the controller.
            return await inner.ResolveAsync(request);
        }
    }

    private static List<string> Track<T>(MeasurementStateController<T> controller, Func<T, object> kind) where T : class
    {
        var seen = new List<string>();
        // Reads the state at event time for the document named in the event, so the list shows
        // each state the controller published, in order.
        controller.StateChanged += (_, e) => seen.Add(kind(controller.StateFor(e.DocumentId)).ToString()!);
        return seen;
    }

    [Fact]
    public async Task PointValue_ResolvesTheNearestSample_AndFollowsTheSession()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var controller = new MeasurementValueController(new SampleValueResolver(recording.Readers));
        var seen = Track(controller, state => state.Kind);
        document.State.Measurements.ActivateTool(MeasurementTool.Point);
        // 1.503 s on channel 1 resolves to sample 150 at 1.5 s, which puts these samples 10 ms
        // apart.
        new MeasurementGestureRouter().RoutePoint(document, new WaveformMeasurementPointEventArgs(1, 1.503, 0, "uV"));

        await controller.Reschedule(document);
        // The second call with an unchanged session publishes nothing, so seen holds only Loading
        // and Resolved.
        await controller.Reschedule(document);

        var value = controller.StateFor(document.Id);
        Assert.Equal(["Loading", "Resolved"], seen);
        Assert.Equal((150L, 1.5, "EEG Fp2"), (value.SampleIndex, value.ResolvedTimeSeconds, value.ChannelLabel));
        Assert.Equal(Recordings.Fp2(150), value.Value, 0.05);

        document.State.Measurements.Clear();
        await controller.Reschedule(document);
        // A cleared session resets to the shared Empty instance.
        Assert.Same(InstantValueState.Empty, controller.StateFor(document.Id));
    }

    [Fact]
    public async Task PointValue_OfAnEarlierSessionState_IsDroppedWhenItArrivesLate()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var resolver = new HeldResolver(new SampleValueResolver(recording.Readers));
        var controller = new MeasurementValueController(resolver);
        var router = new MeasurementGestureRouter();
        document.State.Measurements.ActivateTool(MeasurementTool.Point);

        router.RoutePoint(document, new WaveformMeasurementPointEventArgs(1, 1.0, 0, "uV"));
        // The resolver holds this request while the point moves to 2.0 s. The newer request
        // resolves first, and once released, the earlier result for 1.0 s is discarded rather than
        // overwriting sample 200.
        var earlier = controller.Reschedule(document);
        router.RoutePoint(document, new WaveformMeasurementPointEventArgs(1, 2.0, 0, "uV"));
        await controller.Reschedule(document);
        resolver.Release.SetResult();
        await earlier;

        Assert.Equal(200L, controller.StateFor(document.Id).SampleIndex);
    }

    [Fact]
    public async Task TwoPoint_GivesTheSignedAmplitudeDelta_OnlyOnceBothPointsAreSet()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var controller = new AmplitudeDeltaController(new SampleValueResolver(recording.Readers));
        var router = new MeasurementGestureRouter();
        document.State.Measurements.ActivateTool(MeasurementTool.TwoPoint);

        router.RoutePoint(document, new WaveformMeasurementPointEventArgs(1, 2.0, 0, "uV"));
        await controller.Reschedule(document);
        // With only one point placed there is no delta yet.
        Assert.Equal(AmplitudeDeltaKind.Empty, controller.StateFor(document.Id).Kind);
        router.RoutePoint(document, new WaveformMeasurementPointEventArgs(1, 0.5, 0, "uV"));
        await controller.Reschedule(document);

        var delta = controller.StateFor(document.Id);
        Assert.Equal((AmplitudeDeltaKind.Resolved, "EEG Fp2", "uV"), (delta.Kind, delta.ChannelLabel, delta.Unit));
        // The sign is the second point minus the first: 0.5 s gives sample 50 and 2.0 s gives
        // sample 200.
        Assert.Equal(Recordings.Fp2(50) - Recordings.Fp2(200), delta.SignedDelta, 0.05);
        // The result records the session revision it was computed for.
        Assert.Equal(document.State.Measurements.Revision, delta.SessionRevision);
    }

    [Fact]
    public async Task RegionStatistics_FollowTheSelectedChannels_AndSayWhenNoSignalIsSelected()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var controller = new RegionStatisticsController(new RegionStatisticsService(recording.Readers));
        var seen = Track(controller, state => state.Kind);
        var router = new MeasurementGestureRouter();
        document.State.Measurements.ActivateTool(MeasurementTool.Region);
        document.State.Channels.SetSelection([0]);
        router.BeginRegion(document, 1.0);
        router.CompleteRegion(document, 2.0);

        await controller.Reschedule(document);
        // Only channel 0 is selected, so a single statistics entry is produced for the 1–2 s
        // region.
        Assert.Equal(100 / Math.Sqrt(2), Assert.Single(controller.StateFor(document.Id).Channels).Rms, 0.05);

        document.State.Channels.SetSelection([0, 2]);
        await controller.Reschedule(document);
        var both = controller.StateFor(document.Id);
        Assert.Equal([0, 2], both.Channels.Select(channel => channel.ChannelIndex));
        Assert.Equal((1.0, 2.0), (both.RegionStartSeconds, both.RegionEndSeconds));

        // Index 3 is selected but no signal channel is, so the controller goes straight to
        // Unavailable without a Loading step.
        document.State.Channels.SetSelection([3]);
        await controller.Reschedule(document);
        Assert.Equal("Region statistics unavailable — No signal channel is selected.", controller.StateFor(document.Id).Summary);
        Assert.Equal(["Loading", "Resolved", "Loading", "Resolved", "Unavailable"], seen);
    }
}
