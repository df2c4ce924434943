/*
 * Writes the header row, then the given measurement rows in order through CsvExportWriter,
 * reporting determinate progress per row and returning the number of data rows written.
 */
namespace EDFStudio.App.Export;

/// <summary>
/// Measurement results CSV (<c>measurement-csv</c>): one row per projected
/// <see cref="MeasurementCsvRow"/>, in the order given.
/// </summary>
public sealed class MeasurementCsvExporter : IExporter
{
    public const string Header = "section,channel,metric,value,unit,region_start_seconds,region_end_seconds,status,context";

    private readonly IReadOnlyList<MeasurementCsvRow> _rows;

    public MeasurementCsvExporter(IReadOnlyList<MeasurementCsvRow> rows)
    {
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
    }

    public ExportKind Kind => new("measurement-csv");

    public async Task<long> WriteAsync(Stream output, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(progress);

        await using var csv = new CsvExportWriter(output);
        // The header fields contain no commas or quotes, so splitting the constant yields plain
        // unquoted fields.
        await csv.WriteRowAsync(cancellationToken, Header.Split(','));
        long written = 0;
        foreach (var row in _rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await csv.WriteRowAsync(
                cancellationToken,
                row.Section, row.Channel, row.Metric, row.Value, row.Unit,
                row.RegionStartSeconds, row.RegionEndSeconds, row.Status, row.Context);
            // The total is the row count. For 3 rows the reports are 1/3, 2/3 and 3/3. The header
            // is not counted in progress or in the returned value.
            progress.Report(ExportProgress.Determinate(++written, _rows.Count));
        }

        // Flushed before the writer is disposed. The writer leaves the session's stream open for
        // publishing.
        await csv.FlushAsync(cancellationToken);
        return written;
    }
}
