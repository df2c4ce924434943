using System.IO;

namespace EDFStudio.App.Export;

/// <summary>
/// Final outcome of an export execution attempt.
/// </summary>
public enum ExportOutcome
{
    /// <summary>
    /// Unlike ExportOperationStatusKind, this enum has a Succeeded member, while the status enum
    /// has Idle, Running and Cancelling instead.
    /// </summary>
    Succeeded,
    Cancelled,
    Refused,
    Failed
}

/// <summary>
/// Actionable category for an export outcome.
/// </summary>
public enum ExportDiagnosticCategory
{
    /// <summary>
    /// None is the category with no diagnostic, and it is the default value.
    /// </summary>
    None,
    Destination,
    Overwrite,
    Io,
    Cancelled,
    Unexpected
}

/// <summary>
/// Whether an existing destination file may be replaced.
/// </summary>
public enum ExportOverwritePolicy
{
    /// <summary>
    /// FailIfExists is first, so default(ExportOverwritePolicy) does not replace an existing file.
    /// </summary>
    FailIfExists,
    Overwrite
}

/// <summary>
/// Progress state of an export execution.
/// </summary>
public enum ExportOperationStatusKind
{
    Idle,
    Running,
    Cancelling,
    Cancelled,
    Refused,
    Failed
}

/// <summary>Sections that a report export can contain.</summary>
public enum ReportSection
{
    Metadata,
    Waveform,
    Annotations,
    Measurements
}

/// <summary>Image encoding for a waveform image export.</summary>
public enum WaveformImageFormat
{
    /// <summary>
    /// The export dialog maps format index 1 to Jpeg and any other index to Png.
    /// </summary>
    Png,
    Jpeg
}

/// <summary>Resolution preset for a waveform image export.</summary>
public enum WaveformImageResolutionPreset
{
    /// <summary>
    /// Standard is the dialog's checked default, and also its fallback when no resolution radio is
    /// checked.
    /// </summary>
    Standard,
    High,
    Print
}

/// <summary>
/// Abstraction over the actual destination file handling.
/// </summary>
public interface IExportDestination
{
    /// <summary>The file name shown in diagnostics; never a full private path.</summary>
    string SafeFileName { get; }

    /// <summary>
    /// Opens the destination for writing.
    /// The returned session must be <see cref="IExportOutputSession.PublishAsync"/>ed
    /// or disposed.
    /// </summary>
    Task<IExportOutputSession> OpenAsync(CancellationToken cancellationToken);
}

/// <summary>An open, writable export destination session.</summary>
public interface IExportOutputSession : IAsyncDisposable
{
    /// <summary>The opened write stream.</summary>
    Stream Stream { get; }

    /// <summary>Publishes the written output to the final destination.</summary>
    Task PublishAsync(CancellationToken cancellationToken);
}

/// <summary>Writes one kind of export to an output stream.</summary>
public interface IExporter
{
    ExportKind Kind { get; }

    /// <summary>
    /// Writes to a stream supplied by the caller and reports progress through the given sink. The
    /// exporter itself does not open the destination.
    /// </summary>
    Task<long> WriteAsync(Stream output, IProgress<ExportProgress> progress, CancellationToken cancellationToken);
}
