/*
 * Reduces a span of samples to at most the point budget while keeping the visible peaks, and tags
 * each output point with its absolute position (offset plus local index). Downsample checks its
 * arguments and then takes one of four paths: pass the samples through, return one extreme, return
 * the first and last samples, or return the first and last samples around interior segments. Each
 * interior segment adds its minimum and maximum in time order. ScanExtrema finds the extremes and
 * ChooseLargerMagnitude picks the single-point winner. Output positions are ascending and no state
 * is kept between calls.
 */
using System.Collections.Generic;

namespace EDFStudio.Core.Signals;

/// <summary>
/// Flat-array, zero-dependency Min/Max (plus boundary) downsampler: see
/// <see cref="IDownsampler"/> for the algorithm. Does not store data, perform I/O,
/// or depend on any UI type; allocations are the documented output only.
/// </summary>
public sealed class MinMaxDownsampler : IDownsampler
{
    public DownsampledPoint[] Downsample(
        System.ReadOnlySpan<double> samples,
        int targetPointBudget,
        long startSampleOffset = 0L)
    {
        if (targetPointBudget <= 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(targetPointBudget),
                targetPointBudget,
                "The target point budget must be positive.");
        }

        if (startSampleOffset < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(startSampleOffset),
                startSampleOffset,
                "The start sample offset cannot be negative.");
        }

        int sampleCount = samples.Length;
        // This must come before the overflow check below, which uses sampleCount - 1 and would
        // read as -1 for an empty span.
        if (sampleCount == 0)
        {
            return System.Array.Empty<DownsampledPoint>();
        }

        // The largest position emitted is startSampleOffset + sampleCount - 1, so it is tested by
        // subtraction to avoid overflowing the sum itself; for example, an offset of long.MaxValue
        // with two samples throws.
        if (startSampleOffset > long.MaxValue - (sampleCount - 1))
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(startSampleOffset),
                startSampleOffset,
                "The start sample offset plus the input length overflows Int64.");
        }

        // 1. Pass-through below budget.
        if (sampleCount <= targetPointBudget)
        {
            var passThrough = new DownsampledPoint[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                passThrough[i] = new DownsampledPoint(startSampleOffset + i, samples[i]);
            }

            return passThrough;
        }

        // 2. Single point: the larger-magnitude extreme (earliest on ties).
        if (targetPointBudget == 1)
        {
            // Here sampleCount is at least 2, so the whole span is scanned.
            ScanExtrema(samples, 0, sampleCount, out int minIdx, out int maxIdx);
            int chosen = ChooseLargerMagnitude(samples, minIdx, maxIdx);
            return new DownsampledPoint[] { new(startSampleOffset + chosen, samples[chosen]) };
        }

        // 3. First/last pair.
        if (targetPointBudget == 2)
        {
            return new DownsampledPoint[]
            {
                Point(samples, startSampleOffset, 0),
                Point(samples, startSampleOffset, sampleCount - 1),
            };
        }

        // 4. First point, (budget - 2) interior segments, last point.
        var output = new List<DownsampledPoint>(targetPointBudget);
        output.Add(Point(samples, startSampleOffset, 0));

        int interiorBudget = targetPointBudget - 2;
        int interiorStart = 1;
        // The first and last samples are emitted on their own, so only the samples between them
        // are segmented. With a budget of at least 3 and more samples than the budget, this
        // interior holds at least two samples.
        int interiorEndExclusive = sampleCount - 1;

        if (interiorBudget == 1)
        {
            ScanExtrema(samples, interiorStart, interiorEndExclusive, out int minIdx, out int maxIdx);
            int chosen = ChooseLargerMagnitude(samples, minIdx, maxIdx);
            output.Add(Point(samples, startSampleOffset, chosen));
        }
        else
        {
            // An odd interior budget leaves one slot unused; for example, a budget of 7 gives 5
            // interior slots and 2 pairs, so at most 6 points.
            int pairCount = interiorBudget / 2;
            int interiorLength = interiorEndExclusive - interiorStart;

            for (int pairIndex = 0; pairIndex < pairCount; pairIndex++)
            {
                // Segment edges are floor(pairIndex * interiorLength / pairCount), computed in
                // long so the product cannot overflow int. For example, length 10 and 3 pairs give
                // local edges 0, 3, 6 and 10, which become the segments [1,4), [4,7) and [7,11).
                int segmentStart = interiorStart
                    + (int)((long)pairIndex * interiorLength / pairCount);
                int segmentEndExclusive = interiorStart
                    + (int)((long)(pairIndex + 1) * interiorLength / pairCount);

                // Defensive: guarantee the final pair ends exactly at the last interior
                // sample and that segments are monotonic and contiguous, whatever the
                // floor rounding produced on the way there.
                if (pairIndex == pairCount - 1)
                {
                    segmentEndExclusive = interiorEndExclusive;
                }

                ScanExtrema(samples, segmentStart, segmentEndExclusive, out int minIdx, out int maxIdx);

                // Equal indices come from a one-sample segment, a constant segment, or an all-NaN
                // segment, so only one point is added.
                if (minIdx == maxIdx)
                {
                    output.Add(Point(samples, startSampleOffset, minIdx));
                }
                else
                {
                    int earlier = System.Math.Min(minIdx, maxIdx);
                    int later = System.Math.Max(minIdx, maxIdx);
                    output.Add(Point(samples, startSampleOffset, earlier));
                    output.Add(Point(samples, startSampleOffset, later));
                }
            }
        }

        output.Add(Point(samples, startSampleOffset, sampleCount - 1));
        return output.ToArray();
    }

    /// <summary>
    /// Converts a local span index into an absolute sample position.
    /// </summary>
    private static DownsampledPoint Point(
        System.ReadOnlySpan<double> samples,
        long startSampleOffset,
        int index) => new(startSampleOffset + index, samples[index]);

    private static void ScanExtrema(
        System.ReadOnlySpan<double> samples,
        int start,
        int end,
        out int minIdx,
        out int maxIdx)
    {
        // Starting from the infinities with strict comparisons means NaN values are never chosen
        // and the earliest index wins on ties. A sample equal to an infinity can fail to improve
        // one side.
        double bestMin = double.PositiveInfinity;
        double bestMax = double.NegativeInfinity;
        minIdx = -1;
        maxIdx = -1;

        for (int i = start; i < end; i++)
        {
            double value = samples[i];
            if (value < bestMin)
            {
                bestMin = value;
                minIdx = i;
            }

            if (value > bestMax)
            {
                bestMax = value;
                maxIdx = i;
            }
        }

        // A range yielding no strict improvement (entirely NaN) still contributes a
        // real sample rather than an invented one.
        if (minIdx == -1 && maxIdx == -1)
        {
            minIdx = start;
            maxIdx = start;
            return;
        }

        // An all-positive-infinity range sets only maxIdx (and all-negative only minIdx), so the
        // missing side copies the other.
        if (minIdx == -1)
        {
            minIdx = maxIdx;
        }
        else if (maxIdx == -1)
        {
            maxIdx = minIdx;
        }
    }

    private static int ChooseLargerMagnitude(System.ReadOnlySpan<double> samples, int a, int b)
    {
        if (a == b)
        {
            return a;
        }

        // A larger absolute value wins, so -5 beats 3.
        double aMagnitude = System.Math.Abs(samples[a]);
        double bMagnitude = System.Math.Abs(samples[b]);
        if (aMagnitude > bMagnitude)
        {
            return a;
        }

        if (bMagnitude > aMagnitude)
        {
            return b;
        }

        // Exact magnitude tie (including signed-zero ties and NaN-vs-NaN comparisons,
        // which are never greater either way) deterministically keeps the earlier one.
        return System.Math.Min(a, b);
    }
}
