namespace EDFStudio.Core.Analysis;

public sealed record FrequencyBandDefinition
{
    public FrequencyBandDefinition(string name, double lowerHz, double upperHz)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A band needs a name.", nameof(name));
        // Zero is allowed as a lower limit, but negative values, NaN and infinities throw.
        if (!double.IsFinite(lowerHz) || lowerHz < 0)
            throw new ArgumentOutOfRangeException(nameof(lowerHz));
        // Upper must be strictly above lower, so a zero-width band such as 8–8 Hz throws.
        if (!double.IsFinite(upperHz) || upperHz <= lowerHz)
            throw new ArgumentOutOfRangeException(nameof(upperHz));
        // The name is stored trimmed, so " Alpha " becomes "Alpha".
        Name = name.Trim();
        LowerHz = lowerHz;
        UpperHz = upperHz;
    }

    public string Name { get; }
    public double LowerHz { get; }
    public double UpperHz { get; }
}

/// <summary>One integrated band over its own bin-aligned interval, in its measured unit²
/// (see <see cref="BandPowerResult.PowerUnit"/>), plus that band's share of a separately
/// surfaced denominator (<c>0.0</c> when disabled or when no denominator sample fell inside the
/// denominator's own bin-aligned interval).</summary>
public sealed record BandPowerResult(
    string Name,
    double LowerHz,
    double UpperHz,
    double AbsolutePower,
    double RelativePower,
    double DenominatorLowerHz,
    double DenominatorUpperHz,
    double DenominatorPower,
    string PowerUnit);
