// The numeric invariants the Core foundation guarantees. Each type below
// exists precisely so a mixed-unit or recording-relative value cannot be constructed or compared
// silently — conversions are deliberate and unit-aware, never implicit-by-assignment.
namespace EDFStudio.Core.Measurements;

using EDFStudio.Core.Workspace;

/// <summary>
/// A specific signal within a specific recording. The pair is what makes a processing or annotation
/// reference unambiguous across a multi-recording workspace: many recordings carry channels that
/// share a label (<c>Fp1</c>), and many carry an index 0 — only the recording id disambiguates.
/// </summary>
public readonly struct ChannelReference : IEquatable<ChannelReference>
{
    public ChannelReference(RecordingDocumentId recording, int channelIndex)
    {
        ArgumentNullException.ThrowIfNull(recording);
        // Only the lower bound is checked, because the recording's channel count is not known
        // here.
        if (channelIndex < 0) throw new ArgumentOutOfRangeException(nameof(channelIndex), channelIndex, "Channel index is zero-based and cannot be negative.");

        Recording = recording;
        ChannelIndex = channelIndex;
    }

    public RecordingDocumentId Recording { get; }
    public int ChannelIndex { get; }

    /// <summary>True when both references point into the same recording — the precondition for any
    /// measurement between them being meaningful (one recording's origin is not shared).</summary>
    public bool IsSameRecording(ChannelReference other) => Recording.Equals(other.Recording);

    /// <summary>
    /// Recording can be null only for a default-constructed struct, which skips the constructor;
    /// two such defaults compare equal here rather than throwing.
    /// </summary>
    public bool Equals(ChannelReference other) => ChannelIndex == other.ChannelIndex && (Recording?.Equals(other.Recording) ?? other.Recording is null);
    public override bool Equals(object? obj) => obj is ChannelReference other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Recording, ChannelIndex);
    public static bool operator ==(ChannelReference left, ChannelReference right) => left.Equals(right);
    public static bool operator !=(ChannelReference left, ChannelReference right) => !left.Equals(right);
    /// <summary>
    /// Gives the recording's text followed by "#ch" and the index, e.g. index 3 ends in "#ch3".
    /// </summary>
    public override string ToString() => $"{Recording}#ch{ChannelIndex}";
}

/// <summary>
/// An amplitude reading together with the unit it is expressed in. Carried as a pair by design:
/// the Amplitude Ruler needs the unit at the point of measurement, and no
/// amplitude is ever to be read as a bare number.
/// </summary>
public readonly struct AmplitudeValue : IEquatable<AmplitudeValue>
{
    /// <summary>
    /// Private, so every instance built outside default goes through Create and its finite-value
    /// and trim rules.
    /// </summary>
    private AmplitudeValue(double value, string unit)
    {
        Value = value;
        Unit = unit;
    }

    public double Value { get; }

    /// <summary>The unit text as the recording's signal header declared it, trimmed but not
    /// normalized or converted. Empty when the header declared none.</summary>
    public string Unit { get; }

    public bool HasUnit => Unit.Length > 0;

    public static AmplitudeValue Create(double value, string unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // Rejecting NaN and infinities keeps every stored value usable in subtraction and in the
        // display format.
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("An amplitude value must be finite.", nameof(value));

        // Trimming makes " uV" and "uV" the same unit for compatibility and equality; case and
        // inner text are kept as declared.
        return new AmplitudeValue(value, unit.Trim());
    }

    /// <summary>other - this, preserving the shared unit. Both operands must be in the same unit: adding or
    /// subtracting <c>uV</c> and a raw digital count is exactly the "convenient but wrong" mixing
    /// this invariant is written to prevent — use <see cref="IsUnitCompatibleWith"/> first.</summary>
    public AmplitudeDelta DeltaTo(AmplitudeValue other)
    {
        if (!IsUnitCompatibleWith(other))
        {
            throw new InvalidOperationException($"Cannot subtract amplitudes with incompatible units ('{Unit}' vs '{other.Unit}').");
        }

        // The delta runs from this point to the other, e.g. this 10 uV and other 25 uV give +15
        // uV. Two finite values of opposite sign near double.MaxValue can overflow to infinity,
        // which Create rejects with ArgumentException.
        return AmplitudeDelta.Create(other.Value - Value, Unit);
    }

    /// <summary>Exact, case-sensitive unit equality, deliberately not folding case
    /// (<c>mV</c> and <c>MV</c> differ only by the prefix's case, which is a real difference).</summary>
    public bool IsUnitCompatibleWith(AmplitudeValue other) => string.Equals(Unit, other.Unit, StringComparison.Ordinal);

    public bool Equals(AmplitudeValue other) => Value.Equals(other.Value) && string.Equals(Unit, other.Unit, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is AmplitudeValue other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Value, Unit);
    public static bool operator ==(AmplitudeValue left, AmplitudeValue right) => left.Equals(right);
    public static bool operator !=(AmplitudeValue left, AmplitudeValue right) => !left.Equals(right);
    /// <summary>
    /// Prints at most six decimals in the current culture, e.g. 12.3456789 uV shows as 12.345679
    /// uV; trailing zeros are dropped.
    /// </summary>
    public override string ToString() => HasUnit ? $"{Value:0.######} {Unit}" : $"{Value:0.######}";
}

