/*
 * Builds the geometry of a time ruler for a waveform window. Create picks a round tick step of 1,
 * 2, 5 or 10 times a power of ten, so that no more than maximumTickCount ticks fall in the window.
 * It then places each whole multiple of that step linearly between DataLeft and DataRight.
 * TryMapPointer runs the same linear mapping backwards, from an x position to seconds.
 */
namespace EDFStudio.Rendering;

/// <summary>Shared dependency-free time-ruler geometry.</summary>
public sealed record WaveformTimeRulerLayout(double WindowStartSeconds, double WindowEndSeconds, double DataLeft, double DataRight, IReadOnlyList<WaveformTimeTick> Ticks)
{
    private static readonly double[] NiceMultipliers = [1, 2, 5, 10];
    public static WaveformTimeRulerLayout Empty { get; } = new(0, 0, 0, 0, Array.Empty<WaveformTimeTick>());
    public double DataWidth => DataRight - DataLeft;

    public static WaveformTimeRulerLayout Create(double windowStartSeconds, double windowEndSeconds, double dataLeft, double dataRight, int maximumTickCount)
    {
        return Create(windowStartSeconds, windowEndSeconds, dataLeft, dataRight, maximumTickCount, WaveformTimeAxisContext.Elapsed);
    }

    public static WaveformTimeRulerLayout Create(double windowStartSeconds, double windowEndSeconds, double dataLeft, double dataRight, int maximumTickCount, WaveformTimeAxisContext timeAxis)
    {
        ArgumentNullException.ThrowIfNull(timeAxis);
        // Any invalid window, data span or tick count below two returns the shared Empty layout,
        // whose lack of ticks makes TryMapPointer fail.
        if (!double.IsFinite(windowStartSeconds) || !double.IsFinite(windowEndSeconds) || windowEndSeconds <= windowStartSeconds
            || !double.IsFinite(dataLeft) || !double.IsFinite(dataRight) || dataRight <= dataLeft || maximumTickCount < 2)
        {
            return Empty;
        }

        var duration = windowEndSeconds - windowStartSeconds;
        var betweenTicks = duration / Math.Max(1, maximumTickCount - 1);
        // Example: a 0–10 s window with six ticks gives betweenTicks 2, a scale of 1 and
        // normalized 2, so the step is 2 and ticks fall at 0, 2, 4, 6, 8 and 10.
        var scale = Math.Pow(10, Math.Floor(Math.Log10(betweenTicks)));
        var normalized = betweenTicks / scale;
        // Normalized lies in [1, 10), so the trailing 10 lets First find a match.
        var step = NiceMultipliers.First(value => value >= normalized) * scale;
        var firstTickIndex = Math.Ceiling(windowStartSeconds / step);
        var lastTickIndex = Math.Floor(windowEndSeconds / step);
        var ticks = new List<WaveformTimeTick>(maximumTickCount);

        // The count check caps the ticks at maximumTickCount even if more multiples fit.
        for (var tickIndex = firstTickIndex; tickIndex <= lastTickIndex && ticks.Count < maximumTickCount; tickIndex++)
        {
            var time = tickIndex * step;
            var windowFraction = (time - windowStartSeconds) / duration;
            var renderedX = dataLeft + windowFraction * (dataRight - dataLeft);
            // Times before zero get the label for zero, while the tick keeps its real time.
            ticks.Add(new WaveformTimeTick(time, renderedX, timeAxis.Format(Math.Max(0, time))));
        }

        return new WaveformTimeRulerLayout(windowStartSeconds, windowEndSeconds, dataLeft, dataRight, ticks);
    }

    public bool TryMapPointer(double x, out double timeSeconds)
    {
        timeSeconds = double.NaN;
        // Refuses pointers outside the data span, as well as any layout without ticks.
        if (Ticks.Count == 0 || !double.IsFinite(x) || x < DataLeft || x > DataRight)
        {
            return false;
        }

        var fraction = (x - DataLeft) / DataWidth;
        timeSeconds = WindowStartSeconds + fraction * (WindowEndSeconds - WindowStartSeconds);
        return double.IsFinite(timeSeconds);
    }
}
