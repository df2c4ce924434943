/*
 * Exports annotation rows to a CSV file by opening an output session on the destination with
 * overwrite allowed. It then streams a header and one formatted line per row through a UTF-8
 * writer, and publishes the session once every line is flushed. ExportAsync drives the loop,
 * FormatRow turns one row into six comma-joined fields, and Escape quotes a text field only when
 * it holds a comma, quote or line break. Progress is reported every 128 rows, at the last row, and
 * once more after publishing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;

namespace EDFStudio.App.Services;

/// <summary>
/// Writes <see cref="AnnotationExportRow"/> rows as RFC 4180 CSV. The loop
/// here is plain escaping and writing.
/// </summary>
public sealed class AnnotationCsvExporter : IAnnotationCsvExporter
{
    /// <summary>
    /// Column order here must stay in step with the field order built in FormatRow.
    /// </summary>
    public const string Header = "identity,onset_seconds,duration_seconds,event_kind,text,provenance";

    /// <summary>
    /// For 300 rows, progress is reported at 128, 256 and 300, then 300 again after publishing.
    /// </summary>
    private const int ProgressBatchRows = 128;

    public async Task<AnnotationExportResult> ExportAsync(
        string destinationPath,
        IReadOnlyList<AnnotationExportRow> rows,
        IProgress<AnnotationExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(rows);
        cancellationToken.ThrowIfCancellationRequested();

        AtomicFileExportDestination destination = new(
            new ExportDestinationRequest(destinationPath, ExportOverwritePolicy.Overwrite));
        await using IExportOutputSession session = await destination.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // leaveOpen keeps the session's stream alive when the writer is disposed, so the session
        // still owns it for publishing and its own disposal.
        await using StreamWriter writer = new(
            session.Stream, ExportFormatting.Utf8WithoutBom, bufferSize: 65536, leaveOpen: true);

        await writer.WriteLineAsync(Header.AsMemory(), cancellationToken);
        for (int i = 0; i < rows.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await writer.WriteLineAsync(FormatRow(rows[i]).AsMemory(), cancellationToken);
            int completed = i + 1;
            if (completed % ProgressBatchRows == 0 || completed == rows.Count)
                progress?.Report(new AnnotationExportProgress(completed, rows.Count));
        }

        // Buffered lines must reach the session stream before publishing, or the tail of the file
        // could be missing.
        await writer.FlushAsync(cancellationToken);
        await session.PublishAsync(cancellationToken).ConfigureAwait(false);
        // This last report comes only after publishing succeeded, and for zero rows it is the only
        // report.
        progress?.Report(new AnnotationExportProgress(rows.Count, rows.Count));
        return new AnnotationExportResult(rows.Count);
    }

    internal static string FormatRow(AnnotationExportRow row)
    {
        // The "R" format with the invariant culture round-trips doubles and always uses '.' as the
        // decimal mark, so a culture's comma decimal mark cannot split a field.
        return string.Join(',',
            Escape(row.StableIdentity),
            row.OnsetSeconds.ToString("R", CultureInfo.InvariantCulture),
            row.DurationSeconds.ToString("R", CultureInfo.InvariantCulture),
            row.IsDurationEvent ? "duration" : "point",
            Escape(row.Text),
            row.IsUserAnnotation ? "user" : "recording");
    }

    private static string Escape(string value)
    {
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0)
            return value;

        // Example: a"b,c becomes "a""b,c", with the inner quote doubled and the whole value
        // wrapped.
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
