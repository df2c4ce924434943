/*
 * Holds an ordered set of recording references together with a time window, an alignment policy,
 * and per-source offsets and availability, all guarded by one lock. Each state-changing method
 * except TryComplete advances a generation counter. That advance also detaches the current
 * operation's cancellation source, which is then cancelled and disposed outside the lock. Callers
 * take a context from BeginOperation before asynchronous work, check it with IsCurrent while
 * working, and release it with TryComplete; any change made in between makes that context stale.
 * ComparisonWorkspaceBinding forwards workspace open and close events, by document id, to
 * MarkDocumentAvailable and MarkDocumentUnavailable.
 */
using System.Collections.ObjectModel;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Comparison;

/// <summary>A bounded, cancellable, generation-protected multi-recording comparison model.</summary>
/// <remarks>
/// This is intentionally read-only with respect to recording data. It stores source references and
/// immutable view requests only; callers should obtain an operation from this session before asynchronous work.
/// </remarks>
public sealed class ComparisonSession : IDisposable
{
    /// <summary>
    /// Checked against the trimmed name, so surrounding whitespace does not count toward the 120
    /// characters.
    /// </summary>
    private const int MaximumDisplayNameLength = 120;
    /// <summary>
    /// Guards every mutable field below and the mutable SourceEntry objects; cancellation sources
    /// are cancelled only after it is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds the same set of references as _sourceOrder; add, remove and reorder update both inside
    /// one lock.
    /// </summary>
    private readonly Dictionary<ComparisonSourceReference, SourceEntry> _sources = new();
    private readonly List<ComparisonSourceReference> _sourceOrder = [];
    /// <summary>
    /// Incremented only by add, remove and reorder, so window, policy, offset and availability
    /// changes leave the presentation revision unchanged.
    /// </summary>
    private long _presentationRevision;
    private ComparisonGeneration _generation = new(0);
    /// <summary>
    /// The token source and id of the operation in flight; both are null when there is none, and
    /// they are always set or cleared together.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private Guid? _operationId;
    private ComparisonLifecycleState _lifecycle = ComparisonLifecycleState.Active;
    private ComparisonTimeWindow _window;
    private ComparisonAlignmentPolicy _alignmentPolicy;

    public ComparisonSession(
        ComparisonTimeWindow initialWindow,
        ComparisonAlignmentPolicy alignmentPolicy = ComparisonAlignmentPolicy.RecordingRelative)
    {
        Id = ComparisonSessionId.Create();
        _window = initialWindow;
        _alignmentPolicy = alignmentPolicy;
    }

    public ComparisonSessionId Id { get; }
    public ComparisonLifecycleState Lifecycle { get { lock (_gate) return _lifecycle; } }
    public ComparisonGeneration Generation { get { lock (_gate) return _generation; } }
    public ComparisonTimeWindow Window { get { lock (_gate) return _window; } }
    public ComparisonAlignmentPolicy AlignmentPolicy { get { lock (_gate) return _alignmentPolicy; } }
    /// <summary>
    /// Builds new snapshots in _sourceOrder order on each read, so later mutations do not show up
    /// in a list already returned.
    /// </summary>
    public IReadOnlyList<ComparisonSourceSnapshot> Sources
    {
        get
        {
            lock (_gate)
            {
                return new ReadOnlyCollection<ComparisonSourceSnapshot>(
                    _sourceOrder.Select(reference => _sources[reference].Snapshot(reference)).ToArray());
            }
        }
    }

    public ComparisonPresentationSnapshot Presentation
    {
        get
        {
            lock (_gate)
            {
                // Pairs the revision with a copy of the order taken under the same lock, so the
                // two always describe the same state.
                return new ComparisonPresentationSnapshot(_presentationRevision, new ReadOnlyCollection<ComparisonSourceReference>(_sourceOrder.ToArray()));
            }
        }
    }

