using System.Linq;
using EDFStudio.Core.Scale;

namespace EDFStudio.Rendering;

/// <summary>Builds an inline calibration from resolved presentation rows.</summary>
public static class ChartCalibrationPresenter
{
    public static ChartCalibration ForRow(
        WaveformPresentationSeriesRow row,
        string chartName = "")
    {
        ArgumentNullException.ThrowIfNull(row);
        var state = Classify(row.Presentation.IsGroup, row.Presentation.ScaleSetting.Mode);
        // The unit is resolved across every series of the row, so one unlabelled or differing
        // series turns the row to mixed units.
        var (unit, isPhysical) = ResolveUnit(row.Series.Select(static series =>
            series.PhysicalDimension));
        var effectiveRange = WaveformPresentationRangeResolver.Resolve(row);
        return new ChartCalibration(chartName, state, effectiveRange, unit, isPhysical);
    }

    /// <summary>
    /// Builds the calibration for the <b>active chart</b>: one effective range for the
    /// chart as a whole (the shared group range for a multi-signal panel, so one inline
    /// calibration serves it). The chart's own name rides along for its labels.
    /// </summary>
    public static ChartCalibration ForActiveChart(
        string chartName,
        ChannelScaleSetting setting,
        bool isGroup,
        AmplitudeRange effectiveRange,
        IEnumerable<string> memberUnits)
    {
        ArgumentNullException.ThrowIfNull(setting);
        ArgumentNullException.ThrowIfNull(memberUnits);
        var state = Classify(isGroup, setting.Mode);
        var (unit, isPhysical) = ResolveUnit(memberUnits);
        return new ChartCalibration(chartName, state, effectiveRange, unit, isPhysical);
    }

    /// <summary>
    /// Builds an automatic calibration from a single series: its effective range when
    /// one is set, otherwise its own data envelope.
    /// </summary>
    public static ChartCalibration ForSeries(
        WaveformSeries series,
        string chartName = "")
    {
        ArgumentNullException.ThrowIfNull(series);
        // A set effective range wins, yet the state is always reported as automatic here.
        AmplitudeRange range = series.EffectiveRange ?? AutomaticRange(series);
        var (unit, isPhysical) = ResolveUnit([series.PhysicalDimension]);
        return new ChartCalibration(chartName, ChartCalibrationState.Automatic, range, unit, isPhysical);
    }

    /// <summary>
    /// The range a series actually draws when it has no effective range: its own
    /// mapped data envelope, falling back to -1 … 1 when that envelope is not a
    /// valid range.
    /// </summary>
    private static AmplitudeRange AutomaticRange(WaveformSeries series)
    {
        var map = ChannelScaleMapper.Map(series);
        return AmplitudeRange.TryCreate(map.RangeMin, map.RangeMax, out var range)
            ? range
            : AmplitudeRange.TryCreate(-1, 1, out var fallback) ? fallback : default;
    }

    /// <summary>
    /// Group membership outranks the mode: a shared panel reads as shared by unit even if its
    /// setting is manual.
    /// </summary>
    private static ChartCalibrationState Classify(bool isGroup, AmplitudeScaleMode mode) =>
        isGroup
        ? ChartCalibrationState.SharedByUnit
        : mode == AmplitudeScaleMode.Manual
            ? ChartCalibrationState.Manual
            : ChartCalibrationState.Automatic;

    private static (string Unit, bool IsPhysical) ResolveUnit(IEnumerable<string> units)
    {
        var normalized = units.Select(static unit => (unit ?? string.Empty).Trim()).ToList();
        var nonEmpty = normalized
            .Where(static unit => unit.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // No member declares a unit; the label still counts as physical.
        if (nonEmpty.Count == 0)
            return ("unit not specified", IsPhysical: true);

        // A blank unit among named ones also reads as mixed, since that member's scale cannot be
        // labelled. Units differing only in letter case count as one.
        if (nonEmpty.Count > 1 || normalized.Any(static unit => unit.Length == 0))
            return ("mixed units", IsPhysical: false);

        return (nonEmpty[0], IsPhysical: true);
    }
}
