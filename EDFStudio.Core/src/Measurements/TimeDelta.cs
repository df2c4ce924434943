using System;

namespace EDFStudio.Core.Measurements;

/// <summary>
/// Represents a non-negative recording-time duration measured in seconds.
/// </summary>
public readonly struct TimeDelta : IEquatable<TimeDelta>, IComparable<TimeDelta>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TimeDelta"/> type.
    /// </summary>
    private TimeDelta(double seconds)
    {
        // No validation here: only FromSeconds and the Zero field call this constructor, and
        // default(TimeDelta) also holds 0, so every instance is finite and non-negative.
        Seconds = seconds;
    }

    /// <summary>
    /// Gets the number of seconds represented by the current instance.
    /// </summary>
    public double Seconds { get; }

    /// <summary>
    /// Gets a value indicating whether this object represents a zero duration.
    /// </summary>
    public bool IsZero => Seconds == 0d;

    /// <summary>
    /// Creates a new instance of the <see cref="TimeDelta"/> type.
    /// </summary>
    public static TimeDelta FromSeconds(double seconds)
    {
        // This check must come first. NaN compares false with everything, so the negative test
        // below would let it through. Negative infinity is reported here rather than as out of
        // range.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            throw new ArgumentException(
                "A duration must be a finite number of seconds.",
                nameof(seconds));
        }

        // Negative zero is not below zero, so it is accepted and reads as IsZero.
        if (seconds < 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(seconds),
                seconds,
                "A measured duration cannot be negative.");
        }

        // With NaN excluded, the comparison operators and CompareTo always give the same order.
        return new TimeDelta(seconds);
    }

    /// <summary>
    /// Compares this instance with another value of the same type.
    /// </summary>
    public int CompareTo(TimeDelta other) => Seconds.CompareTo(other.Seconds);

    /// <summary>
    /// Determines whether this instance equals another value of the same type.
    /// </summary>
    public bool Equals(TimeDelta other) => Seconds.Equals(other.Seconds);

    /// <summary>
    /// Determines whether this instance equals the specified object.
    /// </summary>
    public override bool Equals(object? obj) => obj is TimeDelta other && Equals(other);

    /// <summary>
    /// Returns a hash code for the current value.
    /// </summary>
    public override int GetHashCode() => Seconds.GetHashCode();

    /// <summary>
    /// Determines whether two durations are equal.
    /// </summary>
    public static bool operator ==(TimeDelta left, TimeDelta right) => left.Equals(right);

    /// <summary>
    /// Determines whether two durations differ.
    /// </summary>
    public static bool operator !=(TimeDelta left, TimeDelta right) => !left.Equals(right);

    /// <summary>
    /// Determines whether the left duration is shorter than the right one.
    /// </summary>
    public static bool operator <(TimeDelta left, TimeDelta right) => left.Seconds < right.Seconds;

    /// <summary>
    /// Determines whether the left duration is longer than the right one.
    /// </summary>
    public static bool operator >(TimeDelta left, TimeDelta right) => left.Seconds > right.Seconds;

    /// <summary>
    /// Determines whether the left duration is not longer than the right one.
    /// </summary>
    public static bool operator <=(TimeDelta left, TimeDelta right) => left.Seconds <= right.Seconds;

    /// <summary>
    /// Determines whether the left duration is not shorter than the right one.
    /// </summary>
    public static bool operator >=(TimeDelta left, TimeDelta right) => left.Seconds >= right.Seconds;

    /// <summary>
    /// Returns a display-oriented string representation of the current
    /// value.
    /// </summary>
    public override string ToString() => $"{Seconds:0.######} s";

    /// <summary>
    /// A zero-length recording-time interval.
    /// </summary>
    public static readonly TimeDelta Zero = new(0d);
}
