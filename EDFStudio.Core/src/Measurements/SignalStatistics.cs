/*
 * Computes summary statistics over sample values in a single pass: the accumulator takes values
 * one at a time or from a span, and ToStatistics builds an immutable SignalStatistics from the
 * running state. ToStatistics resets nothing, so more values can be added and statistics taken
 * again.
 */
namespace EDFStudio.Core.Measurements;

public sealed class SignalStatistics
{
    internal SignalStatistics(
        long count,
        long excludedNonFinite,
        double minimum,
        double maximum,
        double mean,
        double rms,
        double peakToPeak,
        double standardDeviation)
    {
        Count = count;
        ExcludedNonFinite = excludedNonFinite;
        Minimum = Norm(minimum);
        Maximum = Norm(maximum);
        Mean = Norm(mean);
        Rms = Norm(rms);
        PeakToPeak = Norm(peakToPeak);
        StandardDeviation = Norm(standardDeviation);
    }

    public long Count { get; }
    public long ExcludedNonFinite { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public double Mean { get; }
    public double Rms { get; }
    public double PeakToPeak { get; }
    public double StandardDeviation { get; }

    /// <summary>
    /// Comparing equal to zero is also true for -0.0, so negative zero becomes +0.0 while every
    /// other value passes through unchanged.
    /// </summary>
    private static double Norm(double value)
        => double.IsNegative(value) && value == 0d ? 0d : value;
}

// Accumulates Count, ExcludedNonFinite, Minimum, Maximum, Mean, RMS, PeakToPeak and population
// StandardDeviation. Non-finite values only increase the excluded count. ToStatistics throws
// when no finite value was added.
public sealed class SignalStatisticsAccumulator
{
    private long _count;
    private long _excluded;
    private double _min;
    private double _max;
    private double _mean;
    private double _m2;
    private double _sumSq;
    private double _sumSqCompensation;

    public long Count => _count;
    public bool HasFinite => _count > 0;
    public long ExcludedNonFinite => _excluded;

    public void Add(double value)
    {
        if (!double.IsFinite(value))
        {
            _excluded++;
            return;
        }

        _count++;
        if (_count == 1)
        {
            _min = value;
            _max = value;
        }
        else
        {
            if (value < _min) _min = value;
            if (value > _max) _max = value;
        }

        // Running mean and sum of squared deviations are updated per value; for values 1 then 3,
        // the mean goes from 1 to 2 and _m2 from 0 to 2 × 1 = 2, so variance later is 2 / 2 = 1.
        double delta = value - _mean;
        _mean += delta / _count;
        double delta2 = value - _mean;
        _m2 += delta * delta2;

        // Kahan compensated sum of squares.
        double contribution = value * value - _sumSqCompensation;
        double sum = _sumSq + contribution;
        // This captures the low-order part lost when adding to _sumSq, and it is subtracted from
        // the next value's contribution.
        _sumSqCompensation = (sum - _sumSq) - contribution;
        _sumSq = sum;
    }

    public void AddRange(ReadOnlySpan<double> values)
    {
        foreach (double value in values)
        {
            Add(value);
        }
    }

    public SignalStatistics ToStatistics()
    {
        if (_count == 0)
        {
            throw new InvalidOperationException("No finite samples were accumulated; the result is unavailable.");
        }

        // Variance divides by the count, not count minus one; Math.Max keeps a small negative from
        // rounding out of the square root. For values 1 and 3, RMS is sqrt(10 / 2) ≈ 2.236.
        double variance = _m2 / _count;
        double standardDeviation = Math.Sqrt(Math.Max(0d, variance));
        double rms = Math.Sqrt(Math.Max(0d, _sumSq / _count));
        double width = _max - _min;
        return new SignalStatistics(_count, _excluded, _min, _max, _mean, rms, width, standardDeviation);
    }
}
