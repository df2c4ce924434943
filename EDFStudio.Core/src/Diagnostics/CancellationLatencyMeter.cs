namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// Runs an async workload, then requests its cancellation once it observably
/// starts, and reports how long it took to stop — or how it otherwise finished.
/// It never waits past the caller's own grace window.
/// </summary>
public static class CancellationLatencyMeter
{
    public static async Task<CancellationLatencyResult> MeasureAsync(
        Func<CancellationToken, Task> work,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(work);

        using var cts = new CancellationTokenSource();

        var task = work(cts.Token);

        // Work that finishes synchronously is never cancelled and is reported as completed before
        // cancellation, with zero latency.
        if (task.IsCompleted)
        {
            return CancellationLatencyClassifier.Classify(
                completedNormally: true,
                timedOut: false,
                elapsedSinceRequest: TimeSpan.Zero);
        }

        // The stopwatch starts just before Cancel, so latency is measured from the request itself.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        cts.Cancel();

        // WhenAny does not rethrow a faulted or cancelled task, so the outcome is read from the
        // task's state below.
        var winner = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
        stopwatch.Stop();

        if (!ReferenceEquals(winner, task))
        {
            return CancellationLatencyClassifier.Classify(
                completedNormally: false,
                timedOut: true,
                elapsedSinceRequest: stopwatch.Elapsed);
        }

        // Only successful completion counts as completed; a cancelled or faulted task counts as
        // stopped after cancellation.
        return CancellationLatencyClassifier.Classify(
            completedNormally: !task.IsCanceled && !task.IsFaulted,
            timedOut: false,
            elapsedSinceRequest: stopwatch.Elapsed);
    }
}
