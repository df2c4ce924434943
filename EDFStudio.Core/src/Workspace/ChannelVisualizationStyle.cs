namespace EDFStudio.Core.Workspace;

/// <summary>
/// How one channel trace is drawn: display type, colour, line width and point size. Widths and
/// sizes are device-independent; the renderer scales them to pixels. Equal values compare equal,
/// so setting the style already in effect is no change.
/// </summary>
public sealed record ChannelVisualizationStyle
{
    /// <summary>
    /// Line width and point size bounds, the same ranges the settings preview draws with.
    /// </summary>
    private const double MinimumLineWidth = 0.5;
    private const double MaximumLineWidth = 8;
    private const double MinimumPointSize = 1;
    private const double MaximumPointSize = 24;

    /// <exception cref="ArgumentOutOfRangeException">The display type is not defined, or the line width or point size is not finite or lies outside its bounds.</exception>
    public ChannelVisualizationStyle(
        ChannelDisplayType displayType,
        ChannelTraceColor color,
        double lineWidth,
        double pointSize)
    {
        if (!Enum.IsDefined(displayType))
            throw new ArgumentOutOfRangeException(nameof(displayType), displayType, "Unknown display type.");
        // NaN fails both comparisons, so finiteness is tested first.
        if (!double.IsFinite(lineWidth) || lineWidth < MinimumLineWidth || lineWidth > MaximumLineWidth)
            throw new ArgumentOutOfRangeException(nameof(lineWidth), lineWidth, $"Line width must lie between {MinimumLineWidth} and {MaximumLineWidth}.");
        if (!double.IsFinite(pointSize) || pointSize < MinimumPointSize || pointSize > MaximumPointSize)
            throw new ArgumentOutOfRangeException(nameof(pointSize), pointSize, $"Point size must lie between {MinimumPointSize} and {MaximumPointSize}.");
        DisplayType = displayType;
        Color = color;
        LineWidth = lineWidth;
        PointSize = pointSize;
    }

    /// <summary>
    /// The style of a channel with no stored style: a line in the series colour, 2 wide with
    /// 5-sized points, as the renderer drew traces before styles existed.
    /// </summary>
    public static ChannelVisualizationStyle Default { get; } = new(ChannelDisplayType.Line, ChannelTraceColor.Default, 2, 5);

    public ChannelDisplayType DisplayType { get; }

    public ChannelTraceColor Color { get; }

    public double LineWidth { get; }

    public double PointSize { get; }

    public bool UsesDefaultColor => !Color.IsCustom;

    public bool IsDefault => this == Default;
}
