namespace EDFStudio.App.ViewModels;

/// <summary>One annotation as written to the annotation CSV and the report's annotation table.</summary>
public sealed record AnnotationExportRow(
    string StableIdentity,
    double OnsetSeconds,
    double DurationSeconds,
    bool IsDurationEvent,
    string Text,
    bool IsUserAnnotation);

/// <summary>Builds the annotation snapshot an export or report receives from the browser's lists.</summary>
public static class AnnotationExportProjector
{
    /// <summary>
    /// Takes the list the scope names, keeps the annotations of the chosen provenance in their
    /// given order, and copies each into an export row.
    /// </summary>
    public static IReadOnlyList<AnnotationExportRow> CreateSnapshot(
        AnnotationExportScope scope,
        AnnotationExportProvenance provenance,
        IReadOnlyList<AnnotationBrowserItem> all,
        IReadOnlyList<AnnotationBrowserItem> filtered,
        IReadOnlyList<AnnotationBrowserItem> selected)
    {
        IReadOnlyList<AnnotationBrowserItem> source = scope switch
        {
            AnnotationExportScope.Filtered => filtered,
            AnnotationExportScope.Selected => selected,
            _ => all
        };
        ArgumentNullException.ThrowIfNull(source);

        return source
            .Where(item => provenance switch
            {
                AnnotationExportProvenance.RecordingOnly => !item.IsUserAnnotation,
                AnnotationExportProvenance.UserOnly => item.IsUserAnnotation,
                _ => true
            })
            .Select(item => new AnnotationExportRow(
                item.StableIdentity,
                item.OnsetSeconds,
                item.DurationSeconds,
                item.Overlay.IsDurationEvent,
                item.Text,
                item.IsUserAnnotation))
            .ToList();
    }
}
