/*
 * Reads a recording's annotations through an injected reader access, keyed by the document's id
 * and file path. Both public overloads feed one core method; the progress overload rejects a null
 * reporter. Progress is forwarded only when the reader handed to the callback implements the
 * progress-reporting interface; otherwise the plain read runs and no progress is reported.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Loads recording annotations through an EDF reader access, reporting
/// progress when the reader supports it.
/// </summary>
public sealed class AnnotationLoader : IAnnotationLoader
{
    private readonly IEdfReaderAccess _readerAccess;

    /// <summary>
    /// Builds a PerOperationEdfReaderAccess from the factory and chains to the access-based
    /// constructor.
    /// </summary>
    public AnnotationLoader(IEdfReaderFactory readerFactory)
        : this(new PerOperationEdfReaderAccess(readerFactory))
    {
    }

    public AnnotationLoader(IEdfReaderAccess readerAccess)
    {
        ArgumentNullException.ThrowIfNull(readerAccess);
        _readerAccess = readerAccess;
    }

    public Task<IReadOnlyList<Annotation>> LoadAsync(
        RecordingDocument document,
        CancellationToken cancellationToken = default)
    {
        return LoadCoreAsync(document, progress: null, cancellationToken);
    }

    public Task<IReadOnlyList<Annotation>> LoadAsync(
        RecordingDocument document,
        IProgress<EdfOperationProgress> progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(progress);
        return LoadCoreAsync(document, progress, cancellationToken);
    }

    private async Task<IReadOnlyList<Annotation>> LoadCoreAsync(
        RecordingDocument document,
        IProgress<EdfOperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The document check lives here, so both overloads share it, and it runs before any reader
        // access is requested.
        ArgumentNullException.ThrowIfNull(document);
        return await _readerAccess.ExecuteAsync(
            document.Id,
            document.FilePath,
            (reader, token) =>
                progress is not null
                    && reader is IProgressReportingEdfReader
                        progressReportingReader
                    ? progressReportingReader.ReadAnnotations(
                        progress,
                        token)
                    : reader.ReadAnnotations(token),
            cancellationToken).ConfigureAwait(false);
    }
}
