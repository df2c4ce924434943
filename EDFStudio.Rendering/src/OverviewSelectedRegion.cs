/*
 * Holds a chosen time span of a recording, both in seconds and as fractions of the recording
 * duration. Instances come only from Create, which validates and clamps its inputs, or from the
 * shared Empty value. Equality and hashing compare only presence and the seconds values, so the
 * normalized fractions play no part.
 */
using System.Globalization;

namespace EDFStudio.Rendering;

public sealed class OverviewSelectedRegion : IEquatable<OverviewSelectedRegion>
{
    public static OverviewSelectedRegion Empty { get; } = new(false, 0, 0, 0, 0);
    private OverviewSelectedRegion(bool hasRegion, double startSeconds, double endSeconds, double normalizedStart, double normalizedEnd)
    { HasRegion = hasRegion; StartSeconds = startSeconds; EndSeconds = endSeconds; NormalizedStart = normalizedStart; NormalizedEnd = normalizedEnd; }
    public bool HasRegion { get; }
    public double StartSeconds { get; }
    public double EndSeconds { get; }
    public double NormalizedStart { get; }
    public double NormalizedEnd { get; }
    public static OverviewSelectedRegion Create(double startSeconds, double endSeconds, double recordingDurationSeconds)
    {
        // Non-finite values, a zero or negative duration, or an end before the start all yield
        // Empty instead of throwing.
        if (!double.IsFinite(startSeconds) || !double.IsFinite(endSeconds) || !double.IsFinite(recordingDurationSeconds)
            || recordingDurationSeconds <= 0 || endSeconds < startSeconds)
        { return Empty; }
        var start = Math.Clamp(startSeconds, 0, recordingDurationSeconds);
        // End is clamped to at least start. For example, start -5, end 130 and duration 120 give
        // start 0, end 120, and fractions 0 and 1.
        var end = Math.Clamp(endSeconds, start, recordingDurationSeconds);
        return new OverviewSelectedRegion(true, start, end, start / recordingDurationSeconds, end / recordingDurationSeconds);
    }
    public string Describe() => HasRegion
        ? string.Format(CultureInfo.InvariantCulture, "Selected region {0:0.###} to {1:0.###} seconds", StartSeconds, EndSeconds)
        : "No selected region";
    public bool Equals(OverviewSelectedRegion? other) => other is not null && HasRegion == other.HasRegion && StartSeconds.Equals(other.StartSeconds) && EndSeconds.Equals(other.EndSeconds);
    public override bool Equals(object? obj) => Equals(obj as OverviewSelectedRegion);
    public override int GetHashCode() => HashCode.Combine(HasRegion, StartSeconds, EndSeconds);
}
