/*
 * Declares reducing a span of samples to points under a target point budget.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Signals;

public interface IDownsampler
{
	DownsampledPoint[] Downsample(ReadOnlySpan<double> samples, int targetPointBudget, long startSampleOffset = 0);
}
