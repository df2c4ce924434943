namespace EDFStudio.Core.Workspace;

/// <summary>
/// The shortest and longest window a zoom may produce. A zoom never makes the window longer than
/// the recording either.
/// </summary>
public sealed record NavigationZoomLimits
{
    /// <exception cref="ArgumentOutOfRangeException">A bound is not a positive finite number, or the minimum exceeds the maximum.</exception>
    public NavigationZoomLimits(double minimumDurationSeconds, double maximumDurationSeconds)
    {
        if (!double.IsFinite(minimumDurationSeconds) || minimumDurationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(minimumDurationSeconds), minimumDurationSeconds, "The minimum duration must be a positive number of seconds.");
        if (!double.IsFinite(maximumDurationSeconds) || maximumDurationSeconds < minimumDurationSeconds)
            throw new ArgumentOutOfRangeException(nameof(maximumDurationSeconds), maximumDurationSeconds, "The maximum duration must be a finite number not below the minimum.");
        MinimumDurationSeconds = minimumDurationSeconds;
        MaximumDurationSeconds = maximumDurationSeconds;
    }

    /// <summary>0.1 s to one hour, the same range a default window duration may take.</summary>
    public static NavigationZoomLimits Default { get; } = new(0.1, 3600);

    public double MinimumDurationSeconds { get; }

    public double MaximumDurationSeconds { get; }
}
