/*
 * Keeps one long-lived EDF reader per recording document so repeated operations reuse an opened
 * file instead of reopening it. OpenAsync registers a session under a document id and opens its
 * reader; ExecuteAsync then runs caller operations against that reader, one at a time per
 * document, after checking that the requested path matches and that the file on disk still has the
 * size and timestamps captured at first open. Release, the workspace's DocumentClosed event and
 * Dispose remove sessions and retire them, which disposes the reader at once or, if an operation
 * is running, when that operation finishes. A reader dropped after a failed operation is reopened
 * on the next call.
 */
using System.Collections.Concurrent;
using System.IO;
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Edf;

public sealed class EdfReaderSessionManager : IEdfReaderSessionManager
{
    private readonly IEdfReaderFactory _readerFactory;
    private readonly RecordingWorkspace _workspace;
    private readonly IPerformanceMetrics _metrics;
    /// <summary>
    /// At most one session per document id; OpenAsync adds entries, while Release, Dispose and a
    /// failed first open remove them.
    /// </summary>
    private readonly ConcurrentDictionary<RecordingDocumentId, SessionEntry> _sessions = new();
    /// <summary>
    /// 0 while usable, 1 once disposed; written with Interlocked.Exchange and read with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;

    public EdfReaderSessionManager(
        IEdfReaderFactory readerFactory,
        RecordingWorkspace workspace,
        IPerformanceMetrics? metrics = null)
    {
        _readerFactory = readerFactory ?? throw new ArgumentNullException(nameof(readerFactory));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _metrics = metrics ?? NullPerformanceMetrics.Instance;
        // Closing a document in the workspace releases its session; Dispose unsubscribes again.
        _workspace.DocumentClosed += OnDocumentClosed;
    }

    /// <summary>
    /// Returns false when the id has no session, e.g. a second Release for the same id, because
    /// TryRemove lets only one caller take the entry and retire it.
    /// </summary>
    public bool Release(RecordingDocumentId documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (!_sessions.TryRemove(documentId, out var entry))
        {
            return false;
        }

        entry.Retire();
        return true;
    }

    public Task<TResult> ExecuteAsync<TResult>(
        RecordingDocumentId documentId,
        string filePath,
        Func<IEdfReader, CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default) =>
        ExecuteCoreAsync(documentId, filePath, operation, cancellationToken);

    private Task<TResult> ExecuteCoreAsync<TResult>(
        RecordingDocumentId id, string path,
        Func<IEdfReader, CancellationToken, Task<TResult>> operation,
        CancellationToken token)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(operation);
        // Sessions are never created here: OpenAsync must have run first for this id.
        if (!_sessions.TryGetValue(id, out var entry))
        {
            throw new InvalidOperationException("No EDF reader session is open for this recording document.");
        }

