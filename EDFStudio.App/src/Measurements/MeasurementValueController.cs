/*
 * Turns the measurement snapshot into the point tool's value plan. The plan is an empty state
 * unless a point is completed, and an unavailable state when no sample request can be built for
 * that point. Otherwise it is a loading state with an async step that asks the resolver for the
 * sample and maps its status to the final state. Each plan is keyed by the snapshot revision.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Measurements;

/// <summary>
/// The point tool's instant value: the completed point resolved to the nearest recorded sample of
/// its channel.
/// </summary>
public sealed class MeasurementValueController : MeasurementStateController<InstantValueState>
{
    private readonly ISampleValueResolver _resolver;

    public MeasurementValueController(ISampleValueResolver resolver)
        : base(InstantValueState.Empty)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    protected override MeasurementPlan Plan(RecordingDocument document)
    {
        var snapshot = document.State.Measurements.Snapshot;
        if (snapshot.Phase != MeasurementPhase.PointCompleted || snapshot.CompletedPoint is not { } point)
        {
            return new MeasurementPlan(snapshot.Revision, InstantValueState.Empty);
        }

        // The label comes back even when this fails, so the unavailable state still carries it.
        if (!MeasurementSampleRequestFactory.TryCreate(document, point, snapshot.Revision, out var request, out var label))
        {
            return new MeasurementPlan(
                snapshot.Revision,
                InstantValueState.Unavailable(label, MeasurementSampleRequestFactory.InvalidChannelMessage));
        }

        // The request is non-null here because TryCreate returned true for it.
        return new MeasurementPlan(snapshot.Revision, InstantValueState.Loading(label), async token =>
        {
            var result = await _resolver.ResolveAsync(request!, token);
            // Any status other than Resolved or Error becomes Unavailable, with the resolver's
            // message.
            return result.Status switch
            {
                SampleValueStatus.Resolved => InstantValueState.Resolved(result, label),
                SampleValueStatus.Error => InstantValueState.Error(label, result.Message),
                _ => InstantValueState.Unavailable(label, result.Message),
            };
        });
    }
}
