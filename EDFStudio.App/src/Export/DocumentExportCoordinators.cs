using System.Collections.Concurrent;

using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Export;

/// <summary>
/// Concurrent registry owning exactly one <see cref="DocumentExportCoordinator"/> per open recording tab.
/// Creation, lookup, close, and disposal are uniformly thread-safe.
/// </summary>
public sealed class DocumentExportCoordinators : IDisposable
{
    private readonly ConcurrentDictionary<RecordingDocumentId, DocumentExportCoordinator> _coordinators = new();
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan? _displayDelay;
    private readonly TimeSpan? _publishInterval;
    private int _disposed;

    public DocumentExportCoordinators(
        TimeProvider? timeProvider = null,
        TimeSpan? displayDelay = null,
        TimeSpan? publishInterval = null)
    {
        // A null provider falls back to the system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _displayDelay = displayDelay;
        _publishInterval = publishInterval;
    }

    /// <summary>Gets the document's orchestrator, creating it on first request.</summary>
    public DocumentExportCoordinator For(RecordingDocumentId documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // Volatile read so a flag set by Dispose on another thread is observed.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return _coordinators.GetOrAdd(
            documentId, static (id, set) => new DocumentExportCoordinator(id, set._timeProvider, set._displayDelay, set._publishInterval), this);
    }

    /// <summary>Looks up an existing orchestrator without creating one.</summary>
    public bool TryGet(RecordingDocumentId documentId, out DocumentExportCoordinator? coordinator)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        return _coordinators.TryGetValue(documentId, out coordinator);
    }

    /// <summary>
    /// Removes and disposes the document's orchestrator.
    /// Idempotent.
    /// </summary>
    public bool Close(RecordingDocumentId documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // Only the thread that wins the removal disposes the coordinator. A repeat or unknown id
        // returns false.
        if (!_coordinators.TryRemove(documentId, out var coordinator))
        {
            return false;
        }

        coordinator.Dispose();
        return true;
    }

    /// <summary>
    /// Closes every orchestrator. Safe against concurrent <see cref="Close"/>/<see cref="For"/>: each
    /// coordinator is disposed exactly once.
    /// </summary>
    public void Dispose()
    {
        // Only the first call sees 0 and runs the teardown. Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Keys returns a snapshot, so removing entries while looping is allowed.
        foreach (var key in _coordinators.Keys)
        {
            // This uses TryRemove per key rather than Clear, so a coordinator already removed by a
            // concurrent Close is disposed only by that caller and never twice.
            if (_coordinators.TryRemove(key, out var coordinator))
            {
                coordinator.Dispose();
            }
        }
    }
}
