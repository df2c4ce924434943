using EDFStudio.App.Export;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Projects the measurement results into measurement CSV rows: the rows of the copied table
/// (<see cref="MeasurementResultsFormatter.BuildTsv"/>), in its order and full precision, with the
/// region bounds on region rows and each row's status.
/// </summary>
public static class MeasurementResultsExportProjection
{
    private const string Resolved = "resolved";

    public static IReadOnlyList<MeasurementCsvRow> Project(MeasurementResultsState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        RegionStatisticsState region = state.RegionStatistics;
        bool hasRegion = region.Kind == RegionStatisticsKind.Resolved;
        string regionStart = hasRegion ? NumericPresentationPolicy.FullPrecision(region.RegionStartSeconds) : string.Empty;
        string regionEnd = hasRegion ? NumericPresentationPolicy.FullPrecision(region.RegionEndSeconds) : string.Empty;

        // The table's first line is its header; every other line is one result with the columns
        // Document, Section, Channel, Metric, Value, Unit, Context. An unavailable channel is a
        // "Status" row whose value names its status.
        return MeasurementResultsFormatter.BuildTsv(state)
            .Split('\n')
            .Skip(1)
            .Select(line => line.Split('\t'))
            .Select(field =>
            {
                bool isRegion = field[1] == MeasurementResultsFormatter.RegionSection;
                return new MeasurementCsvRow(
                    field[1],
                    field[2],
                    field[3],
                    field[4],
                    field[5],
                    isRegion ? regionStart : string.Empty,
                    isRegion ? regionEnd : string.Empty,
                    field[3] == "Status" ? field[4] : Resolved,
                    field[6]);
            })
            .ToList();
    }

    /// <summary>True when the section has at least one resolved result to export.</summary>
    public static bool SectionHasResolvedResult(MeasurementResultsState state, string section) =>
        Project(state).Any(row => row.Status == Resolved && string.Equals(row.Section, section, StringComparison.Ordinal));
}
