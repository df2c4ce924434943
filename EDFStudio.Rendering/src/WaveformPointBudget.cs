namespace EDFStudio.Rendering;

/// <summary>
/// Pixel-derived point budgets for waveform rendering. The budget is computed only from the
/// live viewport width, never measured by layout and never fed back into it (a
/// layout→budget→layout loop would be unstable).
/// </summary>
public static class WaveformPointBudget
{
    public const double ExtremaPerPixel = 2.0;

    public const int MinBudget = 64;

    public const int MaxBudget = 20000;

    public const int DefaultBudget = 2000;

    public static int FromViewportWidth(double widthDip)
    {
        // A collapsed, unmeasured or non-finite width falls back to the default budget instead of
        // zero points.
        if (double.IsNaN(widthDip) || double.IsInfinity(widthDip) || widthDip <= 0)
        {
            return DefaultBudget;
        }

        // Two extrema (min and max) per device-independent pixel, e.g. 800 DIP gives 1600 points;
        // 10 DIP gives 20, raised to 64; 15000 DIP gives 30000, capped at 20000.
        return Math.Clamp((int)Math.Round(widthDip * ExtremaPerPixel, MidpointRounding.AwayFromZero), MinBudget, MaxBudget);
    }
}
