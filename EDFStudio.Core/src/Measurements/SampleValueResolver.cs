/*
 * Declares the sample value resolver and its status and selection-policy enums. Nearest-sample is
 * the only policy.
 */
namespace EDFStudio.Core.Measurements;

public enum SampleValueStatus
{
	Resolved,
	Unavailable,
	Error,
	Cancelled
}

public enum SampleSelectionPolicy
{
	NearestSample
}

public interface ISampleValueResolver
{
	Task<SampleValueResult> ResolveAsync(
		SampleValueRequest request,
		CancellationToken cancellationToken = default);
}
