namespace EDFStudio.Core.Timing;

/// <summary>
/// An immutable slice of a sampled recording on the zero-based, end-exclusive
/// convention (<c>[StartSample, EndSample)</c>): the start sample is inclusive,
/// the end sample is exclusive, and an end equal to the start denotes an empty
/// slice. One source sample is the sample at zero-based index <c>i</c> whose
/// instant is <c>i / sampleRate</c>; the last sample &mdash; the one before
/// <see cref="EndSample"/> &mdash; therefore ends at <c>EndSample / sampleRate</c>
/// seconds.
/// </summary>
/// <remarks>
/// <para>
/// Construct ranges through <see cref="Create"/> so the invariant
/// <c>0 ≤ StartSample ≤ EndSample</c> holds. The <see cref="Count"/> is always
/// non-negative. Empty ranges are allowed and represent a click position or a
/// momentary empty selection.
/// </para>
/// </remarks>
public readonly struct SampleRange : IEquatable<SampleRange>
{
    /// <summary>
    /// Skips validation. Only Create and ClampTo call it, and both ensure 0 ≤ start ≤ end before
    /// doing so.
    /// </summary>
    private SampleRange(long startSample, long endSample)
    {
        this.StartSample = startSample;
        this.EndSample = endSample;
    }

    /// <summary>The zero-based inclusive index of the first sample.</summary>
    public long StartSample { get; }

    /// <summary>The zero-based exclusive index one past the last sample.</summary>
    public long EndSample { get; }

    /// <summary>The number of source samples in the range.</summary>
    public long Count => this.EndSample - this.StartSample;

    /// <summary>True when the range contains no samples.</summary>
    public bool IsEmpty => this.EndSample == this.StartSample;

    /// <summary>
    /// Create a sample range on the zero-based, end-exclusive convention.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="startSampleInclusive"/> is negative (indices are
    /// zero-based, so the first sample is index 0) or
    /// <paramref name="endSampleExclusive"/> is less than
    /// <paramref name="startSampleInclusive"/>.
    /// </exception>
    public static SampleRange Create(long startSampleInclusive, long endSampleExclusive)
    {
        // Empty(-1) is also rejected here, because Empty routes through Create.
        if (startSampleInclusive < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(startSampleInclusive),
                startSampleInclusive,
                "Sample indices are zero-based; the start index cannot be negative.");
        }

        // Equal edges are accepted and give an empty range, which Empty depends on.
        if (endSampleExclusive < startSampleInclusive)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endSampleExclusive),
                endSampleExclusive,
                "The exclusive end index cannot be less than the inclusive start index.");
        }

        // Both checks have passed here, so the invariant holds for every range built through
        // Create.
        return new SampleRange(startSampleInclusive, endSampleExclusive);
    }

    /// <summary>
    /// An empty range at the given zero-based sample index (used as a click
    /// position before the user drags).
    /// </summary>
    public static SampleRange Empty(long atSample) => Create(atSample, atSample);

    /// <summary>
    /// A copy of this range clamped to a recording of the given total sample
    /// count: both edges are forced into <c>[0, totalSampleCount]</c> with the
    /// invariant <c>0 ≤ StartSample ≤ EndSample ≤ totalSampleCount</c>
    /// preserved.
    /// </summary>
    public SampleRange ClampTo(long totalSampleCount)
    {
        // Zero is allowed: clamping to an empty recording collapses any range to [0, 0).
        if (totalSampleCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalSampleCount),
                totalSampleCount,
                "The total sample count cannot be negative.");
        }

        // Only the upper edge needs clamping, because start is never negative and taking the
        // minimum of both edges keeps start ≤ end. With 100 samples, [90, 120) becomes [90, 100),
        // and [150, 160) becomes the empty [100, 100).
        var start = Math.Min(this.StartSample, totalSampleCount);
        var end = Math.Min(this.EndSample, totalSampleCount);
        // The private constructor is enough here because the clamped edges still satisfy the
        // invariant.
        return new SampleRange(start, end);
    }

    /// <summary>Deconstruct into <c>(startSample, endSample)</c>.</summary>
    public void Deconstruct(out long startSample, out long endSample)
    {
        startSample = this.StartSample;
        endSample = this.EndSample;
    }

    /// <inheritdoc />
    public bool Equals(SampleRange other) =>
        this.StartSample == other.StartSample && this.EndSample == other.EndSample;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is SampleRange other && this.Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(this.StartSample, this.EndSample);

    /// <summary>Compare two ranges for value equality.</summary>
    public static bool operator ==(SampleRange left, SampleRange right) => left.Equals(right);

    /// <summary>Compare two ranges for value inequality.</summary>
    public static bool operator !=(SampleRange left, SampleRange right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString() =>
        $"[{this.StartSample}, {this.EndSample}) ({this.Count} samples)";
}
