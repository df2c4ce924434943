namespace EDFStudio.Core.Calibration;

/// <summary>
/// The linear mapping between a signal's digital EDF values and its physical
/// unit, derived from a record's calibration limits.
/// </summary>
public readonly struct SignalCalibration : IEquatable<SignalCalibration>
{
    /// <summary>
    /// FromLimits validates before calling this constructor. default(SignalCalibration) skips that
    /// check and holds all-zero limits with a Scale of zero.
    /// </summary>
    private SignalCalibration(
        double physicalMinimum, double physicalMaximum, int digitalMinimum, int digitalMaximum, double scale)
    {
        PhysicalMinimum = physicalMinimum;
        PhysicalMaximum = physicalMaximum;
        DigitalMinimum = digitalMinimum;
        DigitalMaximum = digitalMaximum;
        Scale = scale;
    }

    /// <summary>The signal's minimum physical value (e.g. -500 µV).</summary>
    public double PhysicalMinimum { get; }

    /// <summary>The signal's maximum physical value (e.g. 500 µV).</summary>
    public double PhysicalMaximum { get; }

    /// <summary>The signal's minimum digital value (e.g. -32768).</summary>
    public int DigitalMinimum { get; }

    /// <summary>The signal's maximum digital value (e.g. 32767).</summary>
    public int DigitalMaximum { get; }

    /// <summary>
    /// Physical units per digital unit: (physicalMaximum - physicalMinimum) /
    /// (digitalMaximum - digitalMinimum). Magnitudes below one resolve fine
    /// detail; magnitudes above one compress a wide range.
    /// </summary>
    public double Scale { get; }

    /// <summary>
    /// The constant added to a digital value to yield its physical value,
    /// written <c>d * <see cref="Scale"/> + <see cref="Offset"/></c>: the
    /// slope form of the calibration function.
    /// </summary>
    public double Offset => PhysicalMinimum - DigitalMinimum * Scale;

    /// <summary>
    /// Builds a calibration from raw EDF limits.
    /// </summary>
    /// <param name="physicalMinimum">Minimum physical value (must be finite).</param>
    /// <param name="physicalMaximum">Maximum physical value (must be finite).</param>
    /// <param name="digitalMinimum">Minimum digital value.</param>
    /// <param name="digitalMaximum">Maximum digital value (must differ from <paramref name="digitalMinimum"/>).</param>
    /// <exception cref="ArgumentException">
    /// The limits are not finite, or the digital range is degenerate.
    /// </exception>
    public static SignalCalibration FromLimits(
        double physicalMinimum, double physicalMaximum, int digitalMinimum, int digitalMaximum)
    {
        // A NaN or infinite limit would carry into Scale and then into every converted sample, so
        // it is rejected here.
        if (!double.IsFinite(physicalMinimum))
        {
            throw new ArgumentException("Physical minimum must be a finite number.", nameof(physicalMinimum));
        }

        if (!double.IsFinite(physicalMaximum))
        {
            throw new ArgumentException("Physical maximum must be a finite number.", nameof(physicalMaximum));
        }

        // Only equal limits are rejected. A reversed digital or physical range passes and gives a
        // negative Scale, which inverts the signal.
        if (digitalMinimum == digitalMaximum)
        {
            throw new ArgumentException(
                "Digital minimum and maximum must differ; an equal range would divide by zero.",
                nameof(digitalMaximum));
        }

        // The digital maximum is widened to double before subtracting, so extreme limits such as
        // int.MinValue and int.MaxValue cannot overflow int. For physical [-500, 500] and digital
        // [-32768, 32767], Scale is 1000 / 65535, about 0.01526 physical units per digital step.
        double scale = (physicalMaximum - physicalMinimum) / ((double)digitalMaximum - digitalMinimum);
        // Scale is computed once here and stored. Equality ignores it because it depends only on
        // the four limits.
        return new SignalCalibration(physicalMinimum, physicalMaximum, digitalMinimum, digitalMaximum, scale);
    }

    /// <summary>
    /// Builds a calibration from a channel's declared limits.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The channel's limits are not finite, or its digital range is degenerate.
    /// </exception>
    public static SignalCalibration FromChannel(EDFStudio.Core.Edf.ChannelMetadata channel)
    {
        // The null check comes first, before the channel's limits are read.
        ArgumentNullException.ThrowIfNull(channel);
        return FromLimits(
            channel.PhysicalMinimum, channel.PhysicalMaximum, channel.DigitalMinimum, channel.DigitalMaximum);
    }

    /// <summary>
    /// Converts one digital value to its physical value, evaluating
    /// <c>(d - digitalMinimum) * <see cref="Scale"/> + physicalMinimum</c>;
    /// the digital range is already validated non-degenerate at construction.
    /// </summary>
    public double ToPhysical(int digitalValue) =>
        (digitalValue - (double)DigitalMinimum) * Scale + PhysicalMinimum;

    /// <summary>
    /// Converts a buffer of digital values to physical values, returning a
    /// freshly allocated array.
    /// </summary>
    public double[] ToPhysical(ReadOnlySpan<int> digitalSamples)
    {
        // Empty input returns an empty array, never null.
        if (digitalSamples.IsEmpty)
        {
            return [];
        }

        var physical = new double[digitalSamples.Length];
        for (int index = 0; index < digitalSamples.Length; index++)
        {
            // Each element goes through the single-value overload, so every overload uses the same
            // formula.
            physical[index] = ToPhysical(digitalSamples[index]);
        }

        return physical;
    }

    /// <summary>
    /// Converts a buffer of digital values to physical values into
    /// <paramref name="destination"/>, leaving the extra elements of a longer
    /// destination untouched; callers with large buffers use this overload
    /// to avoid a per-call array allocation.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="destination"/> is shorter than <paramref name="source"/>.
    /// </exception>
    public void ToPhysical(ReadOnlySpan<int> source, Span<double> destination)
    {
        // The length check runs before any write, so a short destination throws with nothing
        // changed instead of failing partway through a partial fill.
        if (destination.Length < source.Length)
        {
            throw new ArgumentException(
                "Destination buffer is smaller than the source buffer.", nameof(destination));
        }

        // Elements at and beyond source.Length are not touched, so they keep whatever the caller
        // left in them.
        for (int index = 0; index < source.Length; index++)
        {
            destination[index] = ToPhysical(source[index]);
        }
    }

    /// <summary>
    /// Two calibrations are equal iff their four limit fields are equal; the
    /// derived <see cref="Scale"/> and <see cref="Offset"/> are not compared
    /// (they're a function of the compared fields).
    /// </summary>
    public bool Equals(SignalCalibration other) =>
        PhysicalMinimum.Equals(other.PhysicalMinimum) &&
        PhysicalMaximum.Equals(other.PhysicalMaximum) &&
        DigitalMinimum == other.DigitalMinimum &&
        DigitalMaximum == other.DigitalMaximum;

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        obj is SignalCalibration other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(PhysicalMinimum, PhysicalMaximum, DigitalMinimum, DigitalMaximum);

    /// <summary>Structural equality on the four limit fields.</summary>
    public static bool operator ==(SignalCalibration left, SignalCalibration right) => left.Equals(right);

    /// <summary>Structural inequality on the four limit fields.</summary>
    public static bool operator !=(SignalCalibration left, SignalCalibration right) => !left.Equals(right);

    /// <inheritdoc />
    public override string ToString() =>
        $"SignalCalibration(digital [{DigitalMinimum}, {DigitalMaximum}] -> physical [{PhysicalMinimum:0.###}, {PhysicalMaximum:0.###}])";
}
