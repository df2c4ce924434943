namespace EDFStudio.Core.Scale;

/// <summary>
/// A finite amplitude interval, in physical units, for one channel.
/// </summary>
/// <remarks>
/// Channel scale is display state, so this sits under <c>Scale/</c> alongside the
/// other zoom, window and navigation state — it does not cross the BCL parsing boundary.
/// </remarks>
public readonly record struct AmplitudeRange
{
    private AmplitudeRange(double minimum, double maximum)
    {
        Minimum = minimum;
        Maximum = maximum;
    }

    public double Minimum { get; }

    public double Maximum { get; }

    /// <summary>
    /// Positive for any range from TryCreate, yet it can still overflow: bounds of -double.MaxValue
    /// and double.MaxValue give +Infinity. A default instance gives 0.
    /// </summary>
    public double Height => Maximum - Minimum;

    /// <summary>
    /// Creates a range when both bounds are finite and the minimum is below the maximum.
    /// </summary>
    public static bool TryCreate(double minimum, double maximum, out AmplitudeRange range)
    {
        range = default;

        if (double.IsNaN(minimum) || double.IsInfinity(minimum) ||
            double.IsNaN(maximum) || double.IsInfinity(maximum))
        {
            return false;
        }

        // Equal bounds are rejected as well, so TryCreate never produces an empty range.
        if (!(minimum < maximum))
        {
            return false;
        }

        range = new AmplitudeRange(minimum, maximum);
        return true;
    }

    public override string ToString() => $"[{Minimum:0.###}, {Maximum:0.###}]";
}
