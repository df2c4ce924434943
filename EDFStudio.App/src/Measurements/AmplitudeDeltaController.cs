/*
 * Turns the document's completed two-point measurement into an amplitude delta state. Plan keys
 * every result by the session revision, which the base controller compares to decide whether to
 * re-run. It returns Empty or Unavailable at once when the points are missing or unusable, and
 * otherwise Loading plus a deferred step that resolves both samples and calculates the delta.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Measurements;

/// <summary>
/// The two-point tool's amplitude delta: both completed points resolved to their nearest recorded
/// samples, then the signed second-minus-first difference.
/// </summary>
public sealed class AmplitudeDeltaController : MeasurementStateController<AmplitudeDeltaState>
{
    private readonly ISampleValueResolver _resolver;

    public AmplitudeDeltaController(ISampleValueResolver resolver)
        : base(AmplitudeDeltaState.Empty)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    protected override MeasurementPlan Plan(RecordingDocument document)
    {
        var snapshot = document.State.Measurements.Snapshot;
        if (snapshot.Phase != MeasurementPhase.TwoPointCompleted
            || snapshot.FirstPoint is not { } firstPoint
            || snapshot.SecondPoint is not { } secondPoint)
        {
            // Any phase other than a completed pair, or a missing point, shows the empty readout
            // for this revision.
            return new MeasurementPlan(snapshot.Revision, AmplitudeDeltaState.Empty);
        }

        // Both points lie on one channel, so the first point's label names the measurement.
        if (!MeasurementSampleRequestFactory.TryCreate(document, firstPoint, snapshot.Revision, out var first, out var label)
            || !MeasurementSampleRequestFactory.TryCreate(document, secondPoint, snapshot.Revision, out var second, out _))
        {
            // Either point failing to map to a channel sample makes the whole delta unavailable,
            // without starting the deferred resolution.
            return new MeasurementPlan(
                snapshot.Revision,
                AmplitudeDeltaState.Unavailable(label, MeasurementSampleRequestFactory.InvalidChannelMessage));
        }

        return new MeasurementPlan(snapshot.Revision, AmplitudeDeltaState.Loading(label), async token =>
        {
            // The points are resolved one after the other with the base controller's token, which
            // is cancelled when a newer revision replaces this plan.
            var firstValue = await _resolver.ResolveAsync(first!, token);
            var secondValue = await _resolver.ResolveAsync(second!, token);
            var delta = TwoPointAmplitudeDeltaCalculator.Calculate(document.Id, snapshot.Revision, firstValue, secondValue);
            // An unresolved delta shows its own reason, or a generic message when it gives none.
            return delta.IsResolved
                ? AmplitudeDeltaState.Resolved(delta, label)
                : AmplitudeDeltaState.Unavailable(label, delta.Reason ?? "The amplitude delta could not be resolved.");
        });
    }
}
