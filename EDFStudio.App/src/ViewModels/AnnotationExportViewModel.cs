namespace EDFStudio.App.ViewModels;

/// <summary>
/// Scope of an annotation export over the identified/filterable annotation
/// rows.
/// </summary>
public enum AnnotationExportScope
{
    /// <summary>
    /// All is first, so default(AnnotationExportScope) exports every row.
    /// </summary>
    All,
    Filtered,
    Selected
}

/// <summary>Which annotation source/creation provenance an export or filter covers.</summary>
public enum AnnotationExportProvenance
{
    /// <summary>
    /// Both is first, so the default covers recording and user annotations together.
    /// </summary>
    Both,
    RecordingOnly,
    UserOnly
}