    /// <summary>Adds a concise, loaded document reference to the comparison. No duplicate document ids are accepted.</summary>
    public ComparisonSourceReference AddSource(RecordingDocumentId documentId, string displayName)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // Validation runs before taking the lock, so a bad name throws even on a closed session.
        var label = ValidateDisplayName(displayName);
        CancellationTokenSource? oldCancellation;
        ComparisonSourceReference reference;
        lock (_gate)
        {
            EnsureActive();
            // Linear scan by document id; this check is why at most one entry can match in
            // MarkDocumentUnavailable and MarkDocumentAvailable.
            if (_sources.Values.Any(source => source.DocumentId.Equals(documentId))) throw new InvalidOperationException("This recording is already part of the comparison.");
            // The new reference carries this session's Id as owner, which is what EnsureOwned
            // later checks.
            reference = ComparisonSourceReference.Create(Id);
            _sources.Add(reference, new SourceEntry(documentId, label));
            _sourceOrder.Add(reference);
            _presentationRevision++;
            oldCancellation = AdvanceGenerationLocked();
        }
        // Cancelled after the lock is released, so callbacks registered on the old token run
        // without _gate held.
        CancelAndDispose(oldCancellation);
        return reference;
    }

    public bool RemoveSource(ComparisonSourceReference reference)
    {
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            // Ownership is checked before lifecycle, so a foreign reference throws
            // ArgumentException even after Close; a reference already removed returns false.
            EnsureOwned(reference);
            EnsureActive();
            if (!_sources.Remove(reference)) return false;
            _sourceOrder.Remove(reference);
            _presentationRevision++;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    public bool SetSourceOrder(IEnumerable<ComparisonSourceReference> sourceOrder)
    {
        ArgumentNullException.ThrowIfNull(sourceOrder);
        // Enumerated once, outside the lock, so validation and the copy below see the same items.
        var desired = sourceOrder.ToArray();
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            EnsureActive();
            foreach (var reference in desired) EnsureOwned(reference);
            // With sources A and B, [A, A] passes the count check but fails the distinct check,
            // and [A, C] fails the membership check; both throw.
            if (desired.Length != _sourceOrder.Count || desired.Distinct().Count() != desired.Length || desired.Any(reference => !_sources.ContainsKey(reference)))
                throw new ArgumentException("Source order must contain every comparison source exactly once.", nameof(sourceOrder));
            // An unchanged order returns false without advancing the generation, so a running
            // operation survives it.
            if (desired.SequenceEqual(_sourceOrder)) return false;
            _sourceOrder.Clear();
            _sourceOrder.AddRange(desired);
            _presentationRevision++;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    public bool SetWindow(ComparisonTimeWindow window)
    {
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            EnsureActive();
            // An unchanged window is a no-op that keeps the current operation alive.
            if (_window == window) return false;
            _window = window;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    public bool SetAlignmentPolicy(ComparisonAlignmentPolicy policy)
    {
        // Undefined enum values are rejected before locking.
        if (!Enum.IsDefined(policy)) throw new ArgumentOutOfRangeException(nameof(policy));
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            EnsureActive();
            if (_alignmentPolicy == policy) return false;
            _alignmentPolicy = policy;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    public bool SetManualOffset(ComparisonSourceReference reference, double offsetSeconds)
    {
        // NaN and infinities are rejected. Because Equals treats 0.0 and -0.0 as equal, replacing
        // 0.0 with -0.0 returns false.
        if (!double.IsFinite(offsetSeconds)) throw new ArgumentException("Comparison source offset must be finite.", nameof(offsetSeconds));
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            // Ownership and membership are checked before lifecycle, so on a closed session an
            // unknown reference throws KeyNotFoundException rather than ObjectDisposedException.
            var source = GetSourceLocked(reference);
            EnsureActive();
            if (source.ManualOffsetSeconds.Equals(offsetSeconds)) return false;
            source.ManualOffsetSeconds = offsetSeconds;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    public bool MarkSourceUnavailable(ComparisonSourceReference reference, ComparisonSourceAvailability availability = ComparisonSourceAvailability.Unavailable)
    {
        // Available is refused here; MarkDocumentAvailable is the only path back to it.
        if (availability == ComparisonSourceAvailability.Available || !Enum.IsDefined(availability)) throw new ArgumentOutOfRangeException(nameof(availability));
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            var source = GetSourceLocked(reference);
            EnsureActive();
            if (source.Availability == availability) return false;
            source.Availability = availability;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    public bool MarkDocumentUnavailable(RecordingDocumentId documentId, ComparisonSourceAvailability availability = ComparisonSourceAvailability.Closed)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (availability == ComparisonSourceAvailability.Available || !Enum.IsDefined(availability)) throw new ArgumentOutOfRangeException(nameof(availability));
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            // Unlike the other mutators, a closed session returns false instead of throwing, so
            // workspace events arriving after Close are ignored.
            if (_lifecycle == ComparisonLifecycleState.Closed) return false;
            var source = _sources.Values.FirstOrDefault(candidate => candidate.DocumentId.Equals(documentId));
            if (source is null || source.Availability == availability) return false;
            source.Availability = availability;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    /// <summary>Marks only the exact loaded document available. Availability is never inferred by display label.</summary>
    public bool MarkDocumentAvailable(RecordingDocumentId documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            if (_lifecycle == ComparisonLifecycleState.Closed) return false;
            var source = _sources.Values.FirstOrDefault(candidate => candidate.DocumentId.Equals(documentId));
            if (source is null || source.Availability == ComparisonSourceAvailability.Available) return false;
            source.Availability = ComparisonSourceAvailability.Available;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    /// <summary>Begins a new generation and pre-empts any previously returned cancellable operation.</summary>
    public ComparisonOperationContext BeginOperation()
    {
        CancellationTokenSource? oldCancellation;
        ComparisonOperationContext context;
        lock (_gate)
        {
            // Advancing first cancels any earlier operation's token, so at most one operation is
            // live.
            EnsureActive();
            // The generation advances for every operation, so an older context never shares it.
            oldCancellation = AdvanceGenerationLocked();
            _operationCancellation = new CancellationTokenSource();
            _operationId = Guid.NewGuid();
            // The context captures the generation just produced, so any later advance makes it
            // fail IsCurrent.
            context = new ComparisonOperationContext(Id, _operationId.Value, _generation, _operationCancellation.Token);
        }
        CancelAndDispose(oldCancellation);
        return context;
    }

    /// <summary>Checks that this exact operation is still current and not cancellation-requested.</summary>
    public bool IsCurrent(ComparisonOperationContext operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Same test as IsCurrentLocked. A context is stale once the generation moves, once
        // TryComplete clears the operation id, or once its token is cancelled.
        lock (_gate) return _lifecycle == ComparisonLifecycleState.Active
            && operation.SessionId == Id && operation.Generation == _generation && operation.OperationId == _operationId && !operation.CancellationToken.IsCancellationRequested;
    }

    /// <summary>Completes, and releases bookkeeping for, only the current operation of this exact session and generation.</summary>
    public bool TryComplete(ComparisonOperationContext operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            if (!IsCurrentLocked(operation)) return false;
            // Completion clears the operation without advancing the generation; the token source
            // is disposed but not cancelled.
            oldCancellation = _operationCancellation;
            _operationCancellation = null;
            _operationId = null;
        }
        oldCancellation?.Dispose();
        return true;
    }

    /// <summary>Cancels the current operation and makes all prior contexts stale.</summary>
    public bool CancelCurrentOperation()
    {
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            EnsureActive();
            // With no operation in flight nothing changes and the generation stays the same.
            if (_operationCancellation is null) return false;
            // The advance detaches the current source, and CancelAndDispose then cancels its
            // token.
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
        return true;
    }

    /// <summary>Closes the session and rejects further mutations. Recording documents remain under workspace ownership.</summary>
    public void Close()
    {
        CancellationTokenSource? oldCancellation;
        lock (_gate)
        {
            // Repeated Close or Dispose calls return without advancing again.
            if (_lifecycle == ComparisonLifecycleState.Closed) return;
            _lifecycle = ComparisonLifecycleState.Closed;
            oldCancellation = AdvanceGenerationLocked();
        }
        CancelAndDispose(oldCancellation);
    }

    public void Dispose() => Close();

    private SourceEntry GetSourceLocked(ComparisonSourceReference reference)
    {
        // Throws ArgumentException for a foreign reference before the KeyNotFoundException below.
        EnsureOwned(reference);
        if (!_sources.TryGetValue(reference, out var source)) throw new KeyNotFoundException("Comparison source is not part of this session.");
        return source;
    }
    private void EnsureOwned(ComparisonSourceReference reference)
    {
        if (reference.Owner != Id) throw new ArgumentException("Comparison source belongs to a different session.", nameof(reference));
    }
    /// <summary>
    /// Only Closed is rejected; every other lifecycle value counts as usable.
    /// </summary>
    private void EnsureActive() { if (_lifecycle == ComparisonLifecycleState.Closed) throw new ObjectDisposedException(nameof(ComparisonSession)); }
    private bool IsCurrentLocked(ComparisonOperationContext operation) => _lifecycle == ComparisonLifecycleState.Active
        && operation.SessionId == Id && operation.Generation == _generation && operation.OperationId == _operationId && !operation.CancellationToken.IsCancellationRequested;

    /// <summary>
    /// Advancing the generation and clearing the current operation always happen together. The
    /// detached source is returned so the caller can cancel it after leaving the lock.
    /// </summary>
    private CancellationTokenSource? AdvanceGenerationLocked()
    {
        _generation = _generation.Next();
        var oldCancellation = _operationCancellation;
        _operationCancellation = null;
        _operationId = null;
        return oldCancellation;
    }

    private static void CancelAndDispose(CancellationTokenSource? cancellation)
    {
        if (cancellation is null) return;
        // Cancel can rethrow exceptions from token callbacks as AggregateException; it is
        // swallowed so Dispose still runs and the state change already made is kept.
        try { cancellation.Cancel(); } catch (AggregateException) { }
        finally { cancellation.Dispose(); }
    }

    /// <summary>
    /// For example, "  Night 1  " becomes "Night 1". Names containing a directory separator or a
    /// control character, or that Path.IsPathRooted treats as rooted, are rejected.
    /// </summary>
    private static string ValidateDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Comparison source display name cannot be empty.", nameof(displayName));
        var value = displayName.Trim();
        if (value.Length > MaximumDisplayNameLength) throw new ArgumentOutOfRangeException(nameof(displayName), "Comparison source display name is too long.");
        // Display names are not capabilities: they must stay concise and must not expose a caller path.
        if (value.Any(char.IsControl) || value.Contains(Path.DirectorySeparatorChar)
            || value.Contains(Path.AltDirectorySeparatorChar) || Path.IsPathRooted(value))
            throw new ArgumentException("Comparison source display name must be concise and cannot be a path.", nameof(displayName));
        return value;
    }

    /// <summary>
    /// The document id and name are fixed at creation; availability and offset are changed only
    /// under the session's _gate.
    /// </summary>
    private sealed class SourceEntry(RecordingDocumentId documentId, string displayName)
    {
        public RecordingDocumentId DocumentId { get; } = documentId;
        public string DisplayName { get; } = displayName;
        /// <summary>
        /// New sources start Available with a zero offset.
        /// </summary>
        public ComparisonSourceAvailability Availability { get; set; } = ComparisonSourceAvailability.Available;
        public double ManualOffsetSeconds { get; set; }
        public ComparisonSourceSnapshot Snapshot(ComparisonSourceReference reference) => new(reference, DocumentId, DisplayName, Availability, ManualOffsetSeconds);
    }
}

/// <summary>Mirrors already-loaded workspace close/unavailability outcomes by exact document identity, never title.</summary>
public sealed class ComparisonWorkspaceBinding : IDisposable
{
    private readonly ComparisonSession _session;
    private readonly RecordingWorkspace _workspace;
    private bool _disposed;

    /// <summary>
    /// Subscribes immediately; events raised before construction are not replayed.
    /// </summary>
    public ComparisonWorkspaceBinding(ComparisonSession session, RecordingWorkspace workspace)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _workspace.DocumentClosed += OnDocumentClosed;
        _workspace.DocumentOpened += OnDocumentOpened;
    }

    /// <summary>
    /// Unsubscribes once; it neither closes the session nor disposes the workspace.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _workspace.DocumentClosed -= OnDocumentClosed;
        _workspace.DocumentOpened -= OnDocumentOpened;
    }

    /// <summary>
    /// The Boolean result is discarded. Closing a document that is not in the session, or closing
    /// one after the session is closed, has no effect, and the source is marked with the default
    /// Closed availability.
    /// </summary>
    private void OnDocumentClosed(object? sender, RecordingDocumentEventArgs e) => _session.MarkDocumentUnavailable(e.Document.Id);
    private void OnDocumentOpened(object? sender, RecordingDocumentEventArgs e) => _session.MarkDocumentAvailable(e.Document.Id);
}
