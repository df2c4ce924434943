/*
 * Gives operations a reader without any session: each ExecuteAsync call creates a new reader,
 * opens the given path, records the open in the metrics, runs the operation and disposes the
 * reader in finally, whether the operation returned, threw or was cancelled. Nothing is cached
 * between calls, and the path is passed on exactly as given.
 */
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Edf;

public sealed class PerOperationEdfReaderAccess : IEdfReaderAccess
{
    private readonly IEdfReaderFactory _readerFactory;
    private readonly IPerformanceMetrics _metrics;

    public PerOperationEdfReaderAccess(
        IEdfReaderFactory readerFactory,
        IPerformanceMetrics? metrics = null)
    {
        _readerFactory = readerFactory ?? throw new ArgumentNullException(nameof(readerFactory));
        // Metrics are optional; a null argument falls back to the shared no-op instance.
        _metrics = metrics ?? NullPerformanceMetrics.Instance;
    }

    public async Task<TResult> ExecuteAsync<TResult>(
        RecordingDocumentId documentId,
        string filePath,
        Func<IEdfReader, CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(operation);

        var reader = _readerFactory.Create();
        try
        {
            await reader.Open(filePath, cancellationToken).ConfigureAwait(false);
            _metrics.RecordReaderOpened();
            return await operation(reader, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            reader?.Dispose();
        }
    }
}
