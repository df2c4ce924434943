/*
 * Derives row layout settings from the viewport size. The width left after the label gutter and
 * the minimum numeric axis gutter sets the time tick count. Row height sets the amplitude tick
 * count, and both together decide the minor grid.
 */
namespace EDFStudio.Rendering;

public sealed record WaveformRowPresentationPolicy(
    double LabelGutterWidth,
    double NumericAxisGutterWidth,
    int MaximumTimeTickCount,
    int MaximumAmplitudeTickCount,
    bool ShowMinorGrid)
{
    public const double FixedLabelGutterWidth = 104d;
    public const double MinimumNumericAxisGutterWidth = 52d;
    private const double TimeTickTargetWidth = 105d;
    private const double AmplitudeTickTargetHeight = 42d;

    public double MinimumLeftGutterWidth => LabelGutterWidth + NumericAxisGutterWidth;

    public static WaveformRowPresentationPolicy ForSize(double availableWidth, double rowHeight) =>
        ForSize(availableWidth, rowHeight, FixedLabelGutterWidth);

    public static WaveformRowPresentationPolicy ForSize(
        double availableWidth,
        double rowHeight,
        double labelGutterWidth)
    {
        // NaN, infinities and negative values are rejected. Zero is allowed and yields the minimum
        // tick counts.
        if (!double.IsFinite(availableWidth) || availableWidth < 0)
            throw new ArgumentOutOfRangeException(nameof(availableWidth), availableWidth, "Available width must be finite and non-negative.");

        if (!double.IsFinite(rowHeight) || rowHeight < 0)
            throw new ArgumentOutOfRangeException(nameof(rowHeight), rowHeight, "Row height must be finite and non-negative.");

        if (!double.IsFinite(labelGutterWidth) || labelGutterWidth < 0)
            throw new ArgumentOutOfRangeException(nameof(labelGutterWidth), labelGutterWidth, "Label gutter width must be finite and non-negative.");

        var plotWidth = Math.Max(0, availableWidth - labelGutterWidth - MinimumNumericAxisGutterWidth);
        // Example with the default gutter and an available width of 1000: plotWidth is 1000 − 104
        // − 52 = 844, floor(844 / 105) = 8, and adding one gives 9 ticks, inside the 2 to 12
        // range.
        var maximumTimeTicks = Math.Clamp((int)Math.Floor(plotWidth / TimeTickTargetWidth) + 1, 2, 12);
        // A row height of 100 gives floor(2.38) = 2. A height of 0 is clamped up to 2.
        var maximumAmplitudeTicks = Math.Clamp((int)Math.Floor(rowHeight / AmplitudeTickTargetHeight), 2, 8);
        // Both thresholds must hold. A plot width of 844 with a row height of 200 shows the minor
        // grid.
        var showMinor = plotWidth >= 720 && rowHeight >= 180;

        return new WaveformRowPresentationPolicy(
            labelGutterWidth,
            MinimumNumericAxisGutterWidth,
            maximumTimeTicks,
            maximumAmplitudeTicks,
            showMinor);
    }
}
