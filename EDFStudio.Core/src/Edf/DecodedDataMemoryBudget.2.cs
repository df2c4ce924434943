/*
 * Tracks decoded-sample memory as retained and working byte counts, both overall and per recording
 * document, and hands out reservations that give their bytes back when disposed. TryReserve admits
 * a working reservation only if the per-document limit, the global limit and the
 * concurrent-large-allocation limit all hold. Speculative work is held below the global limit by
 * the foreground reserve. A reservation can later shrink or move between working and retained
 * through ResizeOrTransfer, and its Dispose routes to Release. Every public path takes the single
 * lock, adjusts the counters and publishes the new state and peak to the metrics sink.
 */
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Edf;

internal sealed class DecodedDataMemoryBudget
{
    private readonly DecodedDataMemoryBudgetOptions _options;
    private readonly IPerformanceMetrics _metrics;
    private readonly object _sync = new();
    /// <summary>
    /// Per-document counters, created on demand and removed when a document's total falls to zero
    /// after a release or a rejection.
    /// </summary>
    private readonly Dictionary<RecordingDocumentId, DocumentUsage> _documents = [];
    private long _retainedBytes;
    private long _workingBytes;
    /// <summary>
    /// Highest retained plus working total seen at any publish; it never decreases.
    /// </summary>
    private long _peakBytes;
    private long _rejections;
    private long _speculativeRejections;
    private long _bypasses;
    /// <summary>
    /// Active working reservations at or above the large-allocation threshold, checked against
    /// MaxConcurrentLargeAllocations.
    /// </summary>
    private int _largeWorking;

    public DecodedDataMemoryBudget(
        DecodedDataMemoryBudgetOptions options,
        IPerformanceMetrics metrics)
    {
        _options = options;
        _metrics = metrics;
    }

    public DecodedDataMemoryBudgetOptions Options => _options;

