namespace EDFStudio.Rendering;

/// <summary>
/// Display-only Y scale helpers for the spectrum chart. These are pure mapping policy used by
/// the surface; the underlying spectrum values are never changed.
/// </summary>
public static class SpectrumLogScale
{
    /// <summary>
    /// Absolute lower-floor fallback when no usable positive sample exists at all.
    /// </summary>
    public const double AbsoluteFloor = 1e-12;

    /// <summary>
    /// Applicability rule: the log branch applies only when some plotted value is
    /// display-positive (finite and &gt; 0).
    /// </summary>
    public static bool IsApplicable(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Returns on the first usable sample; one positive value among zeros or NaNs is enough.
        for (var index = 0; index < values.Count; index++)
        {
            if (double.IsFinite(values[index]) && values[index] > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lower display floor: the minimum positive finite value when one exists, otherwise
    /// <see cref="AbsoluteFloor"/>.
    /// </summary>
    public static double Floor(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sourceMinimum = double.PositiveInfinity;
        for (var index = 0; index < values.Count; index++)
        {
            var sample = values[index];
            if (double.IsFinite(sample) && sample > 0 && sample < sourceMinimum)
            {
                sourceMinimum = sample;
            }
        }

        // If nothing was positive and finite the minimum stays infinite, and the floor falls back
        // to 1e-12.
        return double.IsFinite(sourceMinimum) ? sourceMinimum : AbsoluteFloor;
    }

    /// <summary>
    /// Converts raw linear values to log10 for display. Each value that is non-finite or not above
    /// the floor is replaced by the floor before conversion.
    /// </summary>
    public static double[] ToLog10(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var floor = Floor(values);
        var converted = new double[values.Count];
        for (var index = 0; index < values.Count; index++)
        {
            var sample = values[index];
            // Values at or below the floor, zero, negative or non-finite, plot at the floor: with
            // a floor of 0.01, an input of 0 plots as -2.
            var effective = double.IsFinite(sample) && sample > floor ? sample : floor;
            converted[index] = Math.Log10(effective);
        }

        return converted;
    }
}
