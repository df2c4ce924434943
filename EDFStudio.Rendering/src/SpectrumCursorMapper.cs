namespace EDFStudio.Rendering;

/// <summary>
/// Pure hover coordinate to nearest spectrum-bin mapping; the WPF hover reports frequency
/// only, value always comes from the plotted spectrum.
/// </summary>
public static class SpectrumCursorMapper
{
    /// <summary>Bin index nearest to frequencyHz; ties take the first (lowest) bin, empty input returns -1.</summary>
    public static int NearestBinIndex(IReadOnlyList<double> frequencies, double frequencyHz)
    {
        ArgumentNullException.ThrowIfNull(frequencies);
        if (frequencies.Count == 0 || !double.IsFinite(frequencyHz))
        {
            return -1;
        }

        var best = 0;
        var bestDistance = Math.Abs(frequencies[0] - frequencyHz);
        // Strict less-than keeps the earliest bin on ties, so 1.5 Hz between bins at 1 and 2 Hz
        // resolves to the 1 Hz bin.
        for (var index = 1; index < frequencies.Count; index++)
        {
            var distance = Math.Abs(frequencies[index] - frequencyHz);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = index;
            }
        }

        return best;
    }

    /// <summary>The nearest plotted (frequency, value) sample, or null when there is none.</summary>
    public static SpectrumCursorSample? Resolve(
        IReadOnlyList<double> frequencies,
        IReadOnlyList<double> values,
        double frequencyHz)
    {
        ArgumentNullException.ThrowIfNull(frequencies);
        ArgumentNullException.ThrowIfNull(values);

        // Only the overlap of the two lists is addressable; a nearest bin past the shorter list
        // yields null rather than an index error.
        var count = Math.Min(frequencies.Count, values.Count);
        if (count == 0)
        {
            return null;
        }

        var index = NearestBinIndex(frequencies, frequencyHz);
        if (index < 0 || index >= count)
        {
            return null;
        }

        return new SpectrumCursorSample(index, frequencies[index], values[index]);
    }
}