/// <summary>
/// An amplitude difference between two <see cref="AmplitudeValue"/>s, still carrying the unit both
/// were expressed in. Deliberately not a bare <c>double</c>-subtraction result: whether a difference
/// between two amplitudes is a delta at all, and in which unit, is a fact the Amplitude Ruler
/// must display rather than silently drop.
/// </summary>
public readonly struct AmplitudeDelta : IEquatable<AmplitudeDelta>
{
    private AmplitudeDelta(double value, string unit)
    {
        Value = value;
        Unit = unit;
    }

    public double Value { get; }
    public string Unit { get; }
    public bool HasUnit => Unit.Length > 0;

    public static AmplitudeDelta Create(double value, string unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("An amplitude delta must be a finite value.", nameof(value));

        return new AmplitudeDelta(value, unit.Trim());
    }

    public bool Equals(AmplitudeDelta other) => Value.Equals(other.Value) && string.Equals(Unit, other.Unit, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is AmplitudeDelta other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Value, Unit);
    public static bool operator ==(AmplitudeDelta left, AmplitudeDelta right) => left.Equals(right);
    public static bool operator !=(AmplitudeDelta left, AmplitudeDelta right) => !left.Equals(right);
    /// <summary>
    /// Same rounding and culture-dependent formatting as AmplitudeValue, so a delta and its
    /// operands print alike.
    /// </summary>
    public override string ToString() => HasUnit ? $"{Value:0.######} {Unit}" : $"{Value:0.######}";
}

/// <summary>
/// A single measured point: where on the recording (<see cref="TimePosition"/>, recording-relative),
/// on which signal (<see cref="ChannelReference"/>), at what amplitude (<see cref="AmplitudeValue"/>,
/// unit preserved). Immutable, and neither side is optional — a cursor position that could silently
/// slip to a bare <c>double</c> is precisely the mixed-unit ambiguity this type family forbids.
/// </summary>
public sealed class MeasurementPoint : IEquatable<MeasurementPoint>
{
    /// <summary>
    /// All three arguments are value types and cannot be null, so nothing is checked here; the
    /// rules come from each argument's own constructor or factory.
    /// </summary>
    public MeasurementPoint(ChannelReference channel, TimePosition time, AmplitudeValue amplitude)
    {
        Channel = channel;
        Time = time;
        Amplitude = amplitude;
    }

    public ChannelReference Channel { get; }
    public TimePosition Time { get; }
    public AmplitudeValue Amplitude { get; }

    /// <summary>Elapsed time from this point to <paramref name="other"/>, recording-relative on both
    /// sides. Both points must be on the same recording: two recordings' origins are not shared, so
    /// "elapsed time between a TAL marker in one and one in the other" is a question with no answer.</summary>
    public TimeDelta TimeDeltaTo(MeasurementPoint other)
    {
        RequireSameRecording(other);
        return Time.DurationTo(other.Time);
    }

    /// <summary>Amplitude difference to <paramref name="other"/>. Throws if the two points' units
    /// differ — see <see cref="AmplitudeValue.DeltaTo"/>.</summary>
    public AmplitudeDelta AmplitudeDeltaTo(MeasurementPoint other)
    {
        // The recording check runs before the unit check, so a pair differing in both reports the
        // recording mismatch.
        RequireSameRecording(other);
        return Amplitude.DeltaTo(other.Amplitude);
    }

    private void RequireSameRecording(MeasurementPoint other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Only the recording is compared; measuring between two different signals of one recording
        // is allowed.
        if (!Channel.IsSameRecording(other.Channel))
        {
            throw new InvalidOperationException("Cannot measure between points from different recordings; recording-relative time is not comparable across recordings.");
        }
    }

    /// <summary>
    /// Amplitude is part of identity, so two points at the same time and channel with different
    /// readings are distinct.
    /// </summary>
    public bool Equals(MeasurementPoint? other) =>
        other is not null && Channel.Equals(other.Channel) && Time.Equals(other.Time) && Amplitude.Equals(other.Amplitude);

    public override bool Equals(object? obj) => Equals(obj as MeasurementPoint);
    public override int GetHashCode() => HashCode.Combine(Channel, Time, Amplitude);
    public override string ToString() => $"MeasurementPoint({Channel}, {Time}, {Amplitude})";
}
