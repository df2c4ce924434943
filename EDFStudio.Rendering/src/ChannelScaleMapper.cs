using EDFStudio.Core.Measurements;

namespace EDFStudio.Rendering;

/// <summary>
/// Pure, renderer-side mapping from one decoded visible waveform to the
/// channel's independent vertical scale. It changes no EDF/workspace state.
/// </summary>
public static class ChannelScaleMapper
{
    /// <summary>Default fraction of the data range reserved above/below samples.</summary>
    public const double PaddingFraction = 0.05;

    /// <summary>Half-height returned when no finite sample exists in the window.</summary>
    public const double FallbackHalfHeight = 1.0;

    /// <summary>Fraction of a constant signal's magnitude used as padding
    /// above and below it, never less than
    /// <see cref="MinConstantHalfHeight"/>.</summary>
    public const double ConstantPaddingFraction = 0.05;
    public const double MinConstantHalfHeight = 0.5;

    /// <summary>Returns one channel's automatic, independent scale from only
    /// its own finite visible samples.</summary>
    public static ChannelScalePresentation Map(WaveformSeries series)
    {
        ArgumentNullException.ThrowIfNull(series);
        (double lower, double upper, bool fallback, bool constant) range =
            ComputeRange(series.Ys);
        return new ChannelScalePresentation(
            channelLabel: series.ChannelLabel,
            physicalDimension: series.PhysicalDimension,
            mode: ChannelScaleMode.AutomaticIndependent,
            rangeMin: range.lower,
            rangeMax: range.upper,
            isEmpty: range.fallback,
            isConstant: range.constant);
    }

    /// <summary>
    /// Computes an inclusive lower/upper limit pair from finite samples.
    /// Non-finite entries are skipped; an all-skipped window yields the
    /// fallback. Equal minima and maxima expand by the larger of an absolute
    /// floor and a fraction of their magnitude.
    /// </summary>
    public static (double LowerLimit, double UpperLimit, bool UsesFallbackRange, bool IsConstantSignal)
        ComputeRange(IReadOnlyList<double> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        double minimum = double.PositiveInfinity;
        double maximum = double.NegativeInfinity;
        bool hasFinite = false;
        for (int i = 0; i < samples.Count; i++)
        {
            double value = samples[i];
            // Skips NaN and infinities so one bad sample cannot blow the scale to infinity.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                continue;
            }

            hasFinite = true;
            if (value < minimum)
            {
                minimum = value;
            }

            if (value > maximum)
            {
                maximum = value;
            }
        }

        if (!hasFinite)
        {
            // An empty or wholly non-finite window gets a fixed ±1 range and is flagged as
            // fallback.
            return (-FallbackHalfHeight, FallbackHalfHeight, true, false);
        }

        if (minimum == maximum)
        {
            // A flat signal is padded by 5% of its magnitude but at least 0.5; for example a
            // constant 20 gives 19–21, a constant 0 gives −0.5–0.5.
            double padding = Math.Max(
                MinConstantHalfHeight,
                Math.Abs(minimum) * ConstantPaddingFraction);
            return (minimum - padding, minimum + padding, false, true);
        }

        // Normal ranges get 5% of the span on each side; for example samples −10..30 give −12..32.
        double span = (maximum - minimum) * PaddingFraction;
        double lower = minimum - span;
        double upper = maximum + span;
        // Guards against a span so small relative to the values that padding is lost to rounding
        // and the limits fail to separate; the constant-style padding is used, though the signal
        // is not flagged constant.
        if (!(upper > lower))
        {
            double padding =
                Math.Max(MinConstantHalfHeight,
                Math.Abs(minimum) * ConstantPaddingFraction);
            return (minimum - padding, maximum + padding, false, false);
        }

        return (lower, upper, false, false);
    }
}
