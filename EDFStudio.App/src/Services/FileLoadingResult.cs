/*
 * Holds the result of loading a recording: a document, a user-facing error with optional
 * diagnostics, or a cancellation flag. Success depends only on whether Result is set.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Services;

public class FileLoadingResult
{
    public required RecordingDocument Document { get; init; }
}

public sealed class FileLoadingError
{
    public required string UserMessage { get; init; }
    public EdfDiagnosticKind DiagnosticKind { get; init; }
    public string? DiagnosticMessage { get; init; }
    public Exception? Exception { get; init; }
}

public sealed class FileLoadingOutcome
{
    public FileLoadingResult? Result { get; init; }
    public FileLoadingError? Error { get; init; }
    public bool Canceled { get; init; }
    public bool Success => Result is not null;
}
