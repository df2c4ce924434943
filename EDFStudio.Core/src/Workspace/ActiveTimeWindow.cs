namespace EDFStudio.Core.Workspace;

/// <summary>
/// An immutable, validated time range inside a recording, in seconds from the
/// start of the recording.
///
/// The active time window is the user's current region of interest: the span of
/// the recording they are looking at and want quantitative analysis to
/// describe. It is *not* a montage definition, a filter setting, or analysis
/// output — it is purely "where in the recording the user is focused right
/// now".
///
/// Invariants enforced at construction:
/// - <c>StartSeconds</c> is finite and non-negative.
/// - <c>EndSeconds</c> is finite and strictly greater than
///   <c>StartSeconds</c>.
/// - Bounds-against-recording (past-the-end) validation is deliberately
///   *not* done here: the recording's duration is not known at this layer.
///   Use <see cref="ClampTo"/> or <see cref="IsWithin"/> once a duration is
///   available.
/// </summary>
public sealed class ActiveTimeWindow : IEquatable<ActiveTimeWindow>
{
    private ActiveTimeWindow(double startSeconds, double endSeconds)
    {
        StartSeconds = startSeconds;
        EndSeconds = endSeconds;
    }

    /// <summary>Window start, in seconds from the recording's start. Always &gt;= 0.</summary>
    public double StartSeconds { get; }

    /// <summary>Window end (exclusive), in seconds from the recording's start. Always &gt; <see cref="StartSeconds"/>.</summary>
    public double EndSeconds { get; }

    /// <summary>Window length in seconds. Always positive.</summary>
    public double DurationSeconds => EndSeconds - StartSeconds;

    /// <summary>
    /// Creates a window spanning <c>[startSeconds, endSeconds)</c>.
    /// </summary>
    /// <exception cref="ArgumentException">A bound is not finite (NaN or ±infinity).</exception>
    /// <exception cref="ArgumentOutOfRangeException"><c>startSeconds</c> is negative, or <c>endSeconds</c> is not strictly greater than <c>startSeconds</c>.</exception>
    public static ActiveTimeWindow Create(double startSeconds, double endSeconds)
    {
        // Finiteness is checked before the range tests because NaN would pass both "< 0" and "<="
        // unnoticed.
        if (double.IsNaN(startSeconds) || double.IsInfinity(startSeconds))
        {
            throw new ArgumentException("Start time must be a finite number.", nameof(startSeconds));
        }

        if (double.IsNaN(endSeconds) || double.IsInfinity(endSeconds))
        {
            throw new ArgumentException("End time must be a finite number.", nameof(endSeconds));
        }

        if (startSeconds < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(startSeconds), startSeconds, "Start time cannot be negative.");
        }

        if (endSeconds <= startSeconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endSeconds),
                endSeconds,
                "End time must be strictly greater than start time.");
        }

        return new ActiveTimeWindow(startSeconds, endSeconds);
    }

    /// <summary>
    /// Creates a window starting at <paramref name="startSeconds"/> with the
    /// given (positive) <paramref name="durationSeconds"/>, rather than an
    /// absolute end time.
    /// </summary>
    /// <exception cref="ArgumentException"><c>durationSeconds</c> is not finite (NaN or ±infinity).</exception>
    /// <exception cref="ArgumentOutOfRangeException"><c>durationSeconds</c> is zero or negative, or <c>startSeconds</c> is negative.</exception>
    public static ActiveTimeWindow FromStartAndDuration(double startSeconds, double durationSeconds)
    {
        if (double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds))
        {
            throw new ArgumentException("Duration must be a finite number.", nameof(durationSeconds));
        }

        if (durationSeconds <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(durationSeconds), durationSeconds, "Duration must be positive.");
        }

        // A negative start is left to Create. A sum that overflows to infinity is rejected there
        // as a non-finite end.
        return Create(startSeconds, startSeconds + durationSeconds);
    }

    /// <summary>
    /// Returns a window shifted so it lies entirely within
    /// <c>[0, recordingDurationSeconds]</c>. The duration is preserved unless
    /// it exceeds the recording's duration, in which case it is shortened to
    /// the recording's duration. If this window is already within the
    /// recording an equal window is returned.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><c>recordingDurationSeconds</c> is not a positive, finite number.</exception>
    public ActiveTimeWindow ClampTo(double recordingDurationSeconds)
    {
        // NaN fails every comparison, so it must be rejected explicitly; "<= 0" alone would let it
        // through.
        if (double.IsNaN(recordingDurationSeconds) || double.IsInfinity(recordingDurationSeconds) || recordingDurationSeconds <= 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(recordingDurationSeconds),
                recordingDurationSeconds,
                "Recording duration must be a positive, finite number to clamp against.");
        }

        // A window longer than the recording is shortened. Example: [5, 15) in an 8 s recording
        // gives duration 8, maxStart 0 and result [0, 8).
        var duration = Math.Min(DurationSeconds, recordingDurationSeconds);
        var maxStart = recordingDurationSeconds - duration;
        // Math.Clamp throws when its minimum exceeds its maximum; maxStart is never negative
        // because duration was capped at the recording length above.
        var start = Math.Clamp(StartSeconds, 0d, maxStart);
        var end = start + duration;

        // Floating-point rounding can make start + duration land just above the recording's end
        // even though start was clamped to recordingDurationSeconds - duration. Example: window
        // [95, 105) in a 100 s recording gives duration 10, maxStart 90, start 90, end 100.
        if (end > recordingDurationSeconds)
        {
            end = recordingDurationSeconds;
        }

        return new ActiveTimeWindow(start, end);
    }

    /// <summary>
    /// Returns <c>true</c> when this window lies entirely within
    /// <c>[0, recordingDurationSeconds]</c>.
    /// </summary>
    public bool IsWithin(double recordingDurationSeconds)
    {
        // This never throws. A NaN or non-positive duration yields false, since EndSeconds is
        // always positive.
        return StartSeconds >= 0d && EndSeconds <= recordingDurationSeconds;
    }

    public bool Equals(ActiveTimeWindow? other)
    {
        // Exact comparison with no tolerance, so windows that differ only by rounding are unequal.
        return other is not null
            && StartSeconds.Equals(other.StartSeconds)
            && EndSeconds.Equals(other.EndSeconds);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ActiveTimeWindow);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(StartSeconds, EndSeconds);
    }

    public static bool operator ==(ActiveTimeWindow? left, ActiveTimeWindow? right)
    {
        return left is null ? right is null : left.Equals(right);
    }

    public static bool operator !=(ActiveTimeWindow? left, ActiveTimeWindow? right)
    {
        return !(left == right);
    }

    public override string ToString()
    {
        // Bounds are rounded to three decimals, so unequal windows can print identically.
        return $"[{StartSeconds:0.###}s, {EndSeconds:0.###}s]";
    }
}
