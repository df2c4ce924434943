using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Timing;

/// <summary>
/// Converts between recording-relative time (seconds since the recording
/// started) and zero-based source-sample indices, for a single channel's
/// per-record sample rate.
/// </summary>
/// <remarks>
/// <para>
/// Sample indices follow the cross-layer convention: zero-based indices and an
/// end-exclusive window, so the first sample has index 0 and its instant is
/// <c>StartSample / SampleRate</c>. The duration of a range ending at sample
/// <c>E</c> is <c>E / SampleRate</c> seconds from the recording start.
/// </para>
/// <para>
/// Rounding is explicit, both inside this clock (<see cref="SampleRounding"/>)
/// and through the typed API: callers choose whether a fractional index floors
/// to the containing sample, ceils to the next sample, or rounds to the
/// nearest one (ties away from zero).
/// </para>
/// <para>
/// One recording may contain channels recorded at different rates; each channel
/// owns its own <see cref="SampleClock"/>. This type never mixes rates.
/// </para>
/// </remarks>
public readonly struct SampleClock : IEquatable<SampleClock>
{
    // Cancellation tolerance for binary floating-point noise in values that are
    // mathematically integral (for example recovering an exactly-representable
    // sample instant); genuine fractional crossings stay far above this.
    private const double IntegralTolerance = 1e-9;

    // Largest double that converts to a long without overflowing; conversions at
    // or above this bound are rejected rather than returning a wrapped index.
    private const double MaxRepresentableLong = 9.223372036854776E18;

    private SampleClock(double sampleRate) => this.SampleRate = sampleRate;

    /// <summary>The sample rate in Hz, strictly positive.</summary>
    public double SampleRate { get; }

    /// <summary>
    /// Create a clock for the given positive, finite sample rate.
    /// </summary>
    public static SampleClock FromSampleRate(double sampleRate)
    {
        // The NaN test must come first: NaN <= 0 is false, so a NaN rate would otherwise pass the
        // positivity check.
        if (double.IsNaN(sampleRate) || double.IsInfinity(sampleRate))
        {
            throw new ArgumentException("Sample rate must be a finite number.", nameof(sampleRate));
        }

        // A zero rate would make ToTimeSeconds divide by zero.
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "Sample rate must be strictly positive.");
        }

        return new SampleClock(sampleRate);
    }

    /// <summary>
    /// The zero-based source-sample index for the given recording-relative time,
    /// rounded by the given policy. Exact times are snapped to the sample instants
    /// they represent before rounding, so <c>ToSampleIndex(ToTimeSeconds(n))</c>
    /// is <c>n</c> for mathematically exact decimal times.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="timeSeconds"/> is NaN or infinite.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="timeSeconds"/> is negative.
    /// </exception>
    public long ToSampleIndex(double timeSeconds, SampleRounding rounding = SampleRounding.Floor)
    {
        // The same ordering applies here: NaN < 0 is false, so without this test a NaN time would
        // reach the conversion.
        if (double.IsNaN(timeSeconds) || double.IsInfinity(timeSeconds))
        {
            throw new ArgumentException("Time must be a finite number.", nameof(timeSeconds));
        }

        if (timeSeconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeSeconds), timeSeconds, "Recording-relative time cannot be negative.");
        }

        // Snapping happens before rounding. At 100 Hz, 0.29 s multiplies to 28.999999999999996,
        // which snaps to 29, so Floor returns 29 rather than 28.
        var samplePosition = SnapToIntegral(timeSeconds * this.SampleRate);
        // A finite time can still overflow the product; for example, 1e308 s at 1000 Hz gives
        // infinity.
        if (!double.IsFinite(samplePosition))
        {
            throw new ArgumentOutOfRangeException(nameof(timeSeconds), timeSeconds, "Time multiplied by sample rate is too large to convert to a sample index.");
        }

        // The default arm rejects integers cast to SampleRounding that name no member. Nearest
        // sends ties away from zero, so 2.5 becomes 3.
        var rounded = rounding switch
        {
            SampleRounding.Floor => Math.Floor(samplePosition),
            SampleRounding.Ceiling => Math.Ceiling(samplePosition),
            SampleRounding.Nearest => Math.Round(samplePosition, MidpointRounding.AwayFromZero),
            _ => throw new ArgumentOutOfRangeException(nameof(rounding), rounding, "Unknown sample rounding policy."),
        };

        // The bound is 2^63, one past long.MaxValue. long.MaxValue itself rounds up to this
        // double, so the test uses >= and every value that passes fits in a long.
        if (rounded >= MaxRepresentableLong)
        {
            throw new ArgumentOutOfRangeException(nameof(timeSeconds), timeSeconds, "Time multiplied by sample rate is too large to convert to a sample index.");
        }

        // Here rounded is a whole, non-negative value below 2^63, so the cast does not wrap.
        return (long)rounded;
    }

    /// <summary>
    /// The recording-relative start time, in seconds, of the given source sample.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="sampleIndex"/> is negative.
    /// </exception>
    public double ToTimeSeconds(long sampleIndex)
    {
        if (sampleIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleIndex), sampleIndex, "Sample indices are zero-based and cannot be negative.");
        }

        // Above 2^53 samples, converting the index to double can lose precision.
        return sampleIndex / this.SampleRate;
    }

    /// <summary>
    /// Convert a time window (the navigation half-open window
    /// <c>[startSeconds, endSeconds)</c>, so <see cref="ToSampleRange(ActiveTimeWindow,SampleRounding,SampleRounding)"/>
    /// passes <c>window.EndSeconds</c> as <paramref name="endSeconds"/>) to a
    /// zero-based, end-exclusive source-sample range. An end earlier than the
    /// start is rejected; when rounding puts the end sample before the start
    /// sample, the result is an empty range at the start sample.
    /// </summary>
    public SampleRange ToSampleRange(
        double startSeconds,
        double endSeconds,
        SampleRounding startRounding = SampleRounding.Floor,
        SampleRounding endRounding = SampleRounding.Floor)
    {
        // Only the end is checked here. A non-finite start is rejected either by the comparison
        // below or by ToSampleIndex.
        if (double.IsNaN(endSeconds) || double.IsInfinity(endSeconds))
        {
            throw new ArgumentException("End time must be a finite number.", nameof(endSeconds));
        }

        // Equal times are allowed and yield an empty range.
        if (endSeconds < startSeconds)
        {
            throw new ArgumentOutOfRangeException(nameof(endSeconds), endSeconds, "Window end cannot be earlier than window start.");
        }

        var startSample = this.ToSampleIndex(startSeconds, startRounding);
        var endSample = this.ToSampleIndex(endSeconds, endRounding);
        // Mixed policies can cross. At 100 Hz, [0.012, 0.018) with a Ceiling start and a Floor end
        // gives start 2 and end 1, so the result is the empty range at 2.
        if (endSample < startSample)
        {
            endSample = startSample;
        }

        // Both indices are non-negative and end ≥ start, so Create cannot throw here.
        return SampleRange.Create(startSample, endSample);
    }

    /// <summary>
    /// Convert a time window on the half-open convention
    /// <c>[startSeconds, endSeconds)</c> (so the end is <c>window.EndSeconds</c>)
    /// to a zero-based, end-exclusive source-sample range.
    /// </summary>
    public SampleRange ToSampleRange(
        ActiveTimeWindow window,
        SampleRounding startRounding = SampleRounding.Floor,
        SampleRounding endRounding = SampleRounding.Floor)
    {
        ArgumentNullException.ThrowIfNull(window);
        return this.ToSampleRange(window.StartSeconds, window.EndSeconds, startRounding, endRounding);
    }

    // Snap values within a small tolerance of an integer to that integer before
    // rounding, so floating-point noise in mathematically exact times does not
    // push the conversion across a sample boundary.
    private static double SnapToIntegral(double value)
    {
        var nearest = Math.Round(value, MidpointRounding.AwayFromZero);
        // The tolerance scales with magnitude: at 5e5 the snap band is ±5e-4, and near zero it
        // stays at ±1e-9.
        var scale = Math.Max(1d, Math.Abs(value));
        return Math.Abs(value - nearest) <= IntegralTolerance * scale ? nearest : value;
    }

    /// <inheritdoc />
    public bool Equals(SampleClock other) => this.SampleRate.Equals(other.SampleRate);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is SampleClock clock && this.Equals(clock);

    /// <inheritdoc />
    public override int GetHashCode() => this.SampleRate.GetHashCode();

    /// <summary>Compare two clocks for value equality.</summary>
    public static bool operator ==(SampleClock left, SampleClock right) => left.Equals(right);

    /// <summary>Compare two clocks for value inequality.</summary>
    public static bool operator !=(SampleClock left, SampleClock right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString() => $"SampleClock({this.SampleRate:0.###} Hz)";
}
