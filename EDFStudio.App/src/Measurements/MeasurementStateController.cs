using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Measurements;

/// <summary>
/// Keeps one measurement readout per recording document and resolves it again, through the Core
/// measurement services, whenever the document's measurement session changes. Work started for an
/// older session state is cancelled, and its late result is dropped.
/// </summary>
public abstract class MeasurementStateController<TState>
    where TState : class
{
    private readonly Dictionary<RecordingDocumentId, Entry> _entries = new();
    private readonly TState _empty;

    protected MeasurementStateController(TState empty)
    {
        _empty = empty ?? throw new ArgumentNullException(nameof(empty));
    }

    /// <summary>Raised for every document whose readout changed, including the Loading step.</summary>
    public event EventHandler<MeasurementValueChangedEventArgs>? StateChanged;

    /// <summary>The document's current readout; the empty state when nothing was measured.</summary>
    public TState StateFor(RecordingDocumentId documentId) =>
        documentId is not null && _entries.TryGetValue(documentId, out var entry) ? entry.State : _empty;

    /// <summary>
    /// Re-reads the document's measurement session; when what it measures changed, the readout
    /// becomes the plan's immediate state (Loading, Unavailable or empty) and, for Loading, the
    /// resolved one once the service answers. The returned task ends when that readout is set.
    /// </summary>
    public async Task Reschedule(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!_entries.TryGetValue(document.Id, out var entry))
        {
            _entries[document.Id] = entry = new Entry(_empty);
        }

        // The key names what the readout measures (the session revision, and for statistics the
        // channels); an unchanged key keeps the readout and any work in flight.
        var plan = Plan(document);
        if (entry.Key is not null && entry.Key.Equals(plan.Key))
        {
            return;
        }

        entry.Key = plan.Key;
        entry.Cancellation?.Cancel();
        entry.Cancellation = null;
        Set(document.Id, entry, plan.Now);
        if (plan.Later is null)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        entry.Cancellation = cancellation;
        TState resolved;
        try
        {
            resolved = await plan.Later(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }

        // A newer Reschedule cancelled this work while the service finished anyway.
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        entry.Cancellation = null;
        Set(document.Id, entry, resolved);
    }

    /// <summary>
    /// What the document's session asks for now: its key, the state to show at once, and the
    /// resolution to run, if any.
    /// </summary>
    protected abstract MeasurementPlan Plan(RecordingDocument document);

    private void Set(RecordingDocumentId documentId, Entry entry, TState state)
    {
        if (ReferenceEquals(entry.State, state))
        {
            return;
        }

        entry.State = state;
        StateChanged?.Invoke(this, new MeasurementValueChangedEventArgs(documentId));
    }

    protected sealed record MeasurementPlan(object Key, TState Now, Func<CancellationToken, Task<TState>>? Later = null);

    private sealed class Entry(TState state)
    {
        public TState State { get; set; } = state;

        public object? Key { get; set; }

        public CancellationTokenSource? Cancellation { get; set; }
    }
}
