using System.Collections.ObjectModel;

namespace EDFStudio.Rendering;

/// <summary>
/// One subplot row with its own label and time axis. Amplitudes deliberately
/// keep their native units: no normalization or overlay is applied.
/// </summary>
public sealed class WaveformLayoutRow
{
    /// <summary>
    /// Rows are created only through the layout factory.
    /// </summary>
    internal WaveformLayoutRow(WaveformSeries series, bool showsTimeAxis)
    {
        Series = series;
        ShowsTimeAxis = showsTimeAxis;
    }
    public WaveformSeries Series { get; }
    public int ChannelIndex => Series.ChannelIndex;
    public string ChannelLabel => Series.ChannelLabel;
    public string PhysicalDimension => Series.PhysicalDimension;
    public bool HasUnit => Series.HasUnit;
    /// <summary>
    /// The amplitude axis shows the series display label, not the bare channel label.
    /// </summary>
    public string AmplitudeAxisLabel => Series.DisplayLabel;
    public bool ShowsTimeAxis { get; }
}

/// <summary>
/// A pure layout snapshot: rows bound to one shared X range and one retained
/// time window. The workspace supplies the active document state;
/// this type neither owns nor mutates it.
/// </summary>
public sealed class WaveformLayout
{
    public IReadOnlyList<WaveformLayoutRow> Rows { get; }
    public double SharedXMin { get; }
    public double SharedXMax { get; }
    public int RowCount => Rows.Count;
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>
    /// Instances come only from the FromSeries factories, which validate the bounds first.
    /// </summary>
    private WaveformLayout(
        double sharedXMin,
        double sharedXMax,
        IReadOnlyList<WaveformLayoutRow> rows)
    {
        SharedXMin = sharedXMin;
        SharedXMax = sharedXMax;
        Rows = rows;
    }

    // Fallback bounds used when the series provide no usable range so the
    // surface still has a coherent time axis.
    internal const double FallbackXMin = 0.0;
    /// <summary>
    /// Used whenever no series contributes a non-degenerate range, so SharedXMax is always greater
    /// than SharedXMin.
    /// </summary>
    internal const double FallbackXMax = 1.0;

    /// <summary>
    /// Builds a layout whose shared X range spans every given series: the
    /// earliest first sample to the latest last sample.
    /// </summary>
    public static WaveformLayout FromSeries(IReadOnlyList<WaveformSeries> series)
    {
        ArgumentNullException.ThrowIfNull(series);
        // Empty shared bounds are Infinity; treat them as "no range yet".
        var start = double.PositiveInfinity;
        var end = double.NegativeInfinity;
        // Only the first and last samples are read, which assumes each series' X values are in
        // ascending order.
        foreach (var s in series)
        {
            ArgumentNullException.ThrowIfNull(s);
            // Empty series still get a row but do not affect the shared range.
            if (s.Length == 0)
            {
                continue;
            }
            var firstX = s.Xs[0];
            var lastX = s.Xs[s.Length - 1];
            if (firstX < start)
            {
                start = firstX;
            }
            if (lastX > end)
            {
                end = lastX;
            }
        }
        double sharedXMin;
        double sharedXMax;
        // Covers no series, only empty series, and a single sample or identical first and last X,
        // where end equals start.
        if (double.IsInfinity(start) || double.IsInfinity(end) || end <= start)
        {
            sharedXMin = FallbackXMin;
            sharedXMax = FallbackXMax;
        }
        else
        {
            sharedXMin = start;
            sharedXMax = end;
        }
        return Create(series, sharedXMin, sharedXMax);
    }

    /// <summary>
    /// Builds a layout whose shared X range is the caller-supplied explicit
    /// retained window, independent of the series' own data range, so the
    /// time axis reflects the navigation-owned window rather than the data extent.
    /// </summary>
    public static WaveformLayout FromSeries(
        IReadOnlyList<WaveformSeries> series,
        double sharedXMin,
        double sharedXMax)
    {
        ArgumentNullException.ThrowIfNull(series);
        if (!double.IsFinite(sharedXMin))
        {
            throw new ArgumentException("The shared X minimum must be finite.", nameof(sharedXMin));
        }
        if (!double.IsFinite(sharedXMax))
        {
            throw new ArgumentException("The shared X maximum must be finite.", nameof(sharedXMax));
        }
        // Equal bounds are rejected, so every layout has a nonzero time span.
        if (sharedXMax <= sharedXMin)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sharedXMax),
                sharedXMax,
                "The shared X maximum must be greater than the minimum.");
        }
        // Null entries are rejected up front, matching the data-range overload, before any rows
        // are built.
        foreach (var item in series)
        {
            ArgumentNullException.ThrowIfNull(item);
        }
        return Create(series, sharedXMin, sharedXMax);
    }

    private static WaveformLayout Create(
        IReadOnlyList<WaveformSeries> series,
        double sharedXMin,
        double sharedXMax)
    {
        var rows = new List<WaveformLayoutRow>(series.Count);
        for (var index = 0; index < series.Count; index++)
        {
            // No row currently shows its own time axis; every row is built with it off.
            rows.Add(new WaveformLayoutRow(series[index], showsTimeAxis: false));
        }
        return new WaveformLayout(
            sharedXMin,
            sharedXMax,
            new ReadOnlyCollection<WaveformLayoutRow>(rows));
    }
}