    public bool TryReserve(
        RecordingDocumentId documentId,
        long bytes,
        DecodedDataWorkPriority priority,
        out DecodedDataMemoryReservation? reservation)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));

        lock (_sync)
        {
            reservation = null;
            // Requests over the single-request cap are rejected before any per-document entry is
            // created.
            if (bytes > _options.MaxSingleRequestBytes)
            {
                RejectLocked(priority);
                return false;
            }

            var usage = GetUsageLocked(documentId);
            // Speculative work sees the global limit minus the foreground reserve, so 1000 global
            // and 200 reserve leave 800, keeping that headroom free for non-speculative requests.
            var globalLimit = priority == DecodedDataWorkPriority.Speculative
                ? _options.GlobalBytes - _options.ForegroundReserveBytes
                : _options.GlobalBytes;
            var large = bytes >= _options.LargeAllocationThresholdBytes;
            var exceedsLimit = Exceeds(_options.PerDocumentBytes, usage.Total, bytes)
                || Exceeds(globalLimit, _retainedBytes + _workingBytes, bytes)
                || (large && _largeWorking >= _options.MaxConcurrentLargeAllocations);
            if (exceedsLimit)
            {
                RejectLocked(priority);
                // GetUsageLocked may have just created an empty entry for this document, so it is
                // dropped to leave nothing behind after a rejection.
                RemoveEmptyUsageLocked(documentId, usage);
                return false;
            }

            usage.Working += bytes;
            _workingBytes += bytes;
            if (large) _largeWorking++;
            reservation = new DecodedDataMemoryReservation(
                this, documentId, bytes, DecodedDataReservationKind.Working, large);
            PublishLocked();
            return true;
        }
    }

    public void RecordCacheBypass()
    {
        lock (_sync)
        {
            _bypasses++;
            _metrics.RecordCacheBypass();
        }
    }

    public DecodedDataMemorySnapshot Snapshot()
    {
        lock (_sync)
        {
            return new DecodedDataMemorySnapshot(
                _retainedBytes, _workingBytes, _peakBytes,
                _rejections, _speculativeRejections, _bypasses);
        }
    }

    public long DocumentBytes(RecordingDocumentId documentId)
    {
        lock (_sync)
        {
            return _documents.TryGetValue(documentId, out var usage) ? usage.Total : 0;
        }
    }

    /// <summary>
    /// Shrinks a reservation or moves it between working and retained by removing the old amount
    /// entirely and then adding the new amount under the new kind. Because bytes cannot exceed the
    /// current size, neither total can grow, and no limits are checked again. The large flag is
    /// recomputed, so a working block shrunk below the threshold, or moved to retained, gives up
    /// its large slot.
    /// </summary>
    internal void ResizeOrTransfer(
        DecodedDataMemoryReservation reservation,
        long bytes,
        DecodedDataReservationKind kind)
    {
        lock (_sync)
        {
            if (!reservation.IsActive) throw new ObjectDisposedException(nameof(DecodedDataMemoryReservation));
            if (bytes < 0 || bytes > reservation.Bytes) throw new ArgumentOutOfRangeException(nameof(bytes));
            // deactivate: false leaves the reservation active, since it stays in use with its new
            // size.
            RemoveLocked(reservation, deactivate: false);
            var usage = GetUsageLocked(reservation.DocumentId);
            if (kind == DecodedDataReservationKind.Working)
            {
                usage.Working += bytes;
                _workingBytes += bytes;
            }
            else
            {
                usage.Retained += bytes;
                _retainedBytes += bytes;
            }
            var large = kind == DecodedDataReservationKind.Working
                && bytes >= _options.LargeAllocationThresholdBytes;
            if (large) _largeWorking++;
            reservation.Update(bytes, kind, large);
            PublishLocked();
        }
    }

    internal void Release(DecodedDataMemoryReservation reservation)
    {
        lock (_sync)
        {
            // Deactivating first makes Release idempotent: a second Dispose finds the flag already
            // cleared and leaves the counters untouched.
            if (!reservation.TryDeactivate()) return;
            RemoveLocked(reservation, deactivate: false);
            PublishLocked();
        }
    }

    private void RemoveLocked(DecodedDataMemoryReservation reservation, bool deactivate)
    {
        if (deactivate && !reservation.TryDeactivate()) return;
        var usage = GetUsageLocked(reservation.DocumentId);
        if (reservation.Kind == DecodedDataReservationKind.Working)
        {
            usage.Working -= reservation.Bytes;
            _workingBytes -= reservation.Bytes;
            if (reservation.IsLarge) _largeWorking--;
        }
        else
        {
            usage.Retained -= reservation.Bytes;
            _retainedBytes -= reservation.Bytes;
        }
        RemoveEmptyUsageLocked(reservation.DocumentId, usage);
    }

    private DocumentUsage GetUsageLocked(RecordingDocumentId id)
    {
        if (!_documents.TryGetValue(id, out var usage))
        {
            usage = new DocumentUsage();
            _documents[id] = usage;
        }
        return usage;
    }

    private void RemoveEmptyUsageLocked(RecordingDocumentId id, DocumentUsage usage)
    {
        if (usage.Total == 0) _documents.Remove(id);
    }

    private void RejectLocked(DecodedDataWorkPriority priority)
    {
        _rejections++;
        _metrics.RecordMemoryPressureRejection();
        if (priority == DecodedDataWorkPriority.Speculative)
        {
            _speculativeRejections++;
            _metrics.RecordSpeculativeMemoryRejection();
        }
    }

    /// <summary>
    /// Runs after every counter change so the peak tracks the highest total reached.
    /// </summary>
    private void PublishLocked()
    {
        var total = _retainedBytes + _workingBytes;
        _peakBytes = Math.Max(_peakBytes, total);
        _metrics.RecordDecodedMemoryState(_retainedBytes, _workingBytes, _peakBytes);
    }

    /// <summary>
    /// Compares the addition against limit - current instead of summing current + addition, which
    /// avoids overflowing the sum. With limit 100, current 80 and addition 30, the test 30 &gt; 20
    /// is true.
    /// </summary>
    private static bool Exceeds(long limit, long current, long addition) => addition > limit - current;

    private sealed class DocumentUsage
    {
        public long Retained { get; set; }
        public long Working { get; set; }
        public long Total => Retained + Working;
    }
}

/// <summary>
/// Handle for one block of budgeted bytes; its size, kind and large flag are changed by the owning
/// budget under its lock.
/// </summary>
internal sealed class DecodedDataMemoryReservation : IDisposable
{
    private readonly DecodedDataMemoryBudget _owner;
    /// <summary>
    /// Set to 1 while the reservation holds bytes, and cleared atomically by TryDeactivate.
    /// </summary>
    private int _active = 1;

    internal DecodedDataMemoryReservation(
        DecodedDataMemoryBudget owner,
        RecordingDocumentId documentId,
        long bytes,
        DecodedDataReservationKind kind,
        bool isLarge)
    {
        _owner = owner;
        DocumentId = documentId;
        Bytes = bytes;
        Kind = kind;
        IsLarge = isLarge;
    }

    public RecordingDocumentId DocumentId { get; }
    public long Bytes { get; private set; }
    public DecodedDataReservationKind Kind { get; private set; }
    public bool IsLarge { get; private set; }
    public bool IsActive => Volatile.Read(ref _active) != 0;

    public void Resize(long bytes) => _owner.ResizeOrTransfer(this, bytes, Kind);
    public void TransferTo(DecodedDataReservationKind kind, long bytes) => _owner.ResizeOrTransfer(this, bytes, kind);

    public void Update(long bytes, DecodedDataReservationKind kind, bool large)
    {
        Bytes = bytes;
        Kind = kind;
        IsLarge = large;
    }

    /// <summary>
    /// Exchange returns the previous value, so only the first caller sees true, even when calls run
    /// concurrently.
    /// </summary>
    public bool TryDeactivate() => Interlocked.Exchange(ref _active, 0) != 0;
    public void Dispose() => _owner.Release(this);
}
