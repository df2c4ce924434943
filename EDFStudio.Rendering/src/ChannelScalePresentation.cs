/*
 * Immutable per-row scale data for one visible channel: its label, unit, scale mode, amplitude
 * range and empty/constant flags. From these it derives a header label, screen-reader text and
 * fixed-format bound strings. The constructor rejects a null label and turns a null unit into an
 * empty string, so HasUnit is false and equality never sees a null unit. Equality and hashing
 * cover all seven stored values.
 */
namespace EDFStudio.Rendering;

/// <summary>Presentation-safe independent-scale metadata for one visible channel row.</summary>
public sealed class ChannelScalePresentation : IEquatable<ChannelScalePresentation>
{
    public ChannelScalePresentation(
        string channelLabel,
        string physicalDimension,
        ChannelScaleMode mode,
        double rangeMin,
        double rangeMax,
        bool isEmpty,
        bool isConstant)
    {
        // A null label throws here, whereas a null dimension quietly becomes the empty string.
        ChannelLabel = channelLabel ?? throw new ArgumentNullException(nameof(channelLabel));
        PhysicalDimension = physicalDimension ?? string.Empty;
        Mode = mode;
        RangeMin = rangeMin;
        RangeMax = rangeMax;
        IsEmpty = isEmpty;
        IsConstant = isConstant;
    }

    public string ChannelLabel { get; }
    public string PhysicalDimension { get; }
    public bool HasUnit => !string.IsNullOrWhiteSpace(PhysicalDimension);
    public ChannelScaleMode Mode { get; }
    public double RangeMin { get; }
    public double RangeMax { get; }
    /// <summary>
    /// The bounds and flags are stored exactly as passed, with no check between them, so
    /// RangeHeight can be zero or negative if the caller supplies such bounds.
    /// </summary>
    public double RangeHeight => RangeMax - RangeMin;
    public bool IsEmpty { get; }
    public bool IsConstant { get; }

    /// <summary>Short row/header label with the unit when one is known.</summary>
    public string DisplayLabel =>
        HasUnit ? $"{ChannelLabel} ({PhysicalDimension})" : ChannelLabel;

    /// <summary>Screen-reader text including the unit and the scale mode.</summary>
    public string AccessibleDescription =>
        $"{ChannelLabel}{(HasUnit ? ", unit " + PhysicalDimension : string.Empty)}, " +
        $"{(Mode == ChannelScaleMode.AutomaticIndependent ? "automatic independent amplitude scale" : Mode.ToString())}";

    /// <summary>
    /// Uses the invariant culture and at most three decimals, with trailing zeros dropped: 1.23456
    /// gives "1.235" and 2.0 gives "2".
    /// </summary>
    public string FormatBound(double value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Labels and units are compared ordinally, and the doubles are compared with Equals, so two
    /// NaN bounds count as equal.
    /// </summary>
    public bool Equals(ChannelScalePresentation? other) =>
        other is not null &&
        string.Equals(ChannelLabel, other.ChannelLabel, StringComparison.Ordinal) &&
        string.Equals(PhysicalDimension, other.PhysicalDimension, StringComparison.Ordinal) &&
        Mode == other.Mode &&
        RangeMin.Equals(other.RangeMin) &&
        RangeMax.Equals(other.RangeMax) &&
        IsEmpty == other.IsEmpty &&
        IsConstant == other.IsConstant;

    public override bool Equals(object? obj) => Equals(obj as ChannelScalePresentation);

    public override int GetHashCode() =>
        HashCode.Combine(
            ChannelLabel,
            PhysicalDimension,
            Mode,
            RangeMin,
            RangeMax,
            IsEmpty,
            IsConstant);

    /// <summary>
    /// Produces, for example, "Fp1 (uV) [-100, 100.5] (AutomaticIndependent)", where the mode shows
    /// as its enum name.
    /// </summary>
    public override string ToString() =>
        $"{DisplayLabel} [{FormatBound(RangeMin)}, {FormatBound(RangeMax)}] ({Mode})";
}
