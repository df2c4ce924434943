/*
 * Declares the region statistics service and status values for region, channel and amplitude-delta
 * results. Amplitude deltas have no Error state.
 */
namespace EDFStudio.Core.Measurements;

public enum RegionStatisticsStatus
{
	Resolved,
	Unavailable,
	Error
}

public enum ChannelStatisticsStatus
{
	Resolved,
	Unavailable,
	Error
}

public enum AmplitudeDeltaStatus
{
	Resolved,
	Unavailable
}

public interface IRegionStatisticsService
{
	Task<RegionStatisticsResult> CalculateAsync(
		RegionStatisticsRequest request,
		CancellationToken cancellationToken = default);
}
