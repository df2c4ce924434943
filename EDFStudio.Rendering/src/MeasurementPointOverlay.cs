/*
 * Holds one immutable measurement point (channel, time, amplitude, ordinal and label) and gives it
 * value equality, so two separately built points with the same data compare and hash as equal.
 */
namespace EDFStudio.Rendering;

/// <summary>
/// A single point placed on the waveform, with an ordinal and an optional label.
/// </summary>
public sealed class MeasurementPointOverlay : System.IEquatable<MeasurementPointOverlay>
{
    public MeasurementPointOverlay(
        int channelIndex,
        double timeSeconds,
        double amplitude,
        int ordinal,
        string label)
    {
        ChannelIndex = channelIndex;
        TimeSeconds = timeSeconds;
        Amplitude = amplitude;
        Ordinal = ordinal;
        Label = label;
    }

    public int ChannelIndex { get; }

    public double TimeSeconds { get; }

    public double Amplitude { get; }

    public int Ordinal { get; }

    public string Label { get; }

    /// <summary>Whether a non-empty label should be drawn at all.</summary>
    public bool HasLabel => !string.IsNullOrEmpty(Label);

    /// <summary>
    /// Doubles use Equals rather than ==, so NaN matches NaN and a point still equals itself;
    /// labels compare ordinally, case-sensitive, and two null labels match.
    /// </summary>
    public bool Equals(MeasurementPointOverlay? other) =>
        other is not null
        && ChannelIndex == other.ChannelIndex
        && TimeSeconds.Equals(other.TimeSeconds)
        && Amplitude.Equals(other.Amplitude)
        && Ordinal == other.Ordinal
        && string.Equals(Label, other.Label, System.StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as MeasurementPointOverlay);

    /// <summary>
    /// Hashes the same five fields that Equals compares, so equal points always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        System.HashCode.Combine(ChannelIndex, TimeSeconds, Amplitude, Ordinal, Label);

    public override string ToString() =>
        $"Point ch{ChannelIndex} @{TimeSeconds:0.###}s={Amplitude:0.###} (#{Ordinal})";
}