        // The path is made absolute before comparison, so a relative path and its full form name
        // the same session.
        entry.AssertPath(Path.GetFullPath(path));
        return entry.ExecuteAsync(operation, token);
    }

    public void Dispose()
    {
        // Only the first Dispose call sees 0 and proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _workspace.DocumentClosed -= OnDocumentClosed;
        // Iterates a snapshot, and only an entry this loop actually removes is retired, so a
        // concurrent Release that wins the removal retires it instead.
        foreach (var pair in _sessions.ToArray())
        {
            if (_sessions.TryRemove(pair.Key, out var entry))
            {
                entry.Retire();
            }
        }
    }

    private void OnDocumentClosed(object? sender, RecordingDocumentEventArgs e) => Release(e.Document.Id);

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    public async Task<EdfReaderSessionMetadata> OpenAsync(
        RecordingDocumentId documentId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var canonicalPath = Path.GetFullPath(filePath);
        // A candidate is built before the lookup; GetOrAdd either stores it or returns an entry
        // that is already registered.
        var candidate = new SessionEntry(canonicalPath, _readerFactory, _metrics);
        var entry = _sessions.GetOrAdd(documentId, candidate);
        // Another open for this id got there first: the unused candidate holds no reader, so
        // retiring it only marks it closed, and the caller shares the existing session after its
        // path is checked.
        if (!ReferenceEquals(entry, candidate))
        {
            candidate.Retire();
            entry.AssertPath(canonicalPath);
            return await entry.GetMetadataAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            return await entry.OpenInitialAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed first open removes the entry so a later OpenAsync can retry; TryRemove only
            // takes out this open's own entry, never a newer one stored under the id.
            if (_sessions.TryRemove(new KeyValuePair<RecordingDocumentId, SessionEntry>(documentId, entry)))
            {
                entry.Retire();
            }

            throw;
        }
    }

    /// <summary>
    /// One document's session. _gate lets a single operation at a time use the reader, _stateLock
    /// guards _retired, and the fingerprint taken at the first successful open is the baseline
    /// every later check compares against.
    /// </summary>
    private sealed class SessionEntry
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly object _stateLock = new();
        private readonly string _filePath;
        private readonly IEdfReaderFactory _readerFactory;
        private readonly IPerformanceMetrics _metrics;
        private IEdfReader? _reader;
        private EdfReaderSessionMetadata? _metadata;
        /// <summary>
        /// Meaningful only once _hasFingerprint is true; the default struct value is never used as
        /// a baseline.
        /// </summary>
        private SourceFingerprint _sourceFingerprint;
        private bool _hasFingerprint;
        private bool _retired;

        public SessionEntry(string filePath, IEdfReaderFactory readerFactory, IPerformanceMetrics metrics)
        {
            _filePath = filePath;
            _readerFactory = readerFactory;
            _metrics = metrics;
        }

        public void AssertPath(string canonicalPath)
        {
            // Paths are compared ordinally ignoring case, so two spellings differing only in
            // letter case count as the same file.
            if (!string.Equals(_filePath, canonicalPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The recording document is already associated with a different source file.");
            }
        }

        public async Task<EdfReaderSessionMetadata> OpenInitialAsync(CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ThrowIfRetired();
                // Metadata may already exist if a GetMetadataAsync call took the gate first and
                // opened the reader; the open time is then not recorded again.
                if (_metadata is not null)
                {
                    return _metadata;
                }

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                await OpenReaderAsync(cancellationToken).ConfigureAwait(false);
                stopwatch.Stop();
                _metrics.RecordMetadataOpen(stopwatch.Elapsed);
                return _metadata!;
            }
            finally
            {
                FinishOperation();
            }
        }

        public async Task<EdfReaderSessionMetadata> GetMetadataAsync(CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ThrowIfRetired();
                if (_metadata is null)
                {
                    await OpenReaderAsync(cancellationToken).ConfigureAwait(false);
                }

                // Cached metadata is still checked against the file on disk, so a changed source
                // fails here rather than returning stale metadata.
                ValidateSource();
                return _metadata;
            }
            finally
            {
                FinishOperation();
            }
        }

        public async Task<TResult> ExecuteAsync<TResult>(
            Func<IEdfReader, CancellationToken, Task<TResult>> operation,
            CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ThrowIfRetired();
                // The source is checked before any reopen, and a reader disposed after an earlier
                // failure is recreated on demand.
                ValidateSource();
                if (_reader is null)
                {
                    await OpenReaderAsync(cancellationToken).ConfigureAwait(false);
                }

                return await ExecuteOperationAsync(operation, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                FinishOperation();
            }
        }

        private async Task<TResult> ExecuteOperationAsync<TResult>(
            Func<IEdfReader, CancellationToken, Task<TResult>> operation,
            CancellationToken cancellationToken)
        {
            try
            {
                return await operation(_reader!, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                DisposeReader();
                throw;
            }
        }

        public void Retire()
        {
            // The flag is set before trying the gate, so an operation that holds the gate sees it
            // in FinishOperation and disposes the reader there.
            lock (_stateLock)
            {
                _retired = true;
            }

            // Wait(0) never blocks: if the gate is free the reader is disposed now; if it is busy,
            // the running operation disposes it on finish.
            if (_gate.Wait(0))
            {
                try
                {
                    DisposeReader();
                }
                finally
                {
                    _gate.Release();
                }
            }
        }

        private async Task OpenReaderAsync(CancellationToken cancellationToken)
        {
            ThrowIfRetired();
            // A reopen after the baseline exists first confirms the file is unchanged, before any
            // reader is created.
            if (_hasFingerprint)
            {
                ValidateSource();
            }

            var reader = _readerFactory.Create();
            try
            {
                await OpenCreatedReaderAsync(reader, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                reader.Dispose();
                throw;
            }
        }

        private async Task OpenCreatedReaderAsync(IEdfReader reader, CancellationToken cancellationToken)
        {
            // Opening runs on the thread pool, and cancellation is checked again afterward because
            // the open may finish after the token was signalled.
            await Task.Run(() => reader.Open(_filePath, cancellationToken), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (reader.Recording is null || reader.Channels is null)
            {
                throw new InvalidOperationException("The EDF reader did not expose recording metadata.");
            }
            // Captured after opening; on a reopen it must equal the first baseline, e.g. a file
            // that grew by 10 bytes differs in Length and is rejected.
            var fingerprint = SourceFingerprint.Capture(_filePath);
            if (_hasFingerprint && fingerprint != _sourceFingerprint)
            {
                throw SourceChanged();
            }

            _reader = reader;
            _metrics.RecordReaderOpened();
            // Metadata comes from the first successful open and is kept across later reopens.
            _metadata ??= new EdfReaderSessionMetadata(reader.Recording, reader.Channels);

            if (!_hasFingerprint)
            {
                _sourceFingerprint = fingerprint;
                _hasFingerprint = true;
            }
        }

        private void ValidateSource()
        {
            // On a mismatch the reader is disposed and the error thrown; the entry stays
            // registered, so later calls keep failing this check until the document is released,
            // unless the file again matches the baseline.
            if (_hasFingerprint && SourceFingerprint.Capture(_filePath) != _sourceFingerprint)
            {
                DisposeReader();
                throw SourceChanged();
            }
        }

        private static InvalidOperationException SourceChanged() =>
            new("The source recording changed or became unavailable. Close and reopen it.");

        private void FinishOperation()
        {
            bool retired;
            lock (_stateLock)
            {
                retired = _retired;
            }

            // A session retired while this operation ran is cleaned up here, before the gate is
            // released to the next waiter.
            if (retired)
            {
                DisposeReader();
            }

            _gate.Release();
        }

        private void ThrowIfRetired()
        {
            lock (_stateLock)
            {
                if (_retired)
                {
                    throw new InvalidOperationException("The EDF reader session is closed.");
                }
            }
        }

        /// <summary>
        /// Swaps the field to null atomically and disposes the previous reader if there was one, so
        /// repeated calls dispose nothing twice.
        /// </summary>
        private void DisposeReader() => Interlocked.Exchange(ref _reader, null)?.Dispose();
    }

    /// <summary>
    /// Compared by record-struct value equality over all four fields, so a change in existence,
    /// size, last-write or creation time counts as a changed source.
    /// </summary>
    private readonly record struct SourceFingerprint(bool Exists, long Length, long LastWriteUtcTicks, long CreationUtcTicks)
    {
        public static SourceFingerprint Capture(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                // A missing file yields a fingerprint with Exists false and zeroes, which differs
                // from any baseline taken from an existing file.
                return new(false, 0, 0, 0);
            }
            return new(true, info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks);
        }
    }
}
