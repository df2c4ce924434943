namespace EDFStudio.App.Export;

/// <summary>
/// Raised by the frequency analysis pane when the user asks to export the active spectrum; the
/// host that handles it performs the export.
/// </summary>
public sealed class FrequencyAnalysisExportRequest : EventArgs
{
}
