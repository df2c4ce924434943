namespace EDFStudio.App.Services;

/// <summary>Rows written so far out of the rows to write.</summary>
public sealed record AnnotationExportProgress(int Completed, int Total);

/// <summary>The number of annotation rows an export wrote.</summary>
public sealed record AnnotationExportResult(int Rows);
