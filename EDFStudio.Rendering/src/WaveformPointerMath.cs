/*
 * Maps a pointer position in window time and a pointer value in plot units back onto the visible
 * window. It returns false, with NaN out, when the input is non-finite, when the window or range
 * is empty or inverted, or when the point lies more than 2% beyond an edge. Points it accepts are
 * clamped onto the edge.
 */
namespace EDFStudio.Rendering;

/// <summary>
/// Converts UI pointer coordinates to window fractions and amplitudes for interaction.
/// Outputs are in [0, 1] (fraction) or plot-range units (amplitude). A small tolerance
/// accepts coordinates slightly beyond the edges and clamps them.
/// </summary>
public static class WaveformPointerMath
{
    /// <summary>
    /// This is relative slack: 2% of the window duration for fractions and 2% of the amplitude span
    /// for amplitudes.
    /// </summary>
    public const double EdgeTolerance = 0.02;

    public static bool TryNormalizeFraction(
        double coordinateX,
        double windowStartSeconds,
        double windowEndSeconds,
        out double fraction)
    {
        fraction = double.NaN;
        double windowDuration = windowEndSeconds - windowStartSeconds;
        if (double.IsNaN(windowDuration) || double.IsInfinity(windowDuration) || windowDuration <= 0)
        {
            return false;
        }

        if (double.IsNaN(coordinateX) || double.IsInfinity(coordinateX))
        {
            return false;
        }

        // For a window of 10–20 s, x = 20.15 gives 1.015, which is accepted and clamped to 1; x =
        // 20.3 gives 1.03 and is rejected.
        double rawFraction = (coordinateX - windowStartSeconds) / windowDuration;
        if (rawFraction < -EdgeTolerance || rawFraction > 1.0 + EdgeTolerance)
        {
            return false;
        }

        fraction = Math.Clamp(rawFraction, 0.0, 1.0);
        return true;
    }

    public static bool TryClampAmplitude(
        double coordinateY,
        double rangeMinimum,
        double rangeMaximum,
        out double amplitude)
    {
        amplitude = double.NaN;
        double span = rangeMaximum - rangeMinimum;
        if (!double.IsFinite(coordinateY) || !double.IsFinite(span) || span <= 0)
        {
            return false;
        }

        // For a range of -100..100 the tolerance is 4, so y = 103 clamps to 100 and y = 105 fails.
        double tolerance = span * EdgeTolerance;
        if (coordinateY < rangeMinimum - tolerance || coordinateY > rangeMaximum + tolerance)
        {
            return false;
        }

        amplitude = Math.Clamp(coordinateY, rangeMinimum, rangeMaximum);
        return true;
    }
}
