namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// Pure, deterministic classification of one cancellation-latency measurement —
/// decides whether a measured workload was cancelled promptly, stopped shortly
/// after a request, completed before it was cancelled, or ignored the request
/// past its grace window. No clocks, no threads, no I/O — callers supply the
/// already-measured elapsed time.
/// </summary>
public static class CancellationLatencyClassifier
{
    /// <summary>
    /// timedOut is checked before completedNormally, so a run flagged both ways is always reported
    /// as TimedOut.
    /// </summary>
    public static CancellationLatencyResult Classify(
        bool completedNormally,
        bool timedOut,
        TimeSpan elapsedSinceRequest)
    {
        if (timedOut)
        {
            return new(CancellationStopKind.TimedOut, ClampNonNegative(elapsedSinceRequest));
        }

        if (completedNormally)
        {
            // Nothing had to stop after a request, so latency is reported as zero whatever elapsed
            // time was passed.
            return new(CancellationStopKind.CompletedBeforeCancellation, TimeSpan.Zero);
        }

        return new(CancellationStopKind.StoppedAfterCancellation, ClampNonNegative(elapsedSinceRequest));
    }

    /// <summary>
    /// A negative elapsed time is reported as zero latency rather than passed through.
    /// </summary>
    private static TimeSpan ClampNonNegative(TimeSpan value) => value < TimeSpan.Zero ? TimeSpan.Zero : value;
}

/// <summary>The stable classification of one cancellation-latency measurement.</summary>
public readonly record struct CancellationLatencyResult(CancellationStopKind Kind, TimeSpan Latency);
