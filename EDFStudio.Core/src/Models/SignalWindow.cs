/*
 * A time span in seconds with helpers that turn times into sample indices and back, all going
 * through a sample clock built from the given sample rate.
 */
namespace EDFStudio.Core.Edf;

public class SignalWindow
{
    public required double StartTimeSeconds { get; init; }
    public required double EndTimeSeconds { get; init; }

    /// <summary>
    /// Negative when the end lies before the start; no ordering is enforced.
    /// </summary>
    public double DurationSeconds => EndTimeSeconds - StartTimeSeconds;

    /// <summary>
    /// Requests floor rounding, so a time between two samples maps to the earlier sample index.
    /// </summary>
    public static long TimeToSampleIndex(double timeSeconds, double sampleRate) =>
        Timing.SampleClock.FromSampleRate(sampleRate).ToSampleIndex(timeSeconds, Timing.SampleRounding.Floor);

    public static double SampleIndexToTime(long sampleIndex, double sampleRate) =>
        Timing.SampleClock.FromSampleRate(sampleRate).ToTimeSeconds(sampleIndex);

    public (long StartSample, long EndSample) GetSampleRange(double sampleRate)
    {
        // The window's bounds are converted by WindowAlignment rather than by two separate
        // TimeToSampleIndex calls.
        var range = Signals.WindowAlignment.RangeFor(Timing.SampleClock.FromSampleRate(sampleRate), StartTimeSeconds, EndTimeSeconds);
        return (range.StartSample, range.EndSample);
    }
}
