/*
 * Declares an asynchronous, cancellable CSV export of prepared annotation rows to a destination
 * path, with progress reporting.
 */
using EDFStudio.App.ViewModels;

namespace EDFStudio.App.Services;

public interface IAnnotationCsvExporter
{
    Task<AnnotationExportResult> ExportAsync(
        string destinationPath,
        IReadOnlyList<AnnotationExportRow> rows,
        IProgress<AnnotationExportProgress> progress,
        CancellationToken cancellationToken);
}
