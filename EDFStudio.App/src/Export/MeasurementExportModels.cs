namespace EDFStudio.App.Export;

/// <summary>
/// One measurement result row as exported to CSV and shown in the report's measurement table. All
/// values are already formatted text.
/// </summary>
public sealed record MeasurementCsvRow(
    string Section,
    string Channel,
    string Metric,
    string Value,
    string Unit,
    string RegionStartSeconds,
    string RegionEndSeconds,
    string Status,
    string Context);

/// <summary>
/// A request from the measurements pane to export result rows; <see cref="Scope"/> is
/// <c>"all"</c> or <c>"selected"</c>.
/// </summary>
public sealed class MeasurementExportRequest : EventArgs
{
    public MeasurementExportRequest(IReadOnlyList<MeasurementCsvRow> rows, string scope)
    {
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    public IReadOnlyList<MeasurementCsvRow> Rows { get; }

    public string Scope { get; }
}
