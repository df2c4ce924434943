/*
 * Exception thrown when loading an EDF recording fails. It carries a diagnostic kind, plus an
 * optional user-facing message and file path that callers can set after construction.
 */
namespace EDFStudio.Core.Edf;

public class EdfLoadException : Exception
{
    public EdfLoadException(string message, EdfDiagnosticKind diagnosticKind)
        : base(message)
    {
        DiagnosticKind = diagnosticKind;
    }

    /// <summary>
    /// Constructors without a kind leave DiagnosticKind at its enum default until a caller assigns
    /// it.
    /// </summary>
    public EdfLoadException(string message)
        : base(message)
    {
    }

    public EdfLoadException(
        string message,
        Exception innerException,
        EdfDiagnosticKind diagnosticKind)
        : base(message, innerException)
    {
        DiagnosticKind = diagnosticKind;
    }

    public EdfLoadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public EdfDiagnosticKind DiagnosticKind { get; set; }

    public string? UserFacingMessage { get; set; }

    public string? FilePath { get; set; }
}
