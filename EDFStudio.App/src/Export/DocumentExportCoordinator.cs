/*
 * Runs one export at a time per tab. RunAsync claims the single running slot under _gate, arms a
 * one-shot timer for the display delay, opens the destination, lets the exporter write through a
 * Progress adapter, publishes the output, and maps every outcome or exception to an ExportResult.
 * Cancel and Dispose stop the run through its linked CancellationTokenSource. The timer callback
 * and progress reports check that _running is still their own operation, so callbacks from a
 * finished run change nothing. Status is set and StatusChanged raised outside the lock.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Export;

/// <summary>The export state of one document tab, as published to its status display.</summary>
public sealed record ExportOperationStatus(ExportOperationStatusKind Kind, ExportProgress? Progress, string Message)
{
    /// <summary>
    /// The Succeeded case reuses this value with its message replaced, so a finished export returns
    /// to the Idle kind but still shows "Exported name.".
    /// </summary>
    public static ExportOperationStatus Idle { get; } = new(ExportOperationStatusKind.Idle, null, string.Empty);
}

/// <summary>How one export run ended, with the number of rows or bytes the exporter wrote.</summary>
public sealed record ExportResult(ExportOutcome Outcome, ExportDiagnosticCategory Category, long Written, string Message)
{
    public bool Success => Outcome == ExportOutcome.Succeeded;
}

/// <summary>
/// Runs the exports of one recording tab, one at a time: opens the destination, lets the exporter
/// write, publishes the output, and turns the outcome into a status and a diagnostic category.
/// Progress is published only once an export has run for the display delay, and then at most once
/// per publish interval, so quick exports do not flash a progress display.
/// </summary>
public sealed class DocumentExportCoordinator : IDisposable
{
    public static readonly TimeSpan DefaultDisplayDelay = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan DefaultPublishInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Guards _running, _latest, _displayed, _lastPublished and _disposed.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _displayDelay;
    private readonly TimeSpan _publishInterval;
    /// <summary>
    /// Non-null while an export runs. Its identity also tells the current operation apart from
    /// callbacks that belong to an earlier one.
    /// </summary>
    private CancellationTokenSource? _running;
    private ExportProgress? _latest;
    private bool _displayed;
    /// <summary>
    /// A TimeProvider timestamp of the last Running status that was published. Progress is
    /// throttled against it.
    /// </summary>
    private long _lastPublished;
    private bool _disposed;

    public DocumentExportCoordinator(
        RecordingDocumentId documentId,
        TimeProvider timeProvider,
        TimeSpan? displayDelay = null,
        TimeSpan? publishInterval = null)
    {
        DocumentId = documentId ?? throw new ArgumentNullException(nameof(documentId));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _displayDelay = displayDelay ?? DefaultDisplayDelay;
        _publishInterval = publishInterval ?? DefaultPublishInterval;
    }

    public RecordingDocumentId DocumentId { get; }

    public ExportOperationStatus Status { get; private set; } = ExportOperationStatus.Idle;

    public bool IsRunning
    {
        get { lock (_gate) return _running is not null; }
    }

    /// <summary>Raised on the thread that changed the status; handlers marshal to the UI.</summary>
    public event EventHandler<ExportOperationStatus>? StatusChanged;

    /// <summary>
    /// Runs one export into the destination. A second export for this document while one runs is
    /// refused without touching its destination.
    /// </summary>
    public async Task<ExportResult> RunAsync(IExporter exporter, IExportDestination destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exporter);
        ArgumentNullException.ThrowIfNull(destination);
        CancellationTokenSource operation;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Checked under the lock, so two concurrent callers cannot both claim the slot. The
            // refused caller never opens its destination.
            if (_running is not null)
                return new(ExportOutcome.Refused, ExportDiagnosticCategory.None, 0, "Another export of this recording is still running.");

            // Linked so that the caller's token, Cancel and Dispose can each stop the run.
            operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _running = operation;
            // Cleared per run, so progress from a previous export never appears in this one's
            // display.
            _latest = null;
            _displayed = false;
        }

        var name = destination.SafeFileName;
        ExportResult result;
        // One-shot: it fires once after the delay because the period is infinite. An export that
        // ends sooner disposes the timer before it fires, so no Running status is shown.
        using (_timeProvider.CreateTimer(_ => ShowRunning(operation), null, _displayDelay, Timeout.InfiniteTimeSpan))
        {
            try
            {
                var token = operation.Token;
                // await using disposes the session on every path, so a failed or cancelled run
                // leaves it unpublished.
                await using var session = await destination.OpenAsync(token).ConfigureAwait(false);
                var written = await exporter.WriteAsync(session.Stream, new Progress(this, operation), token).ConfigureAwait(false);
                await session.PublishAsync(token).ConfigureAwait(false);
                result = new(ExportOutcome.Succeeded, ExportDiagnosticCategory.None, written, $"Exported {name}.");
            }
            catch (OperationCanceledException) when (operation.IsCancellationRequested)
            {
                result = new(ExportOutcome.Cancelled, ExportDiagnosticCategory.Cancelled, 0, $"Export cancelled. {name} was not written.");
            }
            catch (ExportDestinationExistsException)
            {
                result = new(ExportOutcome.Refused, ExportDiagnosticCategory.Overwrite, 0, $"{name} already exists. Choose another name or allow replacing it.");
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or DirectoryNotFoundException or PathTooLongException)
            {
                result = new(ExportOutcome.Failed, ExportDiagnosticCategory.Destination, 0, $"{name} cannot be written there. Choose another location.");
            }
            catch (IOException)
            {
                result = new(ExportOutcome.Failed, ExportDiagnosticCategory.Io, 0, $"Writing {name} failed. The file was not replaced.");
            }
            catch (Exception)
            {
                result = new(ExportOutcome.Failed, ExportDiagnosticCategory.Unexpected, 0, $"The export to {name} failed unexpectedly.");
            }
        }

        lock (_gate)
        {
            // The slot is cleared and the source disposed together under the lock, so a later
            // Cancel or Dispose finds nothing to cancel.
            _running = null;
            operation.Dispose();
        }

        Publish(result.Outcome switch
        {
            ExportOutcome.Succeeded => ExportOperationStatus.Idle with { Message = result.Message },
            ExportOutcome.Cancelled => new(ExportOperationStatusKind.Cancelled, null, result.Message),
            ExportOutcome.Refused => new(ExportOperationStatusKind.Refused, null, result.Message),
            _ => new(ExportOperationStatusKind.Failed, null, result.Message)
        });
        return result;
    }

    /// <summary>Asks the running export, if any, to stop.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            // Returns when nothing runs or the run is already cancelling, so repeated Cancel calls
            // publish Cancelling only once.
            if (_running is null || _running.IsCancellationRequested) return;
            _running.Cancel();
        }

        // Carries the last progress, so the display keeps its position while the exporter stops.
        Publish(new(ExportOperationStatusKind.Cancelling, _latest, "Cancelling export…"));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // A running export then ends as Cancelled, and any later RunAsync throws
            // ObjectDisposedException.
            _running?.Cancel();
        }
    }

    private void ShowRunning(CancellationTokenSource operation)
    {
        lock (_gate)
        {
            // Ignores a timer callback for an operation that already ended or was cancelled.
            if (!ReferenceEquals(_running, operation) || operation.IsCancellationRequested) return;
            _displayed = true;
            // Sets the throttle baseline, so the first progress after the Running status waits one
            // publish interval.
            _lastPublished = _timeProvider.GetTimestamp();
        }

        Publish(new(ExportOperationStatusKind.Running, _latest, "Exporting…"));
    }

    private void Report(CancellationTokenSource operation, ExportProgress value)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_running, operation)) return;
            _latest = value;
            // Progress is always stored, but published only after display and one interval.
            // Example: with 250 ms delay and 100 ms interval, shown at 250 ms, a report at 300 ms
            // (50 elapsed) is only stored, and one at 360 ms (110 elapsed) is published.
            if (!_displayed || operation.IsCancellationRequested || _timeProvider.GetElapsedTime(_lastPublished) < _publishInterval) return;
            _lastPublished = _timeProvider.GetTimestamp();
        }

        Publish(new(ExportOperationStatusKind.Running, value, "Exporting…"));
    }

    private void Publish(ExportOperationStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Binds each report to its operation, so an exporter from an earlier run that still reports is
    /// dropped by the identity check.
    /// </summary>
    private sealed class Progress(DocumentExportCoordinator owner, CancellationTokenSource operation) : IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) => owner.Report(operation, value);
    }
}
