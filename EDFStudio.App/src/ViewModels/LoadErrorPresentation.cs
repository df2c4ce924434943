/*
 * Turns a shared file-loading failure into an open-failed document presentation. The title and
 * recovery advice come from the diagnostic kind. The user message falls back to a generic sentence
 * when the error gives none. A technical detail block is built for diagnostics. Paths are reduced
 * to the bare file name before they reach any presentation, and Warning applies the same reduction
 * to other messages.
 */
using System.IO;
using System.Text;
using EDFStudio.App.Services;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Maps shared load diagnostics to bounded, user-safe document presentation models.
/// Host-neutral and testable; raw exception text stays in diagnostic experience.
/// </summary>
public static class LoadErrorPresentation
{
    /// <summary>
    /// Throws for a null error, but a null or blank path is allowed and simply yields no file name.
    /// </summary>
    public static DocumentPresentation Map(FileLoadingError error, string? filePath)
    {
        ArgumentNullException.ThrowIfNull(error);

        // Passes only the last path segment onward, so directory names never appear in the title,
        // detail or file-name field.
        var fileName = SafeFileName(filePath);
        var (title, recovery) = TitleAndRecovery(error.DiagnosticKind);
        var userMessage = string.IsNullOrWhiteSpace(error.UserMessage)
            ? "The recording could not be opened."
            : error.UserMessage;

        return DocumentPresentation.OpenFailed(
            title,
            userMessage,
            recovery,
            TechnicalDetail(error, fileName),
            fileName);
    }

    /// <summary>
    /// Forwards the message and optional technical detail unchanged and shortens only the path.
    /// </summary>
    public static DocumentPresentation Warning(string message, string? filePath, string? technicalDetail = null) =>
        DocumentPresentation.Warning(message, SafeFileName(filePath), technicalDetail);

    /// <summary>
    /// Diagnostic kinds without a case of their own get the generic title and a retry hint.
    /// </summary>
    private static (string Title, string Recovery) TitleAndRecovery(EdfDiagnosticKind kind) => kind switch
    {
        EdfDiagnosticKind.UnsupportedFormat => (
            "Unsupported file format",
            "Confirm the file is a supported EDF/EDF+/BDF/BDF+ recording, or open a different file."),
        EdfDiagnosticKind.InvalidHeader => (
            "Malformed recording header",
            "Check whether the file is complete and not truncated, then retry — or open a different file."),
        EdfDiagnosticKind.SampleRead => (
            "Could not read recording data",
            "The file may be truncated or malformed. Retry, or open a different file."),
        EdfDiagnosticKind.AnnotationParse => (
            "Could not read annotations",
            "The annotation data appears malformed. Retry, or open a different file."),
        EdfDiagnosticKind.FileNotFound => (
            "File not found",
            "Confirm the file still exists and has not been moved, then retry — or open a different file."),
        EdfDiagnosticKind.FileAccess => (
            "File is not accessible",
            "Confirm you have permission to read the file and that it is not open in another program, then retry."),
        _ => (
            "Could not open the recording",
            "Retry opening the file, or open a different file.")
    };

    /// <summary>Bounded diagnostic-only text for Diagnostics Mode expanders.</summary>
    private static string? TechnicalDetail(FileLoadingError error, string? fileName)
    {
        // Builds newline-separated lines that always start with the Diagnostic line, so the result
        // is never null despite the nullable return type. The outer exception contributes only its
        // type name, while an inner exception adds its type and message. For example, a missing
        // file with no exception gives "Diagnostic: FileNotFound\nFile: a.edf".
        var sb = new StringBuilder();
        sb.Append("Diagnostic: ").Append(error.DiagnosticKind);

        if (error.Exception is not null)
            sb.Append("\nException: ").Append(error.Exception.GetType().Name);

        if (!string.IsNullOrWhiteSpace(error.DiagnosticMessage))
            sb.Append("\nDetail: ").Append(error.DiagnosticMessage);

        var inner = error.Exception?.InnerException;
        if (inner is not null)
            sb.Append("\nInner: ").Append(inner.GetType().Name).Append(": ").Append(inner.Message);

        if (!string.IsNullOrWhiteSpace(fileName))
            sb.Append("\nFile: ").Append(fileName);

        return sb.ToString();
    }

    /// <summary>
    /// Path.GetFileName turns "C:\data\a.edf" into "a.edf". Blank input yields null instead of an
    /// empty name.
    /// </summary>
    private static string? SafeFileName(string? filePath) =>
        string.IsNullOrWhiteSpace(filePath) ? null : Path.GetFileName(filePath);
}
