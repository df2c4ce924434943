namespace EDFStudio.App.ViewModels;

/// <summary>
/// What a document tab shows in place of its waveform: an open failure or a warning, with the bare
/// file name and optional diagnostic detail.
/// </summary>
public sealed record DocumentPresentation(
    PresentationStateKind Kind,
    string Title,
    string Message,
    string? Recovery,
    string? TechnicalDetail,
    string? FileName)
{
    public static DocumentPresentation OpenFailed(
        string title, string userMessage, string recovery, string? technicalDetail, string? fileName) =>
        new(PresentationStateKind.OpenFailed, title, userMessage, recovery, technicalDetail, fileName);

    public static DocumentPresentation Warning(string message, string? fileName, string? technicalDetail) =>
        new(PresentationStateKind.Warning, "Warning", message, null, technicalDetail, fileName);
}
