/*
 * Computes a row's amplitude range either from its stored override or as the union of the
 * per-series ranges that ChannelScaleMapper yields, so every trace of a row fits one axis.
 */
using EDFStudio.Core.Scale;

namespace EDFStudio.Rendering;

/// <summary>
/// Resolves one presentation row's effective amplitude range. A stored range is used as is;
/// otherwise the automatic range covers the mapped ranges of the row's series.
/// </summary>
public static class WaveformPresentationRangeResolver
{
    public static AmplitudeRange Resolve(WaveformPresentationSeriesRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return row.EffectiveRange ?? ResolveAutomatic(row);
    }

    public static AmplitudeRange ResolveAutomatic(WaveformPresentationSeriesRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Starting at these empty-union bounds lets the first series set both; a row with no
        // series leaves them at +infinity and -infinity.
        double minimum = double.PositiveInfinity;
        double maximum = double.NegativeInfinity;
        foreach (WaveformSeries series in row.Series)
        {
            (double seriesMin, double seriesMax) = MapRange(series);
            minimum = Math.Min(minimum, seriesMin);
            maximum = Math.Max(maximum, seriesMax);
        }

        if (AmplitudeRange.TryCreate(minimum, maximum, out AmplitudeRange range))
        {
            return range;
        }

        // Bounds that TryCreate rejects, such as those an empty row leaves, fall back to [-1, 1].
        if (AmplitudeRange.TryCreate(-1.0, 1.0, out AmplitudeRange fallback))
        {
            return fallback;
        }

        throw new InvalidOperationException("The deterministic amplitude fallback range is invalid.");
    }

    private static (double Min, double Max) MapRange(WaveformSeries series)
    {
        ChannelScalePresentation p = ChannelScaleMapper.Map(series);
        return (p.RangeMin, p.RangeMax);
    }
}
