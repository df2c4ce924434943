/*
 * Builds the region tool's statistics plan from the measurement snapshot. The plan is empty unless
 * a region is completed, and unavailable when no selected signal channel yields a request.
 * Otherwise it is a loading state whose async step asks the service for the statistics and turns a
 * failure into an error state.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Measurements;

/// <summary>
/// The region tool's statistics: per selected signal channel, the statistics of the samples inside
/// the completed region. Selecting other channels computes them again for the same region.
/// </summary>
public sealed class RegionStatisticsController : MeasurementStateController<RegionStatisticsState>
{
    private readonly IRegionStatisticsService _service;

    public RegionStatisticsController(IRegionStatisticsService service)
        : base(RegionStatisticsState.Empty)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    protected override MeasurementPlan Plan(RecordingDocument document)
    {
        var session = document.State.Measurements;
        var snapshot = session.Snapshot;
        if (snapshot.Phase != MeasurementPhase.RegionCompleted || snapshot.CompletedRegion is not { } region)
        {
            return new MeasurementPlan(snapshot.Revision, RegionStatisticsState.Empty);
        }

        var request = RegionStatisticsRequestFactory.TryCreate(document);
        if (request is null)
        {
            return new MeasurementPlan(
                snapshot.Revision,
                RegionStatisticsState.Unavailable(region, snapshot.Revision, "No signal channel is selected."));
        }

        // The key joins the revision with the selected channel indexes, so a changed selection
        // alone yields a new key for the same region. For example, revision 7 with channels 0 and
        // 3 gives "7:0,3".
        var key = $"{snapshot.Revision}:{string.Join(',', request.Channels.Select(channel => channel.ChannelIndex))}";
        return new MeasurementPlan(key, RegionStatisticsState.Loading(region, request.SessionRevision, request.Channels.Count), async token =>
        {
            // Cancellation is let through rather than shown as an error; any other exception
            // becomes an Error state carrying its message.
            try
            {
                return RegionStatisticsState.FromResult(await _service.CalculateAsync(request, token));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return RegionStatisticsState.Error(region, request.SessionRevision, ex.Message);
            }
        });
    }
}
