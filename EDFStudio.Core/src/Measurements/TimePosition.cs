using System;

namespace EDFStudio.Core.Measurements;

/// <summary>
/// Represents a position inside a recording, measured in seconds from
/// the recording start.
/// </summary>
public readonly struct TimePosition : IEquatable<TimePosition>, IComparable<TimePosition>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TimePosition"/> type.
    /// </summary>
    private TimePosition(double seconds)
    {
        // Unchecked: only FromSeconds and Start reach this, and default(TimePosition) is also 0,
        // the recording start.
        Seconds = seconds;
    }

    /// <summary>
    /// Gets the number of seconds represented by the current instance.
    /// </summary>
    public double Seconds { get; }

    /// <summary>
    /// Returns the non-negative duration between two positions.
    /// </summary>
    public TimeDelta DurationTo(TimePosition other)
    {
        // Math.Abs makes the argument order irrelevant: from 12.5 to 3.0 or the reverse gives 9.5
        // s. Both positions are finite and non-negative, so the difference stays finite and
        // FromSeconds cannot throw here.
        return TimeDelta.FromSeconds(Math.Abs(other.Seconds - Seconds));
    }

    /// <summary>
    /// Creates a new instance of the <see cref="TimePosition"/> type.
    /// </summary>
    public static TimePosition FromSeconds(double seconds)
    {
        // Checked before the sign test because NaN fails every comparison and would otherwise slip
        // past it.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            throw new ArgumentException(
                "A time position must be a finite number of seconds.",
                nameof(seconds));
        }

        // Negative zero passes this test and is stored as is, yet it still equals Start.
        if (seconds < 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(seconds),
                seconds,
                "A recording-relative time position cannot be negative.");
        }

        // Past both checks, so the operators and CompareTo agree on ordering.
        return new TimePosition(seconds);
    }

    /// <summary>
    /// Compares this instance with another value of the same type.
    /// </summary>
    public int CompareTo(TimePosition other) => Seconds.CompareTo(other.Seconds);

    /// <summary>
    /// Determines whether this instance equals another value of the same type.
    /// </summary>
    public bool Equals(TimePosition other) => Seconds.Equals(other.Seconds);

    /// <summary>
    /// Determines whether this instance equals the specified object.
    /// </summary>
    public override bool Equals(object? obj) => obj is TimePosition other && Equals(other);

    /// <summary>
    /// Returns a hash code for the current value.
    /// </summary>
    public override int GetHashCode() => Seconds.GetHashCode();

    /// <summary>
    /// Determines whether two positions are equal.
    /// </summary>
    public static bool operator ==(TimePosition left, TimePosition right) => left.Equals(right);

    /// <summary>
    /// Determines whether two positions differ.
    /// </summary>
    public static bool operator !=(TimePosition left, TimePosition right) => !left.Equals(right);

    /// <summary>
    /// Determines whether the left position lies before the right one.
    /// </summary>
    public static bool operator <(TimePosition left, TimePosition right) => left.Seconds < right.Seconds;

    /// <summary>
    /// Determines whether the left position lies after the right one.
    /// </summary>
    public static bool operator >(TimePosition left, TimePosition right) => left.Seconds > right.Seconds;

    /// <summary>
    /// Determines whether the left position does not lie after the right one.
    /// </summary>
    public static bool operator <=(TimePosition left, TimePosition right) => left.Seconds <= right.Seconds;

    /// <summary>
    /// Determines whether the left position does not lie before the right one.
    /// </summary>
    public static bool operator >=(TimePosition left, TimePosition right) => left.Seconds >= right.Seconds;

    /// <summary>
    /// Returns a display-oriented string representation of the current
    /// value.
    /// </summary>
    public override string ToString() => $"t={Seconds:0.######} s";

    /// <summary>
    /// The beginning of the recording.
    /// </summary>
    public static readonly TimePosition Start = new(0d);
}
